/*
 * Draws an animated, shaded crystal with three tilted orbits and glowing particles, all by
 * software perspective projection into a 300 by 300 element. A nested element's render callback
 * calls Draw, which paints the back halves of the orbits, then the visible crystal faces, then the
 * front halves, so particles pass behind and in front of the crystal. The field seconds is the
 * only pose input: SetPose writes it and invalidates, and a per-frame rendering hook feeds it from
 * a stopwatch while motion is allowed. Loading, visibility, minimizing and the system animation
 * setting start and stop motion; FreezePose pins it.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Media3D;

internal sealed class WaystoneEmblem : Grid {
    /// <summary>
    /// Frozen particle brushes, built once and shared by every instance.
    /// </summary>
    private static readonly Brush particleHalo = Halo();
    private static readonly Brush particleSphere = SphereMaterial();
    private static readonly Brush particleHighlight = Brush(235, 248, 255, 255);

    private sealed class Face {
        internal Point3D A, B, C;
        internal Face(Point3D a, Point3D b, Point3D c) { A = a; B = b; C = c; }
    }

    /// <summary>
    /// Outward-oriented triangles in model space, filled once by BuildMesh; drawing rotates copies
    /// each frame and never changes these.
    /// </summary>
    private readonly List<Face> faces = new List<Face>();
    /// <summary>
    /// Paused by Stop and resumed, not reset, by RefreshMotion, so motion continues from the last
    /// pose.
    /// </summary>
    private readonly Stopwatch clock = new Stopwatch();
    private readonly Surface surface;
    /// <summary>
    /// Pre-projected orbit paths, two per orbit: index orbit*2 holds the back half and orbit*2+1
    /// the front half.
    /// </summary>
    private readonly StreamGeometry[] orbitTracks = new StreamGeometry[6];
    private Window owner;
    /// <summary>
    /// True while RenderFrame is attached to CompositionTarget.Rendering; it guards against
    /// attaching twice.
    /// </summary>
    private bool subscribed;
    /// <summary>
    /// Set only by FreezePose; once true, RefreshMotion never restarts motion.
    /// </summary>
    private bool frozen;
    /// <summary>
    /// Starting at -1 lets the first rendering tick draw at once.
    /// </summary>
    private double lastFrame = -1.0;
    private double seconds;
    internal bool IsAnimating { get { return subscribed; } }
    internal int TriangleCount { get { return faces.Count; } }

    /// <summary>
    /// InvalidateVisual on this element triggers a redraw that runs the owning emblem's Draw.
    /// </summary>
    private sealed class Surface : FrameworkElement {
        internal WaystoneEmblem Owner;
        protected override void OnRender(DrawingContext dc) { Owner.Draw(dc); }
    }

    internal WaystoneEmblem() {
        Width = Height = 300;
        IsHitTestVisible = false;
        BuildMesh();
        BuildOrbitTracks();
        surface = new Surface { Owner = this, Width = 300, Height = 300 };
        Children.Add(surface);
        // The window is only known once loaded; these subscriptions are undone in Unloaded, since
        // the static preference event would otherwise keep this control referenced.
        Loaded += delegate {
            owner = Window.GetWindow(this);
            if (owner != null) owner.StateChanged += VisibilityChanged;
            SystemParameters.StaticPropertyChanged += PreferencesChanged;
            RefreshMotion();
        };
        Unloaded += delegate {
            Stop();
            if (owner != null) owner.StateChanged -= VisibilityChanged;
            SystemParameters.StaticPropertyChanged -= PreferencesChanged;
            owner = null;
        };
        IsVisibleChanged += delegate { RefreshMotion(); };
    }

    /// <summary>
    /// Builds an eight-sided double-pointed crystal: an apex at y 1.25, a ring of radius .46 at y
    /// .18, a wider ring of radius .57 at y -.08 and an apex at y -1.3, giving 8 × 4 = 32
    /// triangles.
    /// </summary>
    private void BuildMesh() {
        Point3D top = new Point3D(0, 1.25, 0), bottom = new Point3D(0, -1.3, 0);
        Point3D[] high = new Point3D[8], low = new Point3D[8];
        for (int i = 0; i < 8; i++) {
            double a = i * Math.PI / 4;
            high[i] = new Point3D(.46 * Math.Cos(a), .18, .46 * Math.Sin(a));
            low[i] = new Point3D(.57 * Math.Cos(a), -.08, .57 * Math.Sin(a));
        }
        for (int i = 0; i < 8; i++) {
            // Wraps the last ring vertex back to the first, closing each ring.
            int n = (i + 1) % 8;
            Add(top, high[i], high[n]);
            // Each quad between the two rings is split into two triangles.
            Add(high[i], low[i], low[n]);
            Add(high[i], low[n], high[n]);
            Add(low[n], low[i], bottom);
        }
    }

    /// <summary>
    /// Orients each triangle so its cross-product normal points away from the origin: the summed
    /// vertices equal three times the centroid, and a negative dot product swaps b and c to reverse
    /// the winding.
    /// </summary>
    private void Add(Point3D a, Point3D b, Point3D c) {
        Vector3D normal = Vector3D.CrossProduct(b - a, c - a);
        if (Vector3D.DotProduct(normal, new Vector3D(a.X + b.X + c.X, a.Y + b.Y + c.Y, a.Z + b.Z + c.Z)) < 0) {
            Point3D temp = b; b = c; c = temp;
        }
        faces.Add(new Face(a, b, c));
    }

    /// <summary>
    /// Spins about the Y axis starting at 28 degrees plus 5 degrees per second, then tilts by -9
    /// degrees in the X-Y plane; at seconds 12 the yaw is 88 degrees.
    /// </summary>
    private Point3D Rotate(Point3D p) {
        double yaw = (28 + seconds * 5) * Math.PI / 180.0;
        double pitch = -9 * Math.PI / 180.0;
        double x = p.X * Math.Cos(yaw) + p.Z * Math.Sin(yaw);
        double z = -p.X * Math.Sin(yaw) + p.Z * Math.Cos(yaw);
        return new Point3D(x * Math.Cos(pitch) - p.Y * Math.Sin(pitch),
            x * Math.Sin(pitch) + p.Y * Math.Cos(pitch), z);
    }

    /// <summary>
    /// Perspective with the eye at z 5.7, centered at (150,150) with Y flipped for screen
    /// coordinates; at z 0 the scale is 460/5.7 ≈ 80.7, so the top apex at y 1.25 lands near y 49.
    /// </summary>
    private static Point Project(Point3D p) {
        double scale = 460.0 / (5.7 - p.Z);
        return new Point(150 + p.X * scale, 150 - p.Y * scale);
    }

    /// <summary>
    /// Clamps t into 0..1, interpolates each channel with truncation to byte, and returns an opaque
    /// color.
    /// </summary>
    private static Color Mix(Color a, Color b, double t) {
        t = Math.Max(0, Math.Min(1, t));
        return Color.FromRgb((byte)(a.R + (b.R - a.R) * t), (byte)(a.G + (b.G - a.G) * t), (byte)(a.B + (b.B - a.B) * t));
    }

    private static SolidColorBrush Brush(byte alpha, byte r, byte g, byte b) {
        SolidColorBrush brush = new SolidColorBrush(Color.FromArgb(alpha, r, g, b));
        brush.Freeze();
        return brush;
    }

    private static StreamGeometry Triangle(Point a, Point b, Point c) {
        StreamGeometry g = new StreamGeometry();
        using (StreamGeometryContext ctx = g.Open()) {
            ctx.BeginFigure(a, true, true);
            ctx.LineTo(b, true, false);
            ctx.LineTo(c, true, false);
        }
        g.Freeze();
        return g;
    }

    /// <summary>
    /// Faces are drawn in list order without depth sorting; back-face culling alone decides which
    /// appear.
    /// </summary>
    private void Draw(DrawingContext dc) {
        DrawOrbits(dc, false);
        foreach (Face f in faces) {
            Point3D a = Rotate(f.A), b = Rotate(f.B), c = Rotate(f.C);
            Vector3D normal = Vector3D.CrossProduct(b - a, c - a);
            normal.Normalize();
            Point3D center = new Point3D((a.X + b.X + c.X) / 3, (a.Y + b.Y + c.Y) / 3, (a.Z + b.Z + c.Z) / 3);
            Vector3D view = new Point3D(0, 0, 5.7) - center;
            // Culls faces turned away from the eye, measured from the face center toward the
            // camera at z 5.7.
            if (Vector3D.DotProduct(normal, view) <= 0) continue;
            Vector3D light = new Vector3D(-.65, .75, 1); light.Normalize();
            double diffuse = Math.Max(0, Vector3D.DotProduct(normal, light));
            // The half vector between the light and a fixed view direction (0,0,1) gives a
            // Blinn-style specular term sharpened by exponent 22.
            Vector3D half = light + new Vector3D(0, 0, 1); half.Normalize();
            double specular = Math.Pow(Math.Max(0, Vector3D.DotProduct(normal, half)), 22);
            // Diffuse light sets a dark and a light tone for the two ends of the face gradient.
            Color shadow = Mix(Color.FromRgb(17, 37, 46), Color.FromRgb(105, 154, 170), diffuse * .8);
            Color highlight = Mix(Color.FromRgb(57, 90, 103), Color.FromRgb(214, 239, 241), diffuse * .75 + specular * .5);
            LinearGradientBrush brush = new LinearGradientBrush(highlight, shadow,
                new Point(.12, 0), new Point(.88, 1));
            StreamGeometry geometry = Triangle(Project(a), Project(b), Project(c));
            dc.DrawGeometry(brush, new Pen(new SolidColorBrush(Mix(shadow, highlight, .35)), .35) {
                LineJoin = PenLineJoin.Round
            }, geometry);
            // Adds a faint line along edge a-b whose alpha rises from 22 on unlit faces to 77 when
            // fully lit.
            dc.DrawLine(new Pen(Brush((byte)(22 + diffuse * 55), 205, 233, 236), .55), Project(a), Project(b));
        }
        DrawOrbits(dc, true);
    }

    /// <summary>
    /// Places a point on a circle of radius 1.67, tilted by the orbit's pitch and turned by its yaw
    /// in the X-Y plane. Z equals 1.67·sin(angle)·sin(pitch), so each orbit crosses z 0 exactly at
    /// multiples of π. Orbit numbers 2 and above share the third tilt.
    /// </summary>
    private static Point3D Orbit(int orbit, double angle) {
        const double Radius = 1.67;
        double x = Radius * Math.Cos(angle), y = Radius * Math.Sin(angle);
        double pitch = (orbit == 0 ? 65 : orbit == 1 ? -52 : 42) * Math.PI / 180.0;
        double yaw = (orbit == 0 ? -18 : orbit == 1 ? 47 : -64) * Math.PI / 180.0;
        double z1 = y * Math.Cos(pitch);
        return new Point3D(x * Math.Cos(yaw) - z1 * Math.Sin(yaw),
            x * Math.Sin(yaw) + z1 * Math.Cos(yaw), y * Math.Sin(pitch));
    }

    /// <summary>
    /// Orbits ignore the crystal's spin and the camera is fixed, so their projected paths are built
    /// once. Each of 256 segments is assigned front or back by its midpoint Z; runs on the wanted
    /// side join into one figure and a mismatch ends it.
    /// </summary>
    private void BuildOrbitTracks() {
        for (int orbit = 0; orbit < 3; orbit++)
        for (int half = 0; half < 2; half++) {
            StreamGeometry geometry = new StreamGeometry();
            using (StreamGeometryContext ctx = geometry.Open()) {
                bool open = false;
                const int segments = 256;
                for (int i = 0; i < segments; i++) {
                    double a = i * Math.PI * 2 / segments;
                    double b = (i + 1) * Math.PI * 2 / segments;
                    bool front = Orbit(orbit, (a + b) / 2).Z >= 0;
                    if (front != (half == 1)) { open = false; continue; }
                    if (!open) {
                        ctx.BeginFigure(Project(Orbit(orbit, a)), false, false);
                        open = true;
                    }
                    ctx.LineTo(Project(Orbit(orbit, b)), true, false);
                }
            }
            geometry.Freeze();
            orbitTracks[orbit * 2 + half] = geometry;
        }
    }

    private static Brush Halo() {
        RadialGradientBrush b = new RadialGradientBrush();
        b.GradientStops.Add(new GradientStop(Color.FromArgb(100, 173, 225, 244), 0));
        b.GradientStops.Add(new GradientStop(Color.FromArgb(35, 132, 208, 235), .30));
        b.GradientStops.Add(new GradientStop(Color.FromArgb(7, 104, 187, 224), .65));
        b.GradientStops.Add(new GradientStop(Color.FromArgb(0, 104, 187, 224), 1));
        b.Freeze();
        return b;
    }

    private static Brush SphereMaterial() {
        RadialGradientBrush b = new RadialGradientBrush { Center = new Point(.32, .28),
            GradientOrigin = new Point(.28, .22), RadiusX = .80, RadiusY = .80 };
        b.GradientStops.Add(new GradientStop(Color.FromRgb(247, 254, 255), 0));
        b.GradientStops.Add(new GradientStop(Color.FromRgb(203, 236, 245), .25));
        b.GradientStops.Add(new GradientStop(Color.FromRgb(102, 166, 192), .65));
        b.GradientStops.Add(new GradientStop(Color.FromRgb(42, 84, 107), 1));
        b.Freeze();
        return b;
    }

    /// <summary>
    /// Called twice per frame, before and after the crystal, so each track half, trail piece and
    /// particle is drawn in only one pass.
    /// </summary>
    private void DrawOrbits(DrawingContext dc, bool front) {
        for (int orbit = 0; orbit < 3; orbit++) {
            dc.DrawGeometry(null, new Pen(Brush(front ? (byte)57 : (byte)24, 139, 178, 191), .6),
                orbitTracks[orbit * 2 + (front ? 1 : 0)]);
            // Orbits advance at .32, .28 and .24 radians per second from starting offsets of 0,
            // 2.1 and 4.2 radians.
            double angle = seconds * (.32 - orbit * .04) + orbit * 2.1;
            DrawTrail(dc, orbit, angle, front);
            Point3D p = Orbit(orbit, angle);
            if ((p.Z >= 0) != front) continue;
            Point center = Project(p);
            // Perspective factor: 1 at z 0, about 1.41 at z 1.67.
            double scale = 5.7 / (5.7 - p.Z), radius = 2.8 * scale;
            // Maps z from -1.67 to 1.67 onto opacity .72 to 1, dimming far particles; the Pop
            // below ends this push.
            dc.PushOpacity(0.72 + 0.28 * (p.Z + 1.67) / 3.34);
            dc.DrawEllipse(particleHalo, null, center, radius * 4.2, radius * 4.2);
            dc.DrawEllipse(particleSphere, null, center, radius, radius);
            dc.DrawEllipse(particleHighlight, null, new Point(center.X - radius * .28,
                center.Y - radius * .32), radius * .19, radius * .14);
            dc.Pop();
        }
    }

    /// <summary>
    /// Draws a ribbon over the 0.3 radians behind the particle, split into front and back pieces
    /// like the tracks.
    /// </summary>
    private static void DrawTrail(DrawingContext dc, int orbit, double angle, bool front) {
        const double arc = .3, segments = 32;
        List<double> samples = new List<double>();
        for (int i = 0; i <= segments; i++) samples.Add(angle - arc + arc * i / segments);
        // Orbits cross z 0 at multiples of π, so the one inside the trail's span becomes an extra
        // sample and the split lands on the crossing; for angle 3.3 the span starts at 3.0,
        // ceiling(3.0/π) is 1 and π is inserted.
        int firstMultiple = (int)Math.Ceiling((angle - arc) / Math.PI);
        double multiple = firstMultiple * Math.PI;
        if (multiple > angle - arc && multiple < angle) samples.Add(multiple);
        samples.Sort();
        List<Point> left = new List<Point>(), right = new List<Point>();
        // Absolute gradient from tail to head: transparent at the tail, brightest at the particle.
        LinearGradientBrush brush = new LinearGradientBrush {
            MappingMode = BrushMappingMode.Absolute,
            StartPoint = Project(Orbit(orbit, angle - arc)), EndPoint = Project(Orbit(orbit, angle))
        };
        brush.GradientStops.Add(new GradientStop(Color.FromArgb(0, 145, 213, 235), 0));
        brush.GradientStops.Add(new GradientStop(Color.FromArgb(24, 145, 213, 235), .35));
        brush.GradientStops.Add(new GradientStop(Color.FromArgb(145, 198, 235, 247), 1));
        brush.Freeze();
        for (int i = 0; i < samples.Count - 1; i++) {
            bool halfFront = Orbit(orbit, (samples[i] + samples[i + 1]) / 2).Z >= 0;
            // An interval on the other side flushes the current piece and starts a new one.
            if (halfFront != front) {
                DrawRibbon(dc, left, right, brush);
                left.Clear(); right.Clear(); continue;
            }
            // A new piece needs its starting edge pair before the first interval's end pair.
            if (left.Count == 0) TrailPoint(orbit, samples[i], angle, arc, left, right);
            TrailPoint(orbit, samples[i + 1], angle, arc, left, right);
        }
        DrawRibbon(dc, left, right, brush);
    }

    /// <summary>
    /// Appends edge points offset both ways perpendicular to the projected path, whose direction
    /// comes from a small central difference. Width grows as progress^.75 from 0 at the tail to 1.3
    /// times the perspective factor at the head.
    /// </summary>
    private static void TrailPoint(int orbit, double angle, double head, double length,
            List<Point> left, List<Point> right) {
        Point3D p = Orbit(orbit, angle);
        Point c = Project(p);
        Vector direction = Project(Orbit(orbit, angle + .001)) - Project(Orbit(orbit, angle - .001));
        direction.Normalize();
        double progress = Math.Max(0, (angle - head + length) / length);
        double width = 1.30 * Math.Pow(progress, .75) * 5.7 / (5.7 - p.Z);
        Vector normal = new Vector(-direction.Y, direction.X) * width;
        left.Add(c + normal); right.Add(c - normal);
    }

    /// <summary>
    /// Fewer than two edge pairs enclose no area; otherwise the outline runs up the left edge and
    /// back down the right.
    /// </summary>
    private static void DrawRibbon(DrawingContext dc, List<Point> left, List<Point> right, Brush brush) {
        if (left.Count < 2) return;
        StreamGeometry geometry = new StreamGeometry();
        using (StreamGeometryContext ctx = geometry.Open()) {
            ctx.BeginFigure(left[0], true, true);
            for (int i = 1; i < left.Count; i++) ctx.LineTo(left[i], true, false);
            for (int i = right.Count - 1; i >= 0; i--) ctx.LineTo(right[i], true, false);
        }
        geometry.Freeze();
        dc.DrawGeometry(brush, null, geometry);
    }

    /// <summary>
    /// Every pose change goes through here; the invalidate makes the surface render again with the
    /// new time.
    /// </summary>
    internal void SetPose(double value) { seconds = value; surface.InvalidateVisual(); }

    private void RenderFrame(object sender, EventArgs e) {
        double elapsed = clock.Elapsed.TotalSeconds;
        // Skips rendering ticks that arrive less than about 15.7 ms after the last drawn frame.
        if (elapsed - lastFrame < 0.015666666666666666) return;
        lastFrame = elapsed;
        SetPose(elapsed);
    }

    private void VisibilityChanged(object sender, EventArgs e) { RefreshMotion(); }

    private void PreferencesChanged(object sender, PropertyChangedEventArgs e) {
        // Only the client-area animation setting affects motion; other system changes are ignored.
        if (e.PropertyName == "ClientAreaAnimation") RefreshMotion();
    }

    /// <summary>
    /// Motion runs only when not frozen, loaded, visible, in a window that is not minimized, and
    /// with system client-area animation on; any other case stops it.
    /// </summary>
    private void RefreshMotion() {
        if (!frozen && IsLoaded && IsVisible && owner != null && owner.WindowState != WindowState.Minimized
            && SystemParameters.ClientAreaAnimation) {
            if (!subscribed) {
                CompositionTarget.Rendering += RenderFrame;
                clock.Start();
                subscribed = true;
            }
        }
        else Stop();
    }

    private void Stop() {
        // Returns early when not subscribed, so repeated calls do nothing.
        if (!subscribed) return;
        CompositionTarget.Rendering -= RenderFrame;
        clock.Stop();
        subscribed = false;
    }

    /// <summary>
    /// Stops motion and keeps it stopped, so no later restore, visibility or preference change lets
    /// a rendered frame overwrite the fixed pose.
    /// </summary>
    internal void FreezePose(double value) { frozen = true; Stop(); SetPose(value); }

    /// <summary>
    /// Writes each face's three vertices separately, so none are shared, and face i uses vertices
    /// 3i+1 to 3i+3 in OBJ's 1-based numbering, keeping Add's winding. The R format with invariant
    /// culture keeps full precision and a dot separator. The material file is written beside the
    /// OBJ file.
    /// </summary>
    internal void Export(string path) {
        using (StreamWriter sw = new StreamWriter(path)) {
            sw.WriteLine("# Waystone original 3D crystal, +Y up\nmtllib waystone-crystal.mtl\no WaystoneCrystal\nusemtl glacial_crystal");
            foreach (Face f in faces) foreach (Point3D p in new[] { f.A, f.B, f.C })
                sw.WriteLine(string.Format(CultureInfo.InvariantCulture, "v {0:R} {1:R} {2:R}", p.X, p.Y, p.Z));
            for (int i = 0; i < faces.Count; i++) {
                int n = i * 3 + 1;
                sw.WriteLine("f " + n + " " + (n + 1) + " " + (n + 2));
            }
        }
        File.WriteAllText(Path.Combine(Path.GetDirectoryName(path), "waystone-crystal.mtl"),
            "newmtl glacial_crystal\nKa 0.06 0.1 0.14\nKd 0.40 0.65 0.74\nKs 0.92 1 1\nNs 95\nd 1\nillum 2\n");
    }
}
