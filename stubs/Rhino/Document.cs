// Stand-in for RhinoCommon's document model (Rhino, Rhino.DocObjects): the tables, objects, blocks, layers,
// materials, units and earth anchor that the plug-in reads. Documents come from the JSON files of DocumentFile.cs.
using System.Drawing;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace Rhino
{
    public enum UnitSystem { None, Microns, Millimeters, Centimeters, Meters, Kilometers, Inches, Feet, Yards, Miles }

    public static class RhinoMath
    {
        static double Metres(UnitSystem u) => u switch
        {
            UnitSystem.Microns => 1e-6,
            UnitSystem.Millimeters => 0.001,
            UnitSystem.Centimeters => 0.01,
            UnitSystem.Kilometers => 1000,
            UnitSystem.Inches => 0.0254,
            UnitSystem.Feet => 0.3048,
            UnitSystem.Yards => 0.9144,
            UnitSystem.Miles => 1609.344,
            _ => 1,
        };

        /// <summary>The factor that turns a length in <paramref name="from"/> into one in <paramref name="to"/>.</summary>
        public static double UnitScale(UnitSystem from, UnitSystem to) => Metres(from) / Metres(to);
    }

    public static class RhinoApp
    {
        /// <summary>
        /// Writes to the console here; RhinoCommon writes to Rhino's command history.
        /// </summary>
        public static void WriteLine(string message) => Console.WriteLine(message);
    }

    public sealed class RhinoDoc
    {
        public static RhinoDoc? ActiveDoc { get; set; }

        public string? Path { get; internal set; }
        public string Name { get; internal set; } = string.Empty;
        public uint RuntimeSerialNumber { get; } = ++_serials;
        public UnitSystem ModelUnitSystem { get; internal set; } = UnitSystem.Millimeters;
        public EarthAnchorPoint EarthAnchorPoint { get; internal set; } = new();
        public ViewTable Views { get; } = new();
        public NamedViewTable NamedViews { get; }
        public ObjectTable Objects { get; } = new();
        public LayerTable Layers { get; } = new();
        public InstanceDefinitionTable InstanceDefinitions { get; } = new();

        static uint _serials;

        public RhinoDoc() => NamedViews = new NamedViewTable(this);
    }

    public sealed class ViewTable
    {
        public RhinoView? ActiveView { get; set; }
    }

    public sealed class NamedViewTable : IEnumerable<ViewInfo>
    {
        readonly RhinoDoc _doc;
        readonly List<ViewInfo> _views = new();
        internal NamedViewTable(RhinoDoc doc) => _doc = doc;

        public int Count => _views.Count;

        /// <summary>Saves the camera of the viewport with this id under the name; -1 when no such viewport.</summary>
        public int Add(string name, Guid viewportId)
        {
            // Only the active view's viewport is found here; RhinoCommon looks up the viewport by
            // id among the document's views.
            var vp = _doc.Views.ActiveView?.ActiveViewport;
            if (vp == null || vp.Id != viewportId) return -1;
            _views.RemoveAll(v => string.Equals(v.Name, name, StringComparison.OrdinalIgnoreCase));
            _views.Add(new ViewInfo(name, vp.CameraLocation, vp.CameraDirection, vp.CameraUp, vp.Camera35mmLensLength));
            return _views.Count - 1;
        }

        public IEnumerator<ViewInfo> GetEnumerator() => _views.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public sealed class ObjectTable
    {
        internal readonly List<RhinoObject> Items = new();

        /// <summary>
        /// Only HiddenObjects and NormalObjects take effect here; the locked, light, grip,
        /// reference and deleted settings that RhinoCommon honours are ignored.
        /// </summary>
        public IEnumerable<RhinoObject> GetObjectList(ObjectEnumeratorSettings settings) =>
            Items.Where(o => (settings.HiddenObjects || !o.IsHidden) && (settings.NormalObjects || o.IsHidden));
    }

    public sealed class LayerTable
    {
        internal readonly List<Layer> Items = new();
        public Layer? FindIndex(int index) => index >= 0 && index < Items.Count ? Items[index] : null;
    }

    public sealed class InstanceDefinitionTable : IEnumerable<InstanceDefinition>
    {
        internal readonly List<InstanceDefinition> Items = new();
        public int Count => Items.Count;
        public InstanceDefinition this[int index] => Items[index];
        public IEnumerator<InstanceDefinition> GetEnumerator() => Items.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }
}

namespace Rhino.DocObjects
{
    public sealed record ViewInfo(string Name, Point3d CameraLocation, Vector3d CameraDirection, Vector3d CameraUp, double LensLength);

    public sealed class EarthAnchorPoint
    {
        public double EarthBasepointLatitude { get; set; }
        public double EarthBasepointLongitude { get; set; }
        public double EarthBasepointElevation { get; set; }
        public Point3d ModelBasePoint { get; set; } = Point3d.Origin;
        public Vector3d ModelNorth { get; set; } = new(0, 1, 0);
        internal bool IsSet;
        public bool EarthLocationIsSet() => IsSet;
    }

    public sealed class ObjectEnumeratorSettings
    {
        public bool ActiveObjects { get; set; } = true;
        public bool NormalObjects { get; set; } = true;
        public bool LockedObjects { get; set; } = true;
        public bool HiddenObjects { get; set; }
        public bool IncludeLights { get; set; }
        public bool IncludeGrips { get; set; }
        public bool ReferenceObjects { get; set; } = true;
        public bool DeletedObjects { get; set; }
    }

    public sealed class ObjectAttributes
    {
        public int LayerIndex { get; set; }
        public int MaterialIndex { get; set; } = -1;
        public bool Hidden { get; set; }
    }

    public sealed class Layer
    {
        public string Name { get; set; } = string.Empty;
        public bool IsVisible { get; set; } = true;
    }

    public sealed class FileReference
    {
        public FileReference(string fullPath) => FullPath = fullPath;
        public string FullPath { get; }
    }

    public sealed class Texture
    {
        public bool Enabled { get; set; } = true;
        public string FileName { get; set; } = string.Empty;
        public FileReference? FileReference { get; set; }
    }

    public sealed class Material
    {
        public static Material DefaultMaterial { get; } = new() { DiffuseColor = Color.FromArgb(255, 255, 255) };
        public string Name { get; set; } = string.Empty;
        public Color DiffuseColor { get; set; } = Color.White;
        public double Transparency { get; set; }
        public double Reflectivity { get; set; }
        internal Texture? Bitmap { get; set; }
        public Texture? GetBitmapTexture() => Bitmap;
    }

    /// <summary>One object: a mesh, a surface (meshed only when asked), a curve or a block instance.</summary>
    public class RhinoObject
    {
        internal readonly List<Mesh> RenderMeshes = new();
        internal Func<Mesh>? Mesher;
        internal Material? Material;

        public ObjectAttributes Attributes { get; } = new();
        public bool IsHidden => Attributes.Hidden;
        public bool Visible => !Attributes.Hidden;

        /// <summary>
        /// meshType is ignored here; RhinoCommon returns the meshes of the requested type.
        /// </summary>
        public Mesh[] GetMeshes(MeshType meshType) => RenderMeshes.ToArray();

        /// <summary>Meshes a surface; curves and meshes have nothing to create.</summary>
        public int CreateMeshes(MeshType meshType, MeshingParameters parameters, bool ignoreCustomParameters)
        {
            // meshType, parameters and ignoreCustomParameters are ignored here, and a surface
            // always becomes one quad; RhinoCommon meshes according to them.
            if (Mesher != null && RenderMeshes.Count == 0) RenderMeshes.Add(Mesher());
            return RenderMeshes.Count;
        }

        /// <summary>
        /// frontMaterial and the layer are ignored here, giving the object's own material or the
        /// default; RhinoCommon resolves it through the object's material source.
        /// </summary>
        public Material GetMaterial(bool frontMaterial) => Material ?? Material.DefaultMaterial;
    }

    public sealed class InstanceObject : RhinoObject
    {
        public InstanceDefinition? InstanceDefinition { get; internal set; }
        public Transform InstanceXform { get; internal set; } = Transform.Identity;
    }

    public enum InstanceDefinitionUpdateType { Static, Embedded, LinkedAndEmbedded, Linked }

    public sealed class InstanceDefinition
    {
        internal readonly List<RhinoObject> Objects = new();
        public int Index { get; internal set; }
        public string Name { get; internal set; } = string.Empty;
        /// <summary>
        /// Always false in this stub; in RhinoCommon a deleted definition reports true.
        /// </summary>
        public bool IsDeleted => false;
        public InstanceDefinitionUpdateType UpdateType { get; internal set; }
        public string SourceArchive { get; internal set; } = string.Empty;
        public RhinoObject[] GetObjects() => Objects.ToArray();
    }
}
