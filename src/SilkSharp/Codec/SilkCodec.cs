using System;
using System.Runtime.InteropServices;

namespace SilkSharp.Codec
{
	/// <summary>
	/// The native SILK v3 codec library. Buffers it returns are copied and handed back to it.
	/// </summary>
	internal static class SilkCodec
	{
		[DllImport("silkcodec", CallingConvention = CallingConvention.Cdecl)]
		internal static extern Int32 silk_decode(Byte[] silk, Int32 silkLength, Int32 fsApi, float loss, out IntPtr pcm, out Int32 pcmLength);

		[DllImport("silkcodec", CallingConvention = CallingConvention.Cdecl)]
		internal static extern Int32 silk_encode(Byte[] pcm, Int32 pcmLength, Int32 fsApi, Int32 fsMaxInternal, Int32 bitRate, Int32 tencent, out IntPtr silk, out Int32 silkLength);

		[DllImport("silkcodec", CallingConvention = CallingConvention.Cdecl)]
		internal static extern void silk_free(IntPtr buffer);

		/// <summary>
		/// Copies the buffer a codec call returned and frees it. A nonzero result throws.
		/// </summary>
		internal static Byte[] TakeBuffer(Int32 result, IntPtr buffer, Int32 length)
		{
			if (result != 0)
				throw new InvalidOperationException("The SILK codec failed with code " + result + ".");
			Byte[] data = new Byte[length];
			Marshal.Copy(buffer, data, 0, length);
			silk_free(buffer);
			return data;
		}
	}
}
