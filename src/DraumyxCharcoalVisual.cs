/*
 * Edits the visuals of a weapon prefab held by a Jotunn CustomItem. It copies particle branches
 * from another prefab, tints, renames, scales or removes branches named Clouds or Shadows, and
 * rewrites albedo textures. Renderers are matched between prefabs by their transform path relative
 * to the prefab root, and materials by slot index, so texture edits only take effect where the
 * hierarchies line up. Texture work reads pixels, through a GPU copy if the texture is unreadable,
 * and builds new Texture2D and Material objects. These are assigned through a new sharedMaterials
 * array instead of changing the existing materials. TintClouds renames branches to Shadows, which
 * is the name ScaleShadows looks for.
 */
using UnityEngine;
using Debug = UnityEngine.Debug;
using Object = UnityEngine.Object;

namespace ZenveRen;

internal static class DraumyxCharcoalVisual
{
    /// <summary>
    /// TintCharcoal scales this colour by each texel's luminance, so the result never exceeds these
    /// channel values.
    /// </summary>
    private static readonly Color Charcoal = new Color(0.20f, 0.20f, 0.22f);

    /// <summary>
    /// For each of the two attach arms, replaces the target's GrimvarnClouds child with a fresh
    /// copy of the same child from the source prefab. Returns how many arms were rebuilt, from 0 to
    /// 2.
    /// </summary>
    internal static int RebuildDualDaggerGroundCloudsFromGrimvarn(Jotunn.Entities.CustomItem item, GameObject grimvarnPrefab)
    {
        if (item?.ItemDrop == null || grimvarnPrefab == null) return 0;
        string[] arms = { "attach/frostfire_vfx_right", "attach/frostfire_vfx_left" };
        int rebuiltTransforms = 0;
        foreach (string arm in arms)
        {
            // A slash path in Transform.Find walks down nested children, so each arm is matched by
            // the same path in both prefabs.
            Transform source = grimvarnPrefab.transform.Find(arm);
            Transform target = item.ItemDrop.transform.Find(arm);
            Transform sourceClouds = source == null ? null : source.Find("GrimvarnClouds");
            // An arm missing on either side is skipped with a warning and not counted, so a return
            // value of 1 means one arm failed.
            if (sourceClouds == null || target == null)
            {
                Debug.LogWarning("[ZenveRen] Draumyx Dual Daggers could not map Grimvarn ground Clouds at '" + arm + "'.");
                continue;
            }

            Transform replaceable = target.Find("GrimvarnClouds");
            // The old copy is destroyed immediately rather than at frame end, so only the fresh
            // clone carries this name when later lookups run.
            if (replaceable != null) Object.DestroyImmediate(replaceable.gameObject);
            // Parenting without keeping world position, followed by copying the local transform,
            // places the clone exactly where it sits relative to the source arm.
            GameObject clone = Object.Instantiate(sourceClouds.gameObject, target, false);
            // Instantiate appends "(Clone)" to the name. Restoring the plain name lets later
            // Find("GrimvarnClouds") calls match this copy.
            clone.name = sourceClouds.name;
            clone.transform.localPosition = sourceClouds.localPosition;
            clone.transform.localRotation = sourceClouds.localRotation;
            clone.transform.localScale = sourceClouds.localScale;
            clone.SetActive(true);

            // Re-enable every node up to this weapon branch without activating any sibling.
            for (Transform ancestor = clone.transform; ancestor != null && ancestor != target; ancestor = ancestor.parent)
            {
                ancestor.gameObject.SetActive(true);
            }

            // The search includes inactive children, so systems that were disabled in the source
            // are switched on too. Play(true) also starts child systems.
            foreach (ParticleSystem ps in clone.GetComponentsInChildren<ParticleSystem>(true))
            {
                var emission = ps.emission;
                emission.enabled = true;
                ParticleSystemRenderer renderer = ps.GetComponent<ParticleSystemRenderer>();
                if (renderer != null) renderer.enabled = true;
                ps.Play(true);
            }
            rebuiltTransforms++;
        }
        Debug.Log($"[ZenveRen] Rebuilt {rebuiltTransforms}/2 Draumyx Dual Daggers ground Clouds branches from Grimvarn.");
        return rebuiltTransforms;
    }

    /// <summary>
    /// Handles only the topmost branch in any nested run of Clouds or Shadows nodes. It tints that
    /// branch's particles and renames it to Shadows. If clearAndRestart is set, live particles are
    /// cleared first and the systems restarted afterwards, so no particles spawned with the old
    /// colour remain.
    /// </summary>
    internal static int TintClouds(Jotunn.Entities.CustomItem item, Color tint, bool clearAndRestart = false)
    {
        if (item?.ItemDrop == null) return 0;
        int count = 0;
        // The array is taken before the loop starts, so renaming nodes inside the loop does not
        // change which nodes are visited. The root itself is included.
        foreach (Transform t in item.ItemDrop.GetComponentsInChildren<Transform>(true))
        {
            if (t == null || !IsCloudsOrShadowsNode(t.name) || HasCloudsOrShadowsAncestor(t, item.ItemDrop.transform)) continue;
            ParticleSystem[] systems = t.GetComponentsInChildren<ParticleSystem>(true);
            if (clearAndRestart)
            {
                foreach (ParticleSystem ps in systems) ps.Stop(false, ParticleSystemStopBehavior.StopEmittingAndClear);
            }
            GrimvarnSwordVisual.TintParticles(t.gameObject, tint);
            if (clearAndRestart)
            {
                foreach (ParticleSystem ps in systems) ps.Play(false);
            }
            count++;
            // Renamed nodes still match IsCloudsOrShadowsNode, so a second call tints them again
            // and counts them again.
            t.name = "Shadows";
        }
        Debug.Log($"[ZenveRen] Tinted and renamed {count} Clouds branch(es) to Shadows on '{item.ItemDrop.name}'.");
        return count;
    }

    /// <summary>
    /// Matches only nodes named exactly Shadows, ignoring case. Unlike IsCloudsOrShadowsNode, it
    /// does not strip "(Clone)". Nested Shadows nodes are skipped, and the returned count is of
    /// particle systems, not branches.
    /// </summary>
    internal static int ScaleShadows(Jotunn.Entities.CustomItem item, float emissionMultiplier, float sizeMultiplier)
    {
        if (item?.ItemDrop == null) return 0;
        int count = 0;
        foreach (Transform t in item.ItemDrop.GetComponentsInChildren<Transform>(true))
        {
            if (t == null || !string.Equals(t.name, "Shadows", System.StringComparison.OrdinalIgnoreCase)
                || HasCloudsOrShadowsAncestor(t, item.ItemDrop.transform)) continue;
            foreach (ParticleSystem ps in t.GetComponentsInChildren<ParticleSystem>(true))
            {
                // Particle modules are handles, so assigning to their properties writes straight
                // into the particle system.
                ParticleSystem.EmissionModule emission = ps.emission;
                emission.rateOverTime = ScaleCurve(emission.rateOverTime, emissionMultiplier);
                ParticleSystem.MainModule main = ps.main;
                // With per-axis start size, the three axis curves are used instead of startSize,
                // so each axis is scaled separately.
                if (main.startSize3D)
                {
                    main.startSizeX = ScaleCurve(main.startSizeX, sizeMultiplier);
                    main.startSizeY = ScaleCurve(main.startSizeY, sizeMultiplier);
                    main.startSizeZ = ScaleCurve(main.startSizeZ, sizeMultiplier);
                }
                else
                {
                    main.startSize = ScaleCurve(main.startSize, sizeMultiplier);
                }
                count++;
            }
        }
        Debug.Log($"[ZenveRen] Scaled Shadows on '{item.ItemDrop.name}': {count} particle system(s), emission x{emissionMultiplier:0.##}, size x{sizeMultiplier:0.##}.");
        return count;
    }

    /// <summary>
    /// MinMaxCurve is a struct, so the scaled copy must be returned and assigned back. For example,
    /// TwoConstants 0.5 to 1.0 with multiplier 2 becomes 1.0 to 2.0. Curve modes scale only
    /// curveMultiplier, which keeps their shape.
    /// </summary>
    private static ParticleSystem.MinMaxCurve ScaleCurve(ParticleSystem.MinMaxCurve curve, float multiplier)
    {
        switch (curve.mode)
        {
            case ParticleSystemCurveMode.Constant:
                curve.constant *= multiplier;
                break;
            case ParticleSystemCurveMode.TwoConstants:
                curve.constantMin *= multiplier;
                curve.constantMax *= multiplier;
                break;
            case ParticleSystemCurveMode.Curve:
            case ParticleSystemCurveMode.TwoCurves:
                curve.curveMultiplier *= multiplier;
                break;
        }
        return curve;
    }

    /// <summary>
    /// Destroys every topmost Clouds or Shadows branch and returns the number of branches removed.
    /// </summary>
    internal static int RemoveClouds(Jotunn.Entities.CustomItem item)
    {
        if (item?.ItemDrop == null) return 0;
        int count = 0;
        foreach (Transform t in item.ItemDrop.GetComponentsInChildren<Transform>(true))
        {
            // After an ancestor has been destroyed immediately, its children in the array compare
            // equal to null under Unity's null check, so the null check skips them.
            if (t == null || !IsCloudsOrShadowsNode(t.name)) continue;
            // Don't double-remove nested copies once the ancestor goes away.
            bool hasCloudsOrShadowsAncestor = false;
            for (Transform p = t.parent; p != null && p != item.ItemDrop.transform; p = p.parent)
            {
                if (IsCloudsOrShadowsNode(p.name)) { hasCloudsOrShadowsAncestor = true; break; }
            }
            if (hasCloudsOrShadowsAncestor) continue;
            Object.DestroyImmediate(t.gameObject);
            count++;
        }
        Debug.Log($"[ZenveRen] Removed {count} Clouds branch(es) from '{item.ItemDrop.name}'.");
        return count;
    }

    /// <summary>
    /// Ignores case and a trailing "(Clone)" with any spaces before it. For example, "Clouds
    /// (Clone)" matches, while "CloudsFX" does not.
    /// </summary>
    private static bool IsCloudsOrShadowsNode(string name)
    {
        if (string.IsNullOrEmpty(name)) return false;
        string clean = name.EndsWith("(Clone)", System.StringComparison.OrdinalIgnoreCase)
            ? name.Substring(0, name.Length - "(Clone)".Length).TrimEnd()
            : name;
        return string.Equals(clean, "Clouds", System.StringComparison.OrdinalIgnoreCase)
            || string.Equals(clean, "Shadows", System.StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Starts at the parent and stops before root, so neither the node's own name nor the root's
    /// name counts.
    /// </summary>
    private static bool HasCloudsOrShadowsAncestor(Transform node, Transform root)
    {
        for (Transform p = node.parent; p != null && p != root; p = p.parent)
        {
            if (IsCloudsOrShadowsNode(p.name)) return true;
        }
        return false;
    }

    // Keep each material but swap in the Nord albedo found at the same renderer path and slot.
    internal static int RestoreNordAlbedo(Jotunn.Entities.CustomItem item, GameObject nordPrefab)
    {
        if (item?.ItemDrop == null || nordPrefab == null) return 0;
        int restored = 0;
        foreach (Renderer renderer in item.ItemDrop.GetComponentsInChildren<Renderer>(true))
        {
            // Only mesh-backed renderers are changed, so particle and other renderers keep their
            // materials.
            if (renderer.GetComponent<MeshFilter>() == null && renderer.GetComponent<SkinnedMeshRenderer>() == null) continue;
            string path = RelativePath(item.ItemDrop.transform, renderer.transform);
            Renderer nord = FindRenderer(nordPrefab, path);
            Material[] materials = renderer.sharedMaterials;
            Material[] nordMaterials = nord == null ? null : nord.sharedMaterials;
            Material[] created = null;
            for (int slot = 0; slot < materials.Length; slot++)
            {
                Material mapped = materials[slot];
                Texture2D nordAlbedo = GetTexture(nordMaterials, slot);
                if (mapped == null || nordAlbedo == null || !mapped.HasProperty("_MainTex")) continue;
                var material = new Material(mapped) { name = "Draumyx_NordBase_" + mapped.name };
                material.SetTexture("_MainTex", nordAlbedo);
                // The array is cloned only on the first change, and a renderer with no matching
                // Nord renderer or no albedo keeps its original array.
                if (created == null) created = (Material[])materials.Clone();
                created[slot] = material;
                restored++;
            }
            if (created != null) renderer.sharedMaterials = created;
        }
        Debug.Log($"[ZenveRen] Restored {restored} Nord base albedo material(s) on '{item.ItemDrop.name}'.");
        return restored;
    }

    /// <summary>
    /// For each mesh renderer slot that has a _MainTex, builds a new texture from the Nord albedo
    /// at the same path and slot, or from the slot's own texture if there is none. It optionally
    /// tints that texture charcoal. If blackenBlueAccents is set, it also turns black each texel
    /// that is blue in the matching Frostfire texture and warm in the base texture. Returns the
    /// number of materials replaced.
    /// </summary>
    internal static int TintWeaponAlbedo(Jotunn.Entities.CustomItem item, GameObject nordPrefab, GameObject frostfirePrefab, bool blackenBlueAccents, bool tintBaseCharcoal = true)
    {
        if (item?.ItemDrop == null) return 0;
        int tinted = 0;
        int blackenedPixels = 0;
        foreach (Renderer renderer in item.ItemDrop.GetComponentsInChildren<Renderer>(true))
        {
            MeshFilter mesh = renderer.GetComponent<MeshFilter>();
            SkinnedMeshRenderer skinnedMesh = renderer.GetComponent<SkinnedMeshRenderer>();
            if (mesh == null && skinnedMesh == null) continue;
            string path = RelativePath(item.ItemDrop.transform, renderer.transform);
            Renderer nord = FindRenderer(nordPrefab, path);
            Renderer frostfire = blackenBlueAccents ? FindRenderer(frostfirePrefab, path) : null;

            Material[] materials = renderer.sharedMaterials;
            Material[] nordMaterials = nord == null ? null : nord.sharedMaterials;
            Material[] frostfireMaterials = frostfire == null ? null : frostfire.sharedMaterials;
            Material[] created = null;
            for (int slot = 0; slot < materials.Length; slot++)
            {
                Material source = materials[slot];
                if (source == null || !source.HasProperty("_MainTex")) continue;
                Texture2D sourceTexture = source.GetTexture("_MainTex") as Texture2D;
                // Without a Nord counterpart, the slot's current texture is the base, so the tint
                // still applies to the existing look.
                Texture2D baseTexture = GetTexture(nordMaterials, slot) ?? sourceTexture;
                if (baseTexture == null) continue;

                Texture2D blueTexture = GetTexture(frostfireMaterials, slot);
                // The mask is used only when a Frostfire renderer exists at the same path and has
                // a texture in the same slot.
                bool applyBlueAccentMask = blackenBlueAccents && blueTexture != null;
                Color32[] basePixels = ReadPixels(baseTexture);
                Color32[] bluePixels = applyBlueAccentMask ? ReadPixels(blueTexture) : null;
                // The output keeps the base texture's size. A Frostfire texture of a different
                // size is handled by the coordinate mapping in IsBlueAccent.
                var outputPixels = new Color32[basePixels.Length];
                for (int i = 0; i < basePixels.Length; i++)
                {
                    Color32 basePixel = basePixels[i];
                    outputPixels[i] = tintBaseCharcoal ? TintCharcoal(basePixel) : basePixel;
                    if (applyBlueAccentMask
                        && IsBlueAccent(bluePixels, blueTexture, baseTexture.width, baseTexture.height, i)
                        && IsWarmNordAccent(basePixel))
                    {
                        // Blackened texels keep the base alpha, so transparency does not change.
                        outputPixels[i] = new Color32(0, 0, 0, basePixel.a);
                        blackenedPixels++;
                    }
                }

                // The texture is created with mipmaps, and Apply(true, false) builds them while
                // keeping the pixels readable.
                var output = new Texture2D(baseTexture.width, baseTexture.height, TextureFormat.RGBA32, true, false)
                    { name = (tintBaseCharcoal ? "Draumyx_Charcoal_" : "Draumyx_NordBase_") + baseTexture.name };
                output.filterMode = baseTexture.filterMode;
                output.wrapMode = baseTexture.wrapMode;
                output.anisoLevel = baseTexture.anisoLevel;
                output.SetPixels32(outputPixels);
                output.Apply(true, false);

                // When tintBaseCharcoal is false, the texture gets the NordBase prefix and the
                // material gets the Blackened prefix.
                var material = new Material(source) { name = (tintBaseCharcoal ? "Draumyx_Charcoal_" : "Draumyx_Blackened_") + source.name };
                material.SetTexture("_MainTex", output);
                if (created == null) created = (Material[])materials.Clone();
                created[slot] = material;
                tinted++;
            }
            if (created != null) renderer.sharedMaterials = created;
        }
        Debug.Log($"[ZenveRen] Updated {tinted} weapon material(s) on '{item.ItemDrop.name}'; charcoal base={tintBaseCharcoal}, blackened {blackenedPixels} blue-accent texels.");
        return tinted;
    }

    /// <summary>
    /// Returns the first renderer whose relative path matches exactly, using case-sensitive
    /// comparison. If two renderers share a path, the later ones are never matched.
    /// </summary>
    private static Renderer FindRenderer(GameObject prefab, string path)
    {
        if (prefab == null) return null;
        foreach (Renderer renderer in prefab.GetComponentsInChildren<Renderer>(true))
            if (string.Equals(RelativePath(prefab.transform, renderer.transform), path, System.StringComparison.Ordinal))
                return renderer;
        return null;
    }

    /// <summary>
    /// The root's name is excluded. For example, root/attach/blade yields "attach/blade". If target
    /// is the root itself, the result is just its name.
    /// </summary>
    private static string RelativePath(Transform root, Transform target)
    {
        string path = target.name;
        for (Transform parent = target.parent; parent != null && parent != root; parent = parent.parent)
            path = parent.name + "/" + path;
        return path;
    }

    /// <summary>
    /// Returns null for a missing array, a slot beyond its length, a null material, a missing
    /// _MainTex property, or a texture that is not a Texture2D.
    /// </summary>
    private static Texture2D GetTexture(Material[] materials, int slot)
    {
        return materials != null && slot < materials.Length && materials[slot] != null && materials[slot].HasProperty("_MainTex")
            ? materials[slot].GetTexture("_MainTex") as Texture2D
            : null;
    }

    /// <summary>
    /// Example: white (255,255,255) has luminance 1 and becomes about (51,51,56). Mid grey 128 has
    /// luminance of about 0.502 and gets a red value of about 25.
    /// </summary>
    private static Color32 TintCharcoal(Color32 source)
    {
        // Tint the luminance to keep relief instead of flattening to one colour.
        float luminance = (source.r * 0.299f + source.g * 0.587f + source.b * 0.114f) / 255f;
        return new Color32(
            (byte)(Charcoal.r * luminance * 255f),
            (byte)(Charcoal.g * luminance * 255f),
            (byte)(Charcoal.b * luminance * 255f),
            source.a);
    }

    /// <summary>
    /// Maps an output texel to the Frostfire texel at the same relative position, using pixel
    /// centres. For example, with an output 1024 wide and Frostfire 512 wide, x=10 maps to
    /// floor(10.5×512/1024)=5.
    /// </summary>
    private static bool IsBlueAccent(Color32[] frostfirePixels, Texture2D frostfireTexture, int outputWidth, int outputHeight, int index)
    {
        int x = index % outputWidth;
        int y = index / outputWidth;
        int mappedX = Mathf.Clamp(Mathf.FloorToInt((x + 0.5f) * frostfireTexture.width / outputWidth), 0, frostfireTexture.width - 1);
        int mappedY = Mathf.Clamp(Mathf.FloorToInt((y + 0.5f) * frostfireTexture.height / outputHeight), 0, frostfireTexture.height - 1);
        Color32 source = frostfirePixels[mappedY * frostfireTexture.width + mappedX];
        // A texel counts as blue when it is visible and both green and blue clearly exceed red.
        // For example, (20,60,80) passes, with 40≥20 and 60≥30.
        return source.a > 0 && source.g - source.r >= 20 && source.b - source.r >= 30;
    }

    /// <summary>
    /// Example: (120,100,90) is warm, with 20≥12 and 30≥16. (120,115,90) is not, because green is
    /// too close to red.
    /// </summary>
    private static bool IsWarmNordAccent(Color32 source)
    {
        // Warm texels: red clearly above green and blue.
        return source.a > 0 && source.r > 40 && source.r - source.g >= 12 && source.r - source.b >= 16;
    }

    /// <summary>
    /// Returns the texture's pixels as Color32 data. Readable textures are read directly. If the
    /// texture is not readable, or the direct read throws, it is blitted into a temporary render
    /// texture and read back.
    /// </summary>
    private static Color32[] ReadPixels(Texture2D source)
    {
        if (source.isReadable)
        {
            try { return source.GetPixels32(); }
            catch (UnityException) { }
        }

        RenderTexture temporary = RenderTexture.GetTemporary(source.width, source.height, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.Default);
        RenderTexture previous = RenderTexture.active;
        Texture2D readable = null;
        try
        {
            Graphics.Blit(source, temporary);
            RenderTexture.active = temporary;
            readable = new Texture2D(source.width, source.height, TextureFormat.RGBA32, false, false);
            readable.ReadPixels(new Rect(0, 0, source.width, source.height), 0, 0, false);
            readable.Apply(false, false);
            return readable.GetPixels32();
        }
        finally
        {
            // Restoring the previous active render texture, releasing the temporary one and
            // destroying the helper texture happen whether or not the read succeeds. The returned
            // array stays valid after the helper texture is destroyed.
            RenderTexture.active = previous;
            RenderTexture.ReleaseTemporary(temporary);
            if (readable != null) Object.Destroy(readable);
        }
    }
}
