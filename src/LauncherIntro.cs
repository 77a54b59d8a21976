/*
 * Plays the window's opening animation over 1900 ms. A 16 ms dispatcher timer reads a stopwatch,
 * and Sample maps the elapsed time to the opacities and transforms of the emblem, brand, details
 * and footer. Run returns a task that becomes true when the animation ends or is skipped, and
 * false if the window closes first. Complete acts once, detaches both handlers and snaps every
 * element to the final frame.
 */
using System;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

internal sealed class LauncherIntro {
  internal const double DurationMs = 1900;
  private readonly LauncherView view;
  private readonly Grid emblem;
  private readonly Grid details;
  private readonly Grid footer;
  private readonly StackPanel brand;
  private readonly double centerOffset;
  private readonly ScaleTransform scale = new ScaleTransform();
  private readonly TranslateTransform position = new TranslateTransform();
  private readonly TranslateTransform textPosition = new TranslateTransform();
  private readonly Stopwatch clock = new Stopwatch();
  private readonly DispatcherTimer timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(16) };
  private readonly TaskCompletionSource<bool> completion = new TaskCompletionSource<bool>();
  private bool finished;

  internal LauncherIntro(LauncherView window) {
    view = window;
    emblem = view.Find<Grid>("Emblem");
    details = view.Find<Grid>("DetailsPane");
    footer = view.Find<Grid>("FooterPane");
    brand = view.Find<StackPanel>("IntroBrand");

    view.UpdateLayout();
    // This is the horizontal shift that puts the emblem's center on the root's center, and
    // UpdateLayout above supplies the actual sizes it needs. position.X starts at this value and
    // eases to zero, so the emblem slides from the middle to its laid-out place.
    centerOffset = view.Root.ActualWidth / 2 - emblem.TranslatePoint(new Point(emblem.ActualWidth / 2, 0), view.Root).X;
    TransformGroup group = new TransformGroup();
    group.Children.Add(scale);
    group.Children.Add(position);
    emblem.RenderTransformOrigin = new Point(0.5, 0.5);
    emblem.RenderTransform = group;
    details.RenderTransform = textPosition;
  }

  /// <summary>
  /// This is a cubic ease-out over [start, start + duration], clamped to 0..1. For example, time
  /// 360 with start 0 and duration 720 gives progress 0.5, and 1 - 0.5³ = 0.875.
  /// </summary>
  private static double Ease(double time, double start, double duration) {
    double progress = Math.Max(0, Math.Min(1, (time - start) / duration));
    return 1 - Math.Pow(1 - progress, 3);
  }

  internal void Sample(double milliseconds) {
    double arrival = Ease(milliseconds, 0, 720);
    double center = Ease(milliseconds, 1050, 700);
    double reveal = Ease(milliseconds, 1260, 560);

    brand.Visibility = milliseconds >= DurationMs ? Visibility.Collapsed : Visibility.Visible;
    view.Root.Opacity = 0.35 + 0.65 * Ease(milliseconds, 0, 380);
    emblem.Opacity = arrival;
    // The scale grows from 0.76 to 1.06 during arrival, then settles to 1.00 as the emblem
    // centers.
    scale.ScaleX = scale.ScaleY = 0.76 + 0.30 * arrival - 0.06 * center;
    position.X = centerOffset * (1 - center);
    position.Y = -38 * (1 - center);
    // The brand fades in from 240 ms and fades out from 1000 ms, reaching zero at 1250 ms.
    brand.Opacity = Ease(milliseconds, 240, 580) * (1 - Ease(milliseconds, 1000, 250));
    details.Opacity = reveal;
    details.IsHitTestVisible = milliseconds >= DurationMs;
    textPosition.X = 16 * (1 - reveal);
    footer.Opacity = Ease(milliseconds, 1440, 400);
  }

  internal Task<bool> Run(bool animate) {
    view.Closed += Closed;
    timer.Tick += Tick;
    if (!animate) {
      Complete(true);
      return completion.Task;
    }
    Sample(0);
    clock.Start();
    timer.Start();
    return completion.Task;
  }

  private void Tick(object sender, EventArgs args) {
    // The animation also ends early if the system turns client-area animation off while it is
    // running.
    if (!SystemParameters.ClientAreaAnimation || clock.Elapsed.TotalMilliseconds >= DurationMs) {
      Complete(true);
    } else Sample(clock.Elapsed.TotalMilliseconds);
  }

  private void Closed(object sender, EventArgs args) {
    Complete(false);
  }

  private void Complete(bool success) {
    if (finished) return;
    finished = true;
    timer.Stop();
    timer.Tick -= Tick;
    view.Closed -= Closed;
    clock.Stop();
    Sample(DurationMs);
    completion.TrySetResult(success);
  }
}
