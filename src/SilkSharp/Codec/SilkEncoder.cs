using System;
using SilkSharp.Audio;

namespace SilkSharp.Codec
{
	/// <summary>
	/// Encodes 16-bit little-endian mono PCM to SILK v3.
	/// </summary>
	public class SilkEncoder
	{
		/// <summary>
		/// The sample rate of the input PCM, in Hz.
		/// </summary>
		public Int32 FS_API { get; set; } = 24000;
		/// <summary>
		/// The highest internal sample rate the encoder may use, in Hz.
		/// </summary>
		public Int32 FS_MaxInternal { get; set; } = 24000;
		/// <summary>
		/// Whether the data starts with the Tencent header byte 0x02 before "#!SILK_V3".
		/// </summary>
		public bool Tencent { get; set; } = false;
		/// <summary>
		/// The target bit rate, in bits per second.
		/// </summary>
		public Int32 Rate { get; set; } = 25000;

		public SilkAudio Encode(Byte[] pcm)
		{
			Int32 result = SilkCodec.silk_encode(pcm, pcm.Length, FS_API, FS_MaxInternal, Rate, Tencent ? 1 : 0, out IntPtr silk, out Int32 silkLength);
			return new SilkAudio(SilkCodec.TakeBuffer(result, silk, silkLength)) { Rate = FS_API };
		}
	}
}
