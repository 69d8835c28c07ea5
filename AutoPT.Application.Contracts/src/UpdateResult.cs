/*
 * Immutable records carrying an update check's outcome, download progress and a package staged on
 * disk.
 */
using System;
using System.Collections.Generic;

namespace AutoPT.Application.Contracts;

/// <summary>
/// Fields after Message default to null, empty or zero, so a failed check needs only three values.
/// </summary>
public sealed record UpdateResult(
    bool IsSuccess,
    bool IsAvailable,
    string Message,
    Version? Version = null,
    Uri? DownloadUrl = null,
    string Notes = "",
    long Size = 0,
    long PublishedAtUnix = 0,
    string Sha256 = "",
    string ArtifactSignature = "",
    string ManifestSignature = "",
    string Channel = "",
    IReadOnlyList<UpdateComponent>? Components = null,
    string ComponentsSignature = "");

public sealed record UpdateProgress(
    long BytesReceived,
    long TotalBytes,
    string Phase)
{
    /// <summary>
    /// Whole-number share, e.g. 50 of 200 bytes gives 25; a non-positive total gives 0, and
    /// overshoot is capped at 100.
    /// </summary>
    public int Percent => TotalBytes > 0
        ? (int)Math.Clamp(BytesReceived * 100 / TotalBytes, 0, 100)
        : 0;
}

public sealed record PreparedUpdate(
    UpdateResult Manifest,
    string PackagePath,
    string StagingPath,
    string UpdaterPath);
