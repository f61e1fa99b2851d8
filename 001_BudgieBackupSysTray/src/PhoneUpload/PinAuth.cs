using System;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace BudgieBackupSysTray.PhoneUpload
{
    /// <summary>The sign-in code a phone types, and the cookie token it gets for typing it.</summary>
    internal static class PinAuth
    {
        /// <summary>Six digits, 100000-999999, from the cryptographic generator.</summary>
        public static string NewPin()
            => RandomNumberGenerator.GetInt32(100_000, 1_000_000).ToString(CultureInfo.InvariantCulture);

        /// <summary>32 hex characters: 16 random bytes.</summary>
        public static string NewSessionToken()
            => Convert.ToHexString(RandomNumberGenerator.GetBytes(16));

        /// <summary>Compares in fixed time, so the time taken tells nothing about how much of the code was right.</summary>
        public static bool Matches(string typed, string actual)
        {
            if (string.IsNullOrEmpty(typed) || string.IsNullOrEmpty(actual)) return false;
            var a = Encoding.UTF8.GetBytes(typed);
            var b = Encoding.UTF8.GetBytes(actual);
            return a.Length == b.Length && CryptographicOperations.FixedTimeEquals(a, b);
        }
    }
}
