using System.Net.Http.Json;
using System.Security.Cryptography;
using Weltalio.Drive.Contracts;

namespace Weltalio.Drive.Client;

/// <summary>
/// Moves bytes in and out of storage through the API's presigned URLs — the one place these three
/// things happen: volume parts up (encrypt → multipart), the manifest up (encrypt → PUT), and any
/// object down (GET → decrypt).
///
/// One pattern runs through the upload paths. First, <i>ask before doing</i> — a volume the server
/// already reports as uploaded is not sent again. Then push, and treat a 403 as capability expiry:
/// ask for fresh URLs for <i>that part only</i>, retry it, never redo what already landed. A dropped
/// connection, a timeout, a 408, a 429 or a 5xx waits and retries. Any other 4xx is final — trying
/// it again will not change the answer.
/// </summary>
public sealed class DriveTransfer
{
    private readonly DriveClient _api;

    public DriveTransfer(DriveClient api) => _api = api;

    /// <summary>How many times a single PUT is tried before the failure is given upward.</summary>
    public int Attempts { get; init; } = 5;

    /// <summary>
    /// Encrypts a shard straight into an open volume. The volume is begun before anything is read
    /// or encrypted, so a refused volume costs no time.
    /// </summary>
    public async Task<VolumeInfo> UploadVolumeAsync(
        long setId, long archiveId, short seq,
        Stream plain, long plainLength, DriveKey key,
        IProgress<long>? progress = null, CancellationToken ct = default)
    {
        // The encrypted size is worked out before anything is read, so the server can size the
        // parts up front and the loop below knows how many to send.
        var cipherLength = DdFormat.CipherLength(plainLength);
        var begin = await _api.BeginVolumeAsync(setId, archiveId, new BeginVolumeRequest(seq, cipherLength), ct);

        if (begin.AlreadyUploaded)
        {
            // A skipped volume still reports its full length, so progress totals add up the same
            // whether or not bytes were sent.
            progress?.Report(cipherLength);
            return new VolumeInfo(begin.VolumeId, seq, cipherLength, VolumeStates.Uploaded, null);
        }

        // This map is changed in place when a 403 brings fresh URLs, so later retries of a part
        // use the new link.
        var urls = begin.Parts.ToDictionary(p => p.PartNumber, p => p.Url);
        using var enc = new EncryptingStream(plain, plainLength, key);
        using var sha = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        // One buffer is reused for every part. That works only because each PUT, retries included,
        // finishes before the next read overwrites it.
        var buffer = new byte[begin.PartBytes];
        var parts = new List<CompletedPart>(begin.PartCount);

        for (var part = 1; part <= begin.PartCount; part++)
        {
            // Every part but the last is filled completely. Zero bytes here means the ciphertext
            // is shorter than the server's part plan.
            var read = ReadFull(enc, buffer);
            if (read == 0)
                throw new InvalidOperationException(
                    $"Volume {seq}: the encrypted stream ended at part {part} of {begin.PartCount}.");
            // The hash covers the ciphertext in part order, matching the bytes that are uploaded.
            sha.AppendData(buffer, 0, read);

            var etag = await PutPartAsync(setId, begin.VolumeId, part, urls, buffer, read, ct);
            parts.Add(new CompletedPart(part, etag));
            progress?.Report(read);
        }
        // After the declared parts the stream must be exhausted. A leftover byte means the
        // server's plan and the encryption disagree.
        if (enc.ReadByte() >= 0)
            throw new InvalidOperationException($"Volume {seq}: more data than the declared parts.");

        var sha256 = Convert.ToHexString(sha.GetHashAndReset()).ToLowerInvariant();
        return await _api.CompleteVolumeAsync(setId, begin.VolumeId,
            new CompleteVolumeRequest(sha256, parts), ct);
    }

    /// <summary>Encrypts and PUTs the manifest: one object, `manifest`, held whole in memory.</summary>
    public async Task<string> UploadManifestAsync(long setId, byte[] manifest, DriveKey key,
        CancellationToken ct = default)
    {
        var cipher = DdCrypto.Encrypt(manifest, key);
        var link = await _api.ManifestUrlAsync(setId, cipher.Length, ct);
        // With no refresh, a 403 on the manifest is final rather than retried.
        await SendAsync(() => link.Url, cipher, cipher.Length, null, ct);
        // Hashed the same way as volumes: SHA-256 of the uploaded ciphertext, lowercase hex.
        return Convert.ToHexString(SHA256.HashData(cipher)).ToLowerInvariant();
    }

    /// <summary>
    /// GETs an object and decrypts it into <paramref name="output"/>, returning the SHA-256 of
    /// the <i>stored</i> bytes as they went past.
    ///
    /// The header is read first to ask the caller for a key.
    /// </summary>
    public async Task<string> DownloadAsync(string url, Stream output,
        Func<int, Task<DriveKey>> keyFor, CancellationToken ct = default)
    {
        using var res = await _api.Storage.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct);
        if (!res.IsSuccessStatusCode)
            throw new DriveApiException((int)res.StatusCode, "download_failed",
                $"Storage answered HTTP {(int)res.StatusCode}.");

        await using var raw = await res.Content.ReadAsStreamAsync(ct);
        using var hashing = new HashingStream(raw);
        // The header is read through the hashing stream, so it counts toward the returned digest.
        var header = new byte[DdFormat.HeaderSize];
        if (ReadFull(hashing, header) != header.Length)
            throw new InvalidDataException("The object is shorter than a DDE1 header.");

        // The key version comes from the header, so the caller is asked for a key before any ciphertext
        // is decrypted.
        var key = await keyFor(DdCrypto.ReadHeader(header).KeyVersion);

        // Stitch the bytes already read back in front of the rest of the stream.
        using var dec = new DecryptingStream(new PrefixStream(header, hashing), key);
        await dec.CopyToAsync(output, 1 << 20, ct);
        // Taken after the copy, so it covers every stored byte the decryptor pulled through.
        return hashing.HexDigest();
    }

    /// <summary>A DDE1 object decrypted to memory — for the manifest, which is held whole anyway.</summary>
    public async Task<byte[]> DownloadBytesAsync(string url, Func<int, Task<DriveKey>> keyFor,
        CancellationToken ct = default)
    {
        using var ms = new MemoryStream();
        await DownloadAsync(url, ms, keyFor, ct);
        return ms.ToArray();
    }

    /// <summary>
    /// Puts one part. On a 403 it asks for a fresh URL for this part alone and tries again.
    /// </summary>
    private async Task<string> PutPartAsync(long setId, long volumeId, int part,
        Dictionary<int, string> urls, byte[] data, int length, CancellationToken ct)
    {
        return await SendAsync(
            () => urls[part],
            data, length,
            async () =>
            {
                // Only this part is renewed. Parts already sent keep their ETags and are not
                // resent.
                var fresh = await _api.PartUrlsAsync(setId, volumeId, new[] { part }, ct);
                foreach (var p in fresh.Parts) urls[p.PartNumber] = p.Url;
            },
            ct);
    }

    /// <summary>
    /// The retry loop every PUT here shares — parts, manifest — because they fail the same way:
    /// a dropped connection is tried again after a wait, a 403 is treated as capability expiry
    /// (<paramref name="refresh"/> supplies fresh URLs for the same targets), and any other 4xx
    /// except 408 and 429 is final. The retry sits around the <i>whole</i> send, the content's
    /// Dispose included, so a fresh copy of the content is built per attempt.
    /// </summary>
    private async Task<string> SendAsync(Func<string> url, byte[] data, int length,
        Func<Task>? refresh, CancellationToken ct)
    {
        // Computed once, because every attempt sends the same bytes.
        var md5 = Convert.ToBase64String(MD5.HashData(data.AsSpan(0, length)));
        Exception? last = null;
        for (var attempt = 1; attempt <= Attempts; attempt++)
        {
            try
            {
                // Built fresh per attempt because the previous content was disposed with its
                // `using`.
                using var content = new ByteArrayContent(data, 0, length);
                content.Headers.TryAddWithoutValidation("Content-MD5", md5);
                using var res = await _api.Storage.PutAsync(url(), content, ct);
                if (res.IsSuccessStatusCode)
                {
                    var etag = res.Headers.ETag?.Tag;
                    if (etag is null && res.Headers.TryGetValues("ETag", out var values))
                        etag = values.FirstOrDefault();
                    return etag ?? "";
                }
                // The storage body is kept for the error message, cut to 300 characters.
                var body = await res.Content.ReadAsStringAsync(ct);
                last = new DriveApiException((int)res.StatusCode, "storage_" + (int)res.StatusCode,
                    $"Storage answered HTTP {(int)res.StatusCode}: {Trim(body)}");
                // A 403 with a refresh gets new URLs and then falls through to the wait. Without a
                // refresh it lands in the 4xx branch and is final.
                if (res.StatusCode == System.Net.HttpStatusCode.Forbidden && refresh is not null)
                    await refresh();
                else if (res.StatusCode is >= System.Net.HttpStatusCode.BadRequest and <
                         System.Net.HttpStatusCode.InternalServerError
                         and not System.Net.HttpStatusCode.RequestTimeout
                         and not System.Net.HttpStatusCode.TooManyRequests)
                    throw last;
            }
            catch (HttpRequestException ex)
            {
                last = ex;
            }
            catch (TaskCanceledException ex) when (!ct.IsCancellationRequested)
            {
                last = ex;
            }
            // The waits after attempts 1 to 4 are 2, 8, 18 and 30 seconds (4×4×2 = 32, capped at
            // 30). No wait follows the last attempt.
            if (attempt < Attempts)
                await Task.Delay(TimeSpan.FromSeconds(Math.Min(30, 2 * attempt * attempt)), ct);
        }
        // `last` is null only when Attempts is zero or less and the loop never ran.
        throw last ?? new InvalidOperationException("Upload failed.");
    }

    private static int ReadFull(Stream s, byte[] buffer)
    {
        var total = 0;
        int n;
        // Loops because Read may return fewer bytes than asked. A short total therefore means end
        // of stream.
        while (total < buffer.Length && (n = s.Read(buffer, total, buffer.Length - total)) > 0)
            total += n;
        return total;
    }

    private static string Trim(string s) => s.Length <= 300 ? s : s[..300];

    /// <summary>Passes bytes through and keeps a SHA-256 of them as they go.</summary>
    private sealed class HashingStream : Stream
    {
        private readonly Stream _inner;
        private readonly IncrementalHash _sha = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);

        public HashingStream(Stream inner) => _inner = inner;

        public string HexDigest() => Convert.ToHexString(_sha.GetHashAndReset()).ToLowerInvariant();

        public override int Read(byte[] buffer, int offset, int count)
        {
            var n = _inner.Read(buffer, offset, count);
            // Only the n bytes actually returned are hashed. At end of stream n is 0 and nothing
            // is added.
            _sha.AppendData(buffer, offset, n);
            return n;
        }

        public override bool CanRead => true;
        public override bool CanSeek => false;
        public override bool CanWrite => false;
        public override long Length => throw new NotSupportedException();
        public override long Position
        {
            get => throw new NotSupportedException();
            set => throw new NotSupportedException();
        }
        public override void Flush() { }
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
        public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();

        /// <summary>
        /// Only the hash is released. The inner stream is left to whoever opened it.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing) _sha.Dispose();
            base.Dispose(disposing);
        }
    }

    /// <summary>A stream that yields fixed bytes and then falls through to another.</summary>
    private sealed class PrefixStream : Stream
    {
        private readonly byte[] _prefix;
        private readonly Stream _inner;
        private int _pos;

        public PrefixStream(byte[] prefix, Stream inner)
        {
            _prefix = prefix;
            _inner = inner;
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            if (_pos < _prefix.Length)
            {
                // A read that straddles the prefix end returns just the prefix tail. The following
                // call moves on to the inner stream.
                var n = Math.Min(count, _prefix.Length - _pos);
                Buffer.BlockCopy(_prefix, _pos, buffer, offset, n);
                _pos += n;
                return n;
            }
            return _inner.Read(buffer, offset, count);
        }

        public override bool CanRead => true;
        public override bool CanSeek => false;
        public override bool CanWrite => false;
        public override long Length => throw new NotSupportedException();
        public override long Position
        {
            get => throw new NotSupportedException();
            set => throw new NotSupportedException();
        }
        public override void Flush() { }
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
        public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();
    }
}
