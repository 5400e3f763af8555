/*
 * Writes byte arrays and ASCII strings to a stream with a length prefix, and reads them back into
 * buffers of that length. The plain methods use a one-byte length and the "2" methods a two-byte
 * low-then-high length, so data must be read with the same kind of method that wrote it.
 */
using System.IO;
using System.Text;

namespace Velvodor.OCPP16
{
    public static class StreamExtensions
    {
        public static byte[] ReadBytes(this Stream stream)
        {
            // One byte gives a length from 0 to 255.
            int length = stream.ReadByte();

            byte[] buffer = new byte[length];

            // A single Read may return fewer bytes than requested, so reading repeats until the
            // buffer is full or the stream ends. Any shortfall at end of stream stays zero.
            stream.ReadAtLeast(buffer, length, throwOnEndOfStream: false);

            return buffer;
        }
        public static byte[] ReadBytes2(this Stream stream)
        {
            int low = stream.ReadByte();
            int high = stream.ReadByte();

            // For example, bytes 44 then 1 give 44 + 256 × 1 = 300.
            int length = low + 256 * high;
            byte[] buffer = new byte[length];

            stream.ReadAtLeast(buffer, length, throwOnEndOfStream: false);

            return buffer;
        }

        public static string ReadString(this Stream stream)
        {
            byte[] bytes = ReadBytes(stream);

            if (bytes.Length > 0) return Encoding.ASCII.GetString(bytes);
            else return string.Empty;
        }
        public static string ReadString2(this Stream stream)
        {
            byte[] bytes = ReadBytes2(stream);

            if (bytes.Length > 0) return Encoding.ASCII.GetString(bytes);
            else return string.Empty;
        }

        public static void WriteBytes(this Stream stream, byte[] bytes3)
        {
            // The cast keeps only the low eight bits, so only arrays of up to 255 bytes read back
            // intact through ReadBytes.
            stream.WriteByte((byte)bytes3.Length);
            stream.Write(bytes3, 0, bytes3.Length);
        }
        public static void WriteBytes2(this Stream stream, byte[] bytes3)
        {
            // as 2 byte length information from low to high byte
            byte low = (byte)(bytes3.Length % 256);
            // For example, a 300-byte array gives low 44 and high 1, so up to 65535 bytes fit.
            byte high = (byte)(bytes3.Length / 256);

            stream.WriteByte(low);
            stream.WriteByte(high);

            stream.Write(bytes3, 0, bytes3.Length);
        }

        public static void WriteString(this Stream stream, string value)
        {
            byte[] bytes3;

            // Null and empty both write a zero length, which ReadString reads back as an empty
            // string, and non-ASCII characters are encoded as '?'.
            if ((value != null) && (value.Length > 0)) bytes3 = Encoding.ASCII.GetBytes(value);
            else bytes3 = new byte[0];

            WriteBytes(stream, bytes3);
        }
        public static void WriteString2(this Stream stream, string value)
        {
            byte[] bytes3;

            if ( !string.IsNullOrEmpty(value) ) bytes3 = Encoding.ASCII.GetBytes(value);
            else bytes3 = new byte[0];

            WriteBytes2(stream, bytes3);
        }
    }
}
