using System;
using System.Threading.Tasks;
using SilkSharp.Audio;

namespace SilkSharp.Codec
{
	/// <summary>
	/// Decodes SILK v3 data, with or without the Tencent header byte, to 16-bit little-endian PCM.
	/// </summary>
	public class SilkDecoder
	{
		/// <summary>
		/// The sample rate of the decoded PCM, in Hz.
		/// </summary>
		public Int32 FS_API { get; set; } = 24000;
		/// <summary>
		/// The packet loss to simulate, in percent.
		/// </summary>
		public float Loss { get; set; } = 0.0f;

		public Task<S16LEAudio> DecodeAsync(Byte[] silk) => Task.Run(() =>
		{
			Int32 result = SilkCodec.silk_decode(silk, silk.Length, FS_API, Loss, out IntPtr pcm, out Int32 pcmLength);
			return new S16LEAudio(SilkCodec.TakeBuffer(result, pcm, pcmLength)) { Rate = FS_API };
		});
	}
}
