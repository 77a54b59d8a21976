using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

/// <summary>
/// Installs the licensed navigator build, updating the launcher first when a newer one is
/// published, and starts the navigator only while the license allows it.
/// </summary>
internal sealed class DownloadBackend : ILauncherBackend, IDisposable
{
    readonly LicenseClient license;
    readonly string install;
    ReleaseManifest installedManifest;

    internal DownloadBackend()
    {
        install = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "installed");
        Directory.CreateDirectory(install);
        license = new LicenseClient(Path.Combine(install, "data"));
    }

    public bool Allowed { get { return license.Allowed; } }
    public bool Busy { get { return license.Busy; } }
    public string Status { get { return license.Status; } }

    public void Activate(string key) { license.Activate(key); }
    public void Poll() { license.Poll(false); }

    async Task RefreshAccess()
    {
        // Forces a fresh check, then waits for it to finish, so a stale Allowed value is never
        // used.
        license.Poll(true);
        while (license.Busy) await Task.Delay(50);
        if (!license.Allowed) throw new InvalidOperationException(license.Status);
    }

    public async Task Install(Action<LauncherStage> stage)
    {
        stage(LauncherStage.Connecting);
        if (!LicenseConfiguration.LocalDevelopment)
        {
            ReleaseResponse launcher = await Task.Run(FetchLauncherRelease);
            ReleaseManifest launcherManifest = ReleaseVerifier.Read(
                launcher.manifest,
                LicenseConfiguration.ReleasePublicKey,
                LauncherUpdater.Build,
                "Waystone.exe",
                "launcher");
            // Only a strictly newer build triggers a self-update; an equal build moves on to the
            // navigator.
            if (launcherManifest.build > LauncherUpdater.Build)
            {
                stage(LauncherStage.Updating);
                byte[] launcherBytes = await Task.Run(delegate
                {
                    return license.AuthorizedPost(
                        "/api/launcher-download",
                        launcher.ticket,
                        100 * 1024 * 1024);
                });
                ReleaseVerifier.Check(launcherManifest, launcherBytes);
                // Access is checked again after the download, which can take a long time, before
                // the update is scheduled.
                await RefreshAccess();
                LauncherUpdater.Schedule(launcher.manifest, launcherBytes);
                // Installation stops here, so the navigator is not fetched in the same run.
                throw new LauncherRestartException();
            }
        }
        ReleaseResponse response = await Task.Run(FetchRelease);
        ReleaseManifest manifest = ReleaseVerifier.Read(
            response.manifest,
            LicenseConfiguration.ReleasePublicKey,
            1791563939322L,
            "PoE2Radar.exe",
            null);
        if (manifest.component != "navigator")
            throw new InvalidOperationException("Актуальная сборка ещё не подготовлена. Обратитесь к владельцу.");
        // Stored before the up-to-date check so that StartNavigator can verify the existing file
        // even when nothing is downloaded.
        installedManifest = manifest;
        stage(LauncherStage.Verifying);
        bool current = await Task.Run(delegate { return LauncherUpdater.IsCurrent(Path.Combine(install, "PoE2Radar.exe"), manifest); });
        if (current) return;
        stage(LauncherStage.Downloading);
        byte[] bytes = null;
        await Task.Run(delegate
        {
            bytes = license.AuthorizedPost("/api/download", response.ticket, 100 * 1024 * 1024);
        });
        stage(LauncherStage.Verifying);
        ReleaseVerifier.Check(manifest, bytes);
        await RefreshAccess();
        await Task.Run(delegate
        {
            // Checked again on the worker thread, right before the installed file is touched.
            if (!license.Allowed) throw new InvalidOperationException("Разрешение истекло. Повторите проверку ключа.");
            string target = Path.Combine(install, "PoE2Radar.exe");
            // The new build is written beside the target and swapped in whole, so a failed write
            // never leaves a partial executable. The finally block removes any leftover temporary
            // file.
            string temporary = target + ".download";
            try
            {
                File.WriteAllBytes(temporary, bytes);
                if (File.Exists(target)) File.Replace(temporary, target, null);
                else File.Move(temporary, target);
            }
            finally
            {
                if (File.Exists(temporary)) File.Delete(temporary);
            }
        });
    }

    public bool GameRunning()
    {
        string[] names = { "PathOfExile", "PathOfExileSteam", "PathOfExile_x64", "PathOfExile_KG", "PathOfExileEGS" };
        foreach (string name in names)
        {
            Process[] processes = Process.GetProcessesByName(name);
            try
            {
                foreach (Process p in processes)
                {
                    // A process that exited after the listing does not count.
                    if (!p.HasExited) return true;
                }
            }
            finally
            {
                // Every returned Process is disposed, even on the early return.
                foreach (Process p in processes) p.Dispose();
            }
        }
        return false;
    }

    public async Task Launch()
    {
        await Task.Run(StartNavigator);
    }

    public void Dispose() { license.Dispose(); }

    ReleaseResponse FetchLauncherRelease()
    {
        return new JavaScriptSerializer().Deserialize<ReleaseResponse>(Encoding.UTF8.GetString(
            license.AuthorizedPost("/api/launcher-release", null, 24 * 1024)));
    }

    ReleaseResponse FetchRelease()
    {
        return new JavaScriptSerializer().Deserialize<ReleaseResponse>(Encoding.UTF8.GetString(
            license.AuthorizedPost("/api/release", null, 24 * 1024)));
    }

    void StartNavigator()
    {
        System.Threading.Mutex singleInstance;
        // If another navigator holds this mutex, the zero wait fails. An abandoned mutex counts as
        // free. It is released at once so the new instance can take it.
        if (System.Threading.Mutex.TryOpenExisting("Local\\PoE2Navigator.Desktop", out singleInstance))
        {
            using (singleInstance)
            {
                bool owned = false;
                try
                {
                    try { owned = singleInstance.WaitOne(0); }
                    catch (System.Threading.AbandonedMutexException) { owned = true; }
                    if (!owned)
                        throw new InvalidOperationException("Navigator уже открыт. Закройте его и повторите запуск.");
                }
                finally { if (owned) singleInstance.ReleaseMutex(); }
            }
        }
        if (!license.Allowed) throw new InvalidOperationException(license.Status);
        // The verified file stays open for the whole launch.
        using (ReleaseVerifier.OpenVerified(Path.Combine(install, "PoE2Radar.exe"), installedManifest))
        {
            license.TransferTo(delegate
            {
                LauncherProcess.Start(Path.Combine(install, "PoE2Radar.exe"), install, delegate { return license.Allowed; }, 35000);
            });
        }
    }
}
