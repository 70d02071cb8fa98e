/*
 * Builds documents from JSON through DocumentFile and checks two things. The first is how
 * RhinoDocumentContext reads units, true north, base point and earth anchor and turns them into
 * model-to-tiles transforms. The second is the GLB that GltfExporter writes. The GLB is parsed by
 * hand following the glTF 2.0 binary layout, and positions, normals and UVs are read straight from
 * its binary chunk to compare with values traced from Scene. The exporter takes a set of selected
 * linked-block indices, which decides whether linked blocks are exported, and it records counts in
 * LastStats and the base point in BasePointM.
 */
using System.Text;
using System.Text.Json;
using Rhino;
using Rhino.Geometry;
using Xunit;

namespace MiroNo.RhinoPlugin.Tests;

/// <summary>The document frame (units, north, base point) and the GLB that GltfExporter writes from a document.</summary>
public class ExportTests
{
    /// <summary>
    /// Lets the caller put side files such as textures in the folder before the model JSON is
    /// written and opened.
    /// </summary>
    static RhinoDoc Open(string json, Action<string>? addFiles = null)
    {
        var dir = Stage.Temp("export");
        addFiles?.Invoke(dir);
        var path = Path.Combine(dir, "Model.json");
        File.WriteAllText(path, json);
        return DocumentFile.Open(path);
    }

    [Fact]
    public void Document_context_reads_units_north_and_base_point_and_maps_to_tiles_and_back()
    {
        var doc = Open("""
            { "units": "Feet",
              "earthAnchor": { "lat": 1, "lon": 2, "elevation": 3, "basePoint": [100, 50, 10], "north": [1, 0, 0] } }
            """);
        // Feet give 0.3048 m per unit, and north along +X gives a heading of 90°.
        Assert.Equal(0.3048, RhinoDocumentContext.MetersPerUnit(doc), 12);
        Assert.Equal(90, RhinoDocumentContext.TrueNorthHeadingDeg(doc), 9);
        Assert.Equal(new Point3d(100, 50, 10), RhinoDocumentContext.ModelBasePoint(doc));
        Assert.True(RhinoDocumentContext.TryGetEarthAnchor(doc, out var lat, out var lon, out var alt));
        Assert.Equal((1.0, 2.0, 3.0), (lat, lon, alt));

        // The base point goes to the origin and the document's north (+X here) to +Y.
        var toTiles = RhinoDocumentContext.ModelToTiles(90, new Point3d(100, 50, 10));
        // (103, 50, 12) minus the base point is (3, 0, 2); turning +X onto +Y then gives (0, 3,
        // 2).
        var p = new Point3d(103, 50, 12);
        p.Transform(toTiles);
        Assert.Equal(0, p.X, 9); Assert.Equal(3, p.Y, 9); Assert.Equal(2, p.Z, 9);

        var back = p;
        // TilesToModel with the same heading and base point undoes ModelToTiles.
        back.Transform(RhinoDocumentContext.TilesToModel(90, new Point3d(100, 50, 10)));
        Assert.Equal(103, back.X, 9); Assert.Equal(50, back.Y, 9); Assert.Equal(12, back.Z, 9);

        // An empty document falls back to 0.001 m per unit, a heading of 0 and no earth anchor.
        var plain = Open("{}");
        Assert.Equal(0.001, RhinoDocumentContext.MetersPerUnit(plain), 12);
        Assert.Equal(0, RhinoDocumentContext.TrueNorthHeadingDeg(plain));
        Assert.False(RhinoDocumentContext.TryGetEarthAnchor(plain, out _, out _, out _));
    }

    /// <summary>
    /// The parsed GLB: the JSON chunk, the bytes after the BIN chunk header, and the three lengths
    /// read from the headers.
    /// </summary>
    sealed record Glb(JsonElement Json, byte[] Bin, int Length, int JsonLength, int BinLength);

    /// <summary>
    /// Follows the GLB layout. A 12-byte header holds the magic, version 2 and the total length.
    /// The JSON chunk length is at 12, its type at 16 and its data from 20. The BIN chunk length
    /// and type come right after the JSON data, and the BIN data starts 8 bytes later.
    /// </summary>
    static Glb Read(string path)
    {
        var bytes = File.ReadAllBytes(path);
        Assert.Equal("glTF", Encoding.ASCII.GetString(bytes, 0, 4));
        Assert.Equal(2, BitConverter.ToInt32(bytes, 4));
        var jsonLength = BitConverter.ToInt32(bytes, 12);
        Assert.Equal("JSON", Encoding.ASCII.GetString(bytes, 16, 4));
        var binLength = BitConverter.ToInt32(bytes, 20 + jsonLength);
        Assert.Equal("BIN\0", Encoding.ASCII.GetString(bytes, 24 + jsonLength, 4));
        // Cloned so the element does not depend on the parsed JsonDocument.
        var json = JsonDocument.Parse(Encoding.UTF8.GetString(bytes, 20, jsonLength)).RootElement.Clone();
        return new Glb(json, bytes[(28 + jsonLength)..], BitConverter.ToInt32(bytes, 8), jsonLength, binLength);
    }

    /// <summary>
    /// Reads the accessor's whole buffer view as 4-byte floats from its byteOffset, taking
    /// byteLength/4 as the count; the accessor's own count and offset are not read.
    /// </summary>
    static float[] Floats(Glb glb, int accessor)
    {
        var a = glb.Json.GetProperty("accessors")[accessor];
        var view = glb.Json.GetProperty("bufferViews")[a.GetProperty("bufferView").GetInt32()];
        var offset = view.GetProperty("byteOffset").GetInt32();
        return Enumerable.Range(0, view.GetProperty("byteLength").GetInt32() / 4).Select(i => BitConverter.ToSingle(glb.Bin, offset + 4 * i)).ToArray();
    }

    /// <summary>
    /// Units are millimetres with base point (1000, 0, 0), so an exported position is (point − 1000
    /// mm on x) / 1000, then (x, y, z) → (x, z, −y).
    /// </summary>
    const string Scene = """
        { "units": "Millimeters",
          "earthAnchor": { "lat": 0, "lon": 0, "basePoint": [1000, 0, 0] },
          "layers": [ { "name": "Default" }, { "name": "Off", "isVisible": false } ],
          "materials": [
            { "name": "Red", "color": [255, 0, 0] },
            { "name": "Red again", "color": [255, 0, 0] },
            { "name": "Glass", "color": [255, 255, 255], "transparency": 0.75 },
            { "name": "Wood", "texture": "wood.png" },
            { "name": "Wood 2", "texture": "wood.png", "reflectivity": 0.5 } ],
          "blocks": [
            { "name": "Linked", "linked": true, "objects": [ { "type": "mesh", "vertices": [[0,0,0],[1,0,0],[0,1,0]], "faces": [[0,1,2]] } ] },
            { "name": "Marker", "objects": [ { "type": "mesh", "material": 2, "vertices": [[0,0,0],[1000,0,0],[0,0,1000]], "faces": [[0,1,2]] } ] } ],
          "objects": [
            { "type": "mesh", "material": 0, "vertices": [[1000,0,0],[3000,0,0],[3000,2000,0],[1000,2000,0]], "faces": [[0,1,2,3]] },
            { "type": "mesh", "material": 1, "vertices": [[1000,0,1000],[2000,0,1000],[1000,0,3000]], "faces": [[0,1,2]] },
            { "type": "surface", "material": 3, "corners": [[0,0,0],[1000,0,0],[1000,1000,0],[0,1000,0]] },
            { "type": "mesh", "material": 4, "vertices": [[0,0,0],[1,0,0],[0,1,0]], "faces": [[0,1,2]], "uvs": [[0,0.25],[1,0],[0,1]] },
            { "type": "mesh", "layer": 1, "vertices": [[0,0,0],[1,0,0],[0,1,0]], "faces": [[0,1,2]] },
            { "type": "mesh", "hidden": true, "vertices": [[0,0,0],[1,0,0],[0,1,0]], "faces": [[0,1,2]] },
            { "type": "curve", "points": [[0,0,0],[1,1,1]] },
            { "type": "instance", "block": 0 },
            { "type": "instance", "block": 1, "translate": [1000, 5000, 0], "rotate": 90 } ] }
        """;

    [Fact]
    public void Export_writes_a_glb_of_the_visible_meshes_in_metres_y_up()
    {
        // A seven-byte wood.png sits beside the model, and both Wood materials refer to it.
        var doc = Open(Scene, dir => File.WriteAllBytes(Path.Combine(dir, "wood.png"), new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G', 1, 2, 3 }));
        var path = Path.Combine(Stage.Temp("glb"), "out", "Model.glb");
        var exporter = new GltfExporter();
        // An empty selection leaves the linked block out.
        exporter.Export(doc, path, new HashSet<long>());

        var glb = Read(path);
        Assert.Equal(new FileInfo(path).Length, glb.Length);
        Assert.Equal(0, glb.JsonLength % 4);
        Assert.Equal(0, glb.BinLength % 4);
        // The file is a 12-byte header and two 8-byte chunk headers plus both chunks, whose
        // lengths are multiples of 4.
        Assert.Equal(12 + 8 + glb.JsonLength + 8 + glb.BinLength, glb.Length);

        // Red quad (2) + red triangle (1, merged: same colour), textured surface (2) + textured triangle (1),
        // the static block's triangle (1); the hidden layer, hidden object, curve and unselected linked block add none.
        Assert.Equal(7, exporter.LastStats.Triangles);
        // Objects counts the five items that add triangles, with the block instance counting as
        // one.
        Assert.Equal(5, exporter.LastStats.Objects);
        var materials = glb.Json.GetProperty("materials");
        // Red again has Red's colour and is merged into it; the order follows first use, and Glass
        // comes last because only the block instance, the final object, uses it.
        Assert.Equal(new[] { "Red", "Wood", "Wood 2", "Glass" }, materials.EnumerateArray().Select(m => m.GetProperty("name").GetString()));
        Assert.Equal("BLEND", materials[3].GetProperty("alphaMode").GetString());
        // Transparency 0.75 becomes alpha 0.25 with BLEND, while the opaque Red has no alphaMode.
        Assert.Equal(0.25, materials[3].GetProperty("pbrMetallicRoughness").GetProperty("baseColorFactor")[3].GetDouble(), 9);
        Assert.False(materials[0].TryGetProperty("alphaMode", out _));
        // One image for the file both wood materials use.
        Assert.Equal(1, glb.Json.GetProperty("images").GetArrayLength());
        // Wood 2 points at texture 0, the same texture as Wood.
        Assert.Equal(0, materials[2].GetProperty("pbrMetallicRoughness").GetProperty("baseColorTexture").GetProperty("index").GetInt32());
        var image = glb.Json.GetProperty("bufferViews")[glb.Json.GetProperty("images")[0].GetProperty("bufferView").GetInt32()];
        // The image view holds the whole seven-byte file.
        Assert.Equal(7, image.GetProperty("byteLength").GetInt32());

        // Red primitive: relative to the base point, in metres, (x, y, z) written as (x, z, -y).
        var prims = glb.Json.GetProperty("meshes")[0].GetProperty("primitives");
        var red = Floats(glb, prims[0].GetProperty("attributes").GetProperty("POSITION").GetInt32());
        // Positions are unindexed. The quad's corners (0,0,0), (2,0,0), (2,0,−2) and (0,0,−2) are
        // split into triangles 0-1-2 and 0-2-3. The red triangle follows, with (1000, 0, 3000) mm
        // becoming (0, 3, 0).
        Assert.Equal(new float[] { 0, 0, 0, 2, 0, 0, 2, 0, -2, 0, 0, 0, 2, 0, -2, 0, 0, -2, 0, 1, 0, 1, 1, 0, 0, 3, 0 }, red);
        // The quad's normal (0, 0, 1) becomes +Y.
        Assert.Equal(new float[] { 0, 1, 0 }, Floats(glb, prims[0].GetProperty("attributes").GetProperty("NORMAL").GetInt32())[..3]);

        // UVs are flipped in V; the block instance is turned 90° and moved.
        var woodUv = Floats(glb, prims[2].GetProperty("attributes").GetProperty("TEXCOORD_0").GetInt32());
        // V becomes 1 − v: (0, 0.25) → (0, 0.75), (1, 0) → (1, 1) and (0, 1) → (0, 0).
        Assert.Equal(new float[] { 0, 0.75f, 1, 1, 0, 0 }, woodUv);
        var marker = Floats(glb, prims[3].GetProperty("attributes").GetProperty("POSITION").GetInt32());
        // (1000, 0, 0) mm turns to (0, 1000, 0) and moves to (1000, 6000, 0); less the base point
        // that is (0, 6, 0) m, written as (0, 0, −6).
        Assert.Equal(new[] { 0.0, 0, -5, 0, 0, -6, 0, 1, -5 }, marker.Select(f => Math.Round(f, 5)));
        // The base point in metres is the 1000 mm on x.
        Assert.Equal(new[] { 1.0, 0, 0 }, exporter.BasePointM);

        // Without wood.png both wood materials keep their flat colour and point at no texture.
        new GltfExporter().Export(Open(Scene), path, new HashSet<long>());
        Assert.DoesNotContain(Read(path).Json.GetProperty("materials").EnumerateArray(),
            m => m.GetProperty("pbrMetallicRoughness").TryGetProperty("baseColorTexture", out _));
    }

    [Fact]
    public void Export_includes_a_linked_block_only_when_it_is_selected()
    {
        var doc = Open(Scene, dir => File.WriteAllBytes(Path.Combine(dir, "wood.png"), new byte[] { 1 }));
        var exporter = new GltfExporter();
        // Selecting linked block 0 adds its one triangle: 7 + 1 = 8.
        exporter.Export(doc, Path.Combine(Stage.Temp("glb"), "Model.glb"), new HashSet<long> { 0 });
        Assert.Equal(8, exporter.LastStats.Triangles);
    }

    [Fact]
    public void Export_of_curves_only_says_there_is_nothing_to_export_and_writes_no_file()
    {
        var doc = Open("""{ "objects": [ { "type": "curve", "points": [[0,0,0],[1,1,1]] } ] }""");
        var path = Path.Combine(Stage.Temp("glb"), "None.glb");
        // With only curves there are no triangles, so Export throws; a null selection is accepted.
        var error = Assert.Throws<InvalidOperationException>(() => new GltfExporter().Export(doc, path, null));
        Assert.StartsWith("Nothing to export", error.Message);
        // No file is left at the target path.
        Assert.False(File.Exists(path));
    }
}
