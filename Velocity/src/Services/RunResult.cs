namespace Velocity.Services;

/// <summary>Outcome of one run attempt of a scheduled job.</summary>
public readonly record struct RunResult(bool Success, long ExecutionId, string Message, bool Cancelled = false, bool Fatal = false, bool RetryVss = false);
