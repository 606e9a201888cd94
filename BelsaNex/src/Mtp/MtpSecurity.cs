using System.Security.Cryptography;

namespace BelsaNex.Mtp
{
    /// <summary>
    /// Encryption of the MTP connection with the file-share key (HwSessionUtil.getTransAesKey).
    /// Scheme, the same on both ends: AES in CTR mode over the whole TCP byte stream from the
    /// first byte after connect, each direction on its own keystream; the container framing is
    /// unchanged. Counter block: 16 bytes, byte 0 = direction (0: PC to phone, 1: phone to PC),
    /// bytes 8..15 = block number, big-endian, from 0 on each connection. Keystream block =
    /// AES-ECB(key, counter block); data = plain XOR keystream. The PC encrypts with the encrypt
    /// key and decrypts with the decrypt key (the two are the same key today).
    /// </summary>
    static class MtpSecurity
    {
        private static byte[] sEncryptKey;
        private static byte[] sDecryptKey;

        public static void Init(byte[] encrypt, byte[] decrypt)
        {
            sEncryptKey = encrypt;
            sDecryptKey = decrypt;
        }

        /// <summary>The cipher for what this PC sends.</summary>
        public static Cipher Encryptor()
        {
            return new Cipher(sEncryptKey, 0);
        }

        /// <summary>The cipher for what this PC receives.</summary>
        public static Cipher Decryptor()
        {
            return new Cipher(sDecryptKey, 1);
        }

        /// <summary>One direction's keystream; Transform en- or decrypts in place, in stream order.</summary>
        internal sealed class Cipher
        {
            private readonly ICryptoTransform mAes;
            private readonly byte[] mCounter = new byte[16];
            private readonly byte[] mKeystream = new byte[16];
            private ulong mBlock;
            private int mUsed = 16;

            public Cipher(byte[] key, byte direction)
            {
                Aes aes = Aes.Create();
                aes.Mode = CipherMode.ECB;
                aes.Padding = PaddingMode.None;
                aes.Key = key;
                mAes = aes.CreateEncryptor();
                mCounter[0] = direction;
            }

            public void Transform(byte[] data, int offset, int length)
            {
                for (int i = offset; i < offset + length; i++)
                {
                    if (mUsed == 16)
                    {
                        for (int b = 0; b < 8; b++)
                            mCounter[15 - b] = (byte)(mBlock >> (8 * b));
                        mBlock++;
                        mAes.TransformBlock(mCounter, 0, 16, mKeystream, 0);
                        mUsed = 0;
                    }
                    data[i] ^= mKeystream[mUsed++];
                }
            }
        }
    }
}
