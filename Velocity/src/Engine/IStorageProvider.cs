using System;
using System.Collections.Generic;
using System.IO;

namespace Velocity.Engine;

/// <summary>
/// A destination the engine can write archives, manifests, reports, and reference metadata to.
/// </summary>
public interface IStorageProvider : IDisposable
{
    StorageKind Kind { get; }

    /// <summary>
    /// Human-facing destination summary for logs and upload records. MUST NEVER contain a
    /// secret — no token, password, key, or signature material of any kind.
    /// </summary>
    string Describe();

    /// <summary>
    /// Stat returns null for the same missing path; use it when size or timestamps are needed too.
    /// </summary>
    bool Exists(string path);

    /// <summary>Stat a path, or null when it does not exist.</summary>
    StorageEntry? Stat(string path);

    /// <summary>
    /// Paths use the provider's own separator, never System.IO rules.
    /// </summary>
    IEnumerable<StorageEntry> List(string path, bool recursive);

    /// <summary>
    /// The caller owns and must dispose the returned stream.
    /// </summary>
    Stream OpenRead(string path);

    /// <summary>
    /// Ensure <paramref name="path"/> names a writable directory, creating it if absent.
    /// </summary>
    void EnsureDirectory(string path);

    /// <summary>
    /// Open a write stream for <paramref name="path"/> (creating/overwriting the object).
    /// Callers must dispose the returned stream to finish the upload, and commit it where it
    /// is an <see cref="ICommittableStream"/>.
    /// </summary>
    Stream OpenWrite(string path);

    /// <summary>
    /// Works on one object path; the same separator rules apply.
    /// </summary>
    void Delete(string path);

    /// <summary>
    /// Joins with the scheme's separator, for the same reason as GetDirectoryName below.
    /// </summary>
    string Combine(params string[] parts);

    /// <summary>
    /// Last path segment, which for a cloud key is an OBJECT key rather than a directory
    /// entry.
    /// </summary>
    string GetFileName(string path);

    /// <summary>
    /// Path with its last segment's extension swapped for <paramref name="newExtension"/> — the
    /// provider-specific way to derive a sidecar name (.meta.json, .manifest.json) from an
    /// output name without importing `System.IO.Path` (which is local-disk semantics and breaks
    /// on a cloud `/`-delimited blob key with a dot in a folder segment).
    /// </summary>
    string ChangeExtension(string path, string newExtension);

    /// <summary>
    /// Parent directory within the scheme's own separator — never `Path.GetDirectoryName`,
    /// which normalizes to Windows backslashes and would corrupt a cloud key.
    /// </summary>
    string GetDirectoryName(string path);
}
