// Replacement for the outside GBHL library, written from this program's calls to it.
namespace GBHL
{
    public class GBFile
    {
        private byte[] buffer;
        private int position = 0;

        public GBFile(byte[] buffer)
        {
            this.buffer = buffer;
        }

        public byte ReadByte(int offset)
        {
            position = offset;
            return ReadByte();
        }

        public byte ReadByte()
        {
            return buffer[position++];
        }

        public void WriteByte(int offset, byte value)
        {
            buffer[offset] = value;
        }
    }
}
