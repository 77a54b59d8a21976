/*
 * Replaces the running launcher executable with a newer signed build through a handoff between
 * three processes. Schedule runs inside the launcher: it verifies the downloaded bytes against the
 * manifest, stages a copy of the launcher with the payload and envelope in a fresh temp folder,
 * and starts that copy with the target path, the launcher's process id and its start time. Apply
 * runs in that copy: it re-verifies everything, waits for the launcher to exit, swaps the file
 * while keeping a backup, and restarts it. The restarted launcher must call SignalReady to send
 * one byte back over an anonymous pipe, or Apply restores the backup. Cleanup removes staging
 * folders older than a day.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;
static class LauncherUpdater
{
    /// <summary>
    /// Read by reflection from a private static field on LicenseConfiguration, with the fixed
    /// constant used when that field is absent; both Read calls pass it as the current build.
    /// </summary>
    internal static long Build
    {
        get
        {
            FieldInfo field = typeof(LicenseConfiguration).GetField("LauncherBuildNumber",
                BindingFlags.NonPublic | BindingFlags.Static);
            return field == null ? 1791563939322L : Convert.ToInt64(field.GetValue(null));
        }
    }
    /// <summary>
    /// True only when the file exists, its length equals manifest.size and
    /// ReleaseVerifier.OpenVerified returns without throwing; IO and invalid-operation failures
    /// both count as not current.
    /// </summary>
    internal static bool IsCurrent(string path, ReleaseManifest manifest)
    {
        try
        {
            if (!File.Exists(path) || new FileInfo(path).Length != manifest.size) return false;
            using (ReleaseVerifier.OpenVerified(path, manifest))
                return true;
        }
        catch (IOException) { return false; }
        catch (InvalidOperationException) { return false; }
    }
    /// <summary>
    /// Base64 of the file's SHA-256, used only to compare two files for equality.
    /// </summary>
    private static string Digest(string path)
    {
        using (FileStream stream = File.OpenRead(path))
        using (SHA256 sha = SHA256.Create())
            return Convert.ToBase64String(sha.ComputeHash(stream));
    }
    internal static void Schedule(LeaseEnvelope envelope, byte[] bytes)
    {
        ReleaseManifest manifest = ReleaseVerifier.Read(envelope,
            LicenseConfiguration.ReleasePublicKey, Build, "Waystone.exe", "launcher");
        ReleaseVerifier.Check(manifest, bytes);
        // A manifest whose build equals Build is rejected too, so reinstalling the running build
        // is refused.
        if (manifest.build <= Build) throw new InvalidOperationException("Обновление лоадера устарело");
        string executable = Assembly.GetExecutingAssembly().Location;
        // A GUID in "N" format gives each attempt its own folder, which Cleanup later finds
        // through the "Waystone-update-*" pattern.
        string directory = Path.Combine(Path.GetTempPath(), "Waystone-update-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(directory);
        string updater = Path.Combine(directory, "updater.exe");
        // File.Copy throws if the destination exists; the fresh folder keeps that from happening.
        File.Copy(executable, updater);
        // The helper reads the release key from its own config, so it gets the launcher's.
        File.Copy(executable + ".config", updater + ".config");
        File.WriteAllBytes(Path.Combine(directory, "payload.exe"), bytes);
        File.WriteAllText(Path.Combine(directory, "manifest.json"),
            new JavaScriptSerializer().Serialize(envelope));
        using (Process current = Process.GetCurrentProcess())
        {
            // The path is Base64-encoded so spaces survive as one argument; with "--apply-update"
            // as args[0], Apply gets exactly four arguments. The start-time ticks let Apply tell
            // the launcher apart from a later process that reuses the same id.
            ProcessStartInfo info = new ProcessStartInfo(updater,
                "--apply-update " + Convert.ToBase64String(Encoding.UTF8.GetBytes(executable))
                + " " + current.Id + " " + current.StartTime.ToUniversalTime().Ticks) {
                UseShellExecute = false,
                CreateNoWindow = true,
                WindowStyle = ProcessWindowStyle.Hidden,
                WorkingDirectory = directory
            };
            using (Process process = Process.Start(info))
            {
                if (process == null) throw new InvalidOperationException("Не удалось запустить обновление");
            }
        }
    }
    internal static void Apply(string[] args)
    {
        if (args.Length != 4) throw new InvalidOperationException("Invalid update arguments");
        string target = Path.GetFullPath(Encoding.UTF8.GetString(Convert.FromBase64String(args[1])));
        // The updater copy runs from the staging folder, so this is where Schedule wrote the
        // manifest and payload.
        string directory = AppDomain.CurrentDomain.BaseDirectory;
        // The target must be an existing .exe and must not be the updater itself, which is running
        // and would otherwise be overwritten.
        if (!string.Equals(Path.GetExtension(target), ".exe", StringComparison.OrdinalIgnoreCase)
            || !File.Exists(target)
            || string.Equals(target, Assembly.GetExecutingAssembly().Location,
                StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("Invalid update target");
        LeaseEnvelope envelope = new JavaScriptSerializer().Deserialize<LeaseEnvelope>(
            File.ReadAllText(Path.Combine(directory, "manifest.json")));
        // Everything is verified again from disk, because these files were written by another
        // process into a shared temp folder.
        ReleaseManifest manifest = ReleaseVerifier.Read(envelope,
            LicenseConfiguration.ReleasePublicKey, Build, "Waystone.exe", "launcher");
        if (manifest.build <= Build) throw new InvalidOperationException("Old launcher update");
        byte[] bytes = File.ReadAllBytes(Path.Combine(directory, "payload.exe"));
        ReleaseVerifier.Check(manifest, bytes);
        int parentId = int.Parse(args[2]); long parentStarted = long.Parse(args[3]);
        // GetProcessById throws ArgumentException when no process has that id, meaning the
        // launcher has already exited, so the wait is skipped.
        try
        {
            using (Process parent = Process.GetProcessById(parentId))
            {
                if (parent.StartTime.ToUniversalTime().Ticks != parentStarted)
                    throw new InvalidOperationException("Update parent changed");
                if (!parent.WaitForExit(60000))
                    throw new InvalidOperationException("Launcher is still running");
            }
        }
        catch (ArgumentException) { }
        // The updater is a byte copy of the launcher as it was at scheduling time, so matching
        // digests show the target was not changed in the meantime.
        if (Digest(target) != Digest(Assembly.GetExecutingAssembly().Location))
            throw new InvalidOperationException("Launcher file changed during update");
        string next = target + ".next-" + Guid.NewGuid().ToString("N");
        string backup = target + ".previous-" + Guid.NewGuid().ToString("N");
        try
        {
            File.WriteAllBytes(next, bytes);
            // Moves next over the target and the old target to backup, which the catch below uses
            // to roll back.
            File.Replace(next, target, backup);
            try
            {
                using (AnonymousPipeServerStream ready = new AnonymousPipeServerStream(
                    PipeDirection.In, HandleInheritability.Inheritable))
                using (Process process = Process.Start(new ProcessStartInfo(target,
                    "--resume-after-update --update-ready-handle " + ready.GetClientHandleAsString()) {
                        UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(target) }))
                {
                    if (process == null) throw new InvalidOperationException("Cannot restart launcher");
                    // Closing this process's copy of the client handle lets ReadByte return -1
                    // when the child exits without writing, instead of blocking.
                    ready.DisposeLocalCopyOfClientHandle();
                    bool verified = false;
                    try
                    {
                        // ReadByte runs on a worker so this loop can also watch for the child's
                        // exit and a 45-second limit, polling every 50 ms.
                        System.Threading.Tasks.Task<int> signal = System.Threading.Tasks.Task.Run(
                            ready.ReadByte);
                        Stopwatch timer = Stopwatch.StartNew();
                        while (!signal.IsCompleted && !process.HasExited && timer.ElapsedMilliseconds < 45000)
                            System.Threading.Thread.Sleep(50);
                        // Success needs the byte 1 and a child still alive 750 ms later; a build
                        // that signals and then crashes within 750 ms counts as failed.
                        verified = signal.IsCompleted && signal.GetAwaiter().GetResult() == 1 && !process.WaitForExit(750);
                        if (!verified) throw new InvalidOperationException("Новая версия не подтвердила запуск. Восстановлена предыдущая версия.");
                    }
                    finally
                    {
                        // An unverified child is killed so it no longer holds the target file when
                        // the catch restores the backup.
                        if (!verified && !process.HasExited) { process.Kill(); process.WaitForExit(5000); }
                    }
                }
            }
            catch { File.Replace(backup, target, null); throw; }
            // Reached only on success; on failure the catch has already restored the backup and
            // rethrown.
            TryDelete(backup);
            TryDelete(Path.Combine(directory, "payload.exe"));
            TryDelete(Path.Combine(directory, "manifest.json"));
        }
        finally { TryDelete(next); }
    }
    private static void TryDelete(string path)
    {
        try { if (File.Exists(path)) File.Delete(path); }
        catch (IOException) { } catch (UnauthorizedAccessException) { }
    }
    /// <summary>
    /// Called by the restarted launcher; does nothing unless it gets exactly the three arguments
    /// Apply passes.
    /// </summary>
    internal static void SignalReady(string[] args)
    {
        if (args.Length != 3 || args[0] != "--resume-after-update"
            || args[1] != "--update-ready-handle") return;
        using (AnonymousPipeClientStream ready = new AnonymousPipeClientStream(
            PipeDirection.Out, args[2]))
        {
            ready.WriteByte(1);
            ready.Flush();
        }
    }
    internal static void Cleanup()
    {
        try
        {
            foreach (string directory in Directory.GetDirectories(
                Path.GetTempPath(), "Waystone-update-*"))
            {
                // Reparse points are skipped so deletion does not follow a link out of the temp
                // folder.
                if ((File.GetAttributes(directory) & FileAttributes.ReparsePoint) != 0) continue;
                // Folders written within the last day are kept, since an update may still be
                // running in them.
                if (Directory.GetLastWriteTimeUtc(directory) > DateTime.UtcNow.AddDays(-1)) continue;
                foreach (string name in new[] { "updater.exe", "updater.exe.config", "payload.exe", "manifest.json" })
                    TryDelete(Path.Combine(directory, name));
                // The non-recursive delete fails while other files remain; the failure is ignored
                // and the folder is tried again on a later run.
                try { Directory.Delete(directory, false); } catch (IOException) { } catch (UnauthorizedAccessException) { }
            }
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }
}
