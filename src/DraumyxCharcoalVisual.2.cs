using System;
using Jotunn.Entities;
using UnityEngine;

namespace ZenveRen
{
    internal static class DraumyxCharcoalVisual
    {
        private static readonly Color Charcoal = new Color(0.20f, 0.20f, 0.22f, 1.0f);

        /// <summary>
        /// Returns how many of the two attach roots, right and left, received clouds. A missing
        /// root on either prefab is logged and skipped.
        /// </summary>
        internal static int RebuildDualDaggerGroundCloudsFromGrimvarn(CustomItem item, GameObject grimvarnPrefab)
        {
            if (item?.ItemDrop == null || grimvarnPrefab == null) return 0;
            string[] roots = { "attach/frostfire_vfx_right", "attach/frostfire_vfx_left" };
            int rebuilt = 0;
            foreach (string root in roots) {
                Transform grim = grimvarnPrefab.transform.Find(root), recipient = item.ItemDrop.transform.Find(root);
                Transform source = grim == null ? null : grim.Find("GrimvarnClouds");
                if (source == null || recipient == null) {
                    Debug.LogWarning("[ZenveRen] Draumyx Dual Daggers could not map Grimvarn ground Clouds at '" + root + "'."); continue;
                }
                Transform existing = recipient.Find("GrimvarnClouds");
                // Any earlier copy is destroyed immediately so repeated calls do not stack
                // duplicate cloud branches.
                if (existing != null) UnityEngine.Object.DestroyImmediate(existing.gameObject);
                // The copy is parented with local coordinates and then given the source's local
                // transform, so it sits where it did on Grimvarn.
                GameObject clouds = UnityEngine.Object.Instantiate(source.gameObject, recipient, false);
                clouds.name = source.name; clouds.transform.localPosition = source.localPosition; clouds.transform.localRotation = source.localRotation; clouds.transform.localScale = source.localScale; clouds.SetActive(true);
                // Every ancestor up to the attach point is activated, because an inactive parent
                // would hide the copied clouds.
                for (Transform active = clouds.transform; active != null && active != recipient; active = active.parent) active.gameObject.SetActive(true);
                foreach (ParticleSystem particles in clouds.GetComponentsInChildren<ParticleSystem>(true)) {
                    ParticleSystem.EmissionModule emission = particles.emission; emission.enabled = true;
                    ParticleSystemRenderer renderer = particles.GetComponent<ParticleSystemRenderer>(); if (renderer != null) renderer.enabled = true;
                    particles.Play(true);
                }
                rebuilt++;
            }
            Debug.Log($"[ZenveRen] Rebuilt {rebuilt}/2 Draumyx Dual Daggers ground Clouds branches from Grimvarn.");
            return rebuilt;
        }

        internal static int TintClouds(CustomItem item, Color tint, bool clearAndRestart = false)
        {
            if (item?.ItemDrop == null) return 0;
            int tinted = 0;
            foreach (Transform transform in item.ItemDrop.GetComponentsInChildren<Transform>(true)) {
                // Only the topmost Clouds or Shadows node of each branch is handled, so nested
                // matches are not tinted or counted twice.
                if (transform == null || !IsCloudsOrShadowsNode(transform.name) || HasCloudsOrShadowsAncestor(transform, item.ItemDrop.transform)) continue;
                ParticleSystem[] systems = transform.GetComponentsInChildren<ParticleSystem>(true);
                // Stopping and clearing before the tint removes particles already emitted in the
                // old colour; they restart afterwards.
                if (clearAndRestart) foreach (ParticleSystem particles in systems) particles.Stop(false, ParticleSystemStopBehavior.StopEmittingAndClear);
                GrimvarnSwordVisual.TintParticles(transform.gameObject, tint);
                if (clearAndRestart) foreach (ParticleSystem particles in systems) particles.Play(false);
                tinted++;
                // Renaming to Shadows means a later call still finds the node, since both names
                // match, and ScaleShadows can locate it by name.
                transform.name = "Shadows";
            }
            Debug.Log($"[ZenveRen] Tinted and renamed {tinted} Clouds branch(es) to Shadows on '{item.ItemDrop.name}'.");
            return tinted;
        }

        internal static int ScaleShadows(CustomItem item, float emissionMultiplier, float sizeMultiplier)
        {
            if (item?.ItemDrop == null) return 0;
            int scaled = 0;
            foreach (Transform transform in item.ItemDrop.GetComponentsInChildren<Transform>(true))
                if (transform != null && string.Equals(transform.name, "Shadows", StringComparison.OrdinalIgnoreCase) && !HasCloudsOrShadowsAncestor(transform, item.ItemDrop.transform))
                    foreach (ParticleSystem particles in transform.GetComponentsInChildren<ParticleSystem>(true)) {
                        ParticleSystem.EmissionModule emission = particles.emission; emission.rateOverTime = ScaleCurve(emission.rateOverTime, emissionMultiplier);
                        ParticleSystem.MainModule main = particles.main;
                        // With 3D start size, each axis is scaled separately; otherwise only the
                        // uniform size is scaled.
                        if (main.startSize3D) { main.startSizeX = ScaleCurve(main.startSizeX, sizeMultiplier); main.startSizeY = ScaleCurve(main.startSizeY, sizeMultiplier); main.startSizeZ = ScaleCurve(main.startSizeZ, sizeMultiplier); }
                        else main.startSize = ScaleCurve(main.startSize, sizeMultiplier);
                        scaled++;
                    }
            Debug.Log($"[ZenveRen] Scaled Shadows on '{item.ItemDrop.name}': {scaled} particle system(s), emission x{emissionMultiplier:0.##}, size x{sizeMultiplier:0.##}.");
            return scaled;
        }

        private static ParticleSystem.MinMaxCurve ScaleCurve(ParticleSystem.MinMaxCurve curve, float multiplier)
        {
            // Curve modes scale through curveMultiplier. Other modes, such as Random Color, are
            // returned unchanged.
            switch (curve.mode) {
                case ParticleSystemCurveMode.Constant: curve.constant *= multiplier; break;
                case ParticleSystemCurveMode.TwoConstants: curve.constantMin *= multiplier; curve.constantMax *= multiplier; break;
                case ParticleSystemCurveMode.Curve: case ParticleSystemCurveMode.TwoCurves: curve.curveMultiplier *= multiplier; break;
            }
            return curve;
        }

        internal static int RemoveClouds(CustomItem item)
        {
            if (item?.ItemDrop == null) return 0;
            int removed = 0;
            foreach (Transform transform in item.ItemDrop.GetComponentsInChildren<Transform>(true)) {
                if (transform == null || !IsCloudsOrShadowsNode(transform.name)) continue;
                // Destroying only outer branches avoids destroying a child whose parent was
                // already destroyed earlier in this same pass.
                bool nested = false; for (Transform parent = transform.parent; parent != null && parent != item.ItemDrop.transform; parent = parent.parent)
                    if (IsCloudsOrShadowsNode(parent.name)) { nested = true; break; }
                if (!nested) { UnityEngine.Object.DestroyImmediate(transform.gameObject); removed++; }
            }
            Debug.Log($"[ZenveRen] Removed {removed} Clouds branch(es) from '{item.ItemDrop.name}'.");
            return removed;
        }

        private static bool IsCloudsOrShadowsNode(string name)
        {
            if (string.IsNullOrEmpty(name)) return false;
            const string suffix = "(Clone)";
            // Instantiated copies carry a "(Clone)" suffix, which is stripped so copies still
            // match by name.
            string normalized = name.EndsWith(suffix, StringComparison.OrdinalIgnoreCase) ? name.Substring(0, name.Length - suffix.Length).TrimEnd() : name;
            return string.Equals(normalized, "Clouds", StringComparison.OrdinalIgnoreCase) || string.Equals(normalized, "Shadows", StringComparison.OrdinalIgnoreCase);
        }

        private static bool HasCloudsOrShadowsAncestor(Transform node, Transform root)
        { for (Transform parent = node.parent; parent != null && parent != root; parent = parent.parent) if (IsCloudsOrShadowsNode(parent.name)) return true; return false; }

        internal static int RestoreNordAlbedo(CustomItem item, GameObject nordPrefab)
        {
            if (item?.ItemDrop == null || nordPrefab == null) return 0;
            int updated = 0;
            foreach (Renderer renderer in item.ItemDrop.GetComponentsInChildren<Renderer>(true)) {
                // Only mesh-backed renderers are restyled, which leaves particle renderers such as
                // the cloud effects alone.
                if (renderer.GetComponent<MeshFilter>() == null && renderer.GetComponent<SkinnedMeshRenderer>() == null) continue;
                // Renderers are matched by path below the prefab root, so the Nord prefab must
                // have the same hierarchy names. A renderer with no match is left unchanged.
                Renderer source = FindRenderer(nordPrefab, RelativePath(item.ItemDrop.transform, renderer.transform));
                Material[] materials = renderer.sharedMaterials, sources = source == null ? null : source.sharedMaterials;
                Material[] replacement = null;
                for (int i = 0; i < materials.Length; i++) {
                    Material material = materials[i]; Texture2D albedo = GetTexture(sources, i);
                    if (material == null || albedo == null || !material.HasProperty("_MainTex")) continue;
                    Material restored = new Material(material) { name = "Draumyx_NordBase_" + material.name };
                    restored.SetTexture("_MainTex", albedo);
                    // The material array is cloned only when the first slot changes, so renderers
                    // with no matching slots keep their original array.
                    if (replacement == null) replacement = (Material[])materials.Clone();
                    replacement[i] = restored; updated++;
                }
                if (replacement != null) renderer.sharedMaterials = replacement;
            }
            Debug.Log($"[ZenveRen] Restored {updated} Nord base albedo material(s) on '{item.ItemDrop.name}'.");
            return updated;
        }

        internal static int TintWeaponAlbedo(CustomItem item, GameObject nordPrefab, GameObject frostfirePrefab, bool blackenBlueAccents, bool tintBaseCharcoal = true)
        {
            if (item?.ItemDrop == null) return 0;
            int updated = 0, blackened = 0;
            foreach (Renderer renderer in item.ItemDrop.GetComponentsInChildren<Renderer>(true)) {
                if (renderer.GetComponent<MeshFilter>() == null && renderer.GetComponent<SkinnedMeshRenderer>() == null) continue;
                string path = RelativePath(item.ItemDrop.transform, renderer.transform);
                Renderer nordRenderer = FindRenderer(nordPrefab, path), ffRenderer = blackenBlueAccents ? FindRenderer(frostfirePrefab, path) : null;
                Material[] materials = renderer.sharedMaterials, nordMaterials = nordRenderer == null ? null : nordRenderer.sharedMaterials, ffMaterials = ffRenderer == null ? null : ffRenderer.sharedMaterials;
                Material[] replacement = null;
                for (int i = 0; i < materials.Length; i++) {
                    Material material = materials[i];
                    if (material == null || !material.HasProperty("_MainTex")) continue;
                    // The Nord texture at the same slot is preferred as the base; without one, the
                    // item's current texture is recoloured instead.
                    Texture2D main = material.GetTexture("_MainTex") as Texture2D, source = GetTexture(nordMaterials, i) ?? main;
                    if (source == null) continue;
                    Texture2D ff = GetTexture(ffMaterials, i); bool blacken = blackenBlueAccents && ff != null;
                    Color32[] pixels = ReadPixels(source), frostfire = blacken ? ReadPixels(ff) : null;
                    Color32[] recolored = new Color32[pixels.Length];
                    for (int p = 0; p < pixels.Length; p++) {
                        Color32 pixel = pixels[p];
                        recolored[p] = tintBaseCharcoal ? TintCharcoal(pixel) : pixel;
                        // A texel is blackened only when the frostfire texture is blue there and
                        // the Nord texel is warm, so mismatched layouts cannot black out plain
                        // areas. Alpha is kept.
                        if (blacken && IsBlueAccent(frostfire, ff, source.width, source.height, p) && IsWarmNordAccent(pixel)) { recolored[p] = new Color32(0, 0, 0, pixel.a); blackened++; }
                    }
                    // A new mip-mapped texture is built rather than editing the source, so shared
                    // prefab textures stay untouched.
                    Texture2D texture = new Texture2D(source.width, source.height, TextureFormat.RGBA32, true, false) { name = (tintBaseCharcoal ? "Draumyx_Charcoal_" : "Draumyx_NordBase_") + source.name };
                    texture.filterMode = source.filterMode; texture.wrapMode = source.wrapMode; texture.anisoLevel = source.anisoLevel;
                    // Apply uploads the pixels and regenerates mip levels while keeping the
                    // texture readable.
                    texture.SetPixels32(recolored); texture.Apply(true, false);
                    Material charcoal = new Material(material) { name = (tintBaseCharcoal ? "Draumyx_Charcoal_" : "Draumyx_Blackened_") + material.name }; charcoal.SetTexture("_MainTex", texture);
                    if (replacement == null) replacement = (Material[])materials.Clone();
                    replacement[i] = charcoal; updated++;
                }
                if (replacement != null) renderer.sharedMaterials = replacement;
            }
            Debug.Log($"[ZenveRen] Updated {updated} weapon material(s) on '{item.ItemDrop.name}'; charcoal base={tintBaseCharcoal}, blackened {blackened} blue-accent texels.");
            return updated;
        }

        private static Renderer FindRenderer(GameObject prefab, string path)
        {
            if (prefab == null) return null;
            foreach (Renderer renderer in prefab.GetComponentsInChildren<Renderer>(true)) if (string.Equals(RelativePath(prefab.transform, renderer.transform), path, StringComparison.Ordinal)) return renderer;
            return null;
        }

        private static string RelativePath(Transform root, Transform target)
        { string path = target.name; for (Transform p = target.parent; p != null && p != root; p = p.parent) path = p.name + "/" + path; return path; }

        private static Texture2D GetTexture(Material[] materials, int slot)
        { return materials == null || slot >= materials.Length || materials[slot] == null || !materials[slot].HasProperty("_MainTex") ? null : materials[slot].GetTexture("_MainTex") as Texture2D; }

        /// <summary>
        /// The pixel's luminance, using 0.299/0.587/0.114 weights, scales the charcoal colour.
        /// Example: pure white gives shade 1, so the result is (51, 51, 56), and black stays black.
        /// Alpha is preserved.
        /// </summary>
        private static Color32 TintCharcoal(Color32 source)
        { float shade = ((source.r * 0.299f) + (source.g * 0.587f) + (source.b * 0.114f)) / 255.0f; return new Color32((byte)(Charcoal.r * shade * 255), (byte)(Charcoal.g * shade * 255), (byte)(Charcoal.b * shade * 255), source.a); }

        private static bool IsBlueAccent(Color32[] frostfirePixels, Texture2D frostfireTexture, int outputWidth, int outputHeight, int index)
        {
            // Index p walks the output texture row by row, so x is p mod width and y is p div
            // width. Example: width 256, p 600 gives x 88, y 2.
            int outputX = index % outputWidth, outputY = index / outputWidth;
            // Sampling at texel centres maps output to frostfire coordinates even when sizes
            // differ. Example: output 512 wide, frostfire 256 wide, x 100 gives floor(100.5 * 256
            // / 512) = 50.
            int sourceX = Mathf.Clamp(Mathf.FloorToInt((outputX + 0.5f) * frostfireTexture.width / outputWidth), 0, frostfireTexture.width - 1);
            int sourceY = Mathf.Clamp(Mathf.FloorToInt((outputY + 0.5f) * frostfireTexture.height / outputHeight), 0, frostfireTexture.height - 1);
            // A texel counts as blue only when green and blue both clearly exceed red; fully
            // transparent texels never count.
            Color32 ff = frostfirePixels[sourceY * frostfireTexture.width + sourceX]; return ff.a > 0 && ff.g - ff.r >= 20 && ff.b - ff.r >= 30;
        }

        private static bool IsWarmNordAccent(Color32 source)
        { return source.a > 0 && source.r > 40 && source.r - source.g >= 12 && source.r - source.b >= 16; }

        private static Color32[] ReadPixels(Texture2D source)
        {
            // Reading a non-readable texture throws, so that case falls through to the GPU blit
            // path below; readable textures are copied directly.
            if (source.isReadable) try { return source.GetPixels32(); } catch (UnityException) { }
            // The previous active render target is saved so the finally block can restore it;
            // leaving the temporary active would redirect later reads and draws.
            RenderTexture temporary = RenderTexture.GetTemporary(source.width, source.height), previous = RenderTexture.active; Texture2D readable = null;
            // Blitting through a temporary render texture lets pixels be read back even when the
            // asset has no CPU copy; the result always comes back as RGBA32 at the source size.
            try { Graphics.Blit(source, temporary); RenderTexture.active = temporary; readable = new Texture2D(source.width, source.height, TextureFormat.RGBA32, false, false); readable.ReadPixels(new Rect(0, 0, source.width, source.height), 0, 0, false); readable.Apply(false, false); return readable.GetPixels32(); }
            finally { RenderTexture.active = previous; RenderTexture.ReleaseTemporary(temporary); if (readable != null) UnityEngine.Object.Destroy(readable); }
        }
    }
}
