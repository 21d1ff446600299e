/*
 * Abstract base for audio buffers that hold raw bytes, a sample rate, a loss value passed through
 * Clamp(0, 100) and a format tag; it converts implicitly to its byte array.
 */
using System;

namespace SilkSharp.Audio
{
	public abstract class BaseAudio
	{
		public enum AudioType : Int32
		{
			INVALID = 0,
			S16LE = 1,
			SILKV3 = 2
		}
		protected Int32   _rate = 0,
						  _loss = 0;
		protected Byte[]  _data = new Byte[0];
		protected AudioType _type = AudioType.INVALID;
		public abstract long GetDuration();
		public Int32 Rate { get { return _rate; } set { _rate = value; } }
		public Byte[] Data { get { return _data; } private set { _data = value; } }
		public static implicit operator Byte[](BaseAudio audio) => audio._data;
		public AudioType Type { get { return _type; } }
		public int Loss { get { return _loss; } set { _loss = value.Clamp(0, 100); } }
	}
}
