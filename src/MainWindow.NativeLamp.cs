/*
 * Builds and animates a WPF 3D preview of one lighting fixture from DMX data, and defines a
 * snapshot type for timeline undo. The NativeLamp constructor reads the fixture's roles and
 * profile to pick one of three shapes: a moving head, an "Atomic" bar or a plain round lamp. It
 * assembles base, yoke and head groups whose poses share the pan and tilt rotations, then makes
 * one lens brush and one beam cone per light cell. Update is called with each frame and changes
 * those rotations and brushes in place, so the built geometry is never rebuilt. TimelineUndoState
 * holds a description, clip, cue and marker lists, and a universe-sized frame.
 */
namespace WelraRen;

using System;
using System.Collections.Generic;
using NAudio.Wave;
using System.IO.Compression;
using System.Net.Sockets;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Media3D;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows.Shell;

public partial class MainWindow
{
    private sealed partial class NativeLamp
    {
        public Model3DGroup Body { get; } = new();
        public Model3DGroup Light { get; } = new();
        public List<GeometryModel3D> HitParts { get; } = new();
        /// <summary>
        /// Pan turns about the vertical axis and tilt about X; the same two instances go into the
        /// head pose, the yoke pose and the Light transform, so setting their angles in Update
        /// moves all of them together.
        /// </summary>
        private readonly AxisAngleRotation3D pan = new(new Vector3D(0, 1, 0), 0), tilt = new(new Vector3D(1, 0, 0), 0);
        /// <summary>
        /// A negative value marks "no previous frame", so the first Update uses a time step of
        /// zero.
        /// </summary>
        private double lastTime = -1;
        public NativeLamp(Fixture fixture, Point3D p, string color)
        {
            f = fixture; pos = p;
            // The fixture counts as a moving head when any of its roles is exactly "pan".
            moving = Array.Exists(f.Roles, r => r == "pan");
            atomic = f.Profile.Contains("Atomic", StringComparison.OrdinalIgnoreCase);
            // An explicit StageSuspended value wins; otherwise a fixture placed higher than 1.5 on
            // Y is treated as hanging.
            suspended = f.StageSuspended ?? p.Y > 1.5;
            reds = Slots(f, "red"); greens = Slots(f, "green"); blues = Slots(f, "blue"); whites = Slots(f, "white");
            dim = Slot("dimmer"); panSlot = Slot("pan"); panFine = Slot("panFine"); tiltSlot = Slot("tilt"); tiltFine = Slot("tiltFine");
            wheel = Slot("colorWheel");
            rgbMode = Slot("modeRGB"); rgbSpeed = Slot("speedRGB"); rgbStrobe = Slot("strobeRGB");
            whiteMode = Slot("modeWhite"); whiteSpeed = Slot("speedWhite"); whiteStrobe = Slot("strobeWhite");
            // This scale shrinks the body, and it is also reapplied by hand to the light origin,
            // the cone offset and the cone radius, because Light is not a child of Body.
            double normalized = moving ? .55 : atomic ? .48 : .75;
            Body.Transform = new ScaleTransform3D(normalized, normalized, normalized, p.X, p.Y, p.Z);
            var basePose = Pose(p, f.StageYaw, suspended);
            var baseGroup = new Model3DGroup { Transform = basePose };
            Body.Children.Add(baseGroup);
            // The mounting plate and stem are added only for a suspended fixture that names a
            // mount; they raise every later part by .12.
            double y0 = suspended && !string.IsNullOrEmpty(f.StageMount) ? .12 : 0;
            if(y0 > 0)
            {
                AddPart(baseGroup, StageBox(0, .035, 0, .34, .07, .34, "#B5BEC9"));
                AddPart(baseGroup, StageBox(0, .09, 0, .07, .10, .08, "#737E89"));
            }
            AddPart(baseGroup, Shell(0, y0 + .065, 0, moving ? .39 : atomic ? .65 : .26, .13, moving ? .35 : .25, .035, "#22262C"));
            AddPart(baseGroup, Shell(0, y0 + .072, .001, moving ? .40 : atomic ? .66 : .27, .025, moving ? .355 : .255, .010, color));
            if(moving)
            {
                AddPart(baseGroup, Shell(0, y0 + .065, .179, .15, .065, .008, .009, "#101820"));
                AddPart(baseGroup, Shell(-.027, y0 + .074, .185, .068, .026, .004, .003, "#3C7680"));
                for(int i = 0; i < 3; i++) AddPart(baseGroup, Disc(.025 + i * .018, y0 + .063, .186, .006, .004, "#818991", 8));
            }
            double headY = y0 + (moving ? .36 : atomic ? .32 : .24);
            // The head centre is mapped through the base pose into world space, and the yoke, head
            // and light poses all reuse it.
            var head = basePose.Transform(new Point3D(0, headY, 0));
            var headPose = Pose(head, f.StageYaw, suspended, moving ? pan : null, moving ? tilt : null);
            if(moving)
            {
                var yoke = new Model3DGroup { Transform = Pose(head, f.StageYaw, suspended, pan) }; Body.Children.Add(yoke);
                AddPart(yoke, Shell(0, -.16, 0, .38, .075, .20, .022, "#303740"));
                foreach(double x in new[] { -.19, .19 }) { AddPart(yoke, Shell(x, -.035, 0, .065, .30, .16, .025, "#303740")); AddPart(yoke, Shell(x, .015, .081, .058, .10, .012, .016, "#444C55")); }
            }
            var h = new Model3DGroup { Transform = headPose }; Body.Children.Add(h);
            void AddHeadPart(GeometryModel3D m) => AddPart(h, m);
            // The light origin is moved toward the head by the same factor as the body scale, so
            // beams leave the scaled head and not the unscaled point.
            Light.Transform = Pose(p + (head - p) * normalized, f.StageYaw, suspended, moving ? pan : null, moving ? tilt : null);
            if(atomic)
            {
                AddHeadPart(Shell(0, 0, 0, .84, .48, .22, .025, "#252B33")); AddHeadPart(Shell(0, 0, .111, .80, .44, .025, .012, "#0C1015"));
                foreach(double x in new[] { -.407, .407 })
                {
                    AddHeadPart(Shell(x, 0, .02, .025, .46, .22, .008, "#414951"));
                    foreach(double y in new[] { -.20, .20 }) AddHeadPart(Disc(x, y, .13, .008, .008, "#929BA3", 8));
                    AddHeadPart(Disc(x, 0, -.08, .043, .035, "#303740", 12));
                }
                for(int y = 0; y < 6; y++) AddHeadPart(Shell(0, -.245, -.09 + y * .03, .74, .012, .015, .004, "#414951"));
            }
            else if(moving)
            {
                AddHeadPart(Shell(0, 0, -.015, .31, .29, .33, .05, "#252B33"));
                AddHeadPart(Disc(0, 0, .166, .143, .06, "#10151B", 16));
                AddHeadPart(Disc(0, 0, .199, .126, .018, "#59616A", 16));
                AddHeadPart(Disc(0, 0, .211, .121, .009, "#8A9DA5", 24));
                for(int i = 0; i < 4; i++) AddHeadPart(Shell(0, .143, -.12 + i * .047, .170, .012, .018, .004, "#424A52"));
            }
            else
            {
                AddHeadPart(Disc(0, 0, -.015, .145, .33, "#242A31", 16));
                for(int i = 0; i < 5; i++) AddHeadPart(Disc(0, 0, -.14 + i * .052, .151, .012, "#414951", 16));
                AddHeadPart(Disc(0, 0, .170, .151, .055, "#11161C", 16)); AddHeadPart(Disc(0, 0, .199, .129, .018, "#515B64", 16));
            }
            // An Atomic bar gets one cell per red or white channel, whichever list is longer, and
            // at least one cell; the other shapes always have a single cell.
            int cells = atomic ? Math.Max(1, Math.Max(reds.Length, whites.Length)) : 1;
            bool dual = atomic && whites.Length > 0 && reds.Length > 0;
            // With both reds and whites present, the lens count doubles: the first cells show
            // colour and the last cells show white. For example, 4 reds and 4 whites give 8
            // lenses.
            int count = cells * (dual ? 2 : 1);
            lenses = new SolidColorBrush[count]; beams = new SolidColorBrush[count]; rays = new GeometryModel3D[count];
            for(int j = 0; j < count; j++)
            {
                // This centres the cells across a .74 span. With 4 cells, j=0 gives (0 − 1.5) ×
                // .74 / 4 = −.2775.
                double offset = atomic ? (j % cells - (cells - 1) / 2.0) * .74 / cells : 0;
                bool high = dual && j >= cells;
                lenses[j] = new SolidColorBrush(Colors.Black);
                var lm = new EmissiveMaterial(lenses[j]);
                void AddLensPart(GeometryModel3D m) { m.Material = m.BackMaterial = lm; AddHeadPart(m); }
                if(atomic)
                {
                    // In dual mode the colour lenses are drawn as two strips at y ±.128, and the
                    // white lenses are drawn as a thin .043 strip in the middle.
                    if(dual && !high)
                        foreach(double y in new[] { -.128, .128 })
                        {
                            AddLensPart(Shell(offset, y, .133, .70 / cells, .164, .008, .003, "#151515"));
                            for(int i = 0; i < 3; i++) AddHeadPart(Shell(offset, y - .055 + i * .055, .139, .70 / cells, .004, .003, .001, "#272D32"));
                        }
                    else AddLensPart(Shell(offset, 0, .133, .70 / cells, high ? .043 : .37, .008, .003, "#151515"));
                }
                else if(moving) AddLensPart(Disc(0, 0, .222, .085, .012, "#151515", 24));
                else
                {
                    // The round lamp draws 1 centre disc, 6 discs at radius .05 and 11 at .10, all
                    // sharing one emissive material, so the 18 discs always show one colour.
                    AddLensPart(Disc(0, 0, .213, .018, .012, "#151515", 12));
                    for(int i = 0; i < 6; i++) { double a = i * Math.PI / 3; AddLensPart(Disc(.05 * Math.Cos(a), .05 * Math.Sin(a), .213, .018, .012, "#151515", 12)); }
                    for(int i = 0; i < 11; i++) { double a = i * 2 * Math.PI / 11; AddLensPart(Disc(.10 * Math.Cos(a), .10 * Math.Sin(a), .213, .018, .012, "#151515", 12)); }
                }
                beams[j] = new SolidColorBrush(Colors.Transparent);
                var rm = new EmissiveMaterial(beams[j]);
                // The cone's offset and radius are multiplied by the body scale to match the
                // scaled head; its length (5 or 9) is not scaled.
                rays[j] = new GeometryModel3D(Cone(offset * normalized, 0, atomic ? 5 : 9,
                    atomic ? .48 : 1, (atomic ? .14 : .23) * normalized), rm) { BackMaterial = rm };
                Light.Children.Add(rays[j]);
            }
        }
        /// <summary>
        /// A mode of zero or less leaves the cell fully lit. Otherwise mode×4, capped at 3, selects
        /// a forward chase, a reverse chase, a travelling cosine wave or a whole-bar pulse. For
        /// example, mode .3 gives band 1; with count 4 and phase .3, the cycle is 1, so only index
        /// 2 is fully lit.
        /// </summary>
        private static double PreviewMask(double mode, double phase, int index, int count)
        {
            if(mode <= 0) return 1;
            // Phase is kept below 1 by Update's modulo, so the cycle normally stays below count;
            // count is at least 1 because cells is never zero.
            int cycle = (int)(phase * count) % count;
            return Math.Min(3, (int)(mode * 4.0)) switch
            {
                0 => index == cycle ? 1 : .08,
                1 => index == count - 1 - cycle ? 1 : .08,
                2 => .12 + .88 * (.5 + .5 * Math.Cos(2 * Math.PI * (phase - index / (double)count))),
                _ => .15 + .85 * (.5 + .5 * Math.Cos(2 * Math.PI * phase))
            };
        }
        public void Update(byte[] frame, bool enabled)
        {
            double Angle(int slot, int fine) => fine >= 0 ? (V(frame, slot, .5) * 255 * 256 + V(frame, fine) * 255) / 65535 : V(frame, slot, .5);
            double Strength(int[] a, int i) => i < a.Length ? V(frame, a[i]) : 0;
            byte B(double v) => (byte)Math.Round(Math.Clamp(v, 0, 1) * 255);
            // Pan spans ±270°. Coarse and fine combine as a 16-bit level: coarse .5 with fine 0
            // gives 32640/65535 ≈ .498, which is about −1.05°.
            pan.Angle = (Angle(panSlot, panFine) - .5) * 540;
            // Tilt is negated and limited to 0–75° for hanging fixtures and 0–65° for standing
            // ones.
            tilt.Angle = -Math.Clamp(Angle(tiltSlot, tiltFine), 0, 1) * (suspended ? 75 : 65);
            double master = V(frame, dim, 1); double now = Environment.TickCount64 / 1000.0;
            // The step is capped at .1 s, so a stalled frame cannot jump the phases ahead.
            double delta = lastTime < 0 ? 0 : Math.Clamp(now - lastTime, 0, .1); lastTime = now;
            // The chase phases advance at .2 to 4.2 cycles per second, depending on the speed
            // channels.
            rgbPhase = (rgbPhase + delta * (.2 + 4 * V(frame, rgbSpeed))) % 1; whitePhase = (whitePhase + delta * (.2 + 4 * V(frame, whiteSpeed))) % 1;
            // The strobe clocks run at .5 to 3 cycles per second.
            rgbFlash = (rgbFlash + delta * (.5 + 2.5 * V(frame, rgbStrobe))) % 1; whiteFlash = (whiteFlash + delta * (.5 + 2.5 * V(frame, whiteStrobe))) % 1;
            int cells = atomic ? Math.Max(1, Math.Max(reds.Length, whites.Length)) : 1;
            // Dual mode is inferred from the lens array being longer than the cell count, which
            // matches the constructor's doubling.
            bool dual = lenses.Length > cells;
            for(int i = 0; i < lenses.Length; i++)
            {
                int cell = i % cells;
                double r = Strength(reds, cell), g = Strength(greens, cell), bl = Strength(blues, cell), w = Strength(whites, cell);
                // In dual mode, the colour lenses drop white and the white lenses drop the colour
                // channels.
                if(dual) { if(i < cells) w = 0; else r = g = bl = 0; }
                // Fixtures with neither red nor white channels use the colour wheel: the wheel
                // level times 7, capped at 6, picks the entry. A level of .5 gives index 3, which
                // is blue.
                if(reds.Length == 0 && whites.Length == 0)
                {
                    Color[] wheels = [Colors.White, Colors.Red, Colors.Green, Colors.Blue, Colors.Yellow, Colors.Magenta, Colors.Cyan];
                    var c = wheels[Math.Min(wheels.Length - 1, (int)(V(frame, wheel) * wheels.Length))];
                    r = c.R / 255.0; g = c.G / 255.0; bl = c.B / 255.0;
                }
                if(atomic)
                {
                    // While a strobe channel is nonzero, the second half of each flash cycle
                    // blanks that group.
                    double rm = PreviewMask(V(frame, rgbMode), rgbPhase, cell, cells) * (V(frame, rgbStrobe) > 0 && rgbFlash > .5 ? 0 : 1);
                    double wm = PreviewMask(V(frame, whiteMode), whitePhase, cell, cells) * (V(frame, whiteStrobe) > 0 && whiteFlash > .5 ? 0 : 1);
                    r *= rm; g *= rm; bl *= rm; w *= wm;
                }
                // White is added to each colour channel, each sum is capped at 1, and then the
                // dimmer level scales the result.
                r = Math.Min(1, r + w) * master; g = Math.Min(1, g + w) * master; bl = Math.Min(1, bl + w) * master;
                double level = Math.Max(r, Math.Max(g, bl));
                lenses[i].Color = System.Windows.Media.Color.FromRgb(B(r), B(g), B(bl));
                // The beam alpha comes from the brightest channel, scaled by .09 or .20, and is 0
                // when disabled. The hue is normalised to full strength: r .5, g .25 gives RGB
                // (255, 128, 0) with alpha 26 on a round lamp.
                beams[i].Color = System.Windows.Media.Color.FromArgb(enabled ? B(level * (atomic ? .09 : .20)) : (byte)0, B(level > 0 ? r / level : 0), B(level > 0 ? g / level : 0), B(level > 0 ? bl / level : 0));
            }
        }
        /// <summary>
        /// Body, yoke and head parts, lenses included, all pass through here into HitParts; beam
        /// cones do not.
        /// </summary>
        private void AddPart(Model3DGroup group, GeometryModel3D m) { group.Children.Add(m); HitParts.Add(m); }
    }

    private sealed class TimelineUndoState
    {
        public string Description { get; init; } = "Alteração na timeline";
        public List<Clip> Clips { get; init; } = new();
        public List<Cue> Cues { get; init; } = new();
        public List<SceneMarker> Markers { get; init; } = new();
        /// <summary>
        /// The frame buffer defaults to one full DMX universe of zeros.
        /// </summary>
        public byte[] Frame { get; init; } = new byte[DmxUsb.UniverseSize];
    }
}
