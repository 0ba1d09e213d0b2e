using System.Collections.Generic;
using System.Linq;
using DordaTor.Shared;
using TMPro;
using UnityEngine;

namespace BelvaNo;

// The walkie's look: the megaphone copy's body gets a walkie-shaped mesh, an LED lamp on top and a one-line screen.
internal static class WalkieMesh
{
    private const float FontSize = 0.5f;

    internal static void Apply(GameObject root)
    {
        // The body keeps its name and renderer, so the lamp and the icon still find it.
        var body = root.transform.Find("SM_Megaphone");
        body.GetComponent<MeshFilter>().sharedMesh = Boxes("Walkie",
            (new Vector3(0f, .08f, 0f), new Vector3(.07f, .16f, .035f)),     // the case
            (new Vector3(-.022f, .2f, 0f), new Vector3(.01f, .08f, .01f)));  // the antenna

        var led = new GameObject("LED");
        led.transform.SetParent(root.transform, false);
        led.transform.localPosition = new Vector3(.02f, .165f, 0f);
        led.AddComponent<MeshFilter>().sharedMesh = Boxes("Walkie LED", (Vector3.zero, new Vector3(.01f, .01f, .01f)));
        led.AddComponent<MeshRenderer>().sharedMaterial = body.GetComponent<MeshRenderer>().sharedMaterial;
    }

    // A mesh of boxes, each given by its centre and size, with tangents from its normals.
    private static Mesh Boxes(string name, params (Vector3 center, Vector3 size)[] boxes)
    {
        var v = new List<Vector3>();
        var n = new List<Vector3>();
        var tris = new List<int>();
        foreach (var (center, size) in boxes) Box(v, n, tris, center, size);
        return new Mesh
        {
            name = name,
            vertices = v.ToArray(),
            normals = n.ToArray(),
            tangents = PaletteMesh.Tangents(n).ToArray(),
            triangles = tris.ToArray(),
        };
    }

    // Four corners and two triangles for each of a box's six faces, facing out.
    private static void Box(List<Vector3> v, List<Vector3> n, List<int> tris, Vector3 center, Vector3 size)
    {
        foreach (var axis in new[] { Vector3.right, Vector3.up, Vector3.forward })
            foreach (var normal in new[] { axis, -axis })
            {
                var u = normal.x != 0 ? Vector3.up : Vector3.right;
                var w = Vector3.Cross(normal, u);
                var start = v.Count;
                foreach (var (a, b) in new[] { (-1f, -1f), (1f, -1f), (1f, 1f), (-1f, 1f) })
                {
                    var p = normal + u * a + w * b;
                    v.Add(center + new Vector3(p.x * size.x, p.y * size.y, p.z * size.z) * .5f);
                    n.Add(normal);
                }
                tris.AddRange(new[] { 0, 1, 2, 0, 2, 3 }.Select(i => start + i));
            }
    }

    // The screen: a Display child on the front, in the given text's font and colour when there is one.
    internal static TMP_Text AddScreen(Transform root, TMP_Text source)
    {
        var display = new GameObject("Display");
        display.transform.SetParent(root, false);
        display.transform.localPosition = new Vector3(0f, .12f, .018f);
        TMP_Text text = display.AddComponent<TextMeshPro>();
        if (source != null) (text.font, text.color) = (source.font, source.color);
        text.text = "";
        Fit(text);
        return text;
    }

    // One line at one fixed size.
    internal static void Fit(TMP_Text text)
    {
        text.enableWordWrapping = false;
        text.enableAutoSizing = false;
        text.fontSize = FontSize;
    }
}
