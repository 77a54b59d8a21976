/*
 * Starts the navigator directly in the given working directory and returns once its named session
 * mutex exists. Each round waits up to 100 ms for the process to exit, which fails the start. Once
 * the allowed callback turns false or timeoutMs passes, a still-running process is killed.
 */
using System;
using System.Diagnostics;
using System.Threading;

/// <summary>
/// Starts the navigator and waits until its single-instance mutex shows it has taken over.
/// </summary>
static class LauncherProcess
{
    internal static void Start(string path, string directory, Func<bool> allowed, int timeoutMs)
    {
        using (Process process = Process.Start(new ProcessStartInfo(path) { UseShellExecute = false, WorkingDirectory = directory }))
        {
            if (process == null) throw new InvalidOperationException("Не удалось запустить Navigator");
            Stopwatch timer = Stopwatch.StartNew();
            while (true)
            {
                Mutex running;
                // Only the mutex's existence matters, so the opened handle is released at once.
                if (Mutex.TryOpenExisting("Local\\PoE2Navigator.Desktop", out running)) { running.Dispose(); return; }
                if (process.WaitForExit(100)) throw new InvalidOperationException("Navigator закрылся при запуске. Повторите запуск.");
                bool still = allowed();
                if (still && timer.ElapsedMilliseconds < timeoutMs) continue;
                if (!process.HasExited) { process.Kill(); process.WaitForExit(5000); }
                throw new InvalidOperationException(still ? "Navigator не ответил вовремя. Повторите запуск." : "Разрешение истекло. Повторите проверку ключа.");
            }
        }
    }
}
