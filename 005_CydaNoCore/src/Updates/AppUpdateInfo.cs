/*
 * Immutable update-check outcome: the current version is required, while the latest version and
 * release link are optional.
 */
using System;

namespace CydaNo.Core.Updates;

/// <summary>
/// Result of checking for application updates.
/// </summary>
public sealed class AppUpdateInfo
{
    public AppUpdateInfo(Version currentVersion, Version? latestVersion, bool isUpdateAvailable, Uri? releaseUri)
    {
        // A null value throws ArgumentNullException here; IsUpdateAvailable is stored as passed,
        // not computed from the two versions.
        CurrentVersion = currentVersion ?? throw new ArgumentNullException(nameof(currentVersion));
        LatestVersion = latestVersion;
        IsUpdateAvailable = isUpdateAvailable;
        ReleaseUri = releaseUri;
    }

    public Version CurrentVersion { get; }

    public Version? LatestVersion { get; }

    public bool IsUpdateAvailable { get; }

    public Uri? ReleaseUri { get; }
}
