/*
 * Version and both URLs are null unless Outcome is Success.
 */
namespace DorteRia.Core.Services;

public sealed record VersionCheckResult(
    VersionCheckOutcome Outcome,
    string? Version,
    string? DownloadUrl,
    string? ReleaseNotesUrl);
