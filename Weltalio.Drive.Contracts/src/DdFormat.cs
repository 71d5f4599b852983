/*
 * Defines the encrypted object format's constants and computes ciphertext length: a fixed header,
 * the plaintext, and one auth tag per segment.
 */
namespace Weltalio.Drive.Contracts;

/// <summary>
/// Parameters of the encrypted data object format.
/// </summary>
public static class DdFormat
{
    public const byte Version = 1;
    public const int SaltSize = 32;
    public const int HeaderSize = 4 + 1 + SaltSize + 4 + 4; // 45
    public const int TagSize = 16; // AES-GCM auth tag
    public const int DefaultSegmentSize = 4 * 1024 * 1024;
    public const string HkdfInfo = "weltalio-drive/object/v1";
    public static ReadOnlySpan<byte> Magic => "DDE1"u8;

    /// <summary>
    /// Rounds up, and empty input still counts as one segment: with the default size, 0 bytes gives
    /// 1 and 4 MiB + 1 gives 2.
    /// </summary>
    public static long SegmentCount(long plainLength, int segmentSize) =>
        plainLength <= 0 ? 1 : (plainLength + segmentSize - 1) / segmentSize;
    /// <summary>
    /// Example: 10 plain bytes gives 45 + 10 + 16 = 71.
    /// </summary>
    public static long CipherLength(long plainLength, int segmentSize = DefaultSegmentSize) =>
        HeaderSize + Math.Max(0, plainLength) + SegmentCount(plainLength, segmentSize) * TagSize;
}
