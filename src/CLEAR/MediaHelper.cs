/*
 * Converts SILK audio into MP3 or WAV files and reads the play length of media files. Both
 * converters decode the whole SILK file into 16-bit little-endian mono PCM in memory. The MP3 path
 * passes that PCM through an MP3 encoder, and the WAV path puts a hand-written RIFF header in
 * front of it. Each converter reports success as a bool and turns exceptions into a debug message.
 * Duration lookup sends .silk files to a frame counter and all other files to TagLib.
 */
using GroovyCodecs.Mp3;
using GroovyCodecs.Types;
using SilkSharp.Audio;
using SilkSharp.Codec;
using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using TagLib;
using File = System.IO.File;

namespace CLEAR
{
    public class MediaHelper
    {
        public static async Task<bool> TranscodeSilkToMp3(string silkFilePath, string mp3OutputPath)
        {
            try
            {
                var decoder = new SilkDecoder
                {
                    FS_API = 24000,
                    Loss = 0.0f,
                };

                // The file is read whole and decoded in one call, so memory use grows with file
                // size; sourceFormat below must describe this PCM: 24000 Hz, one channel, 16-bit
                // little-endian integer samples.
                S16LEAudio pcmAudio = await decoder.DecodeAsync(File.ReadAllBytes(silkFilePath));

                AudioFormat sourceFormat = new AudioFormat
                {
                    SampleRate = 24000,
                    Channels = 1,
                    BitsPerSample = 16,
                    BigEndian = false,
                    IsFloatingPoint = false
                };

                Mp3Encoder mp3Encoder = new Mp3Encoder(sourceFormat, 128, 3, 2, true);

                // The output buffer is sized to the PCM byte count and reused for the flush below;
                // all PCM goes through a single EncodeBuffer call.
                byte[] encodedBuffer = new byte[pcmAudio.Data.Length];
                using (FileStream mp3FileStream = new FileStream(mp3OutputPath, FileMode.Create, FileAccess.Write))
                {
                    int encodedLength = mp3Encoder.EncodeBuffer(pcmAudio.Data, 0, pcmAudio.Data.Length, encodedBuffer);
                    mp3FileStream.Write(encodedBuffer, 0, encodedLength);

                    // EncodeFinish writes whatever the encoder still holds into the same buffer; a
                    // zero length means nothing is left to write.
                    int flushLength = mp3Encoder.EncodeFinish(encodedBuffer);
                    if (flushLength > 0)
                    {
                        mp3FileStream.Write(encodedBuffer, 0, flushLength);
                    }

                    mp3Encoder.Close();
                }

                return true;
            }
            catch (Exception ex)
            {
                // Any failure, from a missing input to a decoder error, returns false instead of
                // throwing, and the message goes only to debug output.
                Debug.WriteLine("Error during transcoding: " + ex.Message);
                return false;
            }
        }


        public static async Task<bool> TranscodeSilkToWav(string silkFilePath, string wavOutputPath)
        {
            try
            {
                var decoder = new SilkDecoder
                {
                    FS_API = 24000,
                    Loss = 0.0f,
                };
                S16LEAudio pcmAudio = await decoder.DecodeAsync(File.ReadAllBytes(silkFilePath));
                using (FileStream fs = new FileStream(wavOutputPath, System.IO.FileMode.Create, FileAccess.Write))
                using (BinaryWriter writer = new BinaryWriter(fs))
                {
                    // The header uses the decoder's reported rate rather than a fixed 24000, with
                    // one channel of 16-bit samples; the PCM bytes follow the header unchanged.
                    WriteWavHeader(writer, pcmAudio.Data.Length, pcmAudio.Rate, 1, 16);
                    writer.Write(pcmAudio.Data);
                }
            }
            catch (Exception ex)
            {
                Debug.WriteLine("Error: " + ex.Message);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Writes the 44-byte canonical PCM WAV header: RIFF size, a 16-byte fmt chunk with format
        /// code 1 for integer PCM, then the data chunk size. BinaryWriter writes the integers
        /// little-endian, as WAV requires, and the ASCII tags one byte per char.
        /// </summary>
        private static void WriteWavHeader(BinaryWriter writer, int dataLength, int sampleRate, short channels, short bitsPerSample)
        {
            // For 24000 Hz mono 16-bit audio, byteRate = 24000 * 1 * 16 / 8 = 48000 bytes per
            // second and blockAlign = 2 bytes per sample frame.
            int byteRate = sampleRate * channels * bitsPerSample / 8;
            short blockAlign = (short)(channels * bitsPerSample / 8);
            // The RIFF size counts everything after its own field: 4 bytes for WAVE, 24 for the
            // fmt chunk, 8 for the data header, plus the data, so 48000 data bytes give 48036.
            int fileSize = 36 + dataLength;
            writer.Write("RIFF".ToCharArray());
            writer.Write(fileSize);
            writer.Write("WAVE".ToCharArray());
            writer.Write("fmt ".ToCharArray());
            writer.Write(16);
            writer.Write((short)1);
            writer.Write(channels);
            writer.Write(sampleRate);
            writer.Write(byteRate);
            writer.Write(blockAlign);
            writer.Write(bitsPerSample);
            writer.Write("data".ToCharArray());
            writer.Write(dataLength);
        }

        public static TimeSpan GetMediaDuration(string filePath)
        {
            try
            {
                // SILK is detected by extension only, case-insensitively; every other type goes to
                // TagLib.
                if (Path.GetExtension(filePath).ToLower() == ".silk")
                {
                    return GetSilkDuration(filePath);
                }
                using (var file = TagLib.File.Create(filePath))
                {
                    return file.Properties.Duration;
                }
            }
            catch
            {
                // Any failure, including an unreadable file, an unknown format or a malformed SILK
                // stream, yields zero rather than an exception.
                return TimeSpan.Zero;
            }
        }

        public static TimeSpan GetSilkDuration(string silkFilePath)
        {
            using (FileStream fs = new FileStream(silkFilePath, FileMode.Open, FileAccess.Read))
            {
                using (BinaryReader br = new BinaryReader(fs))
                {
                    // The first ten characters are searched for the tag, so a few bytes before it
                    // are tolerated; a file without the tag is reported as zero length.
                    string silkHeader = new string(br.ReadChars(10));
                    if (silkHeader.Contains("#!SILK_V3"))
                    {
                        // Moves to just past the 9-character tag, where the first frame's length
                        // field starts.
                        fs.Seek(silkHeader.IndexOf("#!SILK_V3", StringComparison.Ordinal) + 9, SeekOrigin.Begin);
                        int frameDurationMilliseconds = 20;
                        int frameCount = 0;
                        while (fs.Position < fs.Length)
                        {
                            // Each frame is led by its byte count, a 16-bit little-endian number. A
                            // count of -1 ends the file, as the SILK SDK's encoder writes it.
                            int frameSize = br.ReadInt16();
                            if (frameSize < 0) break;
                            fs.Seek(frameSize, SeekOrigin.Current);
                            frameCount++;
                        }
                        // Every frame counts as 20 ms, so 150 frames give 3000 ms. A truncated
                        // final length field makes ReadInt16 throw, and this method passes that
                        // exception to its caller.
                        return TimeSpan.FromMilliseconds(frameCount * frameDurationMilliseconds);
                    }
                }
            }
            return TimeSpan.Zero;
        }
    }
}
