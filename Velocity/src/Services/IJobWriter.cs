/*
 * Declares every write that job editing needs: CreateJob returns the new job's id, and every other
 * call names the job by that id, changing its name, enabled state, backup mode, alert address,
 * settings, source, destinations, schedule, or the configuration stored for one endpoint role.
 */
namespace Velocity.Services;

/// <summary>Every write the job pages make: jobs, their endpoints, destinations and schedule.</summary>
public interface IJobWriter
{
    void EnsureSchema();

    long CreateJob(JobDraft draft);
    void RenameJob(long jobId, string name);
    void DeleteJob(long jobId);
    void SetEnabled(long jobId, bool enabled);
    void SetBackupMode(long jobId, string mode);
    void SetAlertEmail(long jobId, string? email);
    void SaveSettings(long jobId, SettingsSpec settings);

    void SaveSource(long jobId, EndpointSpec source);
    long SetDestination(long jobId, EndpointSpec dest, string role);
    void SetDestinationLink(long jobId, long endpointId, string role);
    long AddDestination(long jobId, EndpointSpec dest, string role);
    void RemoveDestination(long jobId, long endpointId);

    void SaveSchedule(long jobId, ScheduleSpec schedule);
    void SetScheduleEnabled(long jobId, bool enabled);
    void DeleteSchedule(long jobId);

    void MergeEndpointConfig(long jobId, string role, IDictionary<string, string> values);
}
