/*
 * Encrypts and decrypts bytes, strings and streams with Rijndael in CBC mode, using a 256-bit
 * block and a 256-bit key. The key is the SHA-256 hash of a key string encoded as Windows-1251,
 * and the IV is the SHA-256 hash of that key. The same key string therefore always gives the same
 * key and IV, so two instances built from the same string can read each other's output. The
 * byte-array methods put a 4-byte length in front of the plaintext and return null if anything
 * fails. The stream methods wrap a caller's stream and add no length prefix.
 */
using System;
using System.Text;
using System.Security.Cryptography;
using System.IO;

namespace HttpCommander
{
    public class Cryptor
    {
        /// <summary>
        /// Both fields hold 32 bytes from SHA-256, which is the size a 256-bit key and a 256-bit
        /// block IV need.
        /// </summary>
        byte[] iv;
        byte[] key;
        /// <summary>
        /// One hash object is shared by all instances, and GetHash locks it because a HashAlgorithm
        /// instance cannot be used by several threads at the same time.
        /// </summary>
        static SHA256 sha256 = SHA256.Create();

        /// <summary>
        /// Every instance made with this constructor uses the same built-in key string, and
        /// ProtectString relies on that.
        /// </summary>
        public Cryptor()
            : this("ABC4E59E-7817-43b0-AFCD-FAED0D4BA43A")
        {
        }

        public Cryptor(string key)
        {
            this.key = GetHash(Encoding.GetEncoding("Windows-1251").GetBytes(key));
            this.iv = GetHash(this.key);
        }

        /// <summary>
        /// Overwrites both arrays with 0xFF before dropping them, so copies obtained earlier
        /// through KEY or IV are also wiped. Both arrays are 32 bytes long, so one loop covers
        /// both.
        /// </summary>
        public void Clear()
        {
            for (int i = 0; i < key.Length; i++)
            {
                key[i] = (byte)0xFF;
                iv[i] = (byte)0xFF;
            }
            this.key = null;
            this.iv = null;
        }

        public byte[] Decrypt(byte[] data)
        {
            return Decrypt(data, key, iv);
        }

        /// <summary>
        /// Reads the format that Encrypt writes: a 4-byte Int32 length in the byte order
        /// BitConverter uses, followed by that many bytes of data. A wrong key, a wrong IV or
        /// corrupt input usually fails at the padding check or the read, and the catch then returns
        /// null.
        /// </summary>
        public static byte[] Decrypt(byte[] data, byte[] key, byte[] iv)
        {
            try
            {
                Rijndael algorithm = new RijndaelManaged();
                algorithm.Mode = CipherMode.CBC;
                // Rijndael allows a 256-bit block, unlike AES which is fixed at 128 bits, so the
                // IV must be 32 bytes.
                algorithm.BlockSize = 256;
                algorithm.KeySize = 256;
                ICryptoTransform decryptor = algorithm.CreateDecryptor(key, iv);
                MemoryStream sourceStream = new MemoryStream(data);
                CryptoStream decryptStream = new CryptoStream(sourceStream, decryptor, CryptoStreamMode.Read);
                byte[] lens = new byte[4];
                decryptStream.Read(lens, 0, 4);
                int length = BitConverter.ToInt32(lens, 0);
                byte[] final = new byte[length];
                decryptStream.Read(final, 0, length);
                decryptStream.Close();
                decryptStream.Clear();
                algorithm.Clear();
                return final;
            }
            catch
            {
                return null;
            }
        }

        public string DecryptString(byte[] data)
        {
            byte[] res = Decrypt(data, key, iv);
            return GetTextString(res);
        }

        /// <summary>A secret kept encrypted with the default key, as Base64.</summary>
        public static string ProtectString(string str)
        {
            return Convert.ToBase64String(new Cryptor().EncryptString(str));
        }

        public byte[] Encrypt(byte[] data)
        {
            return Encrypt(data, key, iv);
        }

        /// <summary>
        /// The plaintext is a length prefix followed by the data, padded to 32-byte blocks. For
        /// example, 5 data bytes become 4 + 5 = 9 bytes, which pad to one 32-byte ciphertext block.
        /// Returns null on failure.
        /// </summary>
        public static byte[] Encrypt(byte[] data, byte[] key, byte[] iv)
        {
            try
            {
                Rijndael algorithm = new RijndaelManaged();
                algorithm.Mode = CipherMode.CBC;
                algorithm.BlockSize = 256;
                algorithm.KeySize = 256;
                ICryptoTransform encryptor = algorithm.CreateEncryptor(key, iv);
                MemoryStream destinationStream = new MemoryStream();
                CryptoStream encryptStream = new CryptoStream(destinationStream, encryptor, CryptoStreamMode.Write);
                // The length prefix lets Decrypt return the exact payload without the padding
                // bytes.
                byte[] lens = BitConverter.GetBytes(data.Length);
                encryptStream.Write(lens, 0, lens.Length);
                encryptStream.Write(data, 0, data.Length);
                // FlushFinalBlock writes the last padded block, and it must run before the
                // destination length is read.
                encryptStream.FlushFinalBlock();
                byte[] final = new byte[destinationStream.Length];
                // GetBuffer can return an array longer than the written data, so only Length bytes
                // are copied.
                Array.Copy(destinationStream.GetBuffer(), final, destinationStream.Length);
                encryptStream.Close();
                encryptStream.Clear();
                algorithm.Clear();
                return final;
            }
            catch
            {
                return null;
            }
        }

        public byte[] EncryptString(string str)
        {
            return Encrypt(GetTextBytes(str), key, iv);
        }

        public CryptoStream GetDecrypter(Stream s)
        {
            return GetDecrypter(s, key, iv);
        }

        /// <summary>
        /// The stream has no length prefix, so it pairs with GetEncrypter and not with the
        /// byte-array Encrypt format.
        /// </summary>
        public static CryptoStream GetDecrypter(Stream s, byte[] key, byte[] iv)
        {
            Rijndael algorithm = new RijndaelManaged();
            algorithm.Mode = CipherMode.CBC;
            algorithm.BlockSize = 256;
            algorithm.KeySize = 256;
            return new CryptoStream(s, algorithm.CreateDecryptor(key, iv), CryptoStreamMode.Read);
        }

        public CryptoStream GetEncrypter(Stream s)
        {
            return GetEncrypter(s, key, iv);
        }

        public static CryptoStream GetEncrypter(Stream s, byte[] key, byte[] iv)
        {
            Rijndael algorithm = new RijndaelManaged();
            algorithm.Mode = CipherMode.CBC;
            algorithm.BlockSize = 256;
            algorithm.KeySize = 256;
            return new CryptoStream(s, algorithm.CreateEncryptor(key, iv), CryptoStreamMode.Write);
        }

        public static byte[] GetHash(byte[] b)
        {
            lock (sha256)
                return sha256.ComputeHash(b);
        }

        /// <summary>
        /// Uses the same code page as GetTextString, so a string survives EncryptString followed by
        /// DecryptString only if all its characters exist in Windows-1251.
        /// </summary>
        static byte[] GetTextBytes(string str)
        {
            char[] chars = str.ToCharArray();
            return Encoding.GetEncoding("Windows-1251").GetBytes(chars);
        }

        static string GetTextString(byte[] b)
        {
            // Passes on the null that Decrypt returns when it fails.
            if (b == null)
                return null;

            return Encoding.GetEncoding("Windows-1251").GetString(b);
        }

        /// <summary>
        /// IV and KEY return the live arrays held by the instance, not copies.
        /// </summary>
        public byte[] IV
        {
            get { return iv; }
        }

        public byte[] KEY
        {
            get { return key; }
        }
    }

}//end of namespace HttpCommander
