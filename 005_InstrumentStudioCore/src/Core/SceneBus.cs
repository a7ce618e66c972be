/*
 * Loads triangle meshes from glTF or OBJ files into a table keyed by id, lets callers set each
 * mesh's position, rotation or scale, and draws every mesh with a small software renderer into the
 * canvas bitmap of the bound scene node. LoadMesh and Transform only change the stored meshes and
 * draw nothing. Render does the drawing, and it does nothing until Bind has supplied a node whose
 * CanvasBitmap is set. Each vertex is scaled, rotated and moved, then divided by depth, and faces
 * are painted from farthest to nearest.
 */
using System.Globalization;
using System.Text.Json;
using SkiaSharp;

namespace InstrumentStudio.Core;

// Scene meshes loaded from glTF (JSON) or Wavefront OBJ and projected with a small
// software renderer into the bound node's canvas bitmap.
public sealed class SceneBus
{
    private sealed class Mesh
    {
        /// <summary>
        /// Model-space vertex positions; faces hold zero-based indices into this list.
        /// </summary>
        public List<SKPoint3> Vertices { get; } = [];
        public List<(int A, int B, int C)> Faces { get; } = [];
        /// <summary>
        /// Translation added after rotation; zero by default.
        /// </summary>
        public double X, Y, Z;
        /// <summary>
        /// Rotation angles in degrees, applied about X, then Y, then Z.
        /// </summary>
        public double Rx, Ry, Rz;
        /// <summary>
        /// Scale factors start at 1 so an untouched mesh keeps its loaded size.
        /// </summary>
        public double Sx = 1, Sy = 1, Sz = 1;
    }

    readonly Dictionary<int, Mesh> _meshes = [];
    SceneNode? _view;

    /// <summary>
    /// A missing file is silently ignored and leaves any mesh already stored under this id in
    /// place; an existing id is replaced.
    /// </summary>
    public void LoadMesh(int id, string path)
    {
        if (!File.Exists(path)) return;
        // Only a ".gltf" extension selects the JSON loader; every other extension is parsed as OBJ
        // text.
        _meshes[id] = path.EndsWith(".gltf", StringComparison.OrdinalIgnoreCase)
            ? Gltf.Load(path)
            : Obj.Load(path);
    }

    public void Bind(SceneNode node) => _view = node;

    /// <summary>
    /// The op text is matched by substring, case-insensitively: "scale" wins over "rotate", and
    /// anything else sets the position.
    /// </summary>
    public void Transform(int id, string op, double x, double y, double z)
    {
        void Apply(Mesh mesh)
        {
            // A zero y or z falls back to x, so Transform(id, "scale", 2, 0, 0) scales uniformly
            // by 2.
            if (op.Contains("scale", StringComparison.OrdinalIgnoreCase)) { mesh.Sx = x; mesh.Sy = y == 0 ? x : y; mesh.Sz = z == 0 ? x : z; }
            else if (op.Contains("rotate", StringComparison.OrdinalIgnoreCase)) { mesh.Rx = x; mesh.Ry = y; mesh.Rz = z; }
            else { mesh.X = x; mesh.Y = y; mesh.Z = z; }
        }
        // An unknown id applies the change to every loaded mesh.
        if (_meshes.TryGetValue(id, out var mesh)) Apply(mesh);
        else foreach (var m in _meshes.Values) Apply(m);
    }

    public void Render()
    {
        var view = _view?.CanvasBitmap;
        if (view is null) return;
        // The node's CanvasVersion is raised on each call that finds a bitmap, before anything is
        // drawn.
        _view!.CanvasVersion++;
        using var cv = new SKCanvas(view);
        cv.Clear(new SKColor(12, 16, 22));
        float w = _view.W, h = _view.H;
        using var fill = new SKPaint { Color = new SKColor(180, 190, 200), IsAntialias = true, Style = SKPaintStyle.Fill };
        using var line = new SKPaint { Color = new SKColor(80, 110, 140), IsAntialias = true, Style = SKPaintStyle.Stroke, StrokeWidth = 1f };
        // The canvas is cleared once per call, so every mesh lands in the same frame.
        foreach (var mesh in _meshes.Values)
        {
            var pts = new SKPoint[mesh.Vertices.Count];
            var depth = new float[mesh.Vertices.Count];
            for (int i = 0; i < mesh.Vertices.Count; i++)
            {
                SKPoint3 v = Transform(mesh, mesh.Vertices[i]);
                // The depth is shifted by 6 and clamped to 0.2 so points at or behind zero never
                // divide by zero or flip sign.
                float z = v.Z + 6f;
                if (z < 0.2f) z = 0.2f;
                depth[i] = z;
                // Both axes scale by the width and Y is negated for screen-down coordinates; a
                // vertex at (1,0,0) in a 200-wide view lands at x = 100 + 1/6·200·0.8 ≈ 126.7.
                pts[i] = new SKPoint(w / 2 + v.X / z * w * 0.8f, h / 2 - v.Y / z * w * 0.8f);
            }
            // Painter's ordering: faces with the largest average depth are drawn first, so nearer
            // faces cover them.
            foreach (var f in mesh.Faces.OrderByDescending(t =>
                (depth[t.A] + depth[t.B] + depth[t.C]) / 3f))
            {
                using var path = new SKPath();
                path.MoveTo(pts[f.A]); path.LineTo(pts[f.B]); path.LineTo(pts[f.C]); path.Close();
                cv.DrawPath(path, fill);
                cv.DrawPath(path, line);
            }
        }
    }

    static SKPoint3 Transform(Mesh mesh, SKPoint3 v)
    {
        // Order matters: scale, then rotate X, Y, Z, then translate, so the position is not scaled
        // or rotated.
        v = new SKPoint3(v.X * (float)mesh.Sx, v.Y * (float)mesh.Sy, v.Z * (float)mesh.Sz);
        v = RotX(v, mesh.Rx); v = RotY(v, mesh.Ry); v = RotZ(v, mesh.Rz);
        return new SKPoint3(v.X + (float)mesh.X, v.Y + (float)mesh.Y, v.Z + (float)mesh.Z);
    }

    static SKPoint3 RotX(SKPoint3 v, double deg)
    {
        double r = deg * Math.PI / 180;
        float c = (float)Math.Cos(r), s = (float)Math.Sin(r);
        return new SKPoint3(v.X, v.Y * c - v.Z * s, v.Y * s + v.Z * c);
    }
    static SKPoint3 RotY(SKPoint3 v, double deg)
    {
        double r = deg * Math.PI / 180;
        float c = (float)Math.Cos(r), s = (float)Math.Sin(r);
        return new SKPoint3(v.X * c + v.Z * s, v.Y, -v.X * s + v.Z * c);
    }
    static SKPoint3 RotZ(SKPoint3 v, double deg)
    {
        double r = deg * Math.PI / 180;
        float c = (float)Math.Cos(r), s = (float)Math.Sin(r);
        return new SKPoint3(v.X * c - v.Y * s, v.X * s + v.Y * c, v.Z);
    }

    static class Obj
    {
        public static Mesh Load(string path)
        {
            var mesh = new Mesh();
            foreach (var raw in File.ReadLines(path))
            {
                var line = raw.Trim();
                // "v x y z" lines become vertices; extra fields such as w are ignored.
                if (line.StartsWith("v "))
                {
                    var p = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                    mesh.Vertices.Add(new SKPoint3(F(p, 1), F(p, 2), F(p, 3)));
                }
                else if (line.StartsWith("f "))
                {
                    var p = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                    // Polygons are split into a fan around the first vertex: "f 1 2 3 4" yields
                    // faces (0,1,2) and (0,2,3).
                    if (p.Length >= 4)
                        for (int k = 3; k < p.Length; k++)
                            mesh.Faces.Add((Index(p[1]), Index(p[k - 1]), Index(p[k])));
                }
            }
            return mesh;
            static float F(string[] p, int i) => float.Parse(p[i], CultureInfo.InvariantCulture);
            // Only the part before the first slash counts, so "5/2/7" gives vertex index 4 after
            // the shift from one-based numbering.
            static int Index(string token) => int.Parse(token.Split('/')[0], CultureInfo.InvariantCulture) - 1;
        }
    }

    static class Gltf
    {
        public static Mesh Load(string path)
        {
            var mesh = new Mesh();
            using var document = JsonDocument.Parse(File.ReadAllText(path));
            var root = document.RootElement;
            // Only the first primitive of the first mesh is read; a file without meshes yields an
            // empty mesh.
            if (!root.TryGetProperty("meshes", out var meshes) || meshes.GetArrayLength() == 0) return mesh;
            var primitive = meshes[0].GetProperty("primitives")[0];
            var position = primitive.GetProperty("attributes").GetProperty("POSITION").GetInt32();
            ReadVec3(root, path, position, mesh.Vertices);
            // Without an indices accessor the mesh gets vertices but no faces, so Render draws
            // nothing for it.
            if (primitive.TryGetProperty("indices", out var indices))
                ReadFaces(root, path, indices.GetInt32(), mesh);
            return mesh;
        }

        static void ReadVec3(JsonElement root, string path, int accessor, List<SKPoint3> dest)
        {
            var bytes = Bytes(root, path, accessor, out var count);
            for (int i = 0; i < count; i++)
            {
                // Positions are read as three tightly packed 4-byte floats, 12 bytes per vertex.
                int o = i * 12;
                dest.Add(new SKPoint3(BitConverter.ToSingle(bytes, o), BitConverter.ToSingle(bytes, o + 4),
                    BitConverter.ToSingle(bytes, o + 8)));
            }
        }

        static void ReadFaces(JsonElement root, string path, int accessor, Mesh mesh)
        {
            var acc = root.GetProperty("accessors")[accessor];
            var bytes = Bytes(root, path, accessor, out var count);
            int comp = acc.GetProperty("componentType").GetInt32();
            // componentType 5125 reads 4-byte indices; any other value reads 2-byte unsigned
            // indices.
            int At(int n) => comp == 5125 ? BitConverter.ToInt32(bytes, n * 4) : BitConverter.ToUInt16(bytes, n * 2);
            // A trailing count that is not a multiple of three is dropped.
            for (int i = 0; i + 2 < count; i += 3) mesh.Faces.Add((At(i), At(i + 1), At(i + 2)));
        }

        static byte[] Bytes(JsonElement root, string path, int accessor, out int count)
        {
            var acc = root.GetProperty("accessors")[accessor];
            count = acc.GetProperty("count").GetInt32();
            var view = root.GetProperty("bufferViews")[acc.GetProperty("bufferView").GetInt32()];
            var buffer = root.GetProperty("buffers")[view.GetProperty("buffer").GetInt32()];
            var uri = buffer.GetProperty("uri").GetString() ?? "";
            byte[] data;
            if (uri.StartsWith("data:", StringComparison.Ordinal))
            {
                int comma = uri.IndexOf(',');
                // For a data URI everything after the first comma is decoded as base64.
                data = Convert.FromBase64String(uri[(comma + 1)..]);
            }
            else data = File.ReadAllBytes(BufferPath(path, uri));
            int offset = view.TryGetProperty("byteOffset", out var off) ? off.GetInt32() : 0;
            int len = view.GetProperty("byteLength").GetInt32();
            int accOffset = acc.TryGetProperty("byteOffset", out var aoff) ? aoff.GetInt32() : 0;
            // The slice starts at the view offset plus the accessor offset: view byteOffset 24,
            // accessor byteOffset 12 and byteLength 120 give 108 bytes starting at byte 36.
            return data.AsSpan(offset + accOffset, len - accOffset).ToArray();
        }

        // External buffers are resolved against the model's own folder and must stay inside it.
        static string BufferPath(string path, string uri)
        {
            var dir = Path.GetDirectoryName(path);
            var baseDir = Path.GetFullPath(string.IsNullOrEmpty(dir) ? "." : dir);
            var full = Path.GetFullPath(Path.Combine(baseDir, uri));
            // Any relative path that climbs with ".." or ends up rooted (for example on another
            // drive) is rejected, so "sub/a.bin" passes and "../a.bin" throws.
            var rel = Path.GetRelativePath(baseDir, full);
            if (rel == ".." || rel.StartsWith(".." + Path.DirectorySeparatorChar, StringComparison.Ordinal)
                || rel.StartsWith(".." + Path.AltDirectorySeparatorChar, StringComparison.Ordinal)
                || Path.IsPathRooted(rel))
                throw new InvalidDataException("glTF buffer uri points outside the model folder.");
            return full;
        }
    }
}
