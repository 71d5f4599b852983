using Weltalio.Drive.Contracts;

namespace Velocity.Tests;

public class ContractsTests
{
    // Header 45 bytes + plain bytes + one 16-byte tag per started segment (at least one).
    [Theory]
    [InlineData(10L * 1024 * 1024, DdFormat.DefaultSegmentSize, 3, 10485853L)]
    [InlineData(8L * 1024 * 1024, DdFormat.DefaultSegmentSize, 2, 45 + 8388608 + 32L)]
    [InlineData(-5L, DdFormat.DefaultSegmentSize, 1, 61L)]
    public void DdFormat_counts_segments_and_cipher_length(long plain, int segment, long segments, long cipher)
    {
        Assert.Equal(segments, DdFormat.SegmentCount(plain, segment));
        Assert.Equal(cipher, DdFormat.CipherLength(plain, segment));
    }

    // Back-ups only while Active or Grace; restores in every state but Off, unknown bytes included.
    [Theory]
    [InlineData(ServiceStates.Active, true, true)]
    [InlineData(ServiceStates.Grace, true, true)]
    [InlineData(ServiceStates.Paused, false, true)]
    [InlineData(ServiceStates.Off, false, false)]
    [InlineData((byte)9, false, true)]
    public void ServiceStates_gate_backup_and_restore(byte state, bool backUp, bool restore)
    {
        Assert.Equal(backUp, ServiceStates.CanBackUp(state));
        Assert.Equal(restore, ServiceStates.CanRestore(state));
    }
}
