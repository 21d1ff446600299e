/*
 * Holds 16-bit little-endian PCM, taken from bytes or read from a whole file, and encodes it to
 * SILK with SilkEncoder using its own rate.
 */
using System;
using System.IO;
using SilkSharp.Codec;

namespace SilkSharp.Audio
{
	public class S16LEAudio : BaseAudio
	{
		internal S16LEAudio(byte[] data)
		{
			_type = AudioType.S16LE;
			_data = data;
		}

		public S16LEAudio(byte[] data, Int32 rate, Int32 loss)
		{
			_type = AudioType.S16LE;
			_data = data;
			_rate = rate;
			_loss = loss;
		}

		public S16LEAudio(string path, Int32 rate, Int32 loss)
		{
			_type = AudioType.S16LE;
			_rate = rate;
			_loss = loss;
			using FileStream fs = File.OpenRead(path);
			_data = new Byte[fs.Length];
			// A read may return fewer bytes than asked for, so it goes on until the file is in.
			int offset = 0, count;
			while (offset < _data.Length && (count = fs.Read(_data, offset, _data.Length - offset)) > 0)
				offset += count;
		}

		/// <summary>
		/// Two bytes per sample on one channel: 32000 bytes at 16000 Hz give 16000 samples, so 1000
		/// ms; a rate of zero makes the division throw.
		/// </summary>
		public override long GetDuration() => (long)_data.Length / 2 * 1000 / _rate;

		public SilkAudio GetSilk(bool tencent)
		{
			SilkEncoder encoder = new SilkEncoder
			{
				FS_API = _rate,
				FS_MaxInternal = _rate,
				Tencent = tencent,
				Rate = _rate
			};
			return encoder.Encode(_data);
		}
	}
}
