/*
 * Reads an embedded .glb resource and rebuilds it as Unity GameObjects under a given parent, with
 * one GameObject per glTF node. LoadEmbedded parses the header, the JSON chunk and the BIN chunk,
 * then creates one material for each file material. It then walks the default scene's root nodes
 * through Node, which recurses into children. Node hands each node's mesh to Build, and Build
 * pulls vertex and index data out of the BIN bytes through Read. The parsed JSON, the BIN bytes
 * and the material list are passed down to every call, and none of them is stored between loads.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using UnityEngine;

namespace ZenroLix;

/// <summary>
/// Builds a model from a binary glTF (.glb) embedded in the mod: its nodes with their names and
/// transforms, their meshes (positions, normals, uvs, triangles) and each primitive's material,
/// named as in the file and given its base colour. glTF is right-handed, so x is mirrored.
/// </summary>
internal static class GltfLoader
{
    /// <summary>The model under <paramref name="parent"/>, named after the file. A missing or broken file throws.</summary>
    public static GameObject LoadEmbedded(string file, Transform parent)
    {
        // The stream is disposed when the method returns, and a missing resource throws before any
        // GameObject is created.
        string res = Kit.ModelResourcePrefix + file;
        using var s = typeof(GltfLoader).Assembly.GetManifestResourceStream(res) ?? throw new FileNotFoundException("no resource " + res);
        var r = new BinaryReader(s);
        // The header: "glTF", version 2, the length; then the JSON chunk and an optional BIN chunk.
        if (r.ReadUInt32() != 0x46546C67 || r.ReadUInt32() != 2) throw new InvalidDataException(file + " is not a glb 2.0 file");
        // The total length word is skipped without being checked against the stream length.
        r.ReadUInt32();
        // Reads the JSON chunk's length, then skips its type word without checking it.
        int jsonLength = r.ReadInt32(); r.ReadUInt32();
        using var doc = JsonDocument.Parse(r.ReadBytes(jsonLength));
        byte[] bin = Array.Empty<byte>();
        // The BIN chunk is read only when its 8-byte header fits in what remains; without it, bin
        // stays empty and any accessor read throws.
        if (s.Length - s.Position >= 8) { int n = r.ReadInt32(); r.ReadUInt32(); bin = r.ReadBytes(n); }

        var g = doc.RootElement;
        // This list keeps the file's material order, so a primitive's material index picks the
        // matching entry in Build.
        var mats = new List<Material>();
        if (g.TryGetProperty("materials", out var ms))
            foreach (var m in ms.EnumerateArray())
            {
                // Only the RGBA base colour factor is used, with white when it is absent; textures
                // and metal or roughness values are not read.
                var c = m.TryGetProperty("pbrMetallicRoughness", out var pbr) && pbr.TryGetProperty("baseColorFactor", out var f)
                    ? new Color(f[0].GetSingle(), f[1].GetSingle(), f[2].GetSingle(), f[3].GetSingle()) : Color.white;
                mats.Add(new Material(Shader.Find("Standard")) { name = m.TryGetProperty("name", out var nm) ? nm.GetString() : "material", color = c });
            }

        // The root is named after the file without its extension, so "cell.glb" gives "cell";
        // SetParent with false keeps the root at the parent's origin.
        var root = new GameObject(Path.GetFileNameWithoutExtension(file));
        root.transform.SetParent(parent, false);
        // Only the root nodes of the chosen scene, "scene" or else 0, are built here, and children
        // come from Node's recursion; a file without "scenes" yields an empty root.
        if (g.TryGetProperty("scenes", out var scenes))
            foreach (var i in scenes[g.TryGetProperty("scene", out var sc) ? sc.GetInt32() : 0].GetProperty("nodes").EnumerateArray())
                Node(g, bin, mats, i.GetInt32(), root.transform);
        return root;
    }

    private static void Node(JsonElement g, byte[] bin, List<Material> mats, int i, Transform parent)
    {
        var n = g.GetProperty("nodes")[i];
        // A node without a name is named from its index, so node 3 becomes "node3".
        var go = new GameObject(n.TryGetProperty("name", out var nm) ? nm.GetString() : "node" + i);
        var t = go.transform;
        t.SetParent(parent, false);
        if (n.TryGetProperty("translation", out var p)) t.localPosition = new Vector3(-p[0].GetSingle(), p[1].GetSingle(), p[2].GetSingle());
        // Mirroring x maps a quaternion (x, y, z, w) to (x, −y, −z, w), so a turn of θ about y
        // becomes a turn of −θ, as the mirror requires.
        if (n.TryGetProperty("rotation", out var q)) t.localRotation = new Quaternion(q[0].GetSingle(), -q[1].GetSingle(), -q[2].GetSingle(), q[3].GetSingle());
        // Scale is unaffected by the mirror; a node's "matrix" property is not read, so only
        // translation, rotation and scale are applied.
        if (n.TryGetProperty("scale", out var k)) t.localScale = new Vector3(k[0].GetSingle(), k[1].GetSingle(), k[2].GetSingle());
        if (n.TryGetProperty("mesh", out var mi)) Build(g, bin, mats, g.GetProperty("meshes")[mi.GetInt32()], go);
        if (n.TryGetProperty("children", out var ch))
            foreach (var c in ch.EnumerateArray()) Node(g, bin, mats, c.GetInt32(), t);
    }

    /// <summary>All primitives in one mesh, a submesh and a material each.</summary>
    private static void Build(JsonElement g, byte[] bin, List<Material> mats, JsonElement mesh, GameObject go)
    {
        var pos = new List<Vector3>(); var nor = new List<Vector3>(); var uv = new List<Vector2>();
        var tris = new List<int[]>(); var used = new List<Material>();
        foreach (var prim in mesh.GetProperty("primitives").EnumerateArray())
        {
            var a = prim.GetProperty("attributes");
            // All primitives share one vertex list, so this primitive's indices are shifted by the
            // vertices already added.
            int start = pos.Count;
            var v = Read(g, bin, a.GetProperty("POSITION").GetInt32(), 3);
            for (int j = 0; j < v.Length; j += 3) pos.Add(new Vector3(-v[j], v[j + 1], v[j + 2]));
            // A missing normal or uv set is filled with zeros, keeping every vertex list as long
            // as the position list. For example, 24 position floats give 8 vertices and 16 uv
            // floats.
            var nv = a.TryGetProperty("NORMAL", out var na) ? Read(g, bin, na.GetInt32(), 3) : new float[v.Length];
            for (int j = 0; j < nv.Length; j += 3) nor.Add(new Vector3(-nv[j], nv[j + 1], nv[j + 2]));
            var tv = a.TryGetProperty("TEXCOORD_0", out var ta) ? Read(g, bin, ta.GetInt32(), 2) : new float[v.Length / 3 * 2];
            // V is flipped because glTF's texture origin is the top-left corner and Unity's is the
            // bottom-left.
            for (int j = 0; j < tv.Length; j += 2) uv.Add(new Vector2(tv[j], 1f - tv[j + 1]));
            var ix = prim.TryGetProperty("indices", out var ia) ? Read(g, bin, ia.GetInt32(), 1) : null;
            // Without indices, the vertices are used in order, three per triangle.
            int count = ix?.Length ?? v.Length / 3;
            // Mirroring x turns the faces inside out, so each triangle's winding is reversed.
            var tri = new int[count - count % 3];
            // Inside each triangle, slots 0, 1, 2 take source slots 2, 1, 0. For example, j = 3,
            // 4, 5 reads indices 5, 4, 3.
            for (int j = 0; j < tri.Length; j++) tri[j] = start + (int)(ix?[j - j % 3 + 2 - j % 3] ?? j - j % 3 + 2 - j % 3);
            tris.Add(tri);
            // A primitive without a material gets a new plain Standard material of its own.
            used.Add(prim.TryGetProperty("material", out var m) ? mats[m.GetInt32()] : new Material(Shader.Find("Standard")));
        }
        var me = new Mesh { name = mesh.TryGetProperty("name", out var nm) ? nm.GetString() : go.name };
        me.vertices = pos.ToArray(); me.normals = nor.ToArray(); me.uv = uv.ToArray();
        // The submesh count is set first so that each submesh index passed to SetTriangles exists.
        me.subMeshCount = tris.Count;
        for (int j = 0; j < tris.Count; j++) me.SetTriangles(tris[j], j);
        me.RecalculateBounds();
        go.AddComponent<MeshFilter>().sharedMesh = me;
        // The material order matches the submesh order, so primitive j draws with used[j].
        go.AddComponent<MeshRenderer>().sharedMaterials = used.ToArray();
    }

    /// <summary>An accessor's numbers, <paramref name="width"/> to an element, read from the BIN chunk.</summary>
    private static float[] Read(JsonElement g, byte[] bin, int accessor, int width)
    {
        var a = g.GetProperty("accessors")[accessor];
        // The view's buffer index is not read, since a glb's data is taken from its single BIN
        // chunk.
        var view = g.GetProperty("bufferViews")[a.GetProperty("bufferView").GetInt32()];
        int type = a.GetProperty("componentType").GetInt32(), count = a.GetProperty("count").GetInt32();
        // The sizes match the switch below: the two codes read with ToSingle and ToUInt32 take 4
        // bytes, the two read with ToUInt16 and ToInt16 take 2 bytes, and every other code takes 1
        // byte.
        int size = type == 5126 || type == 5125 ? 4 : type == 5123 || type == 5122 ? 2 : 1;
        int at = (view.TryGetProperty("byteOffset", out var vo) ? vo.GetInt32() : 0) + (a.TryGetProperty("byteOffset", out var ao) ? ao.GetInt32() : 0);
        // Without a byteStride, elements are tightly packed, so a float triple takes 12 bytes.
        int stride = view.TryGetProperty("byteStride", out var st) ? st.GetInt32() : size * width;
        var r = new float[count * width];
        for (int e = 0; e < count; e++)
            for (int c = 0; c < width; c++)
            {
                // For example, with at = 100 and a 12-byte stride, element 2 component 1 starts at
                // 100 + 24 + 4 = 128.
                int o = at + e * stride + c * size;
                // Every component, whether float or integer, comes back as a float, and indices
                // are cast back to int in Build.
                r[e * width + c] = type switch
                {
                    5126 => BitConverter.ToSingle(bin, o),
                    5125 => BitConverter.ToUInt32(bin, o),
                    5123 => BitConverter.ToUInt16(bin, o),
                    5122 => BitConverter.ToInt16(bin, o),
                    5120 => (sbyte)bin[o],
                    _ => bin[o],
                };
            }
        return r;
    }
}
