/*
 * Runs CliHelper.StartProcess on shell commands and collects each event into a Run record. It then
 * checks the transcript, the progress values, the error and the stdout lines. The static
 * constructor prepends the output folder to PATH and writes the recognizer lines that TimedLines
 * prints with cat. Tests set the shared Settings.Default.ShowTimestamps before every run whose
 * transcript depends on it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using CLEAR.Properties;
using Xunit;

namespace CLEAR.Tests
{
	/// <summary>
	/// Runs CliHelper through the stand-ins for cmd.exe and kernel32.dll, which lie beside this
	/// assembly, with commands whose output the test chooses.
	/// </summary>
	public class CliHelperTests
	{
		private static readonly string TimedLinesFile = Path.Combine(AppContext.BaseDirectory, "the recognizer's timed lines.txt");
		private static readonly string TimedLines = $"cat \"{TimedLinesFile}\"";

		static CliHelperTests()
		{
			// Prepending puts executables in the output folder ahead of any others with the same
			// name.
			Environment.SetEnvironmentVariable("PATH", AppContext.BaseDirectory + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
			File.WriteAllText(TimedLinesFile, Lines("Detected language en with probability 0.97",
				"[00:00.000 --> 00:01.500] hello", "[00:01.500 --> 00:03.000] world"));
		}

		private class Run
		{
			public string Transcript;
			public string Error;
			public readonly List<double> Progress = new List<double>();
			public readonly List<string> Stdout = new List<string>();
		}

		/// <summary>
		/// durationSeconds becomes the TimeSpan passed to StartProcess; 0 is used for the run
		/// without a duration.
		/// </summary>
		private static async Task<Run> RunAsync(string command, double durationSeconds)
		{
			CliHelper cliHelper = new CliHelper();
			Run run = new Run();
			cliHelper.OnCompleted += (_, transcript) => run.Transcript = transcript;
			cliHelper.OnError += (_, error) => run.Error = error;
			cliHelper.OnProgress += (_, progress) => run.Progress.Add(progress);
			cliHelper.OnStdoutLineReceived += (_, line) => run.Stdout.Add(line);
			await cliHelper.StartProcess(command, TimeSpan.FromSeconds(durationSeconds));
			return run;
		}

		/// <summary>
		/// Every line, the last included, ends with Environment.NewLine, matching the transcripts
		/// and errors compared against it.
		/// </summary>
		private static string Lines(params string[] lines) => string.Join(Environment.NewLine, lines) + Environment.NewLine;

		[Fact]
		public async Task StartProcess_WithADuration_KeepsTheTimedLinesAndReportsTheirProgress()
		{
			Settings.Default.ShowTimestamps = false;
			Run run = await RunAsync(TimedLines, 3);
			Assert.Equal(Lines("hello", "world"), run.Transcript);
			// The timed lines start at 0 s and 1.5 s of 3 s, which gives 0% and 50%.
			Assert.Equal(new[] { 0.0, 50.0 }, run.Progress);
			Assert.Null(run.Error);

			Settings.Default.ShowTimestamps = true;
			run = await RunAsync(TimedLines, 3);
			Assert.Equal(Lines("[00:00.000 --> 00:01.500] hello", "[00:01.500 --> 00:03.000] world"), run.Transcript);
		}

		[Fact]
		public async Task StartProcess_WithoutADuration_KeepsEveryLine()
		{
			// With a zero duration no progress is reported, and untimed lines are kept as they
			// are.
			Run run = await RunAsync("printf 'first\\nsecond\\n'", 0);
			Assert.Equal(Lines("first", "second"), run.Transcript);
			Assert.Empty(run.Progress);
		}

		[Fact]
		public async Task StartProcess_ExitingNonzeroAfterACompletedTranscript_StillCompletes()
		{
			Settings.Default.ShowTimestamps = false;
			Run run = await RunAsync("printf '[00:00.000 --> 00:01.000] hi\\nOPERATION FINISHED IN: 2s\\n'; exit 3", 1);
			Assert.Equal(Lines("hi"), run.Transcript);
			Assert.Null(run.Error);
			// The nonzero exit is noted as the last stdout line instead of being raised as an
			// error.
			Assert.Equal("Transcription process exited with code 3, but a completed transcript was detected.", run.Stdout[^1]);
		}

		[Fact]
		public async Task StartProcess_ExitingNonzeroWithoutATranscript_RaisesTheStderrTextCleaned()
		{
			// Stderr carries ANSI color escapes and a spinner character. The expected error drops
			// both, leaving two spaces where the spinner stood.
			Run run = await RunAsync("printf 'Operation finished in: 2s\\n'; printf '\\033[31mno model\\033[0m ⠋ found\\n' >&2; exit 2", 1);
			Assert.Null(run.Transcript);
			Assert.Equal(Lines("no model  found"), run.Error);
		}
	}
}
