namespace Velocity.Engine;

/// <summary>
/// Durable execution bookkeeping, owned by the orchestrator and implemented over
/// the store.
/// </summary>
public interface IExecutionRecorder
{
    /// <summary>
    /// Returns the execution id that CompleteExecution, FailExecution and CompleteNoChange take.
    /// </summary>
    long BeginExecution(long jobId, long bytesTotal);
    void CompleteExecution(long executionId, long jobId, ExecutionResult result);
    /// <summary>
    /// The status is a free string here, unlike ExecutionResult on success.
    /// </summary>
    void FailExecution(long executionId, string status, string message);

    /// <summary>Latest SUCCESSFUL execution's baseline manifest, for pre-run capture seeding.</summary>
    BaselineInfo GetBaselineManifest(long jobId, string mode);

    /// <summary>Backup ran, zero archives written: close the row in-band — no completion push.</summary>
    void CompleteNoChange(long executionId, long jobId);
}
