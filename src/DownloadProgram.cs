/*
 * Starts the launcher. A run with --apply-update is handed to the updater and returns. Otherwise
 * the updater's cleanup runs, a session-local named mutex lets only the first instance continue,
 * and the host window runs until the application shuts down. Any exception ends in a message box.
 */
using System;
using System.Threading;
using System.Windows;

internal static class DownloadProgram {
  [STAThread]
  public static void Main(string[] args) {
    System.AppContext.SetSwitch("Switch.System.Windows.DoNotScaleForDpiChanges", false);
    System.AppContext.SetSwitch("Switch.System.Windows.DoNotUsePresentationDpiCapabilityTier2OrGreater", false);

    try {
      if (args.Length > 0 && args[0] == "--apply-update") {
        LauncherUpdater.Apply(args);
        return;
      }

      LauncherUpdater.Cleanup();

      bool created;
      // created is false when another instance in this session already holds the mutex, so this
      // process exits without showing a window.
      using (Mutex singleInstance = new Mutex(true, @"Local\PoE2LicenseDownloader", out created)) {
        if (!created) {
          return;
        }

        try {
          DownloadBackend backend = new DownloadBackend();
          bool resume = args.Length >= 1 && args[0] == "--resume-after-update";
          LauncherHost.Run(backend, null, resume, delegate { LauncherUpdater.SignalReady(args); });
        } finally {
          singleInstance.ReleaseMutex();
        }
      }
    } catch (Exception exception) {
      MessageBox.Show("Не удалось открыть Waystone. " + exception.Message, "Waystone");
    }
  }

}
