using System;

namespace SilkSharp.Audio
{
	public class SilkAudio : BaseAudio
	{
		internal SilkAudio(byte[] data)
		{
			_type = AudioType.SILKV3;
			_data = data;
		}

		/// <summary>
		/// Counts the frames after the "#!SILK_V3" header, each led by a 16-bit little-endian byte
		/// count and lasting 20 ms.
		/// </summary>
		public override long GetDuration()
		{
			int position = _data.Length > 0 && _data[0] == 0x02 ? 10 : 9;
			long frames = 0;
			while (position + 2 <= _data.Length)
			{
				Int16 frameSize = BitConverter.ToInt16(_data, position);
				// A negative count ends the stream.
				if (frameSize < 0)
					break;
				position += 2 + frameSize;
				frames++;
			}
			return frames * 20;
		}
	}
}
