namespace Velocity.Models;

/// <summary>How a field of an endpoint form (<see cref="FieldDef"/>) is edited.</summary>
public enum FieldType { Text, Password, Number, Choice, Bool, Folder }

/// <summary>Where an endpoint provider keeps its data; shown as <see cref="EndpointProvider.GroupLabel"/>.</summary>
public enum EndpointGroup { Local, Network, Cloud }

/// <summary>Database engines the source picker offers; stored by name in a source's "engine" setting.</summary>
public enum DatabaseEngine { SqlServer, MySql, PostgreSql, Sqlite }

/// <summary>How a database source signs in; stored by name in its "auth" setting.</summary>
public enum DbAuthMode { WindowsIntegrated, UsernamePassword }

/// <summary>What the source picker edits.</summary>
public enum SourceKind { Database, FilesAndFolders }

/// <summary>State of the source picker's connection test.</summary>
public enum ConnectionTestState { Idle, Testing, Success, Failed }

/// <summary>What a new job does (new-job wizard).</summary>
public enum JobDirection { Backup, Restore }

/// <summary>What a new job backs up or restores (new-job wizard).</summary>
public enum DataKind { Database, Files }
