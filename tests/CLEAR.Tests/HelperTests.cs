/*
 * Theories on Helper's command parsing. A quoted path is read up to its closing quote, and an
 * unquoted one up to the first whitespace. Replacing the executable quotes the new path and keeps
 * the text after the old one.
 */
using Xunit;

namespace CLEAR.Tests
{
	/// <summary>
	/// The rule behind the settings dialog's "..." buttons and the transcriber check.
	/// </summary>
	public class HelperTests
	{
		[Theory]
		[InlineData("\"C:\\My Tools\\whisper.exe\" -f {FileName}", "C:\\My Tools\\whisper.exe")]
		[InlineData("  whisper.exe -f {FileName}", "whisper.exe")]
		[InlineData("whisper.exe", "whisper.exe")]
		[InlineData("   ", "")]
		[InlineData("\"C:\\My Tools\\whisper.exe -f", "C:\\My Tools\\whisper.exe -f")]
		public void ExtractCommandExecutable_FindsThePathBeforeTheArguments(string command, string expected)
		{
			Assert.Equal(expected, Helper.ExtractCommandExecutable(command));
		}

		[Theory]
		[InlineData("\"C:\\Old\\a.exe\" -f {FileName}", "\"D:\\New Tools\\b.exe\" -f {FileName}")]
		[InlineData("a.exe\t-f {FileName}", "\"D:\\New Tools\\b.exe\"\t-f {FileName}")]
		[InlineData("a.exe", "\"D:\\New Tools\\b.exe\"")]
		[InlineData("", "\"D:\\New Tools\\b.exe\"")]
		[InlineData("\"C:\\Old\\a.exe -f {FileName}", "\"D:\\New Tools\\b.exe\"")]
		public void ReplaceCommandExecutable_QuotesTheNewPathAndKeepsTheArguments(string command, string expected)
		{
			Assert.Equal(expected, Helper.ReplaceCommandExecutable(command, "D:\\New Tools\\b.exe"));
		}
	}
}
