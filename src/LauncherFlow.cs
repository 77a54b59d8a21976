using System;
using System.Threading.Tasks;

/// <summary>
/// The launcher's state, which the view renders on each Changed. Tick is never run twice at once.
/// </summary>
internal sealed class LauncherFlow {
  private readonly ILauncherBackend backend;
  private bool closed;
  internal event Action Changed;
  internal LauncherStage Stage { get; private set; }
  internal string Error { get; private set; }

  internal LauncherFlow(ILauncherBackend backend) {
    this.backend = backend;
    Stage = LauncherStage.Intro;
  }

  internal void FinishIntro() {
    Move(LauncherStage.Key, null);
  }

  internal void Submit(string key) {
    if (Stage != LauncherStage.Key && Stage != LauncherStage.Error) return;
    Move(LauncherStage.Checking, null);
    backend.Activate(key);
  }

  internal async Task Tick() {
    try {
      if (Stage == LauncherStage.Checking) {
        if (backend.Busy) return;
        if (!backend.Allowed) {
          Move(LauncherStage.Error, backend.Status);
          return;
        }
        await backend.Install(delegate(LauncherStage stage) { Move(stage, null); });
        Move(LauncherStage.WaitingForGame, null);
      } else if (Stage == LauncherStage.WaitingForGame) {
        backend.Poll();
        if (!backend.GameRunning()) return;
        Move(LauncherStage.Starting, null);
        await backend.Launch();
        Move(LauncherStage.Complete, null);
      }
    } catch (LauncherRestartException) {
      // A newer launcher is scheduled: closing the window lets the update helper replace the exe.
      Move(LauncherStage.Complete, null);
    } catch (Exception failure) {
      Move(LauncherStage.Error, failure.Message);
    }
  }

  /// <summary>
  /// Disposing the backend cancels a request in flight, so a running Tick ends.
  /// </summary>
  internal void Close() {
    closed = true;
    IDisposable disposable = backend as IDisposable;
    if (disposable != null) disposable.Dispose();
  }

  private void Move(LauncherStage stage, string error) {
    if (closed) return;
    Stage = stage;
    Error = error;
    if (Changed != null) Changed();
  }
}
