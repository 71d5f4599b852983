/*
 * Immutable request record pairing Seq with a byte count for one volume.
 */
namespace Weltalio.Drive.Contracts;

public sealed record BeginVolumeRequest(short Seq, long Bytes);
