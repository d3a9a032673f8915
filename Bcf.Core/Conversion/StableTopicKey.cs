using System.Security.Cryptography;
using System.Text;

namespace Bcf.Core.Conversion
{
    // Устойчивый ключ из частей: SHA-256 в шестнадцатеричном виде (64 символа).
    public static class StableTopicKey
    {
        public static string Compute(params string[] parts)
        {
            // Длина перед каждой частью: ("ab", "c") и ("a", "bc") дают разные ключи.
            var text = new StringBuilder();
            foreach (var part in parts)
            {
                var value = part ?? string.Empty;
                text.Append(value.Length).Append(':').Append(value);
            }
            using (var sha = SHA256.Create())
            {
                var hash = sha.ComputeHash(Encoding.UTF8.GetBytes(text.ToString()));
                var hex = new StringBuilder(hash.Length * 2);
                foreach (var b in hash) hex.Append(b.ToString("x2"));
                return hex.ToString();
            }
        }
    }
}
