// Stand-in: the marketplaces' encryption services cannot be reached from here. This is the one
// reversible, keyed cipher that every platform stand-in of stubs/ wraps in its own text shape.
using System;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace PlatformStubs
{
    /// <summary>
    /// Keyed, deterministic cipher of the platform stand-ins. Seal gives base64 of a 16-byte
    /// synthetic IV (an HMAC of the plain text) and the AES-CBC cipher text; Open reverses it and
    /// returns null for a value sealed under another key or platform, or for anything else.
    /// Index gives a 16-character base64 search index that depends on the platform and the plain
    /// text only, so a search finds what Seal stored under any key.
    /// </summary>
    public static class PlatformCipher
    {
        /// <summary>Regex fragment matching what Index returns (16 base64 characters).</summary>
        public const string IndexPattern = "[A-Za-z0-9+/]{16}";

        /// <summary>
        /// Regex fragment matching what Seal returns: base64 of 44 characters or more, with its
        /// length a multiple of 4.
        /// </summary>
        public const string SealedPattern = "(?:[A-Za-z0-9+/]{4}){10,}(?:[A-Za-z0-9+/]{2}==|[A-Za-z0-9+/]{3}=|[A-Za-z0-9+/]{4})";

        /// <summary>
        /// The shape most platform stand-ins write: mark + Index + mark + Seal + mark.
        /// </summary>
        public static string Wrap(char mark, string platform, string key, string plain)
        {
            return mark + Index(platform, plain) + mark + Seal(platform, key, plain) + mark;
        }

        /// <summary>
        /// The index part of a value of Wrap's shape with this mark, or null for any other value.
        /// </summary>
        public static string WrappedIndex(char mark, string value)
        {
            string[] parts = (value ?? "").Split(mark);
            return parts.Length == 4 && parts[0] == "" && parts[3] == "" && Regex.IsMatch(parts[1], "^" + IndexPattern + "$") && Regex.IsMatch(parts[2], "^" + SealedPattern + "$") ? parts[1] : null;
        }

        /// <summary>
        /// The plain text of a value of Wrap's shape, or null for another shape, platform or key.
        /// </summary>
        public static string Unwrap(char mark, string platform, string key, string value)
        {
            string index = WrappedIndex(mark, value);
            string plain = index == null ? null : Open(platform, key, value.Split(mark)[2]);
            return plain != null && Index(platform, plain) == index ? plain : null;
        }

        public static string Index(string platform, string plain)
        {
            byte[] mac = Mac("index|" + platform, plain ?? "");
            return Convert.ToBase64String(mac, 0, 12);
        }

        public static string Seal(string platform, string key, string plain)
        {
            byte[] data = Encoding.UTF8.GetBytes(plain ?? "");
            byte[] iv = new byte[16];
            Array.Copy(Mac(platform + "|" + key, plain ?? ""), iv, 16);
            using (Aes aes = Aes.Create())
            {
                aes.Key = SHA256.HashData(Encoding.UTF8.GetBytes(platform + "|" + key));
                byte[] cipher = aes.EncryptCbc(data, iv);
                byte[] all = new byte[iv.Length + cipher.Length];
                iv.CopyTo(all, 0);
                cipher.CopyTo(all, iv.Length);
                return Convert.ToBase64String(all);
            }
        }

        public static string Open(string platform, string key, string sealedText)
        {
            try
            {
                byte[] all = Convert.FromBase64String(sealedText ?? "");
                if (all.Length < 32 || all.Length % 16 != 0)
                {
                    return null;
                }
                byte[] iv = new byte[16];
                Array.Copy(all, iv, 16);
                using (Aes aes = Aes.Create())
                {
                    aes.Key = SHA256.HashData(Encoding.UTF8.GetBytes(platform + "|" + key));
                    string plain = Encoding.UTF8.GetString(aes.DecryptCbc(new ReadOnlySpan<byte>(all, 16, all.Length - 16), iv));
                    byte[] check = Mac(platform + "|" + key, plain);
                    for (int i = 0; i < 16; i++)
                    {
                        if (check[i] != iv[i])
                        {
                            return null;
                        }
                    }
                    return plain;
                }
            }
            catch (FormatException)
            {
                return null;
            }
            catch (CryptographicException)
            {
                return null;
            }
        }

        private static byte[] Mac(string key, string text)
        {
            return HMACSHA256.HashData(Encoding.UTF8.GetBytes(key), Encoding.UTF8.GetBytes(text));
        }
    }
}
