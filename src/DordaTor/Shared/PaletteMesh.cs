using System.Collections.Generic;
using UnityEngine;

namespace DordaTor.Shared
{
    // Builds stand-in tangents perpendicular to each normal, for meshes that carry none of their own.
    internal static class PaletteMesh
    {
        internal static Vector4 Tangent(Vector3 normal)
        {
            // Near a vertical normal, crossing with up approaches zero, so right is used instead.
            // w = 1 fixes the bitangent sign.
            var t = Vector3.Cross(normal, Mathf.Abs(normal.y) < 0.99f ? Vector3.up : Vector3.right).normalized;
            return new Vector4(t.x, t.y, t.z, 1f);
        }

        internal static List<Vector4> Tangents(IList<Vector3> normals)
        {
            var tangents = new List<Vector4>(normals.Count);
            foreach (var n in normals) tangents.Add(Tangent(n));
            return tangents;
        }
    }
}
