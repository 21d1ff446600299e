/*
 * Runs a command line through cmd.exe and streams its UTF-8 stdout and stderr line by line to
 * subscribers, while building a transcript from timestamped output. StartProcess connects both
 * streams to the line handlers, awaits exit, and then raises OnCompleted or OnError based on the
 * exit code and the collected output. DetectTranscriptionOutput raises OnProgress from each
 * segment's start time measured against the total duration. StopProcess kills the cmd.exe process
 * and its descendants only while the process is still held and running.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.Management;
using System.Text;
using System.Threading.Tasks;
using System.Text.RegularExpressions;
using System.Runtime.InteropServices;
using CLEAR.Properties;

namespace CLEAR
{
	public class CliHelper
	{
		private StringBuilder stdoutBuffer = new StringBuilder();
		private StringBuilder stderrBuffer = new StringBuilder();
		private StringBuilder transcriptionTextBuilder = new StringBuilder();
		private Process process;
		private int cmdProcessId;
		/// <summary>
		/// Length of the input in seconds; when zero or less, no progress is reported and every
		/// stdout line goes into the transcript unparsed.
		/// </summary>
		private double totalDurationSeconds;

		[DllImport("kernel32.dll", SetLastError = true)]
		static extern bool SetConsoleOutputCP(uint wCodePageID);


		[DllImport("kernel32.dll", SetLastError = true)]
		static extern bool SetConsoleCP(uint wCodePageID);

		public event EventHandler<string> OnStdoutLineReceived;
		public event EventHandler<string> OnStderrLineReceived;
		public event EventHandler<string> OnCompleted;
		public event EventHandler<string> OnError;
		public event EventHandler<double> OnProgress;

		public async Task StartProcess(string command, TimeSpan totalDuration)
		{
			SetConsoleCodePageToUtf8();  // Call the UTF-8 setter function

			// Store the total duration in seconds
			totalDurationSeconds = totalDuration.TotalSeconds;

			// /d skips cmd's AutoRun commands and /c ends cmd after the line; chcp 65001 switches
			// that console to UTF-8, its message is discarded, and the command runs after the &.
			ProcessStartInfo startInfo = new ProcessStartInfo
			{
				FileName = "cmd.exe",
				Arguments = "/d /c chcp 65001>nul & " + command,
				UseShellExecute = false,
				RedirectStandardOutput = true,
				RedirectStandardError = true,
				StandardOutputEncoding = Encoding.UTF8,
				StandardErrorEncoding = Encoding.UTF8,
				CreateNoWindow = true,
				WindowStyle = ProcessWindowStyle.Hidden,
			};

			startInfo.EnvironmentVariables["PYTHONIOENCODING"] = "utf-8";

			process = new Process { StartInfo = startInfo };
			// These handlers run on reader threads, not on the caller's thread; a null Data
			// becomes empty and is then dropped by the line handlers.
			process.OutputDataReceived += (sender, e) => ProcessStdoutLine(e.Data ?? "");
			process.ErrorDataReceived += (sender, e) => ProcessStderrLine(e.Data ?? "");

			process.Start();
			cmdProcessId = process.Id;

			process.BeginErrorReadLine();
			process.BeginOutputReadLine();

			// Waiting on a pool thread keeps the caller free; the parameterless WaitForExit also
			// waits for redirected output to end, so the buffers are complete when ProcessExited
			// reads them.
			await Task.Run(() => process.WaitForExit());
			ProcessExited();
			// Released once its result is read; StopProcess then finds no process to stop.
			process.Dispose();
			process = null;
		}

		public void StopProcess()
		{
			KillProcessTree(cmdProcessId);
		}

		private void KillProcessTree(int pid)
		{
			if (process != null && !process.HasExited)
			{
				// Children are found through WMI by parent id and killed first through the
				// recursion, so each parent is killed only after its descendants.
				using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(
					"SELECT ProcessId FROM Win32_Process WHERE ParentProcessId=" + pid))
				using (ManagementObjectCollection collection = searcher.Get())
				{
					foreach (ManagementObject mo in collection)
					{
						uint childPid = (uint)mo["ProcessId"];
						KillProcessTree((int)childPid);
					}
				}

				try
				{
					Process proc = Process.GetProcessById(pid);
					proc.Kill();
				}
				catch (Exception ex)
				{
					string errorMessage = ("Error stopping process: " + ex.Message);
					// Output lines may be arriving on a reader thread at the same time.
					lock (stdoutBuffer) stdoutBuffer.AppendLine(errorMessage);
					OnStdoutLineReceived?.Invoke(this, errorMessage);
				}
			}
		}

		private void ProcessStdoutLine(string line)
		{
			if (!string.IsNullOrEmpty(line))
			{
				lock (stdoutBuffer) stdoutBuffer.AppendLine(line);
				OnStdoutLineReceived?.Invoke(this, line);
				DetectTranscriptionOutput(line);
			}
		}

		private void ProcessStderrLine(string line)
		{
			if (!string.IsNullOrEmpty(line))
			{
				// Escape codes, control characters and braille spinner glyphs are stripped so that
				// progress-bar output reads as plain text.
				line = RemoveEscapeSequencesAndBraille(line);
				stderrBuffer.AppendLine(line);
				OnStderrLineReceived?.Invoke(this, line);
			}
		}

		private void ProcessExited()
		{
			string transcript = transcriptionTextBuilder.ToString();
			bool hasTranscript = !string.IsNullOrWhiteSpace(transcript);
			bool sawCompletion = stdoutBuffer.ToString().IndexOf("Operation finished in:", StringComparison.OrdinalIgnoreCase) >= 0;

			// A nonzero exit still counts as success when a transcript was collected and stdout
			// contains the completion message.
			if (process.ExitCode == 0 || (hasTranscript && sawCompletion))
			{
				if (process.ExitCode != 0)
				{
					string warning = $"Transcription process exited with code {process.ExitCode}, but a completed transcript was detected.";
					stdoutBuffer.AppendLine(warning);
					OnStdoutLineReceived?.Invoke(this, warning);
				}
				OnCompleted?.Invoke(this, transcript);
			}
			else
			{
				// Handle error state
				OnError?.Invoke(this, stderrBuffer.ToString());
			}
		}

		private void DetectTranscriptionOutput(string line)
		{
			if(totalDurationSeconds > 0)
			{
				// Unified regex to capture various forms of timestamps
				Regex timestampRegex = new Regex(@"\[(\d{2}:)?(\d{2}):(\d{2}\.\d{3}) --> (\d{2}:)?(\d{2}):(\d{2}\.\d{3})\]\s*(.*)");
				// Matches lines such as [01:02:03.500 --> 01:02:05.000] text, with hours optional;
				// group 7 holds the text, and stdout lines that don't match are left out of the
				// transcript.
				Match timestampMatch = timestampRegex.Match(line);

				if (timestampMatch.Success)
				{
					string transcriptionLine = timestampMatch.Groups[7].Value;
					if (Settings.Default.ShowTimestamps)
						transcriptionTextBuilder.AppendLine(line);
					else
						transcriptionTextBuilder.AppendLine(transcriptionLine);  // Only append transcription line

					// Extract and process the relevant group
					double currentTimeInSeconds = ConvertToSeconds(timestampMatch.Groups[1].Value, timestampMatch.Groups[2].Value, timestampMatch.Groups[3].Value);
					// Progress uses the segment start: [01:02:03.500 --> ...] gives 3600 + 120 +
					// 3.5 = 3723.5 s, which against a 7447 s total gives 50.
					double progress = (currentTimeInSeconds / totalDurationSeconds) * 100;
					OnProgress?.Invoke(this, progress);
				}
			}
			else
			{
				// With no known duration, every nonempty stdout line is kept exactly as received.
				transcriptionTextBuilder.AppendLine(line);
			}
		}

		private double ConvertToSeconds(string hours, string minutes, string seconds)
		{
			// Default to "0" if the strings are empty
			if(string.IsNullOrEmpty(hours)) hours = "0";
			if(string.IsNullOrEmpty(minutes)) minutes = "0";
			if(string.IsNullOrEmpty(seconds)) seconds = "0";

			// Strip any colons from the minute and second strings
			hours = hours.Replace(":", "");
			// The optional hours group arrives with its colon, such as "01:", so the colon is
			// removed before parsing; invariant culture keeps the dot as the decimal separator.
			minutes = minutes.Replace(":", "");
			seconds = seconds.Replace(":", "");

			// Convert to seconds
			return double.Parse(hours, CultureInfo.InvariantCulture) * 3600 + // hours to seconds
				   double.Parse(minutes, CultureInfo.InvariantCulture) * 60 + // minutes to seconds
				   double.Parse(seconds, CultureInfo.InvariantCulture);  // seconds remain the same
		}

		private string RemoveEscapeSequencesAndBraille(string input)
		{
			// Decimal escape sequences	27, 91
			// Decimal for actual escape sequence (no UTF-8 support)	27, 91, 63, 50, 53, 108
			// Unicode braille patterns	U+2801 to U+28FF
			// Regex to match ANSI escape sequences and Unicode braille characters
			string pattern = @"(\x1B\[([0-9]{1,2}(;[0-9]{1,2})?)?[mGKHF]|\u001B\[\?25[hl]|[\x00-\x1F]|[⠁-⣿])";
			return Regex.Replace(input, pattern, string.Empty);
		}

		private void SetConsoleCodePageToUtf8()
		{
			SetConsoleOutputCP(65001); // UTF-8 code page
			SetConsoleCP(65001);
		}
	}
}
