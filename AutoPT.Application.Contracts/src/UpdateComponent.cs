/*
 * Immutable record pairing one file's size, SHA-256 and signature with those of its downloadable
 * archive.
 */
using System;

namespace AutoPT.Application.Contracts;

public sealed record UpdateComponent(
    string Path,
    long Size,
    string Sha256,
    string Signature,
    Uri DownloadUrl,
    long ArchiveSize,
    string ArchiveSha256,
    string ArchiveSignature);
