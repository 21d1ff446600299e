// Stand-in for GroovyCodecs' MP3 encoder (no registry serves it): hands the encoding on to LAME,
// libmp3lame (Debian's libmp3lame-dev), through DllImport. It takes 16-bit integer PCM only.
using System;
using System.Runtime.InteropServices;
using GroovyCodecs.Types;

namespace GroovyCodecs.Mp3
{
    public class Mp3Encoder
    {
        private const string Lame = "libmp3lame";
        // LAME's vbr_default.
        private const int VbrDefault = 4;

        private readonly AudioFormat format;
        private IntPtr flags;

        /// <param name="channelMode">LAME's MPEG mode: 0 stereo, 1 joint stereo, 3 mono.</param>
        /// <param name="quality">LAME's algorithm quality, 0 (best) to 9 (fastest).</param>
        /// <param name="vbr">Variable bit rate with LAME's default method, else constant bitRate.</param>
        public Mp3Encoder(AudioFormat format, int bitRate, int channelMode, int quality, bool vbr)
        {
            if (format.BitsPerSample != 16 || format.IsFloatingPoint)
                throw new NotSupportedException("Only 16-bit integer PCM can be encoded.");
            this.format = format;
            flags = lame_init();
            lame_set_in_samplerate(flags, format.SampleRate);
            lame_set_num_channels(flags, format.Channels);
            lame_set_brate(flags, bitRate);
            lame_set_mode(flags, channelMode);
            lame_set_quality(flags, quality);
            lame_set_VBR(flags, vbr ? VbrDefault : 0);
            if (lame_init_params(flags) < 0)
                throw new ArgumentException("LAME does not take these encoder settings.");
        }

        /// <summary>
        /// Encodes length bytes of PCM from offset and returns the number of MP3 bytes written to
        /// output.
        /// </summary>
        public int EncodeBuffer(byte[] input, int offset, int length, byte[] output)
        {
            short[] samples = new short[length / 2];
            for (int i = 0; i < samples.Length; i++)
            {
                int at = offset + i * 2;
                samples[i] = format.BigEndian
                    ? (short)(input[at] << 8 | input[at + 1])
                    : (short)(input[at + 1] << 8 | input[at]);
            }
            int written = format.Channels == 2
                ? lame_encode_buffer_interleaved(flags, samples, samples.Length / 2, output, output.Length)
                : lame_encode_buffer(flags, samples, samples, samples.Length, output, output.Length);
            return Checked(written);
        }

        /// <summary>
        /// Writes the MP3 bytes still held in the encoder to output and returns their number.
        /// </summary>
        public int EncodeFinish(byte[] output) => Checked(lame_encode_flush(flags, output, output.Length));

        public void Close()
        {
            if (flags != IntPtr.Zero)
                lame_close(flags);
            flags = IntPtr.Zero;
        }

        private static int Checked(int written)
        {
            if (written < 0)
                throw new InvalidOperationException("LAME failed with code " + written + ".");
            return written;
        }

        [DllImport(Lame)] private static extern IntPtr lame_init();
        [DllImport(Lame)] private static extern int lame_set_in_samplerate(IntPtr flags, int rate);
        [DllImport(Lame)] private static extern int lame_set_num_channels(IntPtr flags, int channels);
        [DllImport(Lame)] private static extern int lame_set_brate(IntPtr flags, int bitRate);
        [DllImport(Lame)] private static extern int lame_set_mode(IntPtr flags, int mode);
        [DllImport(Lame)] private static extern int lame_set_quality(IntPtr flags, int quality);
        [DllImport(Lame)] private static extern int lame_set_VBR(IntPtr flags, int vbrMode);
        [DllImport(Lame)] private static extern int lame_init_params(IntPtr flags);
        [DllImport(Lame)] private static extern int lame_encode_buffer(IntPtr flags, short[] left, short[] right, int samples, byte[] mp3, int mp3Size);
        [DllImport(Lame)] private static extern int lame_encode_buffer_interleaved(IntPtr flags, short[] pcm, int samples, byte[] mp3, int mp3Size);
        [DllImport(Lame)] private static extern int lame_encode_flush(IntPtr flags, byte[] mp3, int mp3Size);
        [DllImport(Lame)] private static extern int lame_close(IntPtr flags);
    }
}
