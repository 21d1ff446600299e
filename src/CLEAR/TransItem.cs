/*
 * Represents one audio file in the transcription list and runs its processing through external
 * command-line tools. The constructor hashes the file with MD5 and reloads any transcript and
 * summary saved earlier under Audios, whose file names carry that hash. TranscribeAudio converts
 * .silk input to a temporary .wav when needed and runs the configured transcribe command through a
 * CliHelper. It reads the detected language from the tool's output, saves the transcript, and then
 * moves on to SummarizeText when summarization is turned on. State changes are raised through
 * INotifyPropertyChanged for binding, and setting Transcription recomputes keyword matches and the
 * highlighted FlowDocument.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Linq;
using System.IO;
using System.Text.RegularExpressions;
using System.Diagnostics;
using System.Text;
using WpfApplication = System.Windows.Application;
using System.ComponentModel;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Markup;
using System.Xml;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Threading;

namespace CLEAR
{
    /// <summary>
    /// The single cliHelper field holds whichever process was started last, and both cancel methods
    /// stop that one, guided by the shared CancellationRequested flag.
    /// </summary>
    public class TransItem : INotifyPropertyChanged
    {
        public string Name { get; set; } = string.Empty;
        public string FileName { get; set; } = string.Empty;
        /// <summary>
        /// Set only by TranscribeAudio for .silk input, and read by every cleanup path to queue the
        /// temporary .wav and its .tmp sibling for deletion.
        /// </summary>
        private string TempFileName { get; set; } = string.Empty;
        /// <summary>
        /// Lower-case hexadecimal MD5 of the file content, 32 digits long; it ends every transcript
        /// and summary file name, so a saved result is tied to the exact content as well as to the
        /// name.
        /// </summary>
        public string MD5 { get; set; } = string.Empty;
        private string transcription = string.Empty;
        public string TranscriptionFileName { get; set; } = string.Empty;
        private string summary = string.Empty;
        public string SummaryFileName { get; set; } = string.Empty;
        private double progress = 0;
        private bool transcriptionInProgress = false;
        private bool summarizationInProgress = false;
        public TimeSpan Duration { get; set; } = TimeSpan.Zero;

        /// <summary>
        /// True for a .silk extension in any letter case.
        /// </summary>
        public bool CanTranscodeToMp3 => Path.GetExtension(FileName).ToLower().Equals(".silk");

        public string Transcription
        {
            get => transcription;
            // Keyword matches are rebuilt before any notification, so handlers already see
            // positions that index into the new text; GetFlowDocument relies on this when it cuts
            // the text at those positions.
            set
            {
                if (transcription != value)
                {
                    transcription = value;

                    ProcessKeywords();

                    OnPropertyChanged("Transcription");
                    OnPropertyChanged("IsTranscribed");
                    OnPropertyChanged("TranscribeCommandText");
                    OnPropertyChanged("CanSummarize");
                }
            }
        }

        public string Summary
        {
            get => summary;
            set
            {
                if (summary != value)
                {
                    summary = value;
                    OnPropertyChanged("Summary");
                    OnPropertyChanged("IsSummarized");
                    OnPropertyChanged("SummarizeCommandText");
                }
            }
        }

        public double Progress
        {
            get => progress;
            set
            {
                if (progress != value)
                {
                    progress = value;
                    OnPropertyChanged("Progress");
                }
            }
        }

        /// <summary>
        /// Raised with true when an item finishes, including with an empty transcript, and with
        /// false on cancel or error.
        /// </summary>
        public event EventHandler<bool> OnCompleted;
        private CliHelper cliHelper;
        /// <summary>
        /// One command toggles: while a run is in progress it offers cancel, otherwise a first run
        /// or a re-run depending on whether text exists.
        /// </summary>
        public string TranscribeCommandText => TranscriptionInProgress ? "Cancel transcription" : IsTranscribed ? "Re-transcribe" : "Transcribe";
        public bool IsTranscribed => !string.IsNullOrEmpty(Transcription);
        public bool TranscriptionInProgress
        {
            get => transcriptionInProgress;
            set
            {
                if (transcriptionInProgress != value)
                {
                    transcriptionInProgress = value;
                    OnPropertyChanged("TranscriptionInProgress");
                    OnPropertyChanged("TranscribeCommandText");
                }
            }
        }
        public bool IsSummarized => !string.IsNullOrEmpty(Summary);
        /// <summary>
        /// CanSummarize is refreshed only through the notifications raised by the Transcription
        /// setter.
        /// </summary>
        public bool CanSummarize => IsTranscribed;
        public string SummarizeCommandText => SummarizationInProgress ? "Cancel summarization" : IsSummarized ? "Re-summarize" : "Summarize";
        public bool SummarizationInProgress
        {
            get => summarizationInProgress;
            set
            {
                if (summarizationInProgress != value)
                {
                    summarizationInProgress = value;
                    OnPropertyChanged("SummarizationInProgress");
                    OnPropertyChanged("SummarizeCommandText");
                }
            }
        }
        private bool isIndeterminate = false;
        public bool IsIndeterminate
        {
            get => isIndeterminate;
            set
            {
                if (isIndeterminate != value)
                {
                    isIndeterminate = value;
                    OnPropertyChanged("IsIndeterminate");
                }
            }
        }

        /// <summary>
        /// Status text shown for each item; the values set here are waiting, transcoding to wav,
        /// transcribing, transcribed, summarizing, completed, canceled, error and error
        /// summarizing.
        /// </summary>
        private string state = "waiting";
        /// <summary>
        /// Set by both cancel methods before they stop the process, and cleared when each run
        /// starts; the error handlers and the check after transcoding read it.
        /// </summary>
        public bool CancellationRequested { get; set; } = false;

        public string State
        {
            get => state;
            set
            {
                if (state != value)
                {
                    state = value;
                    OnPropertyChanged("State");
                }
            }
        }

        /// <summary>
        /// Stays '---' until a language is detected or read back from a saved file name.
        /// </summary>
        private string language = "---";
        public string Language
        {
            get => language;
            set
            {
                if (language != value)
                {
                    language = value;
                    OnPropertyChanged("Language");
                }
            }
        }
        /// <summary>
        /// Detected probability as a whole percent, truncated, so 0.973 becomes 97.
        /// </summary>
        public int probability = 0;
        public int Probability
        {
            get => probability;
            set
            {
                if (probability != value)
                {
                    probability = value;
                    OnPropertyChanged("Probability");
                }
            }
        }

        public int FoundKeywordsNumber { get; set; } = 0;
        public string FoundKeywords { get; set; } = string.Empty;
        /// <summary>
        /// Maps each found keyword to the start and length of every match in Transcription; stays
        /// null until ProcessKeywords first runs with a transcript.
        /// </summary>
        public Dictionary<string, List<(int Start, int Length)>> KeywordPositions { get; set; }

        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Console log of the tools' output; every append and the ConsoleBuffer read take a lock on
        /// this builder, so a read never sees a half-written line.
        /// </summary>
        private readonly StringBuilder consoleBuffer = new StringBuilder();

        public string ConsoleBuffer
        {
            get
            {
                lock(consoleBuffer)
                {
                    return consoleBuffer.ToString();
                }
            }
        }

        /// <summary>
        /// Cached document from ProcessKeywords or the TranscriptionDocument accessors;
        /// TranscriptionFlowDocument returns it without rebuilding.
        /// </summary>
        private FlowDocument transcriptionDocument = null;

        /// <summary>
        /// When the file is missing nothing is set; any exception is written to debug output and
        /// leaves the item partly filled.
        /// </summary>
        public TransItem(string fullFileName, TimeSpan duration)
        {
            if(File.Exists(fullFileName))
            try
            {
                Duration = duration;
                FileName = fullFileName;
                Name = Path.GetFileNameWithoutExtension(fullFileName);
                MD5 = ComputeMd5Checksum(fullFileName);
                string currentDirectory = AppDomain.CurrentDomain.BaseDirectory;
                // Default target, built while Language is still '---' and Probability is 0, as in
                // Name_T_---_0_hash.txt; a saved file found below or the language detected later
                // replaces it.
                TranscriptionFileName = $"{currentDirectory}\\Audios\\Transcripts\\{Name}_T_{Language}_{Probability}_{MD5}.txt";
                // Any saved transcript with this name and hash counts, whatever language and
                // percentage its name records; those two values are then read back from the name.
                string filePath = FindFile(currentDirectory + "\\Audios\\Transcripts", Name, MD5);
                if(!string.IsNullOrEmpty(filePath))
                {
                    TranscriptionFileName = filePath;
                    var (extractedLanguage, extractedPercent) = ExtractLanguageAndPercent(TranscriptionFileName);
                    Language = extractedLanguage;
                    Probability = extractedPercent;
                    Transcription = File.ReadAllText(TranscriptionFileName);
                }
                // Summaries have a fixed name, Name_S_hash.txt, because it does not depend on the
                // detected language.
                SummaryFileName = currentDirectory + "\\Audios\\Summary\\" + Name + "_S_" + MD5 + ".txt";
                if(File.Exists(SummaryFileName))
                {
                    Summary = File.ReadAllText(SummaryFileName);
                }
                // An item counts as done when its transcript exists and either a summary exists or
                // summarization is turned off.
                if(IsTranscribed && (IsSummarized || !Properties.Settings.Default.UseSummarization))
                {
                    State = "completed";
                    Progress = 100;
                    OnCompleted?.Invoke(this, true);
                }
            }
            catch(Exception ex)
            {
                Debug.WriteLine(ex.Message);
            }
        }

        /// <summary>
        /// Streams the whole file through the hash.
        /// </summary>
        private string ComputeMd5Checksum(string filePath)
        {
            using (var md5 = new MD5CryptoServiceProvider())
            using (var stream = File.OpenRead(filePath))
            {
                byte[] hash = md5.ComputeHash(stream);
                // BitConverter gives the 16 bytes as dash-separated hex pairs; removing the dashes
                // and lowering the case leaves 32 lower-case hex digits.
                return BitConverter.ToString(hash).Replace("-", "").ToLowerInvariant();
            }
        }

        /// <summary>
        /// Returns the first file, in the order Directory.GetFiles lists them, whose name without
        /// extension starts with name and ends with md5, or an empty string when none matches.
        /// </summary>
        public string FindFile(string directoryPath, string name, string md5)
        {
            foreach (string file in Directory.GetFiles(directoryPath))
            {
                string fileName = Path.GetFileNameWithoutExtension(file);
                if (fileName.StartsWith(name) && fileName.EndsWith(md5)) return file;
            }
            return string.Empty;
        }

        /// <summary>
        /// For memo_T_en_97_ followed by the hash, the greedy \w+ backs off until an underscore,
        /// digits and another underscore follow it, which gives ("en", 97). A name without such a
        /// part returns ("", 0), and a percentage containing a decimal point fails int.TryParse and
        /// becomes 0.
        /// </summary>
        public (string language, int percent) ExtractLanguageAndPercent(string filePath)
        {
            string fileName = Path.GetFileNameWithoutExtension(filePath);
            Regex regex = new Regex(@"_T_(\w+)_([\d\.]+)_");
            Match match = regex.Match(fileName);
            if (match.Success)
            {
                string language = match.Groups[1].Value;
                int.TryParse(match.Groups[2].Value, out int percent);
                return (language, percent);
            }
            else return (string.Empty, 0);
        }

        /// <summary>
        /// Starts a transcription and returns to the caller at its first await, and callers cannot
        /// await it. Output, progress, errors and the result arrive later through the CliHelper
        /// handlers wired below.
        /// </summary>
        public async void TranscribeAudio()
        {
            string FileToTranscribe = FileName;
            // Kept so that, after a run whose detected language or percentage differs, the files
            // under the old name can be queued for deletion.
            string previousTranscriptionFileName = TranscriptionFileName;
            CancellationRequested = false;
            lock (consoleBuffer)
            {
                consoleBuffer.Clear();
            }
            if (Path.GetExtension(FileName).ToLower() == ".silk")
            {
                bool fileTranscoded = false;
                // The .wav takes the unique name that Path.GetTempFileName reserves, with only the
                // extension changed.
                FileToTranscribe = TempFileName = Path.ChangeExtension(Path.GetTempFileName(), ".wav");
                if(!File.Exists(FileToTranscribe))
                {
                    Progress = 0;
                    State = "transcoding to wav";
                    // Transcoding reports no percentage, so the bar is indeterminate;
                    // TranscriptionInProgress is already raised here so that CancelTranscription
                    // works during transcoding.
                    IsIndeterminate = true;
                    TranscriptionInProgress = true;
                    fileTranscoded = await MediaHelper.TranscodeSilkToWav(FileName, FileToTranscribe);
                    // CancelTranscription may have run while transcoding was awaited; it has
                    // already reset the state, so this run simply stops.
                    if (CancellationRequested) return;
                } else
                    fileTranscoded = Helper.GetFileSize(FileToTranscribe)>0;
            }
            // Clearing the text also empties the keyword matches and turns IsTranscribed false
            // before the new run starts.
            Transcription = string.Empty;
            Progress = 0;
            State = "transcribing";
            IsIndeterminate = false;
            TranscriptionInProgress = true;
            cliHelper = new CliHelper();
            // A line such as Detected language 'en' with probability 0.973 sets Language to en and
            // Probability to 97, and the target becomes Name_T_en_97_hash.txt; every line is also
            // appended to the console log.
            cliHelper.OnStdoutLineReceived += (sender, line) =>
            {
                // Regex to capture the detected language and probability
                Regex reg = new Regex(@"Detected language\s+'(\w+)'\s+with probability\s+([\d\.]+)");
                Match match = reg.Match(line);
                if (match.Success)
                {
                    Language = match.Groups[1].Value;
                    double.TryParse(match.Groups[2].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out double prob);
                    Probability = (int)(prob * 100);
                    TranscriptionFileName = $"{AppDomain.CurrentDomain.BaseDirectory}\\Audios\\Transcripts\\{Name}_T_{Language}_{Probability}_{MD5}.txt";
                }
                lock (consoleBuffer)
                {
                    consoleBuffer.AppendLine(line);
                }
                OnPropertyChanged("ConsoleBuffer");
                Debug.WriteLine("STDOUT: " + line);
            };

            cliHelper.OnStderrLineReceived += (sender, line) =>
            {
                lock (consoleBuffer)
                {
                    consoleBuffer.AppendLine(line);
                }
                OnPropertyChanged("ConsoleBuffer");
                Debug.WriteLine("STDERR: " + line);
            };
            cliHelper.OnError += (sender, error) =>
            {
                if (!CancellationRequested) HandleTranscriptionFailure(error);
            };
            cliHelper.OnProgress += (sender, progress) =>
            {
                Progress = progress;
            };
            // Receives the transcript text from the tool. Non-empty text is stored, saved, and
            // then either handed to summarization or marks the item complete. Empty text also ends
            // as completed and is reported as a success.
            cliHelper.OnCompleted += async (sender, transcription) =>
            {
                if (!string.IsNullOrEmpty(transcription))
                {
                    TranscriptionInProgress = false;
                    Transcription = transcription;

                    // Written before SummarizeText runs, because the summary command receives this
                    // file's path, not the text.
                    File.WriteAllText(TranscriptionFileName, Transcription, Encoding.UTF8);
                    if(Properties.Settings.Default.OutputAsWord)
                    {
                        // The .doc copy holds the same plain UTF-8 text, only under a different
                        // extension.
                        string docFile = Path.ChangeExtension(TranscriptionFileName, ".doc");
                        File.WriteAllText(docFile, Transcription, Encoding.UTF8);
                    }
                    // A transcript saved earlier under another language or probability goes, so
                    // that the next start cannot find it before this one.
                    if (!string.Equals(Path.GetFileNameWithoutExtension(previousTranscriptionFileName), Path.GetFileNameWithoutExtension(TranscriptionFileName), StringComparison.OrdinalIgnoreCase))
                    {
                        LazyFileDeletion.AddFile(Path.ChangeExtension(previousTranscriptionFileName, ".txt"));
                        LazyFileDeletion.AddFile(Path.ChangeExtension(previousTranscriptionFileName, ".doc"));
                    }
                    State = "transcribed";
                    if (Properties.Settings.Default.UseSummarization)
                    {
                        // The cleanup below comes after this await, so temporary files remain
                        // until the summarization task completes.
                        await SummarizeText();
                    }
                    else
                    {
                        Progress = 100;
                        State = "completed";
                        OnCompleted?.Invoke(this, true);
                    }
                }
                else
                {
                    TranscriptionInProgress = false;
                    State = "completed";
                    OnCompleted?.Invoke(this, true);
                }
                // The temp .wav, and the .tmp that reserved its name, are removed later, not now.
                // With a non-.silk file TempFileName stays empty.
                LazyFileDeletion.AddFile(TempFileName);
                LazyFileDeletion.AddFile(Path.ChangeExtension(TempFileName, ".tmp"));
                CleanWhisperOutput();
                // Set last, so the bar ends full on every completion path, including after
                // summarization.
                Progress = 100;
            };

            string command = Properties.Settings.Default.TranscribeCommand;
            // {FileName} is replaced by the quoted input path, and a clip start is placed right
            // after it, so 'tool {FileName} -x' with a value of 30 becomes 'tool "a.wav" -clip 30
            // -x'.
            if (Properties.Settings.Default.UseClipStart && !string.IsNullOrEmpty(Properties.Settings.Default.ClipStartValue)) command = command.Replace("{FileName}", "\"" + FileToTranscribe + "\" -clip " + Properties.Settings.Default.ClipStartValue);
            else command = command.Replace("{FileName}", "\"" + FileToTranscribe + "\"");

            // A failed check has already reported the error and reset the state, so the run just
            // ends.
            if (!ValidateTranscribeCommand(command)) return;

            // The final command line heads the console log, which was cleared when the run
            // started.
            AppendConsoleLine(command);

            // An exception from starting the process goes through the same failure path as
            // OnError, unless the run was canceled.
            try
            {
                await cliHelper.StartProcess(command, Duration);
            }
            catch (Exception ex)
            {
                if (!CancellationRequested) HandleTranscriptionFailure(ex.Message);
            }
        }

        /// <summary>
        /// Does nothing unless a transcription is in progress, including its transcoding step.
        /// </summary>
        public void CancelTranscription()
        {
            if (TranscriptionInProgress)
            {
                // The flag is set before StopProcess so the error raised by killing the process is
                // ignored by the OnError handler, and so that a run still transcoding to .wav
                // stops there.
                CancellationRequested = true;
                // cliHelper can still be null while the first .silk run is transcoding, because
                // the helper is created only after that step.
                cliHelper?.StopProcess();
                Progress = 0;
                IsIndeterminate = false;
                TranscriptionInProgress = false;
                State = "canceled";
                OnCompleted?.Invoke(this, false);
                LazyFileDeletion.AddFile(TempFileName);
                LazyFileDeletion.AddFile(Path.ChangeExtension(TempFileName, ".tmp"));
                CleanWhisperOutput();
            }
        }

        /// <summary>
        /// Runs the summary command on the saved transcript file and stores the result in Summary
        /// and in Name_S_hash.txt. It needs TranscriptionFileName to point at a transcript already
        /// written to disk, which the transcription completion handler ensures before calling it.
        /// The text itself arrives through the OnCompleted handler, not through the returned task.
        /// </summary>
        public async Task SummarizeText()
        {
            // Clears any flag left by an earlier cancel, so errors from this run are reported.
            CancellationRequested = false;
            State = "summarizing";
            // The summarizer gets no duration, so the bar starts indeterminate; OnProgress may
            // still set Progress.
            IsIndeterminate = true;
            SummarizationInProgress = true;
            // Replaces the transcription helper, so the cancel methods now reach this process.
            cliHelper = new CliHelper();
            cliHelper.OnStdoutLineReceived += (sender, line) =>
            {
                lock (consoleBuffer)
                {
                    consoleBuffer.AppendLine(line);
                }
                OnPropertyChanged("ConsoleBuffer");
                Debug.WriteLine("STDOUT: " + line);
            };

            cliHelper.OnStderrLineReceived += (sender, line) =>
            {
                lock (consoleBuffer)
                {
                    consoleBuffer.AppendLine(line);
                }
                OnPropertyChanged("ConsoleBuffer");
                Debug.WriteLine("STDERR: " + line);
            };
            cliHelper.OnError += (sender, error) =>
            {
                if (!CancellationRequested)
                {
                    Debug.WriteLine("Error Occurred:\n" + error);
                    State = "error summarizing";
                    IsIndeterminate = false;
                    SummarizationInProgress = false;
                    OnCompleted?.Invoke(this, false);
                }
            };
            cliHelper.OnProgress += (sender, progress) =>
            {
                Progress = progress;
            };
            // Empty output counts as a failure here, unlike an empty transcript.
            cliHelper.OnCompleted += (sender, summary) =>
            {
                if (!string.IsNullOrEmpty(summary))
                {
                    Summary = summary;

                    File.WriteAllText(SummaryFileName, Summary, Encoding.UTF8);
                    if(Properties.Settings.Default.OutputAsWord)
                    {
                        string docFile = Path.ChangeExtension(SummaryFileName, ".doc");
                        File.WriteAllText(docFile, Summary, Encoding.UTF8);
                    }
                    Progress = 100;
                    State = "completed";
                    OnCompleted?.Invoke(this, true);
                }
                else
                {
                    State = "error summarizing";
                    OnCompleted?.Invoke(this, false);
                }
                IsIndeterminate = false;
                SummarizationInProgress = false;
            };
            string command = Properties.Settings.Default.SummaryCommand;
            // Only the file path is passed; the summarizer reads the transcript from disk.
            command = command.Replace("{FileName}", "\"" + TranscriptionFileName + "\"");
            lock(consoleBuffer)
            {
                // The log is not cleared here, so the summarizer output follows the transcription
                // log after a blank line and the command.
                consoleBuffer.AppendLine(Environment.NewLine);
                consoleBuffer.AppendLine(command);
            }
            OnPropertyChanged("ConsoleBuffer");
            await cliHelper.StartProcess(command, TimeSpan.Zero);
        }

        /// <summary>
        /// Needs a running summary and a helper to stop; the flag is set before stopping, so the
        /// error raised by the killed process is ignored.
        /// </summary>
        public void CancelSummarization()
        {
            if (SummarizationInProgress && cliHelper != null)
            {
                CancellationRequested = true;
                cliHelper.StopProcess();
                Progress = 0;
                State = "canceled";
                SummarizationInProgress = false;
                OnCompleted?.Invoke(this, false);
            }
        }

        /// <summary>
        /// Checks only the executable part of the command. A path with a folder, such as
        /// C:\tools\x.exe, must exist, while a bare x.exe passes without a file check.
        /// Path.GetDirectoryName throws on a malformed path, and that is reported as invalid.
        /// </summary>
        private bool ValidateTranscribeCommand(string command)
        {
            string executable = Helper.ExtractCommandExecutable(command);
            if (string.IsNullOrWhiteSpace(executable))
            {
                // Reported through the failure path, which also clears the TranscriptionInProgress
                // flag that TranscribeAudio set earlier.
                HandleTranscriptionFailure("Transcription command is empty.");
                return false;
            }

            try
            {
                string executableDirectory = Path.GetDirectoryName(executable);
                if (!string.IsNullOrEmpty(executableDirectory) && !File.Exists(executable))
                {
                    HandleTranscriptionFailure("Transcriber executable was not found: " + executable);
                    return false;
                }
            }
            catch (Exception ex)
            {
                HandleTranscriptionFailure("Transcriber executable path is invalid: " + ex.Message);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Shared by the command check, OnError and a failed StartProcess. A blank message becomes
        /// a generic one, and the message goes to the console log. The state becomes error,
        /// temporary files and tool output are cleaned up, and OnCompleted reports false.
        /// </summary>
        private void HandleTranscriptionFailure(string error)
        {
            string message = string.IsNullOrWhiteSpace(error) ? "Transcription process failed." : error.Trim();
            Debug.WriteLine("Error Occurred:\n" + message);
            AppendConsoleLine(message);
            Progress = 0;
            IsIndeterminate = false;
            State = "error";
            TranscriptionInProgress = false;
            LazyFileDeletion.AddFile(TempFileName);
            LazyFileDeletion.AddFile(Path.ChangeExtension(TempFileName, ".tmp"));
            CleanWhisperOutput();
            OnCompleted?.Invoke(this, false);
        }

        /// <summary>
        /// Appends under the builder's lock, then notifies so that bound views re-read the whole
        /// log.
        /// </summary>
        private void AppendConsoleLine(string line)
        {
            lock(consoleBuffer)
            {
                consoleBuffer.AppendLine(line);
            }
            OnPropertyChanged("ConsoleBuffer");
        }

        /// <summary>
        /// Deletes every file with one of these extensions in the transcriber executable's folder,
        /// or in the app folder when the command names a bare executable, not only files from this
        /// run. Only the top level is searched, so transcripts under Audios stay. A listing error
        /// is logged and that extension skipped, while delete errors are ignored.
        /// </summary>
        private void CleanWhisperOutput()
        {
            string[] extensions = { "lrc", "txt", "text", "vtt", "srt", "tsv", "json" };
            string command = Properties.Settings.Default.TranscribeCommand;
            string outputDirectory = string.Empty;
            try
            {
                string executable = Helper.ExtractCommandExecutable(command);
                outputDirectory = Path.GetDirectoryName(executable);
            }
            catch (Exception ex)
            {
                AppendConsoleLine("Could not determine transcriber output folder for cleanup: " + ex.Message);
            }
            string directoryPath = string.IsNullOrEmpty(outputDirectory)
                ? AppDomain.CurrentDomain.BaseDirectory
                : outputDirectory;
            if (!Directory.Exists(directoryPath)) return;
            foreach (var ext in extensions)
            {
                string[] files;
                try
                {
                    files = Directory.GetFiles(directoryPath, $"*.{ext}");
                }
                catch (Exception ex)
                {
                    AppendConsoleLine("Could not clean transcriber output files from " + directoryPath + ": " + ex.Message);
                    continue;
                }
                foreach (string file in files)
                {
                    try
                    {
                        File.Delete(file);
                    }
                    catch
                    {
                    }
                }
            }
        }

        /// <summary>
        /// Rebuilds the keyword match table from scratch. Matches are literal and case-insensitive,
        /// and a keyword found inside a longer word counts too. Overlapping keywords each get their
        /// own entries. Without a transcript, the matches of an earlier one are dropped.
        /// </summary>
        public void ProcessKeywords()
        {
            // With no transcript and no earlier table, there is nothing to build or clear.
            if (!IsTranscribed && KeywordPositions == null) return;
            KeywordPositions = new Dictionary<string, List<(int Start, int Length)>>();
            FoundKeywordsNumber = 0;
            FoundKeywords = string.Empty;
            var foundKeywords = new List<string>();
            string text = Transcription;
            // When MainWindow.Keywords is empty, the counts stay at zero and only the document is
            // rebuilt.
            if (MainWindow.Keywords.Count > 0)
            {
                RegexOptions options = RegexOptions.IgnoreCase | RegexOptions.Multiline;
                foreach (var keyword in MainWindow.Keywords)
                {
                    if (string.IsNullOrWhiteSpace(keyword)) continue;
                    // Escaping makes the keyword match literally, so 'a.b' matches only that text
                    // and not 'axb'.
                    string escapedKeyword = Regex.Escape(keyword);
                    var matches = Regex.Matches(text, escapedKeyword, options);
                    if (matches.Count > 0)
                    {
                        foundKeywords.Add(keyword);
                        if (!KeywordPositions.ContainsKey(keyword))
                        {
                            KeywordPositions[keyword] = new List<(int Start, int Length)>();
                        }
                        foreach (Match match in matches)
                        {
                            KeywordPositions[keyword].Add((match.Index, match.Length));
                        }
                    }
                }
                // Ordinal order puts capitals before lower-case letters, so 'Zoom' is listed
                // before 'apple'.
                foundKeywords = foundKeywords.OrderBy(k => k, StringComparer.Ordinal).ToList();
                FoundKeywords = string.Join("\n", foundKeywords);
                FoundKeywordsNumber = foundKeywords.Count;
            }
            // The cached document is rebuilt so its highlights follow the new positions.
            transcriptionDocument = GetFlowDocument();
            // FoundKeywordsNumber and FoundKeywords are plain properties, so their changes are
            // announced here.
            OnPropertyChanged("FoundKeywordsNumber");
            OnPropertyChanged("FoundKeywords");
            OnPropertyChanged("TranscriptionDocument");
        }
        /// <summary>
        /// Raises the TranscriptionDocument change without rebuilding anything.
        /// </summary>
        public void NotifyTranscriptionDocumentChanged()
        {
            OnPropertyChanged("TranscriptionDocument");
        }
        public FlowDocument TranscriptionFlowDocument => transcriptionDocument;
        /// <summary>
        /// The getter builds a fresh document on each read, saves it as indented XAML text, and
        /// stores it as the cached document on the UI thread. The setter parses XAML text back into
        /// the cache without changing Transcription.
        /// </summary>
        public string TranscriptionDocument
        {
            get
            {
                FlowDocument doc = GetFlowDocument();
                if (doc == null) return string.Empty;
                using (var sw = new StringWriter())
                using (var xml = new XmlTextWriter(sw))
                {
                    xml.Formatting = Formatting.Indented;
                    XamlWriter.Save(doc, xml);
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        transcriptionDocument = doc;
                    });
                    return sw.ToString();
                }
            }
            set
            {
                using (var sr = new StringReader(value))
                using (var xmlReader = XmlReader.Create(sr))
                {
                    transcriptionDocument = XamlReader.Load(xmlReader) as FlowDocument;
                }
            }
        }
        
        /// <summary>
        /// Lays the transcript out as one paragraph: each line becomes a sequence of runs ended by
        /// a LineBreak, with keyword matches as yellow runs. Every run carries the line's leading
        /// timestamp in Tag, or null when the line has none. Match positions index into the whole
        /// Transcription, so the code tracks where each line starts.
        /// </summary>
        private FlowDocument GetFlowDocument()
        {
            // An empty transcript gives a document with a single empty run.
            if (string.IsNullOrEmpty(Transcription)) return new FlowDocument(new Paragraph(new Run(string.Empty)));
            FlowDocument document = new FlowDocument();
            Paragraph paragraph = new Paragraph();
            document.Blocks.Add(paragraph);
            // Matches of all keywords merged into one list ordered by start.
            var keywordPositions = KeywordPositions?.Values.SelectMany(list => list).OrderBy(pos => pos.Start).ToList();
            using (StringReader reader = new StringReader(Transcription))
            {
                int currentPosition = 0;
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    TimeSpan? timeStamp = null;
                    // Accepts [mm:ss.fff or [hh:mm:ss.fff at the line start. '[01:02.500' leaves
                    // the hour group empty, so hours is 00 and the tag is 00:01:02.5, while
                    // '[01:02:03.250' gives 01:02:03.25.
                    Match match = Regex.Match(line, @"^\[(\d{2}:)?(\d{2}):(\d{2}\.\d{3})");
                    if (match.Success)
                    {
                        string hours = string.IsNullOrEmpty(match.Groups[1].Value) ? "00" : match.Groups[1].Value.TrimEnd(':');
                        string minutes = match.Groups[2].Value;
                        string seconds = match.Groups[3].Value;
                        timeStamp = TimeSpan.Parse($"{hours}:{minutes}:{seconds}");
                    }
                    int lineStart = currentPosition;
                    int lineLength = line.Length;
                    var lineKeywordPositions = keywordPositions?.Where(
                        p => p.Start >= lineStart && p.Start < lineStart + lineLength).ToList();
                    int indexInLine = 0;
                    if (lineKeywordPositions != null && lineKeywordPositions.Any())
                    {
                        foreach (var pos in lineKeywordPositions)
                        {
                            // A match that starts inside an earlier, overlapping one is skipped,
                            // so that no text is shown twice.
                            if (pos.Start < lineStart + indexInLine) continue;
                            // Plain text between the current position and this match gets its own
                            // run.
                            if (pos.Start > lineStart + indexInLine)
                            {
                                string beforeKeyword = Transcription.Substring(lineStart + indexInLine, pos.Start - (lineStart + indexInLine));
                                paragraph.Inlines.Add(new Run(beforeKeyword) { Tag = timeStamp });
                            }
                            string keywordText = Transcription.Substring(pos.Start, pos.Length);
                            paragraph.Inlines.Add(new Run(keywordText)
                            {
                                Background = Brushes.Yellow,
                                Tag = timeStamp
                            });
                            // The index moves past the match. For the line 'cat catalog' with
                            // matches (0,3), (4,3) and (4,7) in that order, 'cat' is highlighted,
                            // ' ' stays plain, 'cat' is highlighted, (4,7) is skipped because it
                            // starts before 7, and 'alog' stays plain.
                            indexInLine = pos.Start + pos.Length - lineStart;
                        }
                        if (indexInLine < lineLength)
                        {
                            string afterKeyword = Transcription.Substring(lineStart + indexInLine, lineLength - indexInLine);
                            paragraph.Inlines.Add(new Run(afterKeyword) { Tag = timeStamp });
                        }
                    }
                    else
                    {
                        paragraph.Inlines.Add(new Run(line) { Tag = timeStamp });
                    }
                    paragraph.Inlines.Add(new LineBreak());
                    // The line's own ending is skipped, "\r\n", "\n" or "\r" as ReadLine takes it,
                    // so match positions keep lining up with their lines.
                    currentPosition += lineLength;
                    // For 'ab\r\ncd', the first line ends at 2, and these two steps move to 4,
                    // where 'cd' starts.
                    if (currentPosition < Transcription.Length && Transcription[currentPosition] == '\r') currentPosition++;
                    if (currentPosition < Transcription.Length && Transcription[currentPosition] == '\n') currentPosition++;
                }
            }
            return document;
        }
    }
}
