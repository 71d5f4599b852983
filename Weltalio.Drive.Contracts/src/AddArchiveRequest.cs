/*
 * Immutable request record giving an archive's name, database name and volume count.
 */
namespace Weltalio.Drive.Contracts;

public sealed record AddArchiveRequest(string Name, string DbName, short VolumeCount);
