using Velocity.ViewModels;

namespace Velocity.Services;

/// <summary>Every read the job pages make: the job rows and one job's exportable configuration.</summary>
public interface IJobStore
{
    IReadOnlyList<JobInfo> GetJobs();
    JobConfig? GetJobConfig(long jobId);
}
