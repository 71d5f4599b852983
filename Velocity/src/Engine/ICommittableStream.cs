using System.Threading;

namespace Velocity.Engine;

/// <summary>
/// An output stream opened with <see cref="IStorageProvider.OpenWrite"/> that must not survive a
/// failed, cancelled, or timed-out write. Callers that need atomicity use this interface rather
/// than inferring the capability from a concrete provider type.
/// </summary>
public interface ICommittableStream
{
    /// <summary>
    /// Make the written file durable under its final name, or discard it when the write did not
    /// succeed. Called only after the caller has closed the stream itself.
    /// </summary>
    void Commit(CancellationToken ct);
}
