/*
 * Drives a refused key through LauncherFlow and then straight through DownloadBackend, checking
 * the error text each path reports and that nothing runnable reaches the install folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

/// <summary>
/// A LauncherFlow over a real DownloadBackend, as LauncherHost joins them, against the licence
/// server stand-in, which refuses every key.
/// </summary>
public sealed class LauncherFlowTests
{
    static readonly string Installed = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "installed");
    const string Refused = "Подписка закончилась, отозвана или ключ не подходит";

    /// <summary>
    /// Ticks until the flow leaves Checking or 30 s pass. Tick returns at once while the backend is
    /// busy, so this polls every 50 ms, and waiting on each Tick keeps two from ever running
    /// together.
    /// </summary>
    static void Settle(LauncherFlow flow)
    {
        Stopwatch timer = Stopwatch.StartNew();
        while (flow.Stage == LauncherStage.Checking && timer.ElapsedMilliseconds < 30000)
        {
            flow.Tick().Wait();
            Thread.Sleep(50);
        }
    }

    [Fact]
    public void KeyEntryEndsInTheServersRefusalAndSavesTheBinding()
    {
        // Starting without the folder makes the final check prove that this run wrote the binding
        // file.
        if (Directory.Exists(Installed)) Directory.Delete(Installed, true);
        using (new LicenseServer(LicenseConfiguration.BaseUrl))
        {
            LauncherFlow flow = new LauncherFlow(new DownloadBackend());
            flow.FinishIntro();
            Assert.Equal(LauncherStage.Key, flow.Stage);
            // An empty key still moves to Checking and then fails; the second Submit is accepted
            // because Submit allows the Error stage.
            flow.Submit("");
            Settle(flow);
            Assert.Equal(LauncherStage.Error, flow.Stage);
            Assert.Equal("Введи ключ доступа", flow.Error);
            flow.Submit("WAYSTONE-TEST-KEY");
            Settle(flow);
            Assert.Equal(LauncherStage.Error, flow.Stage);
            Assert.Equal(Refused, flow.Error);
            flow.Close();
        }
        Assert.True(File.Exists(Path.Combine(Installed, "data", "license-device.bin")));
    }

    [Fact]
    public void InstallAndLaunchStayBehindTheLicence()
    {
        using (new LicenseServer(LicenseConfiguration.BaseUrl))
        using (DownloadBackend backend = new DownloadBackend())
        {
            // Activation runs without a flow here, so the loop waits on Busy directly.
            backend.Activate("WAYSTONE-TEST-KEY");
            Stopwatch timer = Stopwatch.StartNew();
            while (backend.Busy && timer.ElapsedMilliseconds < 30000) Thread.Sleep(50);
            Assert.Equal(Refused, backend.Status);
            // Install refuses with its own message before any download, while Launch reports the
            // server's refusal.
            var install = Assert.Throws<InvalidOperationException>(() => backend.Install(delegate { }).GetAwaiter().GetResult());
            Assert.Equal("Сначала активируй ключ", install.Message);
            var launch = Assert.Throws<InvalidOperationException>(() => backend.Launch().GetAwaiter().GetResult());
            Assert.Equal(Refused, launch.Message);
        }
        Assert.Empty(Directory.GetFiles(Installed, "*.exe"));
    }
}
