/*
 * Produces a 10-character password from cryptographically random bytes mapped into a fixed
 * alphabet.
 */
using System.Security.Cryptography;
using System.Text;

namespace HttpCommander
{
    /// <summary>New passwords for the password recovery.</summary>
    public static class RandomPassword
    {
        const string chars = "abcdefghijkmnopqrstuvwxyzABCDEFGHJKLMNPQRSTUVWXYZ23456789";

        public static string Generate()
        {
            var bytes = new byte[10];
            using (var rng = RandomNumberGenerator.Create())
                rng.GetBytes(bytes);
            var sb = new StringBuilder();
            // Each byte picks a character by its remainder modulo the 57-character alphabet, e.g.
            // byte 60 gives index 3, 'd'.
            foreach (byte b in bytes)
                sb.Append(chars[b % chars.Length]);
            return sb.ToString();
        }
    }
}
