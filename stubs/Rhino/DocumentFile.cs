// Part of the Rhino stand-in: reads a document from a plain JSON file (see the README's "Document format") in place
// of a .3dm file.
using System.Drawing;
using System.Text.Json;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace Rhino;

public static class DocumentFile
{
    sealed class DocDto
    {
        public string Units { get; set; } = "Millimeters";
        public AnchorDto? EarthAnchor { get; set; }
        public List<Layer> Layers { get; set; } = new();
        public List<MaterialDto> Materials { get; set; } = new();
        public List<ObjectDto> Objects { get; set; } = new();
        public List<BlockDto> Blocks { get; set; } = new();
        public CameraDto? Camera { get; set; }
        public int Views { get; set; } = 1;
    }

    sealed class AnchorDto
    {
        public double Lat { get; set; }
        public double Lon { get; set; }
        public double Elevation { get; set; }
        public double[]? BasePoint { get; set; }
        public double[]? North { get; set; }
    }

    sealed class MaterialDto
    {
        public string Name { get; set; } = string.Empty;
        public int[]? Color { get; set; }
        public double Transparency { get; set; }
        public double Reflectivity { get; set; }
        public string? Texture { get; set; }
    }

    sealed class ObjectDto
    {
        public string Type { get; set; } = "mesh";
        public int Layer { get; set; }
        public int Material { get; set; } = -1;
        public bool Hidden { get; set; }
        public double[][]? Vertices { get; set; }
        public int[][]? Faces { get; set; }
        public double[][]? Normals { get; set; }
        public double[][]? Uvs { get; set; }
        public double[][]? Corners { get; set; }
        public double[][]? Points { get; set; }
        public int Block { get; set; }
        public double[]? Translate { get; set; }
        public double Rotate { get; set; }
        public double Scale { get; set; } = 1;
    }

    sealed class BlockDto
    {
        public string Name { get; set; } = string.Empty;
        public bool Linked { get; set; }
        public string? Source { get; set; }
        public List<ObjectDto> Objects { get; set; } = new();
    }

    sealed class CameraDto
    {
        public double[]? Location { get; set; }
        public double[]? Direction { get; set; }
        public double[]? Up { get; set; }
        public double Lens { get; set; } = 50;
        public bool Parallel { get; set; }
        public double Width { get; set; } = 100;
        public double Aspect { get; set; } = 1.5;
    }

    static readonly JsonSerializerOptions Options = new() { PropertyNameCaseInsensitive = true };

    public static RhinoDoc Open(string path)
    {
        var full = System.IO.Path.GetFullPath(path);
        var dto = JsonSerializer.Deserialize<DocDto>(File.ReadAllText(full), Options) ?? new DocDto();
        var doc = new RhinoDoc { Path = full, Name = System.IO.Path.GetFileName(full), ModelUnitSystem = Enum.Parse<UnitSystem>(dto.Units, true) };
        if (dto.EarthAnchor is { } a)
        {
            doc.EarthAnchorPoint = new EarthAnchorPoint
            {
                EarthBasepointLatitude = a.Lat, EarthBasepointLongitude = a.Lon, EarthBasepointElevation = a.Elevation,
                ModelBasePoint = a.BasePoint is { } b ? P(b) : Point3d.Origin,
                ModelNorth = a.North is { } n ? new Vector3d(n[0], n[1], n[2]) : new Vector3d(0, 1, 0),
                IsSet = true,
            };
        }
        doc.Layers.Items.AddRange(dto.Layers.Count > 0 ? dto.Layers : new List<Layer> { new() { Name = "Default" } });

        var folder = System.IO.Path.GetDirectoryName(full)!;
        var materials = dto.Materials.Select(m => new Material
        {
            Name = m.Name,
            DiffuseColor = m.Color is { } c ? Color.FromArgb(c[0], c[1], c[2]) : Color.White,
            Transparency = m.Transparency,
            Reflectivity = m.Reflectivity,
            Bitmap = m.Texture is { } t ? new Texture { FileName = t, FileReference = new FileReference(System.IO.Path.Combine(folder, t)) } : null,
        }).ToList();

        // Blocks first, so instances can point at them; a block's objects may be instances of earlier blocks.
        foreach (var b in dto.Blocks)
        {
            var def = new InstanceDefinition
            {
                Index = doc.InstanceDefinitions.Count, Name = b.Name,
                UpdateType = b.Linked ? InstanceDefinitionUpdateType.Linked : InstanceDefinitionUpdateType.Static,
                SourceArchive = b.Source ?? string.Empty,
            };
            doc.InstanceDefinitions.Items.Add(def);
            def.Objects.AddRange(b.Objects.Select(o => Build(o, doc, materials)));
        }
        doc.Objects.Items.AddRange(dto.Objects.Select(o => Build(o, doc, materials)));

        var view = new RhinoView();
        var vp = view.ActiveViewport;
        var cam = dto.Camera ?? new CameraDto();
        if (cam.Location is { } loc) vp.SetCameraLocation(P(loc), false);
        if (cam.Direction is { } dir) vp.SetCameraDirection(V(dir), false);
        if (cam.Up is { } up) vp.CameraUp = V(up);
        vp.Aspect = cam.Aspect;
        vp.FrustumWidth = cam.Width;
        if (cam.Parallel) vp.ChangeToParallelProjection(true); else vp.ChangeToPerspectiveProjection(true, cam.Lens);
        if (dto.Views > 0) doc.Views.ActiveView = view;
        return doc;
    }

    static RhinoObject Build(ObjectDto o, RhinoDoc doc, List<Material> materials)
    {
        RhinoObject obj;
        switch (o.Type.ToLowerInvariant())
        {
            case "instance":
                var xform = Transform.Translation(o.Translate is { } t ? V(t) : default)
                            * Transform.Rotation(o.Rotate * Math.PI / 180, Vector3d.ZAxis, Point3d.Origin);
                xform.M00 *= o.Scale; xform.M01 *= o.Scale; xform.M10 *= o.Scale; xform.M11 *= o.Scale; xform.M22 *= o.Scale;
                obj = new InstanceObject { InstanceDefinition = doc.InstanceDefinitions[o.Block], InstanceXform = xform };
                break;
            case "surface":
                // A bilinear patch through four corners, meshed as one quad when a render mesh is asked for.
                var corners = o.Corners!;
                obj = new RhinoObject { Mesher = () => MeshOf(corners, new[] { new[] { 0, 1, 2, 3 } }, null, null) };
                break;
            case "curve":
                obj = new RhinoObject();
                break;
            default:
                obj = new RhinoObject();
                obj.RenderMeshes.Add(MeshOf(o.Vertices!, o.Faces!, o.Normals, o.Uvs));
                break;
        }
        obj.Attributes.LayerIndex = o.Layer;
        obj.Attributes.Hidden = o.Hidden;
        obj.Attributes.MaterialIndex = o.Material;
        if (o.Material >= 0 && o.Material < materials.Count) obj.Material = materials[o.Material];
        return obj;
    }

    static Mesh MeshOf(double[][] vertices, int[][] faces, double[][]? normals, double[][]? uvs)
    {
        var mesh = new Mesh();
        foreach (var v in vertices) mesh.Vertices.Add(v[0], v[1], v[2]);
        foreach (var f in faces) mesh.Faces.Add(f.Length == 4 ? new MeshFace(f[0], f[1], f[2], f[3]) : new MeshFace(f[0], f[1], f[2]));
        foreach (var n in normals ?? Array.Empty<double[]>()) mesh.Normals.Add(new Vector3f((float)n[0], (float)n[1], (float)n[2]));
        foreach (var uv in uvs ?? Array.Empty<double[]>()) mesh.TextureCoordinates.Add(new Point2f((float)uv[0], (float)uv[1]));
        return mesh;
    }

    static Point3d P(double[] a) => new(a[0], a[1], a[2]);
    static Vector3d V(double[] a) => new(a[0], a[1], a[2]);
}
