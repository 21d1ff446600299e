using System;
using System.IO;
using SilkSharp.Audio;

namespace CLEAR.Tests
{
	/// <summary>
	/// Three seconds of a 440 Hz tone, as 24000 Hz 16-bit mono PCM and as a Tencent SILK file.
	/// </summary>
	public static class Tone
	{
		public static readonly byte[] Pcm = MakePcm();
		public static readonly string SilkFile = WriteSilk();

		private static byte[] MakePcm()
		{
			byte[] pcm = new byte[3 * 24000 * 2];
			for (int i = 0; i < pcm.Length / 2; i++)
				BitConverter.TryWriteBytes(pcm.AsSpan(i * 2), (short)(8000 * Math.Sin(2 * Math.PI * 440 * i / 24000)));
			return pcm;
		}

		private static string WriteSilk()
		{
			string path = Path.Combine(AppContext.BaseDirectory, "tone.silk");
			File.WriteAllBytes(path, new S16LEAudio(Pcm, 24000, 0).GetSilk(true));
			return path;
		}
	}
}
