using System.Security.Cryptography;
using Weltalio.Drive.Contracts;

namespace Weltalio.Drive.Client;

/// <summary>
/// Reads a plain stream as a DDE1 object (<see cref="DdCrypto"/>): exactly
/// <see cref="DdFormat.CipherLength"/> bytes, one segment encrypted at a time.
/// </summary>
public sealed class EncryptingStream : SegmentStream
{
    private readonly Stream _plain;
    private readonly AesGcm _aes;
    private readonly byte[] _header;
    private readonly byte[] _in;
    private readonly byte[] _out;
    private long _left;
    private long _index;
    private bool _last;

    public EncryptingStream(Stream plain, long plainLength, DriveKey key)
    {
        _plain = plain;
        _left = Math.Max(0, plainLength);
        _header = DdCrypto.WriteHeader(key.Version, DdFormat.DefaultSegmentSize);
        _aes = DdCrypto.ObjectCipher(key, DdCrypto.ReadHeader(_header).Salt);
        var size = (int)Math.Min(DdFormat.DefaultSegmentSize, _left);
        _in = new byte[size];
        _out = new byte[size + DdFormat.TagSize];
        Serve(_header, _header.Length);
    }

    protected override bool Next()
    {
        if (_last) return false;
        var n = (int)Math.Min(DdFormat.DefaultSegmentSize, _left);
        if (Fill(_plain, _in, 0, n) < n)
            throw new EndOfStreamException($"The plain stream ended before its declared length ({_left:n0} bytes left).");
        _left -= n;
        _last = _left == 0;
        _aes.Encrypt(DdCrypto.Nonce(_index++, _last), _in.AsSpan(0, n), _out.AsSpan(0, n),
            _out.AsSpan(n, DdFormat.TagSize), _header);
        Serve(_out, n + DdFormat.TagSize);
        return true;
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) _aes.Dispose();
        base.Dispose(disposing);
    }
}

/// <summary>
/// Reads a DDE1 object as its plain bytes. The header's key version must be the key's, and every
/// segment's tag must check, or the read throws; the plain stream is not disposed with it.
/// </summary>
public sealed class DecryptingStream : SegmentStream
{
    private readonly Stream _cipher;
    private readonly DriveKey _key;
    private byte[] _header = Array.Empty<byte>();
    private AesGcm? _aes;
    private byte[] _in = Array.Empty<byte>();
    private byte[] _out = Array.Empty<byte>();
    private int _carry = -1;
    private long _index;
    private bool _last;

    public DecryptingStream(Stream cipher, DriveKey key)
    {
        _cipher = cipher;
        _key = key;
    }

    protected override bool Next()
    {
        if (_last) return false;
        if (_aes is null) Open();

        var filled = 0;
        if (_carry >= 0) _in[filled++] = (byte)_carry;
        filled += Fill(_cipher, _in, filled, _in.Length - filled);
        // A full segment is the last one only when nothing follows it.
        _carry = filled == _in.Length ? _cipher.ReadByte() : -1;
        _last = _carry < 0;
        if (filled < DdFormat.TagSize)
            throw new InvalidDataException($"DDE1 segment {_index} is cut short.");

        var n = filled - DdFormat.TagSize;
        _aes!.Decrypt(DdCrypto.Nonce(_index++, _last), _in.AsSpan(0, n), _in.AsSpan(n, DdFormat.TagSize),
            _out.AsSpan(0, n), _header);
        Serve(_out, n);
        return true;
    }

    private void Open()
    {
        _header = new byte[DdFormat.HeaderSize];
        if (Fill(_cipher, _header, 0, _header.Length) < _header.Length)
            throw new InvalidDataException("The object is shorter than a DDE1 header.");
        var h = DdCrypto.ReadHeader(_header);
        if (h.KeyVersion != _key.Version)
            throw new CryptographicException($"The object is sealed with tenant key v{h.KeyVersion}, not v{_key.Version}.");
        _aes = DdCrypto.ObjectCipher(_key, h.Salt);
        _in = new byte[h.SegmentSize + DdFormat.TagSize];
        _out = new byte[h.SegmentSize];
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) _aes?.Dispose();
        base.Dispose(disposing);
    }
}

/// <summary>A forward-only read stream that hands out one produced block after another.</summary>
public abstract class SegmentStream : Stream
{
    private byte[] _block = Array.Empty<byte>();
    private int _pos, _len;

    /// <summary>Produces the next block through <see cref="Serve"/>; false at the end.</summary>
    protected abstract bool Next();

    protected void Serve(byte[] block, int length)
    {
        _block = block;
        _pos = 0;
        _len = length;
    }

    // Reads until count bytes or the end of the stream; a short total means the end.
    protected static int Fill(Stream s, byte[] buffer, int offset, int count)
        => s.ReadAtLeast(buffer.AsSpan(offset, count), count, throwOnEndOfStream: false);

    public override int Read(byte[] buffer, int offset, int count)
    {
        // An empty segment serves nothing, so the loop moves on to the next one.
        while (_pos == _len)
            if (count == 0 || !Next()) return 0;
        var n = Math.Min(count, _len - _pos);
        Buffer.BlockCopy(_block, _pos, buffer, offset, n);
        _pos += n;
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
}
