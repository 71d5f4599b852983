/*
 * Records for starting a restore of a set along its chain, and reporting its state.
 */
namespace Weltalio.Drive.Contracts;

public sealed record StartRestoreRequest(
    long SetId,
    long[] ChainSetIds,
    string RunRef,
    byte Kind,
    byte TargetKind,
    string? TargetPath,
    string? Summary);

public sealed record RestoreReport(long RestoreId, byte State);
