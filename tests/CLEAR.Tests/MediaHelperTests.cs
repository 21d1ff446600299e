/*
 * Checks MediaHelper's SILK conversions and duration reading against Tone's three-second SILK
 * file. Each output goes to a new uniquely named file in the output folder.
 */
using System;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using Xunit;

namespace CLEAR.Tests
{
	public class MediaHelperTests
	{
		/// <summary>
		/// The "N" format gives 32 hex digits without hyphens, so each call yields a fresh name and
		/// tests do not overwrite each other.
		/// </summary>
		private static string OutputPath(string extension) =>
			Path.Combine(AppContext.BaseDirectory, Guid.NewGuid().ToString("N") + extension);

		[Fact]
		public async Task TranscodeSilkToWav_WritesThePcmUnderAWaveHeader()
		{
			string wav = OutputPath(".wav");
			Assert.True(await MediaHelper.TranscodeSilkToWav(Tone.SilkFile, wav));

			byte[] data = File.ReadAllBytes(wav);
			Assert.Equal("RIFF", Encoding.ASCII.GetString(data, 0, 4));
			// The RIFF size excludes the 8 bytes of "RIFF" and the size field itself.
			Assert.Equal(data.Length - 8, BitConverter.ToInt32(data, 4));
			Assert.Equal("WAVEfmt ", Encoding.ASCII.GetString(data, 8, 8));
			// A 16-byte format chunk is followed by PCM code 1, one channel, 24000 Hz, a byte rate
			// of 24000 × 2 = 48000, a block align of 2 and 16 bits per sample.
			Assert.Equal(16, BitConverter.ToInt32(data, 16));
			Assert.Equal(1, BitConverter.ToInt16(data, 20));
			Assert.Equal(1, BitConverter.ToInt16(data, 22));
			Assert.Equal(24000, BitConverter.ToInt32(data, 24));
			Assert.Equal(48000, BitConverter.ToInt32(data, 28));
			Assert.Equal(2, BitConverter.ToInt16(data, 32));
			Assert.Equal(16, BitConverter.ToInt16(data, 34));
			Assert.Equal("data", Encoding.ASCII.GetString(data, 36, 4));
			// The data size is the file length minus the 44-byte header.
			Assert.Equal(data.Length - 44, BitConverter.ToInt32(data, 40));
			Assert.InRange(MediaHelper.GetMediaDuration(wav).TotalSeconds, 2.95, 3.05);
		}

		[Fact]
		public async Task TranscodeSilkToWav_OfAFileThatIsNotSilk_ReturnsFalse()
		{
			string notSilk = OutputPath(".silk");
			File.WriteAllText(notSilk, "not a SILK file at all");
			Assert.False(await MediaHelper.TranscodeSilkToWav(notSilk, OutputPath(".wav")));
		}

		[Fact]
		public async Task TranscodeSilkToMp3_WritesAnMp3OfTheSameLength()
		{
			string mp3 = OutputPath(".mp3");
			Assert.True(await MediaHelper.TranscodeSilkToMp3(Tone.SilkFile, mp3));
			Assert.InRange(MediaHelper.GetMediaDuration(mp3).TotalSeconds, 2.95, 3.15);
		}

		[Fact]
		public void GetMediaDuration_CountsTheSilkFramesAndIsZeroForAMissingFile()
		{
			Assert.Equal(TimeSpan.FromSeconds(3), MediaHelper.GetMediaDuration(Tone.SilkFile));
			string withoutTencentByte = OutputPath(".silk");
			// Dropping the first byte removes the 0x02, so counting starts after a 9-byte header.
			File.WriteAllBytes(withoutTencentByte, File.ReadAllBytes(Tone.SilkFile)[1..]);
			Assert.Equal(TimeSpan.FromSeconds(3), MediaHelper.GetMediaDuration(withoutTencentByte));
			string endedByMinusOne = OutputPath(".silk");
			// The appended 0xFF 0xFF reads as Int16 -1, which ends the frame count.
			File.WriteAllBytes(endedByMinusOne, [.. File.ReadAllBytes(withoutTencentByte), 0xFF, 0xFF]);
			Assert.Equal(TimeSpan.FromSeconds(3), MediaHelper.GetMediaDuration(endedByMinusOne));
			// This path is never written, so the missing file gives zero.
			Assert.Equal(TimeSpan.Zero, MediaHelper.GetMediaDuration(OutputPath(".mp3")));
		}
	}
}
