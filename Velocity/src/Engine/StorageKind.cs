namespace Velocity.Engine;

/// <summary>Which provider family a <see cref="IStorageProvider"/> instance talks to.</summary>
public enum StorageKind
{
    /// <summary>
    /// These members are unnumbered, so inserting one shifts every later value; append new members
    /// where values are stored.
    /// </summary>
    Local, Ftp,

    /// <summary>Google Drive, accessed as a backup DESTINATION on other machines.</summary>
    GoogleDrive,

    /// <summary>
    /// The execution host's own Drive project folder, exposed to jobs as a backup source.
    /// </summary>
    WeltalioDrive
}
