using System;
using System.IO;
using System.Linq;
using System.Text;
using Velocity.Services;
using Velocity.Engine;

namespace Velocity.Engine
{
    /// <summary>
    /// Maps a saved location's Kind to a provider. The secret is passed on only for FTP and Google
    /// Drive; the Local and WeltalioDrive providers are built from Root alone.
    /// </summary>
    public static class StorageProviderFactory
    {
        /// <summary>Create a provider from a saved storage location.</summary>
        public static IStorageProvider Create(StorageLocation location, string secret = null)
        {
            // A null location throws here instead of failing inside one of the branches.
            if (location == null) throw new ArgumentNullException(nameof(location));
            switch (location.Kind)
            {
                case StorageKind.Local:
                    return new LocalStorageProvider(location.Root);

                case StorageKind.Ftp:
                    return BuildFtp(location, secret);

                case StorageKind.GoogleDrive:
                    return GoogleDriveAuth.CreateProvider(location, secret);

                case StorageKind.WeltalioDrive:
                    return new Velocity.Services.WeltalioDrive.WeltalioDriveStorageProvider(location.Root);

                default:
                    // An unrecognised Kind throws rather than falling back to a default provider.
                    throw new NotSupportedException($"Unknown storage kind: {location.Kind}.");
            }
        }

        private static IStorageProvider BuildFtp(StorageLocation loc, string secret)
        {
            var (enc, validate) = ParseFtpConfig(loc.ConfigJson);
            // A null secret is passed to FTP as an empty password.
            return new FtpStorageProvider(loc.Host, loc.Port, loc.Username, secret ?? "", enc, validate);
        }

        /// <summary>Read the optional {"encryption":"auto|explicit|implicit|none","validateAnyCert":bool}
        /// out of the storage location's ConfigJson, tolerating absent or partial JSON.
        /// Defaults: Auto encryption and validateAnyCert = false.</summary>
        private static (FluentFTP.FtpEncryptionMode enc, bool validate) ParseFtpConfig(string configJson)
        {
            var enc = FluentFTP.FtpEncryptionMode.Auto;
            bool validate = false;
            // Null, empty or whitespace config returns the defaults without attempting a parse.
            if (string.IsNullOrWhiteSpace(configJson)) return (enc, validate);
            try
            {
                using var doc = System.Text.Json.JsonDocument.Parse(configJson);
                var root = doc.RootElement;
                // Only a JSON string is honoured. The value is trimmed and matched
                // case-insensitively, so " Explicit " selects Explicit. Any other string, or a
                // non-string value, keeps Auto.
                if (root.TryGetProperty("encryption", out var encEl) && encEl.ValueKind == System.Text.Json.JsonValueKind.String)
                    enc = (encEl.GetString() ?? "").Trim().ToLowerInvariant() switch
                    {
                        "none"     => FluentFTP.FtpEncryptionMode.None,
                        "explicit" => FluentFTP.FtpEncryptionMode.Explicit,
                        "implicit" => FluentFTP.FtpEncryptionMode.Implicit,
                        _          => FluentFTP.FtpEncryptionMode.Auto,
                    };
                // Only a literal JSON true/false is accepted. A quoted "true" or the number 1
                // keeps the default of false.
                if (root.TryGetProperty("validateAnyCert", out var v)
                    && (v.ValueKind == System.Text.Json.JsonValueKind.True || v.ValueKind == System.Text.Json.JsonValueKind.False))
                    validate = v.GetBoolean();
            }
            catch { /* malformed ConfigJson → keep what was read so far */ }
            return (enc, validate);
        }
    }

    /// <summary>
    /// Per-operation upload bandwidth cap (bytes/sec). The value lives in an AsyncLocal so it flows
    /// with the call chain that runs a job:
    ///   using (UploadThrottle.Apply(bytesPerSecond)) { ...archive/upload work... }
    /// A RateLimiter from CreateLimiter inside the scope picks up the ambient rate, so stream paths can
    /// opt in by wrapping through RateLimiter.Wrap.
    /// bytesPerSecond &lt;= 0 means unlimited.
    /// </summary>
    public static class UploadThrottle
    {
        /// <summary>
        /// Each async flow sees its own value, and a value set inside a child flow does not leak
        /// back to the caller. The default of 0 means unlimited.
        /// </summary>
        private static readonly System.Threading.AsyncLocal<long> _bps = new();

        /// <summary>Currently ambient rate in bytes/sec; 0 = unlimited.</summary>
        public static long BytesPerSecond => _bps.Value;

        /// <summary>Apply an ambient bandwidth cap for the duration of the returned scope. Disposing restores the previous value.</summary>
        public static IDisposable Apply(long bytesPerSecond)
        {
            // The previous value is captured so that nested scopes unwind back to the outer cap.
            // Scopes must be disposed in reverse order of Apply.
            long prev = _bps.Value;
            // Negative rates are stored as 0, so BytesPerSecond is never negative.
            _bps.Value = bytesPerSecond < 0 ? 0 : bytesPerSecond;
            return new Scope(prev);
        }

        /// <summary>Create a RateLimiter reflecting the current ambient rate.</summary>
        public static RateLimiter CreateLimiter() => new(BytesPerSecond);

        private sealed class Scope : IDisposable
        {
            private readonly long _prev;
            public Scope(long prev) { _prev = prev; }
            /// <summary>
            /// This restores the prior value rather than resetting to 0.
            /// </summary>
            public void Dispose() { _bps.Value = _prev; }
        }
    }

    /// <summary>
    /// Paces bytes so a stream averages at most the configured rate.
    /// Each Pace(bytesSoFar) sleeps only as much as is needed to stay on schedule (at most 2 s),
    /// so bursts below the cap are not delayed. Create a new instance per transfer.
    /// </summary>
    public sealed class RateLimiter
    {
        private readonly long _bps;
        private readonly long _start;

        public RateLimiter(long bytesPerSecond)
        {
            _bps = bytesPerSecond < 0 ? 0 : bytesPerSecond;
            // The schedule counts from construction, so an instance created long before its
            // transfer starts will not pace the first bytes.
            _start = System.Diagnostics.Stopwatch.GetTimestamp();
        }

        public bool Enabled => _bps > 0;

        /// <summary>Sleep if the transfer is ahead of schedule. No-op when unlimited.</summary>
        public void Pace(long bytesSoFar)
        {
            if (_bps <= 0 || bytesSoFar <= 0) return;
            // Example: at 1,000,000 B/s with 0.5 s elapsed, allowed is 500,000. If bytesSoFar is
            // 1,500,000, ahead is 1.0 s and the call sleeps 1000 ms.
            double elapsed = (double)(System.Diagnostics.Stopwatch.GetTimestamp() - _start) / System.Diagnostics.Stopwatch.Frequency;
            double allowed = elapsed * _bps;
            if (bytesSoFar <= allowed) return;
            double ahead = (bytesSoFar - allowed) / _bps;
            // A single sleep is capped at 2 s, so a larger lead is worked off over several Pace
            // calls.
            int ms = (int)Math.Min(2000, ahead * 1000);
            if (ms > 0) System.Threading.Thread.Sleep(ms);
        }

        /// <summary>Wrap a stream so bytes read through it are paced at the rate. Read-side only
        /// (uploads read the source). Returns the stream unchanged when unlimited.</summary>
        public Stream Wrap(Stream inner) => Enabled ? new ThrottledReadStream(inner, this) : inner;

        /// <summary>Thin forwarding stream: counts bytes read and paces reads at the limiter's rate.</summary>
        private sealed class ThrottledReadStream : Stream
        {
            private readonly Stream _inner;
            private readonly RateLimiter _rl;
            private long _total;

            public ThrottledReadStream(Stream inner, RateLimiter rl) { _inner = inner; _rl = rl; }

            public override int Read(byte[] buffer, int offset, int count)
            {
                int n = _inner.Read(buffer, offset, count);
                // A zero-byte read (end of stream) never sleeps. _total is cumulative, which is
                // what Pace expects.
                if (n > 0) { _total += n; _rl.Pace(_total); }
                return n;
            }

            public override bool CanRead => _inner.CanRead;
            public override bool CanSeek => _inner.CanSeek;
            /// <summary>
            /// This stream is read-only; Write throws.
            /// </summary>
            public override bool CanWrite => false;
            public override long Length => _inner.Length;
            public override long Position { get => _inner.Position; set => _inner.Position = value; }
            public override long Seek(long offset, SeekOrigin origin) => _inner.Seek(offset, origin);
            public override void SetLength(long value) => _inner.SetLength(value);
            public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();
            public override void Flush() => _inner.Flush();
            protected override void Dispose(bool disposing) { if (disposing) _inner.Dispose(); base.Dispose(disposing); }
        }
    }
}
