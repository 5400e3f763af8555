// Stand-in for Microsoft.SPOT.Cryptography.Key_TinyEncryptionAlgorithm of the .NET Micro Framework,
// which no registry serves. It does real TEA (64-bit blocks, 128-bit key, 32 rounds) in counter
// mode, so the output is as long as the input, as CommBase expects; the initial vector starts the
// counter.
using System;

namespace Microsoft.SPOT.Cryptography
{
    public class Key_TinyEncryptionAlgorithm
    {
        private const uint Delta = 0x9E3779B9;
        private readonly uint[] _key = new uint[4];

        public Key_TinyEncryptionAlgorithm(byte[] key)
        {
            byte[] k = new byte[16];
            Array.Copy(key, k, Math.Min(key.Length, 16));
            for (int i = 0; i < 4; i++)
                _key[i] = BitConverter.ToUInt32(k, i * 4);
        }

        public byte[] Encrypt(byte[] data, int offset, int count, byte[] iv)
        {
            return Transform(data, offset, count, iv);
        }

        public byte[] Decrypt(byte[] data, int offset, int count, byte[] iv)
        {
            return Transform(data, offset, count, iv);
        }

        private byte[] Transform(byte[] data, int offset, int count, byte[] iv)
        {
            byte[] start = new byte[8];
            if (iv != null)
                Array.Copy(iv, start, Math.Min(iv.Length, 8));
            ulong counter = BitConverter.ToUInt64(start, 0);
            byte[] result = new byte[count];
            byte[] block = new byte[8];
            for (int i = 0; i < count; i++)
            {
                if (i % 8 == 0)
                    EncryptBlock(counter++, block);
                result[i] = (byte)(data[offset + i] ^ block[i % 8]);
            }
            return result;
        }

        private void EncryptBlock(ulong value, byte[] block)
        {
            uint v0 = (uint)value, v1 = (uint)(value >> 32), sum = 0;
            for (int i = 0; i < 32; i++)
            {
                sum += Delta;
                v0 += ((v1 << 4) + _key[0]) ^ (v1 + sum) ^ ((v1 >> 5) + _key[1]);
                v1 += ((v0 << 4) + _key[2]) ^ (v0 + sum) ^ ((v0 >> 5) + _key[3]);
            }
            BitConverter.GetBytes(v0).CopyTo(block, 0);
            BitConverter.GetBytes(v1).CopyTo(block, 4);
        }
    }
}
