/*
 * Groups byte codes for states, types and outcomes into static classes. Each class numbers its
 * codes from 1, so a zero byte matches no named value, and the same number means different things
 * in different classes.
 */
namespace Weltalio.Drive.Contracts;

public static class SetStates
{
    public const byte Open = 1;
    public const byte Committed = 2;
    public const byte Failed = 3;
    public const byte Expired = 4;
    public const byte Deleting = 5;
    public const byte Deleted = 6;
}

public static class VolumeStates
{
    public const byte Pending = 1;
    public const byte Uploaded = 2;
    public const byte Verified = 3;
    public const byte Deleted = 4;
}

/// <summary>
/// Matches the SetType byte of a run report.
/// </summary>
public static class SetTypes
{
    public const byte Full = 1;
    public const byte Incremental = 2;
    public const byte Differential = 3;
    public const byte SqlLog = 4;
}

public static class JobKinds
{
    public const byte Files = 1;
    public const byte SqlServer = 2;
}

/// <summary>Состояния restore.</summary>
public static class RestoreStates
{
    public const byte WaitingApproval = 1;
    public const byte Sent = 2;
    public const byte Running = 3;
    public const byte Finished = 4;
    public const byte Failed = 5;
    public const byte Declined = 6;
    public const byte Cancelled = 7;
    public const byte Expired = 8;
}

/// <summary>Итог запуска run одной джобы.</summary>
public static class RunOutcomes
{
    /// <summary>
    /// Only two codes are defined, so any other Outcome byte in a run report has no name here.
    /// </summary>
    public const byte NoChanges = 1;
    public const byte FailedBeforeUpload = 2;
}
