/*
 * Round-trips Tone's PCM through GetSilk(true) and SilkDecoder, and checks that non-SILK input
 * makes the codec throw.
 */
using System;
using System.Text;
using System.Threading.Tasks;
using SilkSharp.Audio;
using SilkSharp.Codec;
using Xunit;

namespace CLEAR.Tests
{
	public class SilkSharpTests
	{
		[Fact]
		public async Task GetSilk_ThenDecodeAsync_GivesBackPcmOfTheSameLength()
		{
			SilkAudio silk = new S16LEAudio(Tone.Pcm, 24000, 0).GetSilk(true);
			Assert.Equal("\u0002#!SILK_V3", Encoding.ASCII.GetString(silk.Data, 0, 10));
			// 3000 ms is 150 frames of 20 ms.
			Assert.Equal(3000, silk.GetDuration());

			S16LEAudio pcm = await new SilkDecoder { FS_API = 24000 }.DecodeAsync(silk);
			Assert.Equal(24000, pcm.Rate);
			// A margin of 960 bytes is 480 samples, which is 20 ms at 24000 Hz, one frame.
			Assert.InRange(pcm.Data.Length, Tone.Pcm.Length - 960, Tone.Pcm.Length + 960);
		}

		[Fact]
		public async Task DecodeAsync_OfBytesThatAreNotSilk_Throws()
		{
			// The codec's nonzero result makes TakeBuffer throw inside Task.Run, and awaiting the
			// task rethrows it.
			await Assert.ThrowsAsync<InvalidOperationException>(
				() => new SilkDecoder().DecodeAsync(Encoding.ASCII.GetBytes("not a SILK file at all")));
		}
	}
}
