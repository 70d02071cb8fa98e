using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace MiroNo.RhinoPlugin;

/// <summary>
/// What the plug-in reads from a Rhino document: units, the earth anchor (location, model base
/// point, model north), its identity, and the linked blocks the user may include in an export.
///
/// The tiles frame is the model frame moved so the base point is the origin and turned about Z so
/// the document's north points along +Y.
/// </summary>
internal static class RhinoDocumentContext
{
    /// <summary>A block definition that is not static (linked to an outside file).</summary>
    public sealed record LinkedBlock(int Index, string Name, string SourcePath);

    public static double MetersPerUnit(RhinoDoc doc) => RhinoMath.UnitScale(doc.ModelUnitSystem, UnitSystem.Meters);

    /// <summary>Angle from +Y to the document's north, positive towards +X, in degrees.</summary>
    public static double TrueNorthHeadingDeg(RhinoDoc doc)
    {
        var north = doc.EarthAnchorPoint.ModelNorth;
        return north.X == 0 && north.Y == 0 ? 0 : Math.Atan2(north.X, north.Y) * 180.0 / Math.PI;
    }

    public static Point3d ModelBasePoint(RhinoDoc doc) => doc.EarthAnchorPoint.ModelBasePoint;

    public static Transform ModelToTiles(double headingDeg, Point3d basePoint) =>
        Transform.Rotation(headingDeg * Math.PI / 180.0, Vector3d.ZAxis, Point3d.Origin)
        * Transform.Translation(Point3d.Origin - basePoint);

    public static Transform TilesToModel(double headingDeg, Point3d basePoint) =>
        Transform.Translation(basePoint - Point3d.Origin)
        * Transform.Rotation(-headingDeg * Math.PI / 180.0, Vector3d.ZAxis, Point3d.Origin);

    /// <summary>The key of the document's history: its full path, or its session serial number while unsaved.</summary>
    public static string ProjectKey(RhinoDoc doc) =>
        string.IsNullOrEmpty(doc.Path) ? "unsaved-" + doc.RuntimeSerialNumber : Path.GetFullPath(doc.Path).ToLowerInvariant();

    public static string DisplayName(RhinoDoc doc) => Path.GetFileNameWithoutExtension(doc.Name ?? string.Empty);

    public static string DocumentPath(RhinoDoc doc) => doc.Path ?? string.Empty;

    /// <summary>The earth anchor's latitude, longitude and elevation (metres); false when none is set.</summary>
    public static bool TryGetEarthAnchor(RhinoDoc doc, out double lat, out double lon, out double alt)
    {
        var anchor = doc.EarthAnchorPoint;
        lat = anchor.EarthBasepointLatitude;
        lon = anchor.EarthBasepointLongitude;
        alt = anchor.EarthBasepointElevation;
        return anchor.EarthLocationIsSet();
    }

    public static List<LinkedBlock> LinkedBlocks(RhinoDoc doc) =>
        doc.InstanceDefinitions
            .Where(d => d != null && !d.IsDeleted && d.UpdateType != InstanceDefinitionUpdateType.Static)
            .Select(d => new LinkedBlock(d.Index, d.Name, d.SourceArchive))
            .ToList();
}
