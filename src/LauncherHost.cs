/*
 * Builds the application, window and flow, then drives the flow with a 250 ms dispatcher timer
 * that starts only after the intro animation finishes. Each flow change re-renders the view and
 * closes it on Complete. Closing marks the run closed, stops the timer and the flow, waits for the
 * last tick and then shuts the application down.
 */
using System;
using System.Windows;

internal static class LauncherHost {
  internal static void Run(ILauncherBackend backend, Action<LauncherView, LauncherFlow> setup, bool resume = false, Action ready = null) {
    Application app = new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };
    LauncherView view = new LauncherView();
    LauncherFlow flow = new LauncherFlow(backend);
    System.Windows.Threading.DispatcherTimer timer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };
    System.Threading.Tasks.Task pending = System.Threading.Tasks.Task.FromResult(0);
    bool closed = false;
    timer.Tick += async delegate {
      // A tick is skipped while the previous flow.Tick is still running, so ticks never overlap.
      // pending is also what the Closed handler awaits before shutdown.
      if (pending.IsCompleted) {
        pending = flow.Tick();
        await pending;
      }
    };
    flow.Changed += delegate {
      view.Render(flow.Stage, flow.Error);
      if (flow.Stage == LauncherStage.Complete) view.Close();
    };
    view.Submitted += flow.Submit;
    view.Loaded += async delegate {
      view.Render(LauncherStage.Intro, null);
      bool introFinished = await new LauncherIntro(view).Run(SystemParameters.ClientAreaAnimation);
      if (introFinished && !closed) {
        flow.FinishIntro();
        if (ready != null) ready();
        // After a self-update, the backend is polled and awaited in 50 ms steps until it is no
        // longer busy. If it then reports Allowed, an empty key is submitted.
        if (resume) {
          backend.Poll();
          while (backend.Busy && !closed) {
            await System.Threading.Tasks.Task.Delay(50);
          }
          if (!closed && backend.Allowed) flow.Submit("");
        }
        if (!closed) timer.Start();
      }
    };
    view.Closed += async delegate {
      closed = true;
      timer.Stop();
      flow.Close();
      try {
        await pending;
      } finally {
        app.Shutdown();
      }
    };
    if (setup != null) setup(view, flow);
    app.Run(view);
  }

}
