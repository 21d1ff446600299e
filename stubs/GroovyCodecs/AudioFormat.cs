// Stand-in for GroovyCodecs (no registry serves it): the PCM format Mp3Encoder reads.
namespace GroovyCodecs.Types
{
    public class AudioFormat
    {
        public int SampleRate { get; set; }
        public int Channels { get; set; }
        public int BitsPerSample { get; set; }
        public bool BigEndian { get; set; }
        public bool IsFloatingPoint { get; set; }
    }
}
