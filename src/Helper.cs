/*
 * Crypto and text helpers built on one Triple DES instance in CBC mode with a zero IV and zero
 * padding. It is keyed by a master key, which is random when none is given. ComputeHash chains
 * 8-byte blocks through that cipher. Encrypt encrypts whole data or block by block and also
 * encrypts a zero block under the padded data as key. MasterEncrypt runs Encrypt with the master
 * key restored for the call. Static helpers convert text with code page 1253, test hex digits and
 * parse date/time strings.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

namespace com.bratanix
{
    [Guid("FFE96A7C-7C22-420F-9B63-8B1E0C1BE3C8")]
    public class Helper
    {
        public const int KEYSIZE_BYTES = 16;
        private static readonly Encoding Grk;
        private readonly TripleDES Alg;
        private readonly Random Rnd;
        private readonly byte[] MasterKey;

        /// <summary>
        /// The encoding is fetched once for all instances and every static text conversion uses it.
        /// </summary>
        static Helper() { Grk = Encoding.GetEncoding(1253); }
        public Helper(byte[] key = null)
        {
            Rnd = new Random();
            if (key == null)
            {
                MasterKey = new byte[KEYSIZE_BYTES];
                using (var rng = RandomNumberGenerator.Create())
                    rng.GetBytes(MasterKey);
            } else
                MasterKey = key;
            Alg = TripleDES.Create();
            // Zero padding adds no bytes to input that already fills whole 8-byte blocks.
            Alg.Padding = PaddingMode.Zeros;
            Alg.Key = MasterKey;
            Alg.IV = new byte[8]; // all zeros
            Alg.Mode = CipherMode.CBC;
        }
        /// <summary>
        /// Changes only the working key. MasterKey is kept, and MasterEncrypt detects the
        /// difference.
        /// </summary>
        public void SetKey(byte[] key) => Alg.Key = key;
        public int NextRandom(int min, int max) => Rnd.Next(min, max);
        public static byte[] RandomKey()
        {
            byte[] bytes = new byte[KEYSIZE_BYTES];
            using (var rng = RandomNumberGenerator.Create())
                rng.GetBytes(bytes);
            return bytes;
        }
        public static byte[] GetGreekBytes(string data) => Grk.GetBytes(data);
        public static string GetGreekString(byte[] bytes) => Grk.GetString(bytes);
        public static bool IsHex(string s) => s.All(c => char.IsDigit(c) || c >= 'A' && c <= 'F' || c >= 'a' && c <= 'f');

        public byte[] ComputeHash(string data) => ComputeHash(Grk.GetBytes(data));
        /// <summary>
        /// Input is zero-padded to a multiple of 8. Each block is XORed into the running value,
        /// which is then encrypted. For 10 bytes, the input is padded to 16 and encrypted in two
        /// rounds. Empty input returns eight zero bytes without any encryption.
        /// </summary>
        public byte[] ComputeHash(byte[] data)
        {
            if (data == null)
                return null;
            var len = data.Length;
            var mod = len % 8;
            if (mod != 0)
            {
                byte[] tmp = new byte[len + 8 - mod];
                Array.Copy(data, tmp, len);
                data = tmp;
            }
            using (var encryptor = Alg.CreateEncryptor())
            {
                byte[] hash = new byte[8];
                for (var i = 0; i < len; i += 8)
                {
                    for (var j = 0; j < 8; j++)
                        hash[j] ^= data[i + j];
                    hash = Encrypt(encryptor, hash);
                }
                return hash;
            }
        }
        public (byte[] enc, byte[] mac) MasterEncrypt(byte[] data, int blocksize = 0)
        {
            // If another key is active, it is saved, replaced by the master key for this call, and
            // put back afterwards.
            bool swapKey = !Alg.Key.SequenceEqual(MasterKey);
            byte[] key = null;
            if (swapKey)
            {
                key = Alg.Key;
                Alg.Key = MasterKey;
            }
            var result = Encrypt(data, blocksize);
            if (swapKey)
                Alg.Key = key;
            return result;
        }
        /// <summary>
        /// Null data gives (null, null). With blocksize 0 or less, the data is encrypted as one
        /// stream. Otherwise each padded block is encrypted on its own, each starting from the zero
        /// IV.
        /// </summary>
        public (byte[] enc, byte[] mac) Encrypt(byte[] data, int blocksize = 0)
        {
            if (data == null)
                return (null, null);
            using (var encryptor = Alg.CreateEncryptor())
            {
                var bytes = new System.Collections.Generic.List<byte>();
                if (blocksize <= 0)
                {
                    bytes.AddRange(Encrypt(encryptor, data));
                }
                else
                {
                    var len = data.Length;
                    var mod = len % blocksize;
                    if (mod != 0)
                    {
                        byte[] tmp = new byte[len + blocksize - mod];
                        Array.Copy(data, tmp, len);
                        data = tmp;
                    }
                    for (var i = 0; i < len; i += blocksize)
                    {
                        var enc = Encrypt(encryptor, data[i..(i+blocksize)]);
                        bytes.AddRange(enc);
                    }
                }
                byte[] mac;
                using (var alg2 = TripleDES.Create())
                {
                    alg2.Padding = Alg.Padding;
                    // The padded input serves as the second key, so it must be a valid Triple DES
                    // key length. A 16-byte key with blocksize 8 yields 16 bytes of ciphertext and
                    // an 8-byte mac.
                    alg2.Key = data;
                    alg2.IV = Alg.IV;
                    alg2.Mode = Alg.Mode;
                    using (var encryptor2 = alg2.CreateEncryptor())
                    {
                        mac = Encrypt(encryptor2, new byte[blocksize]);
                    }
                }
                return (bytes.ToArray(), mac);
            }
        }
        /// <summary>
        /// FlushFinalBlock applies the padding and emits the last block before the stream's buffer
        /// is read.
        /// </summary>
        private static byte[] Encrypt(ICryptoTransform encryptor, byte[] data)
        {
            using (var ms = new System.IO.MemoryStream())
            using (var cs = new CryptoStream(ms, encryptor, CryptoStreamMode.Write))
            {
                cs.Write(data, 0, data.Length);
                if (!cs.HasFlushedFinalBlock)
                    cs.FlushFinalBlock();
                return ms.ToArray();
            }
        }
        public static DateTime? GetDateTime(string s, bool throwOnError = true)
        {
            if (string.IsNullOrWhiteSpace(s))
                return null;
            // Blank input returns null. Otherwise the trimmed text must match Const.DateTimeFormat
            // exactly; a mismatch throws unless throwOnError is false, in which case null is
            // returned.
            var r = DateTime.TryParseExact(s.Trim(), Const.DateTimeFormat, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AllowInnerWhite, out DateTime dt);
            if (r)
                return dt;
            if (throwOnError)
                throw new FormatException("Could not parse date/time \"" + s + "\"");
            return null;
        }
    }
}
