/*
 * Verifies detached SHA-256 RSA signatures over downloaded bytes against a fixed set of public
 * keys. VerifyBase64 decodes text and hands off to Verify, which tries each key in turn and
 * accepts on the first match. Every rejection returns false rather than throwing, so callers only
 * check the bool.
 */
using System;
using System.Security.Cryptography;

namespace ZenvaRen
{
    public static class TrustAnchors
    {
        public const string SignatureHeader = "X-ZenvaRen-Signature";

        /// <summary>
        /// Public-key XML strings in the format FromXmlString reads, reachable only through Keys.
        /// </summary>
        static readonly string[] keys = new string[]
        {
            "<RSAKeyValue><Modulus>wWtp9HIvnlVs31NuQUDyNkRjqB107YJt8JzXjZO2x4zJ+eyZoVqaLSiSlAaHttRcEe913C33REsTRDKM0tjJGbCLjmaL333e69fef1rlAbnaK1pKPhYV/YpiUmijcgYVKYbzwOtureqzxXKhW0U15BT7MCLfAb2Mt4VtGicLkxDkWs2oMtgrYGKuc6kmUPgqq17xlCLKKbVUQDLBCNNLzWZSzhpY6I7PXkG6ETlH9DCxQcicE4cv+2CT+SoFcW/ZrB/2kPrBUO9nK5cqcQNpOGI/QgY6irtvWlNZEFeM4ICD6hh9uaPda9UuB8QxdUW2QopiW7JLO5YY6QbCDjw/pF7VE/kJ8GrHhDya1lJhE9LpXX7A+L2y1XfRMeQO3mQY2mAWOHEs9d1Zx6cHZGXXFKnIuQQNHVpbKMY+IEUeemzRGr46lp4+WRkIBvFOeXg9uVLb9fvDlBD3duZZ1p67EW6t+gNleK9LV3qvm4qx+eB8bZoXYU9tG1aOwOjUG2bxNCBqsormKaRY1504RoVTXA4r0cuvdQ3aQcxNEWP6HnPRvTXKc9m6KhmKpIP5kbsSK0AtRgPvgSI1wDUhAsLgAtBraIvkFqjXrnIQb936m45MiJ94S9fh1UW8ugOiqe/bdastDcZa2uGCsMd33m1GUau/84GNvID3nmGY408mfkU=</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>",
            "<RSAKeyValue><Modulus>2H7LGHC0cJdVsGj2lRqA6QsKzFGzwqYBdHrkfyq/gOoAJT1lNmLAVTuPYjPDZhUrH0t+FDxyvy0w0hssx+E8dqTjqrEHUsip8okwkF6bHxqD056CFMPZLW9v9bPGx1+ZE7H9f4GTqgYziPdSfR+1R+YbIhY7Bk6NIAk1fmNWCf3KvKfS+XJ8Gs4l2HYTv65g522C6MUKKXeUJxGgqYsX6T1GlRsNk6D/4TZjVKincuEABwKfF+LAbyLzHwHO6XTmHO1lEAikFu/FQIbL4wMXTCbFzURurRmGnmXlJ4vH3SPOmKgU/8L4MZf/uqYVS13K7bOi8dYDZyJ9aWGna4PwF29jKXsfuXldn4NEr987C20Zmv7hQG1Gkyg8l7L1CTX02XMHY2lgfTL8y6clOrsuAopE6Jpa9nraWk6e8rxTuHpIic8bhMn3M7/FBfRNiL+PdB8DLK8eZ92yQ2pRmqzEGV4SAQEHktjM3mK6CKNoH2BD2AmkibMhuKP/or4bfjb7HoFopxjrPq/pkjL4/RFjWLbZhTd2HVRNspQeUF3cKkl5yY3zV9F2WE3pIrdaS93/OIgoGrqtI5zDFrBtEM+jAxkx3UJMhpGlf4FBgDw9KwJdy/pU2kSz/0i5UcjnzpyqBgfwe7JCJRAEIJgFLS9kt+Qdq3ksrko2oY4onYqEX0E=</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>",
        };

        public static string[] Keys
        {
            // Returns a copy, so a caller who changes the array cannot alter the anchors used by
            // later calls.
            get { return (string[])keys.Clone(); }
        }

        public static bool Verify(byte[] data, byte[] signature, string[] trusted)
        {
            // Missing input or an empty key list counts as failure, not an error.
            if (data == null || signature == null || trusted == null || trusted.Length == 0)
                return false;

            // RSA-4096 is 512 bytes, RSA-2048 is 256. Anything outside that isn't a
            // signature we'd have produced.
            if (signature.Length < 256 || signature.Length > 512)
                return false;

            // Keys are tried in order; a null, private or malformed entry is skipped rather than
            // ending the search.
            foreach (string xml in trusted)
            {
                if (xml == null)
                    continue;
                // Never accept a private key as a verify anchor.
                if (xml.Contains("<D>") || xml.Contains("<P>"))
                    continue;

                try
                {
                    using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider())
                    {
                        // Keeps the imported key out of the machine's key container.
                        rsa.PersistKeyInCsp = false;
                        rsa.FromXmlString(xml);
                        // Pin the shape: only keys from 3072 to 4096 bits are accepted.
                        if (rsa.KeySize < 3072 || rsa.KeySize > 4096)
                            continue;
                        // Hashes data with SHA-256 and checks a PKCS#1 v1.5 signature; a mismatch
                        // moves on to the next key.
                        if (rsa.VerifyData(data, "SHA256", signature))
                            return true;
                    }
                }
                catch (CryptographicException) { }
                catch (FormatException) { }
                catch (ArgumentException) { }
            }
            return false;
        }

        public static bool VerifyBase64(byte[] data, string signature, string[] trusted)
        {
            // A 512-byte signature is 684 Base64 characters, so 700 admits the largest accepted
            // signature plus some whitespace and refuses oversized text before decoding.
            if (string.IsNullOrEmpty(signature) || signature.Length > 700)
                return false;

            byte[] decoded;
            // Trim drops surrounding whitespace such as a trailing newline; any other bad text
            // throws and yields false.
            try { decoded = Convert.FromBase64String(signature.Trim()); }
            catch (FormatException) { return false; }
            return Verify(data, decoded, trusted);
        }
    }
}
