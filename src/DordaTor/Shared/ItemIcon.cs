using UnityEngine;
using UnityEngine.Rendering;

namespace DordaTor.Shared
{
    [System.Serializable]
    internal class IconSettings
    {
        public float yaw = 55f, pitch = 22f, fov = 20f, light = 1.6f, lightYaw = 200f, lightPitch = 40f;
        public int size = 512;
        public bool square = true;
        public float margin = 0.12f;
    }

    // Renders a held prefab once, offscreen, into a transparent thumbnail.
    //
    // The copy is shot twice, over black and over white. Alpha is one minus the average difference between the two
    // shots, and the colour is what the black shot showed divided by that alpha.
    internal static class ItemIcon
    {
        private const int Layer = 31;
        private static readonly Vector3 Stage = new Vector3(0f, -1000f, 0f);

        internal static Sprite Render(Transform visual, IconSettings s, string pngPath)
        {
            var copy = Object.Instantiate(visual.gameObject, Stage, Quaternion.identity);
            copy.name = "Icon Model";
            var camObj = new GameObject("Icon Camera");
            var lightObj = new GameObject("Icon Light");
            var rt = new RenderTexture(s.size, s.size, 24, RenderTextureFormat.ARGB32) { antiAliasing = 4 };

            try
            {
                var bounds = Prepare(copy);
                var cam = camObj.AddComponent<Camera>();
                // Disabled so it draws only when Shoot asks.
                cam.enabled = false;
                // Camera and light both see only this layer, so nothing else in the scene is drawn
                // or lit into the icon.
                cam.cullingMask = 1 << Layer;
                cam.clearFlags = CameraClearFlags.SolidColor;
                cam.fieldOfView = s.fov;
                cam.targetTexture = rt;

                var viewDir = Quaternion.Euler(-s.pitch, s.yaw, 0f) * Vector3.forward;
                // This is the distance at which the bounding sphere fits the field of view. A
                // radius of 0.5 at fov 20 gives 0.5 / sin 10° ≈ 2.88.
                var distance = bounds.extents.magnitude / Mathf.Sin(s.fov * 0.5f * Mathf.Deg2Rad);
                cam.transform.position = bounds.center + viewDir * distance;
                cam.transform.LookAt(bounds.center);
                // The model lies within distance ± radius, so clipping at twice the radius either
                // side never cuts it. The near plane stays at least 0.01.
                cam.nearClipPlane = Mathf.Max(0.01f, distance - bounds.extents.magnitude * 2f);
                cam.farClipPlane = distance + bounds.extents.magnitude * 2f;

                var light = lightObj.AddComponent<Light>();
                light.type = LightType.Directional;
                light.cullingMask = 1 << Layer;
                light.intensity = s.light;
                light.shadows = LightShadows.None;
                // Adds lightYaw to the camera yaw so the light keeps the same angle relative to
                // the view.
                lightObj.transform.rotation = Quaternion.Euler(s.lightPitch, s.yaw + s.lightYaw, 0f);

                var blackShot = Shoot(cam, rt, Color.black);
                var whiteShot = Shoot(cam, rt, Color.white);
                var tex = new Texture2D(s.size, s.size, TextureFormat.RGBA32, false);
                var px = new Color[blackShot.Length];
                for (var i = 0; i < px.Length; i++)
                {
                    var black = blackShot[i];
                    var white = whiteShot[i];
                    // A pixel reading 0.25 over black and 0.75 over white gets alpha 1 − 0.5 = 0.5
                    // and colour 0.25 / 0.5 = 0.5. An opaque pixel reads the same on both and gets
                    // alpha 1.
                    var alpha = Mathf.Clamp01(1f - ((white.r - black.r) + (white.g - black.g) + (white.b - black.b)) / 3f);
                    // Near-zero alpha becomes fully clear rather than being divided by.
                    px[i] = alpha > 0.004f ? new Color(black.r / alpha, black.g / alpha, black.b / alpha, alpha) : Color.clear;
                }
                tex.SetPixels(px);
                var final = Crop(tex, px, s.size, pad: 8, s.square, s.margin);
                // Crop returns the same texture when nothing was drawn, and that texture must then
                // not be destroyed.
                if (final != tex) Object.Destroy(tex);
                // Writing the PNG is optional; an IO failure there still returns the sprite.
                if (pngPath != null)
                {
                    try
                    {
                        System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(pngPath)));
                        System.IO.File.WriteAllBytes(pngPath, final.EncodeToPNG());
                    }
                    catch (System.Exception e) when (e is System.IO.IOException || e is System.UnauthorizedAccessException) { }
                }
                return Sprite.Create(final, new Rect(0, 0, final.width, final.height), new Vector2(0.5f, 0.5f), 100f);
            }
            finally
            {
                // Runs on every path, so the copy, camera, light and render target never outlive
                // the call.
                Object.Destroy(copy);
                Object.Destroy(camObj);
                Object.Destroy(lightObj);
                rt.Release();
                Object.Destroy(rt);
            }
        }

        // Puts the copy on the rendering layer, disables every collider, and reports where everything it draws sits.
        private static Bounds Prepare(GameObject copy)
        {
            foreach (var t in copy.GetComponentsInChildren<Transform>(true)) t.gameObject.layer = Layer;
            foreach (var c in copy.GetComponentsInChildren<Collider>(true)) c.enabled = false;
            var renderers = copy.GetComponentsInChildren<Renderer>(true);
            // Starts as an empty box at the copy's position and is replaced by the first enabled
            // renderer on an active object, so the root position doesn't stretch the bounds. With
            // no such renderer it stays empty. An inactive object's renderer reports an empty box at
            // the world origin, so it is skipped too.
            var bounds = new Bounds(copy.transform.position, Vector3.zero);
            foreach (var r in renderers)
            {
                if (!r.enabled || !r.gameObject.activeInHierarchy) continue;
                // Keeps probe lighting and shadows out of the shot.
                r.lightProbeUsage = LightProbeUsage.Off;
                r.shadowCastingMode = ShadowCastingMode.Off;
                if (bounds.size == Vector3.zero) bounds = r.bounds; else bounds.Encapsulate(r.bounds);
            }
            return bounds;
        }

        // Renders through the pipeline's render request where it is supported, otherwise directly, and reads the
        // pixels back.
        private static Color[] Shoot(Camera cam, RenderTexture rt, Color background)
        {
            cam.backgroundColor = background;
            var request = new UnityEngine.Rendering.RenderPipeline.StandardRequest { destination = rt };
            if (UnityEngine.Rendering.RenderPipeline.SupportsRenderRequest(cam, request))
                UnityEngine.Rendering.RenderPipeline.SubmitRenderRequest(cam, request);
            else
                cam.Render();
            var prev = RenderTexture.active;
            RenderTexture.active = rt;
            var read = new Texture2D(rt.width, rt.height, TextureFormat.RGBA32, false);
            read.ReadPixels(new Rect(0, 0, rt.width, rt.height), 0, 0, false);
            // Restores the previous target so other rendering is unaffected.
            RenderTexture.active = prev;
            var px = read.GetPixels();
            Object.Destroy(read);
            return px;
        }

        // Cuts to the drawn content plus padding; a square result centres it with the given margin on each side.
        private static Texture2D Crop(Texture2D full, Color[] px, int size, int pad, bool square, float margin)
        {
            int x0 = size, y0 = size, x1 = -1, y1 = -1;
            for (var y = 0; y < size; y++)
            {
                for (var x = 0; x < size; x++)
                {
                    if (px[y * size + x].a <= 0.02f) continue;
                    x0 = Mathf.Min(x0, x);
                    x1 = Mathf.Max(x1, x);
                    y0 = Mathf.Min(y0, y);
                    y1 = Mathf.Max(y1, y);
                }
            }
            // Nothing rose above the 0.02 alpha threshold, so the uncropped texture comes back, applied.
            if (x1 < 0) { full.Apply(); return full; }

            x0 = Mathf.Max(0, x0 - pad); y0 = Mathf.Max(0, y0 - pad);
            x1 = Mathf.Min(size - 1, x1 + pad); y1 = Mathf.Min(size - 1, y1 + pad);
            var w = x1 - x0 + 1; var h = y1 - y0 + 1;
            // With w 200, h 100 and margin 0.12, side is ceil(200 × 1.24) = 248, and the content
            // is placed at (24, 74).
            var side = square ? Mathf.CeilToInt(Mathf.Max(w, h) * (1f + 2f * margin)) : 0;
            var outW = square ? side : w;
            var outH = square ? side : h;
            var tex = new Texture2D(outW, outH, TextureFormat.RGBA32, false);
            // Default Color is (0,0,0,0), so this first clears the square to transparent.
            if (square) tex.SetPixels(new Color[side * side]);
            tex.SetPixels(
                square ? (side - w) / 2 : 0,
                square ? (side - h) / 2 : 0,
                w, h,
                full.GetPixels(x0, y0, w, h));
            tex.Apply();
            return tex;
        }
    }
}
