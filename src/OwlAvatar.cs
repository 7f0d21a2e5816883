/*
 * Builds a WPF drawing of an owl from an SVG-style XML file and animates it by mood. The
 * constructor gathers gradient brushes by id, turns the other elements into nested DrawingGroups
 * and attaches transforms to named parts. Pose computes targets for the current mood and eases the
 * transform values toward them. While the element is loaded and visible and motion is allowed,
 * Render runs on each composition frame, throttles itself and calls Pose; OnRender scales the
 * shared scene to the element's size.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Windows;
using System.Windows.Media;
using System.Xml.Linq;

namespace ZalreZo
{
    public sealed class OwlAvatar : FrameworkElement
    {
        readonly DrawingGroup scene = new DrawingGroup();
        /// <summary>
        /// Filled by Read with groups keyed by element id; the constructor and Pose index it
        /// directly, so a file lacking any part they name throws KeyNotFoundException.
        /// </summary>
        readonly Dictionary<string, DrawingGroup> parts = new Dictionary<string, DrawingGroup>();
        readonly Dictionary<string, Brush> brushes = new Dictionary<string, Brush>();
        readonly TranslateTransform bodyMove = new TranslateTransform();
        readonly TranslateTransform gaze = new TranslateTransform();
        readonly TranslateTransform brows = new TranslateTransform();
        /// <summary>
        /// Pivot points are in the drawing's own coordinates, before OnRender offsets and scales
        /// them.
        /// </summary>
        readonly RotateTransform headTurn = new RotateTransform(0, 128, 132);
        readonly RotateTransform leftTurn = new RotateTransform(0, 78, 133);
        readonly RotateTransform rightTurn = new RotateTransform(0, 178, 133);
        readonly ScaleTransform eyesScale = new ScaleTransform(1, 1, 128, 100);
        readonly ScaleTransform beak = new ScaleTransform(1, 1, 128, 113);
        readonly Random random = new Random();
        readonly Stopwatch watch = Stopwatch.StartNew();
        /// <summary>
        /// blinkStart begins ten seconds in the past so nothing blinks before the first scheduled
        /// blink at 3.8 s.
        /// </summary>
        double previous, nextBlink = 3.8, blinkStart = -10;
        /// <summary>
        /// moodSince marks when the current mood began; alert and attention animate strongly only
        /// during the first 8 seconds after it.
        /// </summary>
        double waveUntil, moodSince;
        /// <summary>
        /// Eased values carried between Pose calls, so each call moves them part of the way toward
        /// their targets.
        /// </summary>
        double tilt, wingLeft, wingRight, eyeY = 1, pupilX, browY;
        bool subscribed;
        bool motion = true;
        public int RenderedFrames { get; private set; }
        public string Mood => mood;
        string mood = "offline";

        public bool Motion
        {
            get => motion;
            // Posing with dt 1 brings every eased value almost fully to its target, so turning
            // motion off leaves a still pose at once.
            set { motion = value; UpdateSubscription(); Pose(watch.Elapsed.TotalSeconds, 1); InvalidateVisual(); }
        }

        /// <summary>
        /// A missing attribute yields the fallback; a present but non-numeric value throws
        /// FormatException.
        /// </summary>
        static double N(XElement e, string key, double fallback)
        {
            var a = e.Attribute(key);
            return a == null ? fallback : double.Parse(a.Value, System.Globalization.CultureInfo.InvariantCulture);
        }

        public OwlAvatar(string path)
        {
            var root = XDocument.Load(path).Root;
            // Gradients are collected from the whole tree before any shape is read, so a url(#id)
            // fill resolves wherever its gradient appears.
            foreach (var d in root.Descendants())
            {
                if (d.Name.LocalName != "linearGradient" && d.Name.LocalName != "radialGradient") continue;
                GradientBrush b;
                // Uses WPF's default relative mapping; missing linear endpoints give a diagonal
                // from (0,0) to (1,1), and a radial gradient uses one radius for both axes with
                // its origin at its center.
                if (d.Name.LocalName == "linearGradient") b = new LinearGradientBrush { StartPoint = new Point(N(d, "x1", 0), N(d, "y1", 0)), EndPoint = new Point(N(d, "x2", 1), N(d, "y2", 1)) };
                else b = new RadialGradientBrush { Center = new Point(N(d, "cx", .5), N(d, "cy", .5)), GradientOrigin = new Point(N(d, "cx", .5), N(d, "cy", .5)), RadiusX = N(d, "r", .5), RadiusY = N(d, "r", .5) };
                foreach (var s in d.Elements()) b.GradientStops.Add(new GradientStop((Color)ColorConverter.ConvertFromString((string)s.Attribute("stop-color")), N(s, "offset", 0)));
                b.Freeze(); brushes[(string)d.Attribute("id")] = b;
            }
            // Only top-level elements other than defs become drawings; defs contributes only its
            // gradients.
            foreach (var e in root.Elements()) if (e.Name.LocalName != "defs") scene.Children.Add(Read(e));
            scene.Transform = bodyMove;
            parts["head"].Transform = headTurn; parts["left-wing"].Transform = leftTurn; parts["right-wing"].Transform = rightTurn;
            parts["eyes"].Transform = eyesScale; parts["pupils"].Transform = gaze; parts["brows"].Transform = brows; parts["beak"].Transform = beak;
            // Subscription follows load state and visibility, so an unloaded or hidden avatar does
            // no per-frame work.
            Loaded += (_, __) => UpdateSubscription();
            Unloaded += (_, __) => Unsubscribe();
            IsVisibleChanged += (_, __) => UpdateSubscription();
            Pose(0, 1);
        }

        Brush Paint(string value)
        {
            if (string.IsNullOrEmpty(value) || value == "none") return null;
            // Strips the five-character prefix and the closing parenthesis: "url(#fur)" has length
            // 9, so Substring(5, 3) gives "fur"; an unknown id throws.
            if (value.StartsWith("url(#")) return brushes[value.Substring(5, value.Length - 6)];
            var b = new SolidColorBrush((Color)ColorConverter.ConvertFromString(value)); b.Freeze(); return b;
        }

        Drawing Read(XElement e)
        {
            var g = new DrawingGroup();
            string id = (string)e.Attribute("id");
            // A later element with the same id replaces the earlier entry.
            if (id != null) parts[id] = g;
            g.Opacity = N(e, "opacity", 1);
            if (e.Name.LocalName == "g") { foreach (var c in e.Elements()) g.Children.Add(Read(c)); return g; }
            Geometry geometry = null;
            if (e.Name.LocalName == "path") geometry = Geometry.Parse((string)e.Attribute("d"));
            // Elements other than g, path and ellipse become empty groups that are still
            // registered by id and still carry opacity.
            if (e.Name.LocalName == "ellipse") geometry = new EllipseGeometry(new Point(N(e, "cx", 0), N(e, "cy", 0)), N(e, "rx", 0), N(e, "ry", 0));
            if (geometry != null)
            {
                geometry.Freeze();
                var stroke = Paint((string)e.Attribute("stroke"));
                Pen pen = null;
                if (stroke != null)
                {
                    pen = new Pen(stroke, N(e, "stroke-width", 1));
                    if ((string)e.Attribute("stroke-linecap") == "round") pen.EndLineCap = pen.StartLineCap = PenLineCap.Round;
                    pen.Freeze();
                }
                // A missing fill attribute gives a null brush, so the shape is left unfilled.
                g.Children.Add(new GeometryDrawing(Paint((string)e.Attribute("fill")), pen, geometry));
            }
            return g;
        }

        void UpdateSubscription()
        {
            bool shouldRender = IsLoaded && IsVisible && motion && SystemParameters.ClientAreaAnimation;
            // previous is reset here so the first frame's delta is measured from subscription, not
            // from when animation last ran.
            if (shouldRender && !subscribed) { previous = watch.Elapsed.TotalSeconds; CompositionTarget.Rendering += Render; subscribed = true; }
            else if (!shouldRender) Unsubscribe();
        }

        void Unsubscribe() { if (subscribed) { CompositionTarget.Rendering -= Render; subscribed = false; } }
        void Render(object sender, EventArgs e)
        {
            double now = watch.Elapsed.TotalSeconds, delta = now - previous;
            // Skips frames that come less than about 15.4 ms apart, capping updates near 65 per
            // second.
            if (delta < 1.0 / 65) return;
            // The delta is capped at 0.1 s, so after a stall blend is 1 - e^-1, about 0.63, rather
            // than a full jump.
            previous = now; Pose(now, Math.Min(delta, .1)); RenderedFrames++; InvalidateVisual();
        }

        public void SetMood(string state)
        {
            // moodSince restarts only on a real change, so setting the same mood again keeps its
            // 8-second window running.
            if (mood != state) moodSince = watch.Elapsed.TotalSeconds;
            // With motion, dt .016 takes one frame-sized easing step (blend about 0.15); without
            // it, dt 1 settles the pose.
            mood = state; Pose(watch.Elapsed.TotalSeconds, motion ? .016 : 1); InvalidateVisual();
        }
        public void Wave() { if (!motion) return; waveUntil = watch.Elapsed.TotalSeconds + 1.5; }
        public void CallAttention() { moodSince = watch.Elapsed.TotalSeconds; }
        /// <summary>
        /// Backdating by 10 s puts t - moodSince past 8, which ends the fresh phase at once.
        /// </summary>
        public void Acknowledge() { moodSince = watch.Elapsed.TotalSeconds - 10; }

        static double Mix(double from, double to, double a) { return from + (to - from) * a; }

        void Pose(double t, double dt)
        {
            bool moving = motion && SystemParameters.ClientAreaAnimation;
            string s = mood;
            // The easing does not depend on frame rate: blend = 1 - e^(-10·dt), and without motion
            // it is 1, so values snap.
            double blend = moving ? 1 - Math.Exp(-dt * 10) : 1;
            if (moving && t >= nextBlink) { blinkStart = t; nextBlink = t + 3.2 + random.NextDouble() * 3.5; }
            // Triangle pulse that is 0 at blinkStart, 1 at 0.09 s and 0 again at 0.18 s.
            double blink = moving ? Math.Max(0, 1 - Math.Abs(t - blinkStart - .09) / .09) : 0;
            double bodyTilt = s == "thinking" ? -9 : s == "attention" ? 7 : s == "offline" ? -5 : s == "happy" ? -4 : 0;
            double left = 0, right = 0;
            if (moving)
            {
                bodyTilt += Math.Sin(t * .8) * 1.4;
                if (s == "alert")
                {
                    bool fresh = t - moodSince < 8;
                    left = fresh ? 18 + Math.Sin(t * 7) * 14 : 4;
                    right = fresh ? -18 - Math.Sin(t * 7) * 14 : -16;
                    bodyTilt = fresh ? Math.Sin(t * 4) * 3 : 3;
                }
                else if (s == "attention") right = t - moodSince < 8 ? -26 - Math.Sin(t * 3) * 12 : -12;
                else if (s == "happy") { left = 12 + Math.Sin(t * 3) * 5; right = -12 - Math.Sin(t * 3) * 5; }
                // While a wave lasts, it overrides the right wing set by any mood.
                if (t < waveUntil) right = -48 - Math.Sin(t * 9) * 14;
            }
            tilt = Mix(tilt, bodyTilt, blend);
            wingLeft = Mix(wingLeft, left, blend);
            wingRight = Mix(wingRight, right, blend);
            double eyeTarget = s == "resting" ? .15 : s == "happy" ? .12 : s == "alert" ? 1.07 : s == "offline" ? .75 : 1;
            eyeY = Mix(eyeY, eyeTarget, blend);
            pupilX = Mix(pupilX, s == "thinking" ? -5 : s == "working" ? Math.Sin(t * .9) * 3 : 0, blend);
            browY = Mix(browY, s == "alert" ? -3 : s == "attention" ? -1 : s == "resting" ? 3 : 0, blend);
            bodyMove.Y = moving ? Math.Sin(t * 1.7) * (s == "alert" ? 1.3 : .9) : 0;
            if (moving && s == "happy") bodyMove.Y -= Math.Abs(Math.Sin(t * 3)) * 2;
            headTurn.Angle = tilt; leftTurn.Angle = wingLeft; rightTurn.Angle = wingRight;
            // The .02 floor keeps the eyes' vertical scale above zero at the peak of a blink.
            eyesScale.ScaleY = Math.Max(.02, eyeY * (1 - blink));
            // Lids cover the eyes in happy and resting, and once a blink passes .75.
            parts["lids"].Opacity = (s == "happy" || s == "resting" || blink > .75) ? 1 : 0;
            gaze.X = pupilX; gaze.Y = s == "thinking" ? -3 : 0; brows.Y = browY;
            // talk runs from 0 to 1, which shrinks the beak's height to 75% at its peak.
            double talk = moving && s == "alert" && t - moodSince < 8 ? (Math.Sin(t * 7) + 1) * .5 : 0;
            parts["mouth"].Opacity = s == "alert" ? .8 : 0;
            beak.ScaleY = 1 - talk * .25;
            // Pulses between .35 and .75 while moving and holds at .5 otherwise.
            parts["eye-glow"].Opacity = (s == "alert" || s == "attention") ? (moving ? .35 + .2 * (Math.Sin(t * 1.8) + 1) : .5) : 0;
        }
        /// <summary>
        /// Sets the mood without touching moodSince and settles the pose for the given time.
        /// </summary>
        public void RenderPose(string state, double time) { mood = state; Pose(time, 1); InvalidateVisual(); }
        protected override void OnRender(DrawingContext dc)
        {
            base.OnRender(dc);
            // Maps a 304-unit square onto the element, then shifts the content 24 units inside it;
            // both pushes are popped afterward.
            dc.PushTransform(new ScaleTransform(ActualWidth / 304, ActualHeight / 304));
            dc.PushTransform(new TranslateTransform(24, 24));
            dc.DrawDrawing(scene);
            dc.Pop(); dc.Pop();
        }
    }
}
