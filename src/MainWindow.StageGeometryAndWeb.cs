/*
 * Builds the stage truss geometry, lays fixture rows out across the stage, and maps timeline
 * positions to tracks and clips. It also checks an HTTPS manifest for a newer release and provides
 * the low-level HTTP helpers for the web remote. Truss pieces go through StageFrame, which calls
 * StageBar for every chord and lacing member; both add to the Model3DGroup carried in StageScene.
 * PlaceEvenly sizes each fixture with FootprintWidth and hands its position to PlaceFixture.
 * NativeLamp's static helpers turn outlines into frozen extruded meshes with shared materials, and
 * map each fixture role to a zero-based channel index.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Diagnostics;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using System.Windows.Shapes;
using System.Windows.Threading;
namespace WelraRen
{
    public partial class MainWindow : Window
    {
        // The truss geometry that StageBar and StageFrame add to, passed by ref while the static scene is built.
        struct StageScene { public Model3DGroup structure; }
        // The camera shift that RenderingOffset applies to a dragged lamp.
        struct StageCamera { public Vector3D shift; }
        static void StageBar(Point3D p1, Point3D p2, ref StageScene scene)
        {
            // A member shorter than 0.001 is skipped, because there is no direction to rotate
            // toward.
            Vector3D d = p2 - p1;
            double length = d.Length;
            if (length < .001) return;
            // The box is built at the origin with its long side on Y. It is rotated onto d and
            // then moved to the midpoint, so the translation must come after the rotation.
            GeometryModel3D m = StageBox(0, 0, 0, .075, length, .075, "#A5AFB9");
            // The cross product of +Y and d gives the rotation axis. For p1=(0,0,0) and
            // p2=(1,0,0), ax=(0,0,-1) and angle=90, which turns +Y onto +X. The box is then
            // centred at (0.5,0,0).
            Vector3D ax = Vector3D.CrossProduct(new Vector3D(0, 1, 0), d);
            double angle = Vector3D.AngleBetween(new Vector3D(0, 1, 0), d);
            var t = new Transform3DGroup();
            // When d is parallel to Y the cross product is near zero and gives no usable axis.
            // Pointing down (180°) is flipped about X, and pointing up needs no rotation.
            if (ax.Length > .0001) t.Children.Add(new RotateTransform3D(new AxisAngleRotation3D(ax, angle)));
            else if (angle > 90) t.Children.Add(new RotateTransform3D(new AxisAngleRotation3D(new Vector3D(1, 0, 0), 180)));
            t.Children.Add(new TranslateTransform3D((p1.X + p2.X) / 2, (p1.Y + p2.Y) / 2, (p1.Z + p2.Z) / 2));
            m.Transform = t;
            scene.structure.Children.Add(m);
        }
        static void StageFrame(Point3D p1, Point3D p2, ref StageScene scene)
        {
            Vector3D d = p2 - p1;
            // The offset axis is X for mostly vertical runs and Y otherwise. This keeps ax from
            // lying along d, so the cross product below has length before it is normalised.
            Vector3D ax = Math.Abs(d.Y) > Math.Abs(d.X) + Math.Abs(d.Z)
                ? new Vector3D(.13, 0, 0)
                : new Vector3D(0, .13, 0);
            Vector3D az = Vector3D.CrossProduct(d, ax);
            az.Normalize();
            az *= .13;
            // These are the four corners of a square section, ±0.13 from the centre line. Each
            // corner gets one chord running the full length.
            Vector3D[] corners = { ax + az, ax - az, -ax - az, -ax + az };
            foreach (Vector3D corner in corners) StageBar(p1 + corner, p2 + corner, ref scene);
            const double spacing = .5;
            // The lacing bays are at most 0.5 long, with at least one. A 2.1-long run gives
            // ceil(4.2)=5 bays of 0.42.
            int divisions = Math.Max(1, (int)Math.Ceiling(d.Length / spacing));
            for (int i = 0; i < divisions; i++)
            {
                Point3D a = p1 + d * (i / (double)divisions);
                Point3D b = p1 + d * ((i + 1) / (double)divisions);
                for (int j = 0; j < corners.Length; j++)
                {
                    // At the start of each bay a ring bar joins each corner to the next one. A
                    // diagonal also runs from that corner to the next corner at the far end of the
                    // bay. Modulo 4 wraps corner 3 back to corner 0.
                    StageBar(a + corners[j], a + corners[(j + 1) % 4], ref scene);
                    StageBar(a + corners[j], b + corners[(j + 1) % 4], ref scene);
                }
            }
        }
        /// <summary>
        /// The fixture width in metres: 0.42 when the profile name contains "Atomic"
        /// (case-insensitive), 0.28 for any fixture with a "pan" role, and 0.25 otherwise.
        /// </summary>
        internal static double FootprintWidth(Fixture f) { return f.Profile.Contains("Atomic", StringComparison.OrdinalIgnoreCase) ? .42 : f.Roles.Contains("pan") ? .28 : .25; }
        /// <summary>
        /// Any non-empty mount string marks the fixture as suspended. Yaw is reset to 0 before
        /// StageStore receives the point.
        /// </summary>
        internal static void PlaceFixture(Fixture f, double xx, double yy, double zz, string mount) { f.StageMount = mount; f.StageSuspended = mount != ""; f.StageYaw = 0; StageStore(f, new Point3D(xx, yy, zz)); }
        internal static void PlaceEvenly(List<Fixture> row, double yy, double zz, string mount)
        {
            // The row's total span is the sum of the widths plus a 0.065 gap between neighbours.
            // An empty row gives 0 and places nothing.
            double total = row.Sum(FootprintWidth) + .065 * Math.Max(0, row.Count - 1);
            double left = -total / 2;
            foreach (Fixture f in row)
            {
                double width = FootprintWidth(f);
                // Fixtures are placed left to right, each centred in its own slot, so the whole
                // row is centred on x=0. Widths .25, .28 and .42 give a total of 1.08 and centres
                // at -.415, -.085 and .33.
                PlaceFixture(f, left + width / 2, yy, zz, mount);
                left += width + .065;
            }
        }
        /// <summary>
        /// The six movement keys are W, A, S, D, E and Q.
        /// </summary>
        internal static bool NavigationKey(Key k) { return k == Key.W || k == Key.A || k == Key.S || k == Key.D || k == Key.E || k == Key.Q; }
        static Transform3D RenderingOffset(Transform3D? basis, ref StageCamera c)
        {
            var group = new Transform3DGroup();
            // The basis is added before the shift, so the camera shift is applied after any
            // existing transform, in world coordinates.
            if (basis != null) group.Children.Add(basis);
            group.Children.Add(new TranslateTransform3D(c.shift.X, c.shift.Y, c.shift.Z));
            return group;
        }
        sealed class AutoBank
        {
            public bool Enabled = true, Colors = true, Strobe = false;
            public double Level = 75, ColorBeats = 8, FxBeats = 2, Fade = 35;
            public string Fx = "Fixo", Palette = "Global", Group = "Todos";
        }
        /// <summary>
        /// Any y below 30 returns -1. Below that, each track is 56 tall, so y=100 gives
        /// floor(70/56)=1.
        /// </summary>
        internal static int TimelineTrack(double y) { return y < 30 ? -1 : (int)Math.Floor((y - 30) / 56); }
        internal static void PositionClip(Clip c, string kind, Guid? id, double start)
        {
            c.Track = kind; c.FixtureId = id; c.Group = "Todos"; c.Start = Math.Max(0, start);
        }
        #region integrated update center
        async Task CheckUpdates(bool manual)
        {
            // updateBusy blocks a second check while one is still awaiting the network.
            if (updateBusy) return;
            updateBusy = true;
            if (manual) UpdateButton.Content = "VERIFICANDO...";
            try
            {
                string file = System.IO.Path.Combine(AppContext.BaseDirectory, "UpdateEndpoint.txt");
                // The endpoint is the first non-empty line of UpdateEndpoint.txt that does not
                // start with '#'. A missing file passes null, which must fail HttpsUri. An
                // automatic check returns silently, and a manual one explains what to configure.
                if (!HttpsUri(File.Exists(file) ? File.ReadLines(file).Select(x => x.Trim()).FirstOrDefault(x => x.Length > 0 && !x.StartsWith("#")) : null, out Uri endpoint)) { if (manual) MessageBox.Show(this, "Configure UpdateEndpoint.txt com o endereço HTTPS do servidor oficial.", "ObsaRa Update Center"); return; }
                using var response = await updateHttp.GetAsync(endpoint);
                response.EnsureSuccessStatusCode();
                using var doc = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
                var root = doc.RootElement;
                // If the assembly carries no version, the check compares against 2.6.10.
                var current = typeof(MainWindow).Assembly.GetName().Version ?? new Version(2, 6, 10);
                // A missing "active", "version", "url" or "notes" property makes GetProperty
                // throw. The catch block below then reports the failure on a manual check.
                if (!root.GetProperty("active").GetBoolean()) { UpdateButton.Content = "ATUALIZAÇÕES"; if (manual) MessageBox.Show(this, "Nenhuma atualização publicada no momento.", "ObsaRa Update Center"); return; }
                // The manifest version must have exactly three parts: Build must be set and
                // Revision must be absent. The download url must also pass HttpsUri.
                if (!Version.TryParse(root.GetProperty("version").GetString(), out Version? version) || version == null || version.Build < 0 || version.Revision >= 0 || !HttpsUri(root.GetProperty("url").GetString(), out Uri download)) throw new InvalidDataException("Manifesto inválido.");
                // The running version is cut to three parts so a revision number cannot affect the
                // comparison. Equal or older manifest versions count as up to date.
                if (version.CompareTo(new Version(current.Major, current.Minor, current.Build)) <= 0) { UpdateButton.Content = "ATUALIZAÇÕES"; if (manual) MessageBox.Show(this, "Você está atualizado. Versão " + current.ToString(3) + ".", "ObsaRa Update Center"); return; }
                UpdateButton.Content = "NOVA VERSÃO " + version;
                // An automatic check stops after relabelling the button. Only a manual check asks
                // before opening the download through the shell.
                if (!manual) return;
                string notes = root.GetProperty("notes").GetString() ?? "";
                if (MessageBox.Show(this, "Instalada: " + current.ToString(3) + "\nDisponível: " + version + "\n\n" + notes + "\n\nAbrir o download no navegador? Instale somente após encerrar o show e salvar seus projetos.", "ObsaRa Update Center", MessageBoxButton.YesNo, MessageBoxImage.Information) == MessageBoxResult.Yes) Process.Start(new ProcessStartInfo(download.AbsoluteUri) { UseShellExecute = true });
            }
            catch (Exception) { if (manual) MessageBox.Show(this, "Não foi possível verificar a atualização. Confira a internet e o endereço do servidor. O software continua funcionando.", "ObsaRa Update Center"); }
            finally { updateBusy = false; if ((string)UpdateButton.Content == "VERIFICANDO...") UpdateButton.Content = "ATUALIZAÇÕES"; }
        }
        #endregion
        #region integrated web remote
        static async Task<string> WebLine(NetworkStream stream, CancellationToken ct)
        {
            // The stream is read one byte at a time so nothing past the line feed is consumed.
            // This leaves any POST body in the stream for ReadExactlyAsync. A line over 8192
            // bytes, or an early end of stream, throws.
            var one = new byte[1]; var line = new List<byte>();
            while (line.Count < 8192)
            { if (await stream.ReadAsync(one.AsMemory(), ct).ConfigureAwait(false) == 0) throw new EndOfStreamException(); if (one[0] == '\n') return Encoding.ASCII.GetString(line.ToArray()).TrimEnd('\r'); line.Add(one[0]); }
            throw new Exception("Header too long");
        }
        static async Task WebReply(NetworkStream stream, int status, string type, byte[] body, CancellationToken ct)
        {
            // Only 200 and 404 have their own reason phrase; any other status is labelled "Bad
            // Request".
            string reason = status == 200 ? "OK" : status == 404 ? "Not Found" : "Bad Request";
            // Content-Length together with Connection: close tells the client where the body ends.
            // The response is never reused for another request.
            string header = $"HTTP/1.1 {status} {reason}\r\nContent-Type: {type}\r\nContent-Length: {body.Length}\r\nConnection: close\r\nCache-Control: no-store\r\nX-Content-Type-Options: nosniff\r\nX-Frame-Options: DENY\r\nReferrer-Policy: no-referrer\r\nContent-Security-Policy: default-src 'none'; script-src 'unsafe-inline'; style-src 'unsafe-inline'; connect-src 'self'; frame-ancestors 'none'; base-uri 'none'; form-action 'none'\r\n\r\n";
            byte[] h = Encoding.ASCII.GetBytes(header);
            await stream.WriteAsync(h.AsMemory(), ct).ConfigureAwait(false); await stream.WriteAsync(body.AsMemory(), ct).ConfigureAwait(false);
        }
        static async Task<byte[]?> ReadWebRequest(string first, NetworkStream stream, string host, CancellationToken ct)
        {
            var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase); int total = 0;
            // Header lines are read until the blank line that ends them, with 16384 characters in
            // total at most.
            for (string? line; (line = await WebLine(stream, ct).ConfigureAwait(false)).Length > 0;)
            { total += line.Length; if (total > 16384) throw new Exception("Headers too long"); int colon = line.IndexOf(':'); if (colon <= 0 || !headers.TryAdd(line[..colon].Trim(), line[(colon + 1)..].Trim())) throw new Exception("Invalid header"); }
            string[] p = first.Split(' ');
            // The request line must have exactly three parts, and Host must match the expected
            // host exactly. Transfer-Encoding is refused, so a body length can only come from
            // Content-Length.
            bool localHost = p.Length == 3 && headers.TryGetValue("Host", out var hostValue) && hostValue == host && !headers.ContainsKey("Transfer-Encoding");
            if (localHost && p[0] == "GET" && p[1] == "/")
            {
                // "GET /" answers with the embedded page and returns null. Any path other than
                // "/", including one with a query string, falls through to the 400 reply.
                using var resource = Assembly.GetExecutingAssembly().GetManifestResourceStream("WN.WebRemote.html")!;
                using var ms = new MemoryStream(); await resource.CopyToAsync(ms, ct).ConfigureAwait(false);
                await WebReply(stream, 200, "text/html; charset=utf-8", ms.ToArray(), ct).ConfigureAwait(false); return null;
            }
            if (localHost && p[0] == "POST" && p[1] == "/api" && headers.TryGetValue("Origin", out var origin) && origin == "http://" + host && headers.TryGetValue("Content-Type", out var contentType) && contentType.StartsWith("application/json", StringComparison.OrdinalIgnoreCase) && headers.TryGetValue("Content-Length", out var length) && int.TryParse(length, out int size) && size > 0 && size <= 8192)
            { byte[] body = new byte[size]; await stream.ReadExactlyAsync(body.AsMemory(), ct).ConfigureAwait(false); return body; }
            // A null result always means a reply has already been written, either the page or this
            // 400.
            await WebReply(stream, 400, "text/plain; charset=utf-8", Encoding.UTF8.GetBytes("Requisição inválida. Abra o endereço IPv4 exibido no ObsaRa."), ct).ConfigureAwait(false); return null;
        }
        #endregion
        sealed partial class NativeLamp
        {
            readonly Fixture f;
            readonly Point3D pos;
            readonly bool moving, atomic, suspended;
            readonly SolidColorBrush[] lenses, beams;
            readonly GeometryModel3D[] rays;
            readonly int[] reds, greens, blues, whites;
            readonly int dim, panSlot, panFine, tiltSlot, tiltFine, wheel;
            readonly int rgbMode, rgbSpeed, rgbStrobe, whiteMode, whiteSpeed, whiteStrobe;
            double rgbPhase, whitePhase, rgbFlash, whiteFlash;
            /// <summary>
            /// This returns zero-based channel indices for every role with the given name. With
            /// Address 10 and roles [dim, red, green], "red" gives index 10.
            /// </summary>
            static int[] Slots(Fixture f, string role) { return Enumerable.Range(0, f.Roles.Length).Where(i => f.Roles[i] == role).Select(i => f.Address - 1 + i).ToArray(); }
            /// <summary>
            /// -1 means the fixture has no channel with that role.
            /// </summary>
            int Slot(string role) { return Slots(f, role).FirstOrDefault(-1); }
            /// <summary>
            /// An index outside the data returns the fallback. Otherwise the byte is scaled to
            /// 0..1, so 128 gives about 0.502.
            /// </summary>
            static double V(byte[] data, int i, double fallback = 0) { return i < 0 || i >= data.Length ? fallback : data[i] / 255.0; }
            /// <summary>
            /// Transform3DGroup applies its children in order. The head is tilted first, then
            /// panned, optionally turned 180° about Z, then yawed about Y and finally moved to p.
            /// </summary>
            static Transform3DGroup Pose(Point3D p, double yaw, bool flip, AxisAngleRotation3D? pan = null, AxisAngleRotation3D? tilt = null)
            {
                var group = new Transform3DGroup();
                if (tilt != null) group.Children.Add(new RotateTransform3D(tilt));
                if (pan != null) group.Children.Add(new RotateTransform3D(pan));
                if (flip) group.Children.Add(new RotateTransform3D(new AxisAngleRotation3D(new Vector3D(0, 0, 1), 180)));
                group.Children.Add(new RotateTransform3D(new AxisAngleRotation3D(new Vector3D(0, 1, 0), yaw)));
                group.Children.Add(new TranslateTransform3D(p.X, p.Y, p.Z));
                return group;
            }
            /// <summary>
            /// Vertex 0 is the apex at z=start, and the 12 rim points lie at the absolute depth
            /// z=length. The triangles fan from the apex; the rim is left without a cap.
            /// </summary>
            static MeshGeometry3D Cone(double x, double y, double length, double radius, double start)
            {
                var mesh = new MeshGeometry3D();
                mesh.Positions.Add(new Point3D(x, y, start));
                for (int i = 0; i < 12; i++)
                {
                    double angle = i * Math.PI / 6;
                    mesh.Positions.Add(new Point3D(x + radius * Math.Cos(angle), y + radius * Math.Sin(angle), length));
                }
                for (int i = 0; i < 12; i++) { mesh.TriangleIndices.Add(0); mesh.TriangleIndices.Add(1 + i); mesh.TriangleIndices.Add(1 + (i + 1) % 12); }
                mesh.Freeze();
                return mesh;
            }
            /// <summary>
            /// A shine of 0 gives a purely diffuse material. The group is frozen so it can be
            /// shared across models.
            /// </summary>
            static Material Finish(string color, double shine = 22)
            {
                var group = new MaterialGroup();
                group.Children.Add(new DiffuseMaterial(new SolidColorBrush(ColorFrom(color))));
                if (shine > 0) group.Children.Add(new SpecularMaterial(new SolidColorBrush(System.Windows.Media.Color.FromRgb(52, 52, 52)), shine));
                group.Freeze();
                return group;
            }
            /// <summary>
            /// The outline is extruded along Z. The first n vertices form the back face at -depth/2
            /// and the next n form the front face at +depth/2.
            /// </summary>
            static GeometryModel3D ProfileMesh(Point3D center, Point[] outline, double depth, string color)
            {
                var mesh = new MeshGeometry3D();
                void Tri(int a, int b, int c) { mesh.TriangleIndices.Add(a); mesh.TriangleIndices.Add(b); mesh.TriangleIndices.Add(c); }
                int n = outline.Length;
                foreach (double z in new[] { -depth / 2, depth / 2 })
                    foreach (Point p in outline) mesh.Positions.Add(new Point3D(center.X + p.X, center.Y + p.Y, center.Z + z));
                // Both faces are fanned from their first vertex, which only covers a convex
                // outline. The back face has reversed winding so both faces point outward.
                for (int i = 1; i < n - 1; i++) { Tri(0, i + 1, i); Tri(n, n + i, n + i + 1); }
                for (int i = 0; i < n; i++)
                {
                    int next = (i + 1) % n;
                    // Each outline edge becomes a side quad made of two triangles between the back
                    // and front rings. The modulo closes the loop from the last edge to the first.
                    Tri(i, next, n + next);
                    Tri(i, n + next, n + i);
                }
                mesh.Freeze();
                Material material = Finish(color);
                // The same material is used on both sides, so a face stays visible from either
                // side.
                return new GeometryModel3D(mesh, material) { BackMaterial = material };
            }
            static GeometryModel3D Shell(double x, double y, double z, double w, double h, double depth, double bevel, string color)
            {
                // The bevel is capped at 90% of the smaller half-size, so the cut corners never
                // overlap. With w=.3, h=.2 and bevel .5, b becomes .09.
                double hw = w / 2, hh = h / 2, b = Math.Min(bevel, Math.Min(hw, hh) * .9);
                // The eight points trace a rectangle with its four corners cut off, in order
                // around the outline.
                return ProfileMesh(new Point3D(x, y, z), new[] { new Point(-hw + b, -hh), new Point(hw - b, -hh), new Point(hw, -hh + b), new Point(hw, hh - b), new Point(hw - b, hh), new Point(-hw + b, hh), new Point(-hw, hh - b), new Point(-hw, -hh + b) }, depth, color);
            }
            static GeometryModel3D Disc(double x, double y, double z, double radius, double depth, string color, int sides = 16)
            {
                // The disc is a regular polygon of the given number of sides, extruded to the
                // given depth like any other profile.
                var outline = new Point[sides];
                for (int i = 0; i < sides; i++)
                {
                    double angle = 2 * Math.PI * i / sides;
                    outline[i] = new Point(radius * Math.Cos(angle), radius * Math.Sin(angle));
                }
                return ProfileMesh(new Point3D(x, y, z), outline, depth, color);
            }
        }
    }
}
