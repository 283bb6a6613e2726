/*
 * Checks a remote manifest for a newer version, downloads the installer into a per-user folder,
 * and verifies the download's SHA-256 hash before keeping it. StartUpdateCheck repeats
 * CheckForUpdate every CheckInterval until IsDownloaded is set. StartSingleCheck runs it once.
 * CheckForUpdate publishes the installer path, release notes and version, which LaunchInstaller
 * then uses to start the installer.
 */
namespace ApartmentBuckets;

using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Threading.Tasks;
using ApartmentValidation;

internal static class UpdateChecker
{
    /// <summary>
    /// Turning on TLS 1.2 is attempted, and any failure is ignored. The ten-minute timeout covers
    /// the installer download, which shares this client.
    /// </summary>
    private static HttpClient CreateHttpClient()
    {
        try { ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12; } catch { }
        return new HttpClient { Timeout = TimeSpan.FromMinutes(10) };
    }

    public static bool IsDownloaded { get; private set; }

    public static string LatestVersion { get; private set; }

    public static string ReleaseNotes { get; private set; }

    public static bool HasLaunched { get; set; }

    public static string CurrentVersion
    {
        get
        {
            var version = Assembly.GetExecutingAssembly().GetName().Version;
            // The revision number is left out, so the current version has only three parts.
            return version.Major.ToString() + Localization.Messages.Bi() + version.Minor.ToString() + Localization.Messages.Bi() + version.Build.ToString();
        }
    }

    private static string UpdateDirectory
    {
        get
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), Localization.Messages.aw(), Localization.Messages.aoX());
        }
    }

    public static void StartUpdateCheck()
    {
        // Ensures only one retry loop is started per process.
        if (loopStarted)
        {
            return;
        }

        loopStarted = true;
        Task.Run(async () =>
        {
            // Exceptions are logged and do not end the loop. Only a verified download stops it;
            // otherwise it waits CheckInterval and tries again.
            while (!IsDownloaded)
            {
                try
                {
                    CheckForUpdate();
                }
                catch (Exception ex)
                {
                    Logger.AppendLine(Localization.Messages.aSl() + ex.Message);
                }

                if (IsDownloaded)
                {
                    break;
                }

                await Task.Delay(CheckInterval).ConfigureAwait(false);
            }
        });
    }

    public static void StartSingleCheck()
    {
        // Runs a single check, without retries, and the task is not awaited.
        _ = Task.Run(() =>
        {
            try
            {
                CheckForUpdate();
            }
            catch (Exception ex)
            {
                Logger.AppendLine(Localization.Messages.aSl() + ex.Message);
            }
        });
    }

    private static void CheckForUpdate()
    {
        // The blocking calls run on a thread-pool thread, because both callers start this method
        // through Task.Run.
        var manifest = JsonParser.Parse(httpClient.GetStringAsync(Localization.Messages.aox()).GetAwaiter().GetResult());
        var version = JsonParser.GetString(manifest, Localization.Messages.adK());
        var downloadUrl = JsonParser.GetString(manifest, Localization.Messages.aoY());
        var expectedHash = JsonParser.GetString(manifest, Localization.Messages.aoy()).ToLowerInvariant();
        if (!IsNewerVersion(version, CurrentVersion))
        {
            Logger.AppendLine(Localization.Messages.aoZ() + CurrentVersion);
            return;
        }

        // A SHA-256 digest in hex has 64 characters. Any other length means the manifest cannot be
        // checked, so nothing is downloaded.
        if (string.IsNullOrEmpty(downloadUrl) || expectedHash.Length != 64)
        {
            Logger.AppendLine(Localization.Messages.aoz());
            return;
        }

        Directory.CreateDirectory(UpdateDirectory);
        var installerPath = Path.Combine(UpdateDirectory, Localization.Messages.aPA() + version + Localization.Messages.aPa());
        // An installer already on disk with the expected hash is reused, and no download happens.
        if (!File.Exists(installerPath) || ComputeFileHash(installerPath) != expectedHash)
        {
            Logger.AppendLine(Localization.Messages.aPB() + version);
            // The download goes to a side file, so a corrupt or partial download never replaces a
            // good installer.
            var path = installerPath + Localization.Messages.aPb();
            using (var stream = httpClient.GetStreamAsync(downloadUrl).GetAwaiter().GetResult())
            using (var fileStream = File.Create(path))
            {
                stream.CopyTo(fileStream);
            }

            // On a mismatch the side file is deleted, and the state stays unset, so the loop tries
            // again later.
            if (ComputeFileHash(path) != expectedHash)
            {
                File.Delete(path);
                Logger.AppendLine(Localization.Messages.aPC());
                return;
            }

            // The old installer is deleted first, because File.Move fails when the target exists.
            if (File.Exists(installerPath))
            {
                File.Delete(installerPath);
            }

            File.Move(path, installerPath);
        }

        downloadedInstallerPath = installerPath;
        ReleaseNotes = JsonParser.GetString(manifest, Localization.Messages.aEE());
        LatestVersion = version;
        // IsDownloaded is set last, after the path, notes and version, because it is the flag that
        // other code checks.
        IsDownloaded = true;
        Logger.AppendLine(Localization.Messages.aPc() + version + Localization.Messages.aPD());
    }

    public static void LaunchInstaller()
    {
        // Does nothing unless a verified installer exists and HasLaunched is false. This method
        // does not set HasLaunched itself.
        if (!IsDownloaded || HasLaunched || string.IsNullOrEmpty(downloadedInstallerPath) || !File.Exists(downloadedInstallerPath))
        {
            return;
        }

        try
        {
            // With UseShellExecute false, the file is started directly, with no window, from the
            // update folder. A failure is logged rather than thrown.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = downloadedInstallerPath,
                Arguments = Localization.Messages.aPd(),
                UseShellExecute = false,
                CreateNoWindow = true,
                WorkingDirectory = UpdateDirectory
            });
            Logger.AppendLine(Localization.Messages.aPE() + LatestVersion + Localization.Messages.aPe());
        }
        catch (Exception ex)
        {
            Logger.AppendLine(Localization.Messages.aPF() + ex.Message);
        }
    }

    public static string StateFilePath
    {
        get
        {
            return Path.Combine(UpdateDirectory, Localization.Messages.aPf());
        }
    }

    /// <summary>
    /// Returns false unless both strings parse. For example, "2.1.0" against "2.0.9" gives true,
    /// while "2.1" against "2.1.0" gives false, because a missing build part compares lower.
    /// </summary>
    internal static bool IsNewerVersion(string candidate, string current)
    {
        Version candidateVersion;
        if (Version.TryParse(candidate ?? Localization.Messages.e(), out candidateVersion))
        {
            Version currentVersion;
            if (Version.TryParse(current ?? Localization.Messages.e(), out currentVersion))
            {
                return candidateVersion > currentVersion;
            }
        }

        return false;
    }

    private static string ComputeFileHash(string path)
    {
        using (var sha256 = SHA256.Create())
        using (var fileStream = File.OpenRead(path))
        {
            // The hash is lowercased to match the manifest hash, which CheckForUpdate also
            // lowercases.
            return BitConverter.ToString(sha256.ComputeHash(fileStream)).Replace(Localization.Messages.gj(), Localization.Messages.e()).ToLowerInvariant();
        }
    }

    private const string VersionManifestUrl = "https://updates.example/download/version.json";

    private static readonly HttpClient httpClient = CreateHttpClient();

    private static string downloadedInstallerPath;

    /// <summary>
    /// The wait between attempts in the StartUpdateCheck loop.
    /// </summary>
    private static readonly TimeSpan CheckInterval = TimeSpan.FromMinutes(45);

    private static bool loopStarted;
}
