/*
 * Renders an editable 3D stage for the fixture list inside a WPF viewport. BuildScene combines a
 * cached, frozen static model (floor, grid, truss, roof frame) with one lamp per fixture, and
 * records each lamp's hit parts in map. UpdateCamera places an orthographic camera from the preset
 * name or the orbit angles, then DrawOverlay projects fixtures onto a 2D canvas for labels and an
 * axis gizmo. Editing paths (ApplyFields, Mount, AutoArrange, SaveAllPositions) change fixture
 * stage data, save through owner, and end in ShowSelection, which rebuilds the scene. Structure
 * toggles set staticScene to null so the next BuildScene regenerates it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using System.Windows.Shapes;

namespace WelraRen;

public partial class MainWindow : Window {
    private sealed partial class StageView {
        /// <summary>
        /// The overlay is rebuilt from scratch on every call. Nothing is drawn until the camera is
        /// orthographic and the viewport has been laid out (width of at least 1).
        /// </summary>
        internal void DrawOverlay() {
            overlay.Children.Clear();
            if (view.Camera is not OrthographicCamera camera || view.ActualWidth < 1) return;
            for (int i = 0; i < fixtures.Count; i++) {
                Fixture f = fixtures[i];
                bool selected = ReferenceEquals(f, list.SelectedItem);
                Point3D position = StagePosition(f, i);
                Point screen = ToScreen(position, camera);
                // A fixture whose projected point falls outside the viewport gets neither a label
                // nor a gizmo.
                if (screen.X < 0 || screen.X > view.ActualWidth || screen.Y < 0 || screen.Y > view.ActualHeight) continue;
                // When the labels box is unchecked, only the selected fixture keeps its label.
                if (showLabels.IsChecked == true || selected) {
                    Border label = new() {
                        Background = new SolidColorBrush(ColorFrom(selected ? "#1264A3" : "#202A35")),
                        CornerRadius = new CornerRadius(3),
                        Padding = new Thickness(4, 2, 4, 2),
                        Child = new TextBlock { Text = $"{f.Address:000} • {f.Name}", FontSize = 10, Foreground = Brushes.White }
                    };
                    // Measuring with unlimited space fills DesiredSize before placement. The label
                    // is centred on the point, and Math.Max(0, …) keeps the clamp's upper bound at
                    // or above 0, because Math.Clamp throws when the maximum is below the minimum,
                    // as happens with a label wider than the view.
                    label.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                    Canvas.SetLeft(label, Math.Clamp(screen.X - label.DesiredSize.Width / 2, 0, Math.Max(0, view.ActualWidth - label.DesiredSize.Width)));
                    // The label sits 12 px below the point, and odd-indexed fixtures drop a
                    // further 15 px so neighbouring labels stagger; for example i = 3 gives 27 px.
                    Canvas.SetTop(label, Math.Clamp(screen.Y + 12 + i % 2 * 15, 0, Math.Max(0, view.ActualHeight - label.DesiredSize.Height)));
                    overlay.Children.Add(label);
                }
                // The gizmo is drawn only for the selected fixture, and only while the gizmo box
                // is checked.
                if (!selected || gizmo.IsChecked != true) continue;
                (Vector3D Axis, SolidColorBrush Brush, string Name)[] axes = [
                    (new Vector3D(.65, 0, 0), Brushes.IndianRed, "X"),
                    (new Vector3D(0, .65, 0), Brushes.LimeGreen, "Y"),
                    (new Vector3D(0, 0, .65), Brushes.DeepSkyBlue, "Z")
                ];
                // Each axis is a 0.65-unit world vector projected to the screen, so its drawn
                // length changes with zoom and viewing angle.
                foreach ((Vector3D axis, SolidColorBrush brush, string name) in axes) {
                    Point end = ToScreen(position + axis, camera);
                    overlay.Children.Add(new Line { X1 = screen.X, Y1 = screen.Y, X2 = end.X, Y2 = end.Y, Stroke = brush, StrokeThickness = 3 });
                    TextBlock text = new() { Text = name, Foreground = brush, FontWeight = FontWeights.Bold };
                    Canvas.SetLeft(text, end.X);
                    Canvas.SetTop(text, end.Y);
                    overlay.Children.Add(text);
                }
            }
        }

        /// <summary>
        /// The view width is 48 / zoom world units, so zoom 2 shows 24 units across. Unknown camera
        /// names fall to the orbit formula, where pitch sets the height component: pitch 0 looks
        /// horizontally and pitch 90 looks straight down.
        /// </summary>
        internal void UpdateCamera() {
            double scale = zoom.Value;
            Point3D target = cameraTarget;
            double yawRad = orbitYaw * Math.PI / 180;
            double pitchRad = orbitPitch * Math.PI / 180;
            Vector3D direction = stageCamera switch {
                "Superior" => new Vector3D(0, 1, 0),
                "Frente" => new Vector3D(0, 0, 1),
                "Direita" => new Vector3D(1, 0, 0),
                "Esquerda" => new Vector3D(-1, 0, 0),
                "Trás" => new Vector3D(0, 0, -1),
                _ => new Vector3D(Math.Sin(yawRad) * Math.Cos(pitchRad), Math.Sin(pitchRad), Math.Cos(yawRad) * Math.Cos(pitchRad))
            };
            // The presets are already unit length, but the orbit vector is normalized too, so the
            // camera always sits exactly 65 units from the target.
            direction.Normalize();
            Point3D position = target + direction * 65;
            // "Superior" looks along Y, so Y cannot serve as the up vector (it would be parallel
            // to the look direction); -Z is used instead.
            view.Camera = new OrthographicCamera(position, target - position, stageCamera == "Superior" ? new Vector3D(0, 0, -1) : new Vector3D(0, 1, 0), 48 / scale);
            // Screen positions depend on the camera, so the overlay is redrawn after every camera
            // change.
            DrawOverlay();
        }

        /// <summary>
        /// Gathers the points to frame: only the selected fixture when asked and one is selected,
        /// otherwise every fixture plus the extents of any enabled structure. The bounding box
        /// centre becomes the camera target.
        /// </summary>
        internal void FitCamera(bool selected = false) {
            List<Point3D> points = [];
            if (selected && list.SelectedItem is Fixture chosen) {
                points.Add(StagePosition(chosen, fixtures.IndexOf(chosen)));
            } else {
                for (int i = 0; i < fixtures.Count; i++) points.Add(StagePosition(fixtures[i], i));
                if (trave.IsChecked == true) {
                    // These extents sit slightly beyond the truss built in BuildScene (±1.5 wide,
                    // 2.5 high).
                    points.Add(new Point3D(-1.7, 0, 5));
                    points.Add(new Point3D(1.7, 2.7, 5));
                }
                if (roof.IsChecked == true) {
                    points.Add(new Point3D(-6.2, 0, -4.2));
                    points.Add(new Point3D(6.2, 5.2, 4.2));
                }
            }
            // Min and Max throw on an empty sequence, so an empty stage frames the origin instead.
            if (points.Count == 0) points.Add(new Point3D(0, 0, 0));
            double minX = points.Min(p => p.X), maxX = points.Max(p => p.X);
            double minY = points.Min(p => p.Y), maxY = points.Max(p => p.Y);
            double minZ = points.Min(p => p.Z), maxZ = points.Max(p => p.Z);
            cameraTarget = new Point3D((minX + maxX) / 2, (minY + maxY) / 2, (minZ + maxZ) / 2);
            double yawRad = orbitYaw * Math.PI / 180;
            double pitchRad = orbitPitch * Math.PI / 180;
            // This must match the direction and up-vector choice in UpdateCamera, or the fit is
            // computed for a different view than the one shown.
            Vector3D direction = stageCamera switch {
                "Superior" => new Vector3D(0, 1, 0),
                "Frente" => new Vector3D(0, 0, 1),
                "Direita" => new Vector3D(1, 0, 0),
                "Esquerda" => new Vector3D(-1, 0, 0),
                "Trás" => new Vector3D(0, 0, -1),
                _ => new Vector3D(Math.Sin(yawRad) * Math.Cos(pitchRad), Math.Sin(pitchRad), Math.Cos(yawRad) * Math.Cos(pitchRad))
            };
            // right and up are the screen axes of the camera that UpdateCamera will create, so
            // corner extents are measured in screen space.
            Vector3D right = Vector3D.CrossProduct(-direction, stageCamera == "Superior" ? new Vector3D(0, 0, -1) : new Vector3D(0, 1, 0));
            right.Normalize();
            Vector3D up = Vector3D.CrossProduct(right, -direction);
            up.Normalize();
            List<Point3D> corners = [];
            foreach (double cx in new[] { minX, maxX })
                foreach (double cy in new[] { minY, maxY })
                    foreach (double cz in new[] { minZ, maxZ })
                        corners.Add(new Point3D(cx, cy, cz));
            // The width is twice the largest Across value over the eight bounding-box corners,
            // plus a 0.65 margin; the height is computed the same way with Upward.
            CameraSpan span = new() { right = right, up = up, scene = this };
            double width = 2 * corners.Max(span.Across) + .65;
            double height = 2 * corners.Max(span.Upward) + .65;
            // Before layout the viewport has no height, so a 1.7 aspect ratio is assumed.
            double aspect = view.ActualHeight > 1 ? view.ActualWidth / view.ActualHeight : 1.7;
            // This inverts UpdateCamera's 48 / zoom width, sizing for the larger of width and
            // height×aspect with 8% padding. Example: width 10, height 4, aspect 1.5 gives max(10,
            // 6) = 10, so zoom = 48 / 10.8 ≈ 4.44 before clamping to the slider range.
            zoom.Value = Math.Clamp(48 / (Math.Max(width, height * aspect) * 1.08), zoom.Minimum, zoom.Maximum);
            // Calling this directly makes the new target take effect even when the zoom value did
            // not change.
            UpdateCamera();
        }

        internal void LabelsChecked(object sender, RoutedEventArgs e) => DrawOverlay();
        internal void LabelsUnchecked(object sender, RoutedEventArgs e) => DrawOverlay();
        internal void GizmoChecked(object sender, RoutedEventArgs e) => DrawOverlay();
        internal void GizmoUnchecked(object sender, RoutedEventArgs e) => DrawOverlay();

        /// <summary>
        /// Clears the viewport, the hit map and the lamps before rebuilding. The static structure
        /// is built only when no cached copy exists.
        /// </summary>
        internal void BuildScene() {
            view.Children.Clear();
            map.Clear();
            lamps.Clear();
            Model3DGroup scene = new();
            if (staticScene == null) {
                // build is passed by ref so StageFrame adds its members to the same structure
                // group.
                StageScene build;
                build.structure = new Model3DGroup();
                build.structure.Children.Add(new AmbientLight(ColorFrom("#B0B0B0")));
                build.structure.Children.Add(new DirectionalLight(Colors.White, new Vector3D(-1, -2, -1)));
                build.structure.Children.Add(StageBox(0, -.08, 0, 40, .12, 30, "#263440"));
                if (floorGrid.IsChecked == true) {
                    // Grid lines run every 1 unit across the 40×30 floor, and the x = 0 and z = 0
                    // centre lines get a highlight colour.
                    for (int gx = -20; gx <= 20; gx++) build.structure.Children.Add(StageBox(gx, 0, 0, .025, .025, 30, gx == 0 ? "#0DCAF0" : "#52616D"));
                    for (int gz = -15; gz <= 15; gz++) build.structure.Children.Add(StageBox(0, 0, gz, 40, .025, .025, gz == 0 ? "#0DCAF0" : "#52616D"));
                }
                if (trave.IsChecked == true) {
                    Point3D left = new(-1.5, 2.5, 5);
                    Point3D rightTop = new(1.5, 2.5, 5);
                    StageFrame(new Point3D(-1.5, 0, 5), left, ref build);
                    StageFrame(new Point3D(1.5, 0, 5), rightTop, ref build);
                    StageFrame(left, rightTop, ref build);
                }
                if (roof.IsChecked == true) {
                    Point3D backLeft = new(-6, 5, -4);
                    Point3D backRight = new(6, 5, -4);
                    Point3D frontRight = new(6, 5, 4);
                    Point3D frontLeft = new(-6, 5, 4);
                    foreach (Point3D corner in new[] { backLeft, backRight, frontRight, frontLeft }) StageFrame(new Point3D(corner.X, 0, corner.Z), corner, ref build);
                    StageFrame(backLeft, backRight, ref build);
                    StageFrame(backRight, frontRight, ref build);
                    StageFrame(frontRight, frontLeft, ref build);
                    StageFrame(frontLeft, backLeft, ref build);
                    for (int row = -3; row <= 3; row += 3) StageFrame(new Point3D(-6, 5, row), new Point3D(6, 5, row), ref build);
                }
                // Once frozen, the group can be reused across rebuilds but not modified, so a
                // structure change needs a fresh build, which is why the toggles null staticScene.
                build.structure.Freeze();
                staticScene = build.structure;
            }
            scene.Children.Add(staticScene);
            for (int i = 0; i < fixtures.Count; i++) {
                Fixture f = fixtures[i];
                Point3D position = StagePosition(f, i);
                bool pan = f.Roles.Contains("pan");
                bool atomic = f.Profile.Contains("Atomic", StringComparison.OrdinalIgnoreCase);
                // Colour priority: selected first, then a fixture with the pan role, then an
                // Atomic profile, then the default.
                string color = f.Id == owner.stageSelected ? "#0D6EFD" : pan ? "#A98EDA" : atomic ? "#FD7E14" : "#20C997";
                NativeLamp lamp = new(f, position, color);
                lamps.Add(lamp);
                scene.Children.Add(lamp.Body);
                // Each clickable part maps back to its fixture; a part seen twice simply keeps the
                // latest fixture.
                foreach (GeometryModel3D part in lamp.HitParts) map[part] = f;
            }
            // Lights are added only after every body is in the group.
            foreach (NativeLamp lamp in lamps) scene.Children.Add(lamp.Light);
            view.Children.Add(new ModelVisual3D { Content = scene });
            UpdateCamera();
            // Lamps immediately show the current output frame instead of waiting for the next
            // update.
            UpdateLamps(owner.output);
        }

        internal void UpdateLamps(byte[] frame) {
            // The live checkbox state is read and passed on every update.
            foreach (NativeLamp lamp in lamps) lamp.Update(frame, live.IsChecked == true);
        }

        /// <summary>
        /// Remove works with a fresh method-group delegate because delegates with the same target
        /// and method compare equal.
        /// </summary>
        internal void AttachLamps(object sender, RoutedEventArgs e) => owner.nativeViews.Add(UpdateLamps);

        internal void DetachLamps(object sender, RoutedEventArgs e) => owner.nativeViews.Remove(UpdateLamps);

        /// <summary>
        /// Stores the selected fixture's Id (null when none is selected) in owner, then rebuilds so
        /// the highlight colour follows the selection.
        /// </summary>
        internal void ShowSelection() {
            Fixture? f = list.SelectedItem as Fixture;
            owner.stageSelected = f?.Id;
            if (f != null) {
                Point3D p = StagePosition(f, fixtures.IndexOf(f));
                x.Text = p.X.ToString("0.##");
                y.Text = p.Y.ToString("0.##");
                z.Text = p.Z.ToString("0.##");
                yaw.Text = f.StageYaw.ToString("0.##");
                // Without an explicit suspended flag, a fixture higher than 1.5 is treated as
                // suspended.
                suspended.IsChecked = f.StageSuspended ?? p.Y > 1.5;
                info.Text = $"A{f.Address:000} • {f.Name} • {f.Group} • {(string.IsNullOrEmpty(f.StageMount) ? "Livre" : f.StageMount)} • {(StagePlaced(f) ? "Posição salva" : "Posição sugerida — ainda não salva")}";
            } else {
                info.Text = "Selecione um aparelho no grid ou na lista. Selecione um aparelho para editar posição, rotação e montagem.";
            }
            BuildScene();
        }

        /// <summary>
        /// Storing, saving through owner and refreshing run in this order, so the fields and scene
        /// show the saved position.
        /// </summary>
        internal void MoveSelected(Point3D p) {
            if (list.SelectedItem is not Fixture f) return;
            StageStore(f, StageAttach(p, f.StageMount));
            owner.SaveStartupPatch();
            ShowSelection();
        }

        internal void ApplyFields() {
            if (list.SelectedItem is not Fixture f) return;
            // Typed values are clamped to x −20..20, y 0..12 and z −15..15, the same extent as the
            // 40×30 floor.
            Point3D p = new(owner.Limit(x, -20, 20), owner.Limit(y, 0, 12), owner.Limit(z, -15, 15));
            f.StageYaw = owner.Limit(yaw, -360, 360);
            f.StageSuspended = suspended.IsChecked == true;
            // Unchecking suspended also clears the mount, so a floor fixture is never left
            // attached.
            if (!f.StageSuspended.Value) f.StageMount = "";
            MoveSelected(p);
        }

        /// <summary>
        /// An empty mode means floor: the fixture keeps its X and Z but drops to Y = 0. A truss or
        /// grid mount also switches on that structure.
        /// </summary>
        internal void Mount(string mode) {
            if (list.SelectedItem is not Fixture f) return;
            Point3D p = StagePosition(f, fixtures.IndexOf(f));
            f.StageMount = mode;
            f.StageSuspended = mode != "";
            if (mode == "Trave") trave.IsChecked = true;
            if (mode == "Grid") roof.IsChecked = true;
            MoveSelected(mode == "" ? new Point3D(p.X, 0, p.Z) : p);
        }

        internal void MountTruss() => Mount("Trave");

        internal void MountGrid() => Mount("Grid");

        internal void MountFloor() => Mount("");

        internal void ClearMount() {
            if (list.SelectedItem is not Fixture f) return;
            f.StageMount = "";
            MoveSelected(StagePosition(f, fixtures.IndexOf(f)));
        }

        internal void AutoArrange(string mode) {
            if (fixtures.Count == 0) return;
            if (mode == "Trave") {
                trave.IsChecked = true;
                List<Fixture> row = [];
                List<Fixture> rest = [];
                double used = 0;
                // Fixtures are ordered Atomic first, then pan, then the rest, then by address.
                // Each fills the 2.6-wide truss with 0.065 gaps, and a fixture that does not fit
                // goes to rest while later, smaller ones can still fit.
                foreach (Fixture fixture in fixtures.OrderBy(f => f.Profile.Contains("Atomic", StringComparison.OrdinalIgnoreCase) ? 0 : f.Roles.Contains("pan") ? 1 : 2).ThenBy(f => f.Address)) {
                    double width = FootprintWidth(fixture) + (row.Count > 0 ? .065 : 0);
                    if (used + width <= 2.6) {
                        row.Add(fixture);
                        used += width;
                    } else {
                        rest.Add(fixture);
                    }
                }
                List<Fixture> pans = row.Where(f => f.Roles.Contains("pan")).ToList();
                List<Fixture> others = row.Where(f => !f.Roles.Contains("pan")).ToList();
                // Pan fixtures are split around the others: the first half, rounded up, goes
                // before and the rest after. With 3 pans that is 2 before and 1 after.
                PlaceEvenly(pans.Take((pans.Count + 1) / 2).Concat(others).Concat(pans.Skip((pans.Count + 1) / 2)).ToList(), 2.3325, 5, "Trave");
                // Fixtures left off the truss go to floor rows of up to 8, with z stepping from
                // 4.15 down by 0.65 (4.15, 3.5, 2.85…); i / 8 is integer division.
                for (int i = 0; i < rest.Count; i += 8) PlaceEvenly(rest.Skip(i).Take(8).ToList(), 0, 4.15 - i / 8 * .65, "");
            } else {
                roof.IsChecked = true;
                Queue<Fixture> queue = new(fixtures);
                // Five grid rows are filled in list order. Unlike the truss, a row stops at the
                // first fixture that exceeds 11.4, so order is preserved and later rows can be
                // empty.
                foreach (double rowZ in new double[] { 4, 3, 0, -3, -4 }) {
                    List<Fixture> row = [];
                    double used = 0;
                    while (queue.Count > 0) {
                        double width = FootprintWidth(queue.Peek()) + (row.Count > 0 ? .065 : 0);
                        if (used + width > 11.4) break;
                        row.Add(queue.Dequeue());
                        used += width;
                    }
                    PlaceEvenly(row, 4.8325, rowZ, "Grid");
                }
                int floorRow = 0;
                while (queue.Count > 0) {
                    List<Fixture> group = [];
                    while (group.Count < 16 && queue.Count > 0) group.Add(queue.Dequeue());
                    // Anything still queued goes to floor rows of up to 16, starting at z = 2 and
                    // stepping back 0.65 per row.
                    PlaceEvenly(group, 0, 2 - floorRow++ * .65, "");
                }
            }
            owner.SaveStartupPatch();
            ShowSelection();
            // The result is framed from the front view.
            stageCamera = "Frente";
            FitCamera();
        }

        internal void ArrangeTruss() => AutoArrange("Trave");

        internal void ArrangeGrid() => AutoArrange("Grid");

        internal void ZoomChanged(object sender, RoutedPropertyChangedEventArgs<double> e) => UpdateCamera();

        internal void SaveAllPositions() {
            for (int i = 0; i < fixtures.Count; i++) {
                // Only positions not yet saved are stored, so saved placements stay unchanged.
                if (!StagePlaced(fixtures[i])) StageStore(fixtures[i], StagePosition(fixtures[i], i));
            }
            owner.SaveStartupPatch();
            ShowSelection();
        }

        internal void ZoomWheel(object sender, MouseWheelEventArgs e) {
            // Each wheel step scales zoom by 1.15 up or down, kept within the slider's range.
            zoom.Value = Math.Clamp(zoom.Value * (e.Delta > 0 ? 1.15 : 1 / 1.15), zoom.Minimum, zoom.Maximum);
            e.Handled = true;
        }

        internal void FloorGridChecked(object sender, RoutedEventArgs e) {
            // The cached structure reflects the old toggle state, so it is dropped before
            // rebuilding.
            staticScene = null;
            BuildScene();
        }

        internal void FloorGridUnchecked(object sender, RoutedEventArgs e) {
            staticScene = null;
            BuildScene();
        }

        internal void TrussChecked(object sender, RoutedEventArgs e) {
            staticScene = null;
            BuildScene();
        }

        internal void TrussUnchecked(object sender, RoutedEventArgs e) {
            staticScene = null;
            BuildScene();
        }

        internal void RoofChecked(object sender, RoutedEventArgs e) {
            staticScene = null;
            BuildScene();
        }

        internal void RoofUnchecked(object sender, RoutedEventArgs e) {
            staticScene = null;
            BuildScene();
        }

        /// <summary>
        /// Returns to the orbit view at yaw 33 and pitch 32 and frames the whole stage.
        /// </summary>
        internal void ResetView() {
            orbitYaw = 33;
            orbitPitch = 32;
            stageCamera = "Perspectiva";
            FitCamera();
        }

        internal void StopCameraMotion() {
            // Clears the held set and stops cameraTimer, and cameraClock is reset so the next
            // motion does not carry over earlier elapsed time.
            held.Clear();
            cameraTimer.Stop();
            cameraClock.Reset();
        }
    }
}
