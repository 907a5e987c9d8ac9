using System;
using UnityEngine;

namespace ZenroLix;

internal static class Models
{
    /// <summary>A mesh collider on each part under <paramref name="root"/> with one of these names, shaped by its mesh.</summary>
    public static void MeshColliders(GameObject root, params string[] names)
    {
        foreach (var f in root.GetComponentsInChildren<MeshFilter>(true))
        {
            if (Array.IndexOf(names, f.gameObject.name) < 0 || f.sharedMesh == null) continue;
            f.gameObject.AddComponent<MeshCollider>().sharedMesh = f.sharedMesh;
        }
    }
}
