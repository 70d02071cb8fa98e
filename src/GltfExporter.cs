/*
 * Exports the visible mesh geometry of a Rhino document as one binary glTF (GLB) file. Export
 * walks the document's objects and recurses into block instances, composing transforms on the way
 * down. It takes each object's render meshes and appends their triangles to one Primitive per
 * material index, with materials deduplicated by a key string and textures by file path. BuildGlb
 * then turns each Primitive into accessors and buffer views in the shared _binary stream, builds
 * the JSON root and wraps both in padded chunks. The collections and _binary are only ever added
 * to, so an instance keeps everything exported through it.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using Material = Rhino.DocObjects.Material;

namespace MiroNo.RhinoPlugin;

/// <summary>
/// Writes a Rhino document to a single self-contained binary glTF (GLB) file on disk.
///
/// Geometry comes from RhinoObject.GetMeshes. Block instances are walked through
/// InstanceDefinition.GetObjects with the instance transform applied.
/// Vertices are transformed into tile coordinates and scaled to metres before being
/// flattened into f32 position arrays.
/// </summary>
internal sealed class GltfExporter
{
    /// <summary>
    /// glTF enum codes: 5126 is FLOAT, 5125 is UNSIGNED_INT, 34962 and 34963 are the ARRAY_BUFFER
    /// and ELEMENT_ARRAY_BUFFER buffer view targets, and 4 is the TRIANGLES primitive mode.
    /// </summary>
    private const int ComponentFloat = 5126;
    private const int ComponentUInt = 5125;
    private const int TargetArrayBuffer = 34962;
    private const int TargetElementArrayBuffer = 34963;
    private const int ModeTriangles = 4;

    /// <summary>
    /// Each list is one top-level glTF JSON array, and an entry's position in it is the index that
    /// other entries use to refer to it.
    /// </summary>
    private readonly List<Dictionary<string, object?>> _materials = new();
    private readonly List<Dictionary<string, object?>> _images = new();
    private readonly List<Dictionary<string, object?>> _textures = new();
    private readonly List<Dictionary<string, object?>> _accessors = new();
    private readonly List<Dictionary<string, object?>> _bufferViews = new();
    /// <summary>
    /// The single GLB binary buffer; every buffer view is a byteOffset into this stream.
    /// </summary>
    private readonly MemoryStream _binary = new();
    /// <summary>
    /// Maps a MaterialKey string to its index in _materials, so equal-looking materials share one
    /// glTF material.
    /// </summary>
    private readonly Dictionary<string, int> _materialIndex = new(StringComparer.Ordinal);
    /// <summary>
    /// Maps a texture path to its index in _textures; -1 records a path that failed, so it is not
    /// retried.
    /// </summary>
    private readonly Dictionary<string, int> _textureIndex = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Triangle data per glTF material index; each entry becomes one glTF primitive in BuildGlb.
    /// </summary>
    private readonly Dictionary<int, Primitive> _primitives = new();

    /// <summary>
    /// Counts of what actually went into the last export.
    /// </summary>
    public Stats LastStats { get; private set; } = new(0, 0, 0, 0, 0);
    /// <summary>
    /// Bytes is the length of the whole GLB written to disk, headers and padding included.
    /// </summary>
    public sealed record Stats(int Objects, int Triangles, int Materials, int Textures, long Bytes);

    /// <summary>
    /// The document's true north heading in degrees.
    /// </summary>
    public double HeadingDeg { get; private set; }

    /// <summary>
    /// The model base point in metres, or null when the base point is the origin.
    /// </summary>
    public double[]? BasePointM { get; private set; }

    /// <summary>
    /// Collects all geometry, builds the GLB, writes it to outputPath, and only then replaces
    /// LastStats; if nothing was collected it throws before writing any file.
    /// </summary>
    public void Export(RhinoDoc doc, string outputPath, ISet<long>? includedLinkedBlocks,
        System.Threading.CancellationToken ct = default)
    {
        if (doc is null) throw new System.ArgumentNullException(nameof(doc));

        // Metres per model unit; every position is multiplied by this after transforming.
        var scale = RhinoDocumentContext.MetersPerUnit(doc);
        var objectCount = 0;

        HeadingDeg = RhinoDocumentContext.TrueNorthHeadingDeg(doc);
        var basePoint = RhinoDocumentContext.ModelBasePoint(doc);
        // For example, a base point at (100, 0, 0) with a scale of 0.001 gives [0.1, 0, 0].
        BasePointM = basePoint == Point3d.Origin
            ? null
            : new[] { basePoint.X * scale, basePoint.Y * scale, basePoint.Z * scale };
        // This transform is the parent for every top-level object, so every vertex passes through
        // it before scaling and the axis swap.
        var toTiles = RhinoDocumentContext.ModelToTiles(HeadingDeg, basePoint);

        // Hidden, deleted, light and grip objects are left out; locked and reference objects are
        // kept.
        var settings = new ObjectEnumeratorSettings
        {
            ActiveObjects = true,
            NormalObjects = true,
            LockedObjects = true,
            HiddenObjects = false,
            IncludeLights = false,
            IncludeGrips = false,
            ReferenceObjects = true,
            DeletedObjects = false,
        };

        foreach (var obj in doc.Objects.GetObjectList(settings))
        {
            ct.ThrowIfCancellationRequested();
            // Visibility is checked again per object and then per layer, on top of the enumerator
            // settings.
            if (obj is null || !obj.Visible) continue;
            if (!IsOnVisibleLayer(doc, obj.Attributes.LayerIndex)) continue;

            // Counts top-level objects that contributed at least one mesh; a block instance counts
            // once, however many objects its definition holds.
            if (AddObject(doc, obj, toTiles, scale, includedLinkedBlocks, ct))
                objectCount++;
        }

        // A primitive entry is created as soon as an object yields any render mesh, so this only
        // catches documents where no object did.
        if (_primitives.Count == 0)
        {
            throw new System.InvalidOperationException(
                "Nothing to export: the document has no visible surface or mesh geometry. " +
                "Curves, points and annotations alone cannot be tiled.");
        }

        var glb = BuildGlb();

        // The target directory is created first so that writing into a new folder does not fail.
        Directory.CreateDirectory(Path.GetDirectoryName(outputPath));
        File.WriteAllBytes(outputPath, glb);

        LastStats = new Stats(
            Objects: objectCount,
            Triangles: _primitives.Values.Sum(p => p.Indices.Count) / 3,
            Materials: _materials.Count,
            Textures: _textures.Count,
            Bytes: glb.LongLength);
    }

    /// <summary>
    /// True when the layer is turned on, or when it cannot be found or read.
    /// </summary>
    internal static bool IsOnVisibleLayer(RhinoDoc doc, int layerIndex)
    {
        // Any failure to read the layer counts as visible, so a layer lookup problem never drops
        // geometry.
        try
        {
            var layer = doc.Layers.FindIndex(layerIndex);
            return layer == null || layer.IsVisible;
        }
        catch
        {
            return true;
        }
    }

    /// <summary>
    /// Returns true when at least one mesh was appended for this object or, for a block instance,
    /// for any object inside it.
    /// </summary>
    private bool AddObject(RhinoDoc doc, RhinoObject obj, Transform parent, double scale,
        ISet<long>? includedLinkedBlocks, System.Threading.CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();

        // Block instances carry a transform of their own and the geometry lives in the
        // definition, so the parent transform has to be composed on the way down. Nested
        // instances just recurse a second time with the product.
        if (obj is InstanceObject instance)
        {
            var definition = instance.InstanceDefinition;
            if (definition is null) return false;

            // A block that is not static is linked geometry and is only exported when it is
            // in the included set. Static blocks are always exported.
            if (definition.UpdateType != InstanceDefinitionUpdateType.Static
                && includedLinkedBlocks is not null
                && !includedLinkedBlocks.Contains(definition.Index))
            {
                return false;
            }

            // The instance transform is applied to a vertex first and the parent second, so for
            // nested blocks the outermost transform is applied last.
            var xform = parent * instance.InstanceXform;

            var any = false;
            foreach (var inner in definition.GetObjects())
            {
                if (inner is not null && AddObject(doc, inner, xform, scale, includedLinkedBlocks, ct))
                    any = true;
            }
            return any;
        }

        var meshes = GetRenderMeshes(obj);
        if (meshes.Length == 0) return false;

        // The material is resolved once per object, so all of its meshes go into the same
        // primitive.
        var material = SafeGetMaterial(obj);
        var materialIndex = EnsureMaterial(material);

        if (!_primitives.TryGetValue(materialIndex, out var prim))
            _primitives[materialIndex] = prim = new Primitive();

        var anyMesh = false;
        foreach (var mesh in meshes)
        {
            // Null or empty meshes are skipped without adding anything.
            if (mesh is null || mesh.Vertices.Count == 0) continue;
            AppendMesh(mesh, parent, scale, prim);
            anyMesh = true;
        }
        return anyMesh;
    }

    /// <summary>
    /// Render meshes for an object, creating a FastRenderMesh on demand when the object
    /// has none yet.
    /// </summary>
    private static Mesh[] GetRenderMeshes(RhinoObject obj)
    {
        // Any exception while getting or creating meshes yields an empty array, and the caller
        // then skips the object.
        try
        {
            var meshes = obj.GetMeshes(MeshType.Render);
            if (meshes is not null && meshes.Length > 0) return meshes;

            // The object is meshed with fast render settings, then asked for its meshes again.
            obj.CreateMeshes(MeshType.Render, MeshingParameters.FastRenderMesh, false);
            meshes = obj.GetMeshes(MeshType.Render);
            return meshes ?? System.Array.Empty<Mesh>();
        }
        catch
        {
            return System.Array.Empty<Mesh>();
        }
    }

    private static Material SafeGetMaterial(RhinoObject obj)
    {
        try
        {
            // A null material or any exception falls back to Rhino's default material.
            return obj.GetMaterial(true) ?? Material.DefaultMaterial;
        }
        catch
        {
            return Material.DefaultMaterial;
        }
    }

    /// <summary>
    /// Vertices are not shared between triangles: each face corner becomes a new vertex. A quad
    /// A,B,C,D is split along its A–C diagonal into triangles A,B,C and A,C,D.
    /// </summary>
    private static void AppendMesh(Mesh mesh, Transform xform, double scale, Primitive prim)
    {
        // Normals and UVs are used only when there is exactly one per vertex; any other count
        // means absent.
        var hasNormals = mesh.Normals.Count == mesh.Vertices.Count;
        var hasUvs = mesh.TextureCoordinates.Count == mesh.Vertices.Count;
        // The first mesh with UVs gives the vertices appended before it a (0, 0) pair each, so
        // the arrays stay in step.
        if (hasUvs && !prim.HasUvs)
        {
            prim.HasUvs = true;
            // For example, 6 earlier vertices (18 position floats) give 18 / 3 * 2 = 12 zero
            // floats.
            prim.Uvs.AddRange(new float[prim.Positions.Count / 3 * 2]);
        }

        if (!hasNormals)
        {
            try
            {
                // Missing normals are computed on the mesh itself; if that fails or the count
                // still differs, the up vector placeholder is used.
                mesh.Normals.ComputeNormals();
                hasNormals = mesh.Normals.Count == mesh.Vertices.Count;
            }
            catch (System.Exception)
            {
                hasNormals = false;
            }
        }

        for (int fi = 0; fi < mesh.Faces.Count; fi++)
        {
            var face = mesh.Faces[fi];
            AppendTriangle(mesh, xform, scale, prim, hasNormals, hasUvs, face.A, face.B, face.C);
            if (face.IsQuad)
                AppendTriangle(mesh, xform, scale, prim, hasNormals, hasUvs, face.A, face.C, face.D);
        }
    }

    private static void AppendTriangle(Mesh mesh, Transform xform, double scale, Primitive prim,
        bool hasNormals, bool hasUvs, int a, int b, int c)
    {
        Span<int> indices = stackalloc[] { a, b, c };
        for (int i = 0; i < 3; i++)
        {
            var idx = indices[i];
            // The point is transformed, scaled, then stored as (x, z, -y) to turn Rhino's Z-up
            // into glTF's Y-up. For example, (1, 2, 3) in metres becomes (1, 3, -2).
            var p = (Point3d)mesh.Vertices[idx];
            p.Transform(xform);

            prim.Positions.Add((float)(p.X * scale));
            prim.Positions.Add((float)(p.Z * scale));
            prim.Positions.Add((float)(-p.Y * scale));

            if (hasNormals)
            {
                var n = mesh.Normals[idx];
                var normal = new Vector3d(n.X, n.Y, n.Z);
                // The normal uses the same transform as the position; re-unitizing undoes any
                // scaling, and a zero-length result falls back to Rhino +Z, which is glTF +Y after
                // the swap.
                normal.Transform(xform);
                if (!normal.Unitize()) normal = new Vector3d(0, 0, 1);
                prim.Normals.Add((float)normal.X);
                prim.Normals.Add((float)normal.Z);
                prim.Normals.Add((float)(-normal.Y));
            }
            else
            {
                // With no usable normals, each vertex gets glTF up (0, 1, 0).
                prim.Normals.Add(0f);
                prim.Normals.Add(1f);
                prim.Normals.Add(0f);
            }

            // Once any mesh in this primitive has UVs, every later vertex must add a UV pair to
            // keep the arrays in step.
            if (prim.HasUvs)
            {
                if (hasUvs)
                {
                    var uv = mesh.TextureCoordinates[idx];
                    prim.Uvs.Add(uv.X);
                    // V is flipped because glTF puts the texture origin at the top-left; for
                    // example, v = 0.25 becomes 0.75.
                    prim.Uvs.Add(1f - uv.Y);
                }
                else
                {
                    prim.Uvs.Add(0f);
                    prim.Uvs.Add(0f);
                }
            }

            // The index is simply the number of the vertex just added, so indices run 0, 1, 2, …
            // within a primitive.
            prim.Indices.Add((uint)(prim.Positions.Count / 3 - 1));
        }
    }

    /// <summary>
    /// Returns the glTF index of the material, adding a new entry only for a key not seen before.
    /// Its texture is resolved here too, so image buffer views enter _binary during collection,
    /// before BuildGlb.
    /// </summary>
    private int EnsureMaterial(Material material)
    {
        var key = MaterialKey(material);
        if (_materialIndex.TryGetValue(key, out var existing)) return existing;

        var color = material.DiffuseColor;
        // Material.Transparency, 0 = opaque .. 1 = fully transparent. glTF wants
        // baseColorFactor.a, 1 = opaque .. 0 = transparent. Without this a
        // translucent Glass material (e.g. transparency=0.8) renders fully opaque.
        var opacity = System.Math.Clamp(1.0 - material.Transparency, 0.0, 1.0);
        // glTF color factors are linear, so the sRGB diffuse channels are converted first.
        var baseColorFactor = new object[]
        {
            SrgbToLinear(color.R),
            SrgbToLinear(color.G),
            SrgbToLinear(color.B),
            opacity,
        };

        // Roughness is 1 − 0.7 × reflectivity, clamped to [0.2, 0.95]: reflectivity 0 gives 0.95,
        // 0.5 gives 0.65 and 1 gives 0.3.
        var pbr = new Dictionary<string, object?>
        {
            ["baseColorFactor"] = baseColorFactor,
            ["metallicFactor"] = 0.0,
            // Rhino's reflectivity maps loosely onto roughness.
            ["roughnessFactor"] = System.Math.Clamp(1.0 - (material.Reflectivity * 0.7), 0.2, 0.95),
        };

        var textureIndex = EnsureTexture(material);
        if (textureIndex is { } ti)
        {
            pbr["baseColorTexture"] = new Dictionary<string, object?> { ["index"] = ti };
            // The texture carries the colour, so the factor is left neutral for textured materials.
            pbr["baseColorFactor"] = new object[] { 1.0, 1.0, 1.0, opacity };
        }

        var gltfMaterial = new Dictionary<string, object?>
        {
            ["name"] = string.IsNullOrWhiteSpace(material.Name)
                ? $"Material {_materials.Count}"
                : material.Name,
            ["pbrMetallicRoughness"] = pbr,
            ["doubleSided"] = true,
        };
        // Any opacity below 0.999 turns on alpha blending; fully opaque materials keep the default
        // OPAQUE mode.
        if (opacity < 0.999) gltfMaterial["alphaMode"] = "BLEND";

        _materials.Add(gltfMaterial);
        var idx = _materials.Count - 1;
        _materialIndex[key] = idx;
        return idx;
    }

    /// <summary>
    /// Only diffuse color, transparency, reflectivity and texture path make up the key, so
    /// materials that differ in name or other properties merge, and the first one's name is kept.
    /// Values are rounded to three decimals, so 0.8001 and 0.8004 share a key.
    /// </summary>
    private static string MaterialKey(Material m)
    {
        var tex = TexturePath(m) ?? "";
        return $"{m.DiffuseColor.ToArgb()}|{m.Transparency:0.###}|{m.Reflectivity:0.###}|{tex}";
    }

    /// <summary>
    /// Prefers the file reference's full path, then the bitmap's file name; a missing or disabled
    /// bitmap, an empty path or any exception gives null.
    /// </summary>
    private static string? TexturePath(Material m)
    {
        try
        {
            var bitmap = m.GetBitmapTexture();
            if (bitmap is null || !bitmap.Enabled) return null;
            var path = bitmap.FileReference?.FullPath;
            if (string.IsNullOrEmpty(path)) path = bitmap.FileName;
            return string.IsNullOrEmpty(path) ? null : path;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Reads the material's diffuse bitmap into an embedded image and returns a texture
    /// index. Returns null if the texture can't be read or decoded, in which case the
    /// material keeps its flat colour.
    /// </summary>
    private int? EnsureTexture(Material material)
    {
        var path = TexturePath(material);
        if (path is null) return null;

        // Paths are compared without regard to case, so one file referenced with different casing
        // is embedded once. A cached -1 marks a file that could not be read.
        if (_textureIndex.TryGetValue(path, out var existing)) return existing >= 0 ? existing : null;

        byte[] data;
        string mimeType;
        try
        {
            // A missing file is logged and cached as -1, so later materials using it skip straight
            // to their flat color.
            if (!File.Exists(path))
            {
                ViewerPanel.Log($"GLTF-TEXTURE-MISSING: {path}");
                _textureIndex[path] = -1;
                return null;
            }

            (data, mimeType) = ReadAsPngOrJpeg(path);
        }
        catch (System.Exception exception)
        {
            ViewerPanel.Log($"GLTF-TEXTURE-FAILED: {path} — {exception.Message}");
            _textureIndex[path] = -1;
            return null;
        }

        // Image bytes get a buffer view with no target.
        var viewIndex = AddBufferView(data, null);
        _images.Add(new Dictionary<string, object?>
        {
            ["bufferView"] = viewIndex,
            ["mimeType"] = mimeType,
            ["name"] = Path.GetFileName(path),
        });
        // One texture is made per image; its sampler index is filled in by BuildGlb.
        _textures.Add(new Dictionary<string, object?> { ["source"] = _images.Count - 1 });
        var textureIdx = _textures.Count - 1;
        _textureIndex[path] = textureIdx;
        return textureIdx;
    }

    private static (byte[] data, string mimeType) ReadAsPngOrJpeg(string path)
    {
        // The format is chosen by file extension only; PNG and JPEG bytes are embedded as they
        // are.
        var ext = Path.GetExtension(path).ToLowerInvariant();
        if (ext == ".png")
        {
            return (File.ReadAllBytes(path), "image/png");
        }

        if (ext is ".jpg" or ".jpeg")
        {
            return (File.ReadAllBytes(path), "image/jpeg");
        }

        // Everything else goes through System.Drawing and is re-encoded as PNG.
        using var image = System.Drawing.Image.FromFile(path);
        using var stream = new MemoryStream();
        image.Save(stream, ImageFormat.Png);
        return (stream.ToArray(), "image/png");
    }

    /// <summary>
    /// The standard sRGB decoding curve. For example, 128 gives c = 0.502, then ((0.502 + 0.055) /
    /// 1.055)^2.4 ≈ 0.216.
    /// </summary>
    private static double SrgbToLinear(byte channel)
    {
        var c = channel / 255.0;
        return c <= 0.04045 ? c / 12.92 : System.Math.Pow((c + 0.055) / 1.055, 2.4);
    }

    private byte[] BuildGlb()
    {
        var primitives = new List<Dictionary<string, object?>>();
        // Primitives are emitted in ascending material index order, so the output does not depend
        // on dictionary order.
        foreach (var (materialIndex, prim) in _primitives.OrderBy(kv => kv.Key))
        {
            // Entries that never received a triangle are skipped, so an empty primitive is never
            // written.
            if (prim.Indices.Count == 0) continue;

            // Only positions get min/max bounds, which glTF requires for the POSITION attribute.
            var posAccessor = AddFloatAccessor(prim.Positions, 3, "VEC3", withBounds: true);
            var normAccessor = AddFloatAccessor(prim.Normals, 3, "VEC3", withBounds: false);
            var idxAccessor = AddIndexAccessor(prim.Indices);

            var attrs = new Dictionary<string, object?>
            {
                ["POSITION"] = posAccessor,
                ["NORMAL"] = normAccessor,
            };

            // TEXCOORD_0 is written only when there are exactly two UV floats per vertex.
            if (prim.HasUvs && prim.Uvs.Count == prim.Positions.Count / 3 * 2)
                attrs["TEXCOORD_0"] = AddFloatAccessor(prim.Uvs, 2, "VEC2", withBounds: false);

            primitives.Add(new Dictionary<string, object?>
            {
                ["attributes"] = attrs,
                ["indices"] = idxAccessor,
                ["material"] = materialIndex,
                ["mode"] = ModeTriangles,
            });
        }

        // The whole model is one scene with one node pointing at one mesh that holds every
        // primitive.
        var root = new Dictionary<string, object?>
        {
            ["asset"] = new Dictionary<string, object?> { ["version"] = "2.0", ["generator"] = "MiroNo for Rhino" },
            ["scene"] = 0,
            ["scenes"] = new[] { new Dictionary<string, object?> { ["nodes"] = new[] { 0 } } },
            ["nodes"] = new[] { new Dictionary<string, object?> { ["mesh"] = 0, ["name"] = "Model" } },
            ["meshes"] = new[] { new Dictionary<string, object?> { ["primitives"] = primitives, ["name"] = "Model" } },
            ["materials"] = _materials,
            ["accessors"] = _accessors,
            ["bufferViews"] = _bufferViews,
            ["buffers"] = new[] { new Dictionary<string, object?> { ["byteLength"] = _binary.Length } },
        };

        if (_images.Count > 0)
        {
            root["images"] = _images;
            root["textures"] = _textures;
            // A single empty sampler uses glTF defaults, and every texture points to it.
            root["samplers"] = new[] { new Dictionary<string, object?>() };
            foreach (var texture in _textures)
                texture["sampler"] = 0;
        }

        // Null values are omitted from the JSON.
        var json = JsonSerializer.SerializeToUtf8Bytes(root, new JsonSerializerOptions
        {
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        });
        // GLTF 2.0: the JSON chunk must be space-padded and the binary chunk zero-padded to
        // 4-byte boundaries.
        var jsonPadded = Pad(json, 0x20);
        var binaryPadded = Pad(_binary.ToArray(), 0x00);

        // 12-byte file header plus an 8-byte length/type header for each of the two chunks.
        var glbLength = 12 + (8 + jsonPadded.Length) + (8 + binaryPadded.Length);
        using var stream = new MemoryStream(glbLength);
        using (var writer = new BinaryWriter(stream, System.Text.Encoding.UTF8, leaveOpen: true))
        {
            // BinaryWriter writes these integers little-endian, as GLB requires.
            writer.Write(0x46546C67); // magic "glTF" little-endian
            writer.Write(2);          // spec version
            writer.Write(glbLength);

            writer.Write(jsonPadded.Length);
            writer.Write(0x4E4F534A); // "JSON"
            writer.Write(jsonPadded);

            writer.Write(binaryPadded.Length);
            writer.Write(0x004E4942); // "BIN\0"
            writer.Write(binaryPadded);
            writer.Flush();
        }
        return stream.ToArray();
    }

    /// <summary>
    /// Returns the input array itself when it is already aligned; otherwise, for example, 13 bytes
    /// become 16 with three pad bytes.
    /// </summary>
    private static byte[] Pad(byte[] data, byte padByte)
    {
        var remainder = data.Length % 4;
        if (remainder == 0) return data;
        var padded = new byte[data.Length + (4 - remainder)];
        System.Buffer.BlockCopy(data, 0, padded, 0, data.Length);
        for (int i = data.Length; i < padded.Length; i++) padded[i] = padByte;
        return padded;
    }

    /// <summary>
    /// Copies the floats raw into a new buffer view and returns the accessor index; count is values
    /// divided by components, so 18 floats of VEC3 give 6.
    /// </summary>
    private int AddFloatAccessor(List<float> values, int componentsPerElement, string type, bool withBounds)
    {
        var bytes = new byte[values.Count * 4];
        System.Buffer.BlockCopy(values.ToArray(), 0, bytes, 0, bytes.Length);
        var viewIndex = AddBufferView(bytes, TargetArrayBuffer);
        var count = values.Count / componentsPerElement;

        var accessor = new Dictionary<string, object?>
        {
            ["bufferView"] = viewIndex,
            ["componentType"] = ComponentFloat,
            ["count"] = count,
            ["type"] = type,
        };

        if (withBounds && count > 0)
        {
            var min = new float[componentsPerElement];
            var max = new float[componentsPerElement];
            for (int i = 0; i < componentsPerElement; i++) { min[i] = float.MaxValue; max[i] = float.MinValue; }

            for (int i = 0; i < values.Count; i++)
            {
                // slot is the component within an element; for example, with 3 components, value 7
                // is the y of the third vertex.
                var slot = i % componentsPerElement;
                if (values[i] < min[slot]) min[slot] = values[i];
                if (values[i] > max[slot]) max[slot] = values[i];
            }

            accessor["min"] = min;
            accessor["max"] = max;
        }

        _accessors.Add(accessor);
        return _accessors.Count - 1;
    }

    /// <summary>
    /// Writes the index list as 32-bit unsigned integers with the element-array target and returns
    /// its accessor index.
    /// </summary>
    private int AddIndexAccessor(List<uint> indices)
    {
        var bytes = new byte[indices.Count * 4];
        System.Buffer.BlockCopy(indices.ToArray(), 0, bytes, 0, bytes.Length);
        var viewIndex = AddBufferView(bytes, TargetElementArrayBuffer);

        _accessors.Add(new Dictionary<string, object?>
        {
            ["bufferView"] = viewIndex,
            ["componentType"] = ComponentUInt,
            ["count"] = indices.Count,
            ["type"] = "SCALAR",
        });
        return _accessors.Count - 1;
    }

    /// <summary>
    /// Appends the bytes to _binary and returns the new buffer view's index; the offset is taken
    /// after alignment padding.
    /// </summary>
    private int AddBufferView(byte[] data, int? target)
    {
        // Buffer views start on 4-byte boundaries; padding is only needed after image bytes
        // whose length is not a multiple of 4.
        while (_binary.Length % 4 != 0) _binary.WriteByte(0x00);
        var offset = _binary.Length;
        _binary.Write(data, 0, data.Length);

        var view = new Dictionary<string, object?>
        {
            ["buffer"] = 0,
            ["byteOffset"] = offset,
            ["byteLength"] = data.Length,
        };
        if (target is not null) view["target"] = target.Value;

        _bufferViews.Add(view);
        return _bufferViews.Count - 1;
    }

    /// <summary>
    /// Flat per-vertex arrays: three floats per vertex in Positions and Normals, two in Uvs once
    /// HasUvs is set, and one entry per vertex in Indices.
    /// </summary>
    private sealed class Primitive
    {
        public readonly List<float> Positions = new();
        public readonly List<float> Normals = new();
        public readonly List<float> Uvs = new();
        public readonly List<uint> Indices = new();
        public bool HasUvs;
    }
}
