namespace Velocity.Services;

/// <summary>Sink for the lines of a run (level, category, message), tied to an execution and a job when known.</summary>
public interface IRunLog
{
    void Write(string level, string category, string message, long executionId = 0, long jobId = 0);
}

/// <summary>A run log that drops every line.</summary>
public sealed class NullRunLog : IRunLog
{
    public static readonly NullRunLog Instance = new();

    private NullRunLog() { }

    public void Write(string level, string category, string message, long executionId = 0, long jobId = 0) { }
}
