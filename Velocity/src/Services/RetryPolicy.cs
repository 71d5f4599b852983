using Microsoft.Data.Sqlite;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Velocity.Services
{
    /// <summary>
    /// Retry schedule stored as camelCase JSON and read case-insensitively.
    /// </summary>
    public sealed class RetryPolicy
    {
        public bool Enabled { get; set; } = true;
        public bool TransientOnly { get; set; } = true;

        public int MaxAttempts { get; set; } = 3;
        /// <summary>
        /// Each delay token is a number plus s, m, h, d or w, e.g. "15m" or "1.5h".
        /// </summary>
        public List<string> Delays { get; set; } = new List<string> { "15m", "1d" };

        private static readonly JsonSerializerOptions _opts = new JsonSerializerOptions
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            PropertyNameCaseInsensitive = true,
            DefaultIgnoreCondition = JsonIgnoreCondition.Never
        };

        public static RetryPolicy FromJson(string json)
        {
            if (string.IsNullOrWhiteSpace(json)) return new RetryPolicy();
            try
            {
                var p = JsonSerializer.Deserialize<RetryPolicy>(json, _opts);
                if (p == null) return new RetryPolicy();
                // Values below 1 are raised to 1, which allows no retry.
                if (p.MaxAttempts < 1) p.MaxAttempts = 1;
                if (p.Delays == null) p.Delays = new List<string>();
                return p;
            }
            catch
            {
                // Unparsable JSON yields the defaults, which keep retries enabled.
                return new RetryPolicy();
            }
        }
        public string ToJson() => JsonSerializer.Serialize(this, _opts);

        public static RetryPolicy Resolve(string jobJson, string globalJson)
        {
            // A non-blank job policy replaces the global one entirely, with no merging. A job
            // policy that fails to parse yields defaults, not the global policy.
            if (!string.IsNullOrWhiteSpace(jobJson)) return FromJson(jobJson);
            return FromJson(globalJson);
        }

        public bool HasAttemptAfter(int attemptJustFinished)
        {
            // Attempts count from 1. With MaxAttempts 3, attempts 1 and 2 are followed by another,
            // and attempt 3 is not.
            return Enabled && attemptJustFinished < MaxAttempts;
        }

        public TimeSpan DelayBefore(int attempt)
        {
            if (attempt <= 1 || Delays.Count == 0) return TimeSpan.Zero;
            // Attempt 2 uses Delays[0] and attempt 3 uses Delays[1]. Later attempts reuse the last
            // entry, so with ["15m","1d"] attempt 4 waits 1d.
            int idx = Math.Min(attempt - 2, Delays.Count - 1);
            return ParseDelay(Delays[idx]);
        }

        public static TimeSpan ParseDelay(string token)
        {
            // Blank, too short, negative, non-numeric or unknown-unit tokens all fall back to 15
            // minutes.
            if (string.IsNullOrWhiteSpace(token)) return TimeSpan.FromMinutes(15);
            token = token.Trim().ToLowerInvariant();
            if (token.Length < 2) return TimeSpan.FromMinutes(15);
            char unit = token[token.Length - 1];
            double n;
            // Invariant culture makes "1.5h" parse the same under any locale.
            if (!double.TryParse(token.Substring(0, token.Length - 1),
                NumberStyles.Float, CultureInfo.InvariantCulture, out n) || n < 0)
                return TimeSpan.FromMinutes(15);
            switch (unit)
            {
                case 's': return TimeSpan.FromSeconds(n);
                case 'm': return TimeSpan.FromMinutes(n);
                case 'h': return TimeSpan.FromHours(n);
                case 'd': return TimeSpan.FromDays(n);
                case 'w': return TimeSpan.FromDays(n * 7);
                default: return TimeSpan.FromMinutes(15);
            }
        }
    }
}
