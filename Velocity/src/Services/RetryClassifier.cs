using System;

namespace Velocity.Services
{
    /// <summary>
    /// Decides from error text whether a failure is worth retrying.
    /// </summary>
    public static class RetryClassifier
    {
        private static readonly string[] Permanent =
        {
            "not found", "non-exist", "nonexist", "no such file", "does not exist",
            "doesn't exist", "not exist", "missing", "access denied", "permission denied",
            "unauthorized", "forbidden", "authentication", "auth failed", "invalid",
            "corrupt", "decrypt", "bad password", "not permitted"
        };

        private static readonly string[] Transient =
        {
            "timeout", "timed out", "refused", "reset", "unreachable", "temporarily",
            "temporary", "connection", "socket", "host ", "network", "busy",
            "503", "try again", "again later", "broken pipe", "no route", "aborted"
        };

        /// <summary>
        /// Empty messages count as transient, so they are retried.
        /// </summary>
        public static bool IsTransient(string message)
        {
            if (string.IsNullOrWhiteSpace(message)) return true;

            // A message joined with "; " is transient if any part is. For example, "access denied;
            // connection reset" is transient.
            if (message.Contains("; "))
            {
                var parts = message.Split(new[] { "; " }, StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length > 1)
                {
                    foreach (var p in parts)
                        if (IsTransientSingle(p)) return true;
                    return false;
                }
            }
            return IsTransientSingle(message);
        }

        private static bool IsTransientSingle(string message)
        {
            if (string.IsNullOrWhiteSpace(message)) return true;
            string m = message.ToLowerInvariant();
            // Permanent phrases win over transient ones in the same part, so "invalid socket" is
            // permanent.
            foreach (var p in Permanent) if (m.Contains(p)) return false;
            foreach (var t in Transient) if (m.Contains(t)) return true;
            // Text matching neither list is treated as transient.
            return true;
        }

        public static bool IsPermanent(string message)
        {
            return !IsTransient(message);
        }
    }
}
