using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;
using Weltalio.Drive.Contracts;

namespace Weltalio.Drive.Client;

/// <summary>A tenant key as the API hands it out: its version and its 32 bytes.</summary>
public sealed record DriveKey(int Version, byte[] Key);

/// <summary>
/// The DDE1 object format (<see cref="DdFormat"/>). Header, 45 bytes: "DDE1", version 1, a
/// 32-byte random salt, the tenant key version (int32 LE) and the segment size (int32 LE). Then
/// the plain bytes in segments of that size, each sealed with AES-256-GCM and followed by its
/// 16-byte tag. The object key is HKDF-SHA256(tenant key, salt, <see cref="DdFormat.HkdfInfo"/>);
/// the nonce is the segment index (uint64 BE) with a last-segment flag in its final byte, and the
/// header is the associated data of every segment, so reordering, cutting or editing fails.
/// </summary>
public static class DdCrypto
{
    public sealed record Header(byte Version, byte[] Salt, int KeyVersion, int SegmentSize);

    private static readonly byte[] Info = Encoding.UTF8.GetBytes(DdFormat.HkdfInfo);

    /// <summary>Seals a whole object held in memory.</summary>
    public static byte[] Encrypt(byte[] plain, DriveKey key)
    {
        using var enc = new EncryptingStream(new MemoryStream(plain, false), plain.Length, key);
        var cipher = new byte[DdFormat.CipherLength(plain.Length)];
        enc.ReadExactly(cipher);
        return cipher;
    }

    /// <summary>Opens a whole object held in memory; a wrong key or a changed byte throws.</summary>
    public static byte[] Decrypt(byte[] cipher, DriveKey key)
    {
        using var dec = new DecryptingStream(new MemoryStream(cipher, false), key);
        using var plain = new MemoryStream();
        dec.CopyTo(plain);
        return plain.ToArray();
    }

    public static Header ReadHeader(ReadOnlySpan<byte> header)
    {
        if (header.Length < DdFormat.HeaderSize || !header[..4].SequenceEqual(DdFormat.Magic))
            throw new InvalidDataException("Not a DDE1 object.");
        if (header[4] != DdFormat.Version)
            throw new InvalidDataException($"DDE1 version {header[4]} is not supported.");
        var segment = BinaryPrimitives.ReadInt32LittleEndian(header[41..]);
        // Bounds the buffer a header can ask for before any tag has been checked.
        if (segment is <= 0 or > 64 * 1024 * 1024)
            throw new InvalidDataException($"DDE1 segment size {segment} is out of range.");
        return new Header(header[4], header.Slice(5, DdFormat.SaltSize).ToArray(),
            BinaryPrimitives.ReadInt32LittleEndian(header[37..]), segment);
    }

    internal static byte[] WriteHeader(int keyVersion, int segmentSize)
    {
        var h = new byte[DdFormat.HeaderSize];
        DdFormat.Magic.CopyTo(h);
        h[4] = DdFormat.Version;
        RandomNumberGenerator.Fill(h.AsSpan(5, DdFormat.SaltSize));
        BinaryPrimitives.WriteInt32LittleEndian(h.AsSpan(37), keyVersion);
        BinaryPrimitives.WriteInt32LittleEndian(h.AsSpan(41), segmentSize);
        return h;
    }

    /// <summary>The object's AES-GCM instance: HKDF of the tenant key over the header's salt.</summary>
    internal static AesGcm ObjectCipher(DriveKey key, byte[] salt) =>
        new(HKDF.DeriveKey(HashAlgorithmName.SHA256, key.Key, 32, salt, Info), DdFormat.TagSize);

    internal static byte[] Nonce(long segment, bool last)
    {
        var nonce = new byte[12];
        BinaryPrimitives.WriteInt64BigEndian(nonce, segment);
        nonce[11] = last ? (byte)1 : (byte)0;
        return nonce;
    }
}
