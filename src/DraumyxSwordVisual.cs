/*
 * Rebuilds the look of custom weapon items from parts of other prefabs. The texture passes read
 * the Nord and Frostfire albedos, mask bluish Frostfire texels in the right part of the texture,
 * paint the matching Nord texels black or shaded purple, and swap in copied materials. The Veydris
 * passes find their targets by texture names that the blackening passes assign, so they only act
 * on materials a blackening pass already replaced. The attach methods clone glow, cloud and swirl
 * branches under new anchors, map each anchor's pose between attachment frames, recolour and start
 * the particles, and rebind mesh-shaped emitters to the item's renderers. The remaining methods
 * tint glows and lights where they are.
 */
using System;
using System.Collections.Generic;
using Jotunn.Entities;
using UnityEngine;

namespace ZenveRen
{
    /// <summary>
    /// Stateless static helpers whose only shared data are the read-only colours and texture names
    /// below. Calls can come in any order, except that a Veydris recolour only finds a texture name
    /// that a Draumyx blackening pass has already assigned.
    /// </summary>
    internal static class DraumyxSwordVisual
    {
        /// <summary>
        /// Tint for the cloned Clouds branch in AttachTestVisual; ReplaceChild scales it by each
        /// colour's average brightness rather than copying it as is.
        /// </summary>
        private static readonly Color SmokeColor  = new Color(0.18f, 0.68f, 0.72f, 1f);
        /// <summary>
        /// Tint for the glow clone in AttachTestVisual and for the Draumyx glow and light tint
        /// methods further down.
        /// </summary>
        private static readonly Color GlowColor = new Color(0.66f, 0.44f, 0.88f, 1f);
        /// <summary>
        /// Base colour for Veydris accent texels. TintVeydrisAccent multiplies it by a factor
        /// between 0.72 and 1, so results range from about (50, 30, 66) up to this value.
        /// </summary>
        private static readonly Color32 VeydrisAccentPurple = new Color32(70, 42, 92, 255);
        /// <summary>
        /// Compared case-insensitively against the name of a material's _MainTex texture, both when
        /// searching prefabs and when matching item materials.
        /// </summary>
        private const string FrostfireAlbedoName = "nordsword_fristflame_d";
        /// <summary>
        /// Name of the plain Nord sword albedo; its pixels become the base of the blackened
        /// texture.
        /// </summary>
        private const string NordAlbedoName = "nordsword_d";

        /// <summary>
        /// Replaces each item material whose main texture is the Frostfire sword albedo with a copy
        /// whose texture is the Nord albedo with Frostfire-blue texels painted black. It returns
        /// the number of materials replaced. The Nord pixels are re-read for every matching
        /// material, so each blackening starts from the untouched albedo.
        /// </summary>
        internal static int RecolorFrostfireBlueAccentsBlack(CustomItem item, GameObject nordPrefab)
        {
            // A missing item, drop object or Nord prefab returns 0 before anything is logged.
            if (item?.ItemDrop == null || nordPrefab == null) return 0;
            var nordAlbedo = FindAlbedo(nordPrefab, NordAlbedoName);
            if (nordAlbedo == null)
            {
                Debug.LogWarning("[ZenveRen] Could not find the normal Nord sword albedo for the Draumyx gray base.");
                return 0;
            }
            // Counts materials, not renderers or texels, across the whole item.
            int materialsReplaced = 0;
            // Inactive renderers are included, so hidden variants of the mesh are recoloured too.
            foreach (var renderer in item.ItemDrop.GetComponentsInChildren<Renderer>(true))
            {
                var shared = renderer.sharedMaterials;
                // Stays null until the first match, so renderers with no matching material keep
                // their shared array untouched.
                Material[] replacements = null;
                for (int i = 0; i < shared.Length; i++)
                {
                    var material = shared[i];
                    if (material == null || !material.HasProperty("_MainTex")) continue;
                    var texture = material.GetTexture("_MainTex") as Texture2D;
                    if (texture == null) continue;
                    // Only materials still showing the Frostfire albedo are treated; a second call
                    // meets the renamed Draumyx texture, changes nothing and ends in the warning
                    // below.
                    if (!string.Equals(texture.name, FrostfireAlbedoName, StringComparison.OrdinalIgnoreCase)) continue;
                    // BlackenBlueAccentPixels pairs texels index for index with no scaling, so
                    // both textures must share width and height.
                    if (texture.width != nordAlbedo.width || texture.height != nordAlbedo.height)
                    {
                        Debug.LogWarning("[ZenveRen] Nord and Frostfire sword albedo dimensions differ; skipped Draumyx texture recolor.");
                        continue;
                    }
                    var frostfirePixels = ReadTexturePixels(texture);
                    var nordPixels = ReadTexturePixels(nordAlbedo);
                    // Writes black into nordPixels in place and returns the count; with the
                    // default thresholds only blue texels at or right of 62.5 percent of the width
                    // qualify.
                    int recolored = BlackenBlueAccentPixels(frostfirePixels, nordPixels, texture.width, texture.height);
                    // When the mask finds nothing, the material stays on its Frostfire texture
                    // instead of receiving an unchanged Nord copy.
                    if (recolored == 0)
                    {
                        Debug.LogWarning("[ZenveRen] Frostfire sword albedo was found, but no blue pixels matched the Draumyx recolor mask.");
                        continue;
                    }
                    // RGBA32 with a mip chain and sRGB sampling; the Nord albedo's filter, wrap
                    // and anisotropy settings are copied onto it next.
                    var recolor = new Texture2D(texture.width, texture.height, TextureFormat.RGBA32, true, false)
                    {
                        name = "Draumyx_NordGray_BlackAccents"
                    };
                    recolor.filterMode = nordAlbedo.filterMode;
                    recolor.wrapMode = nordAlbedo.wrapMode;
                    recolor.anisoLevel = nordAlbedo.anisoLevel;
                    recolor.SetPixels32(nordPixels);
                    // Uploads the pixels, rebuilds the mips and keeps the CPU copy, so the new
                    // texture stays readable.
                    recolor.Apply(updateMipmaps: true, makeNoLongerReadable: false);
                    // The material is copied rather than edited, so every other renderer sharing
                    // the source material keeps its texture.
                    var replacement = new Material(material) { name = "Draumyx_Blackened_" + material.name };
                    replacement.SetTexture("_MainTex", recolor);
                    // The shared array is cloned once per renderer; unmatched slots keep their
                    // materials and only matched indices are replaced.
                    if (replacements == null) replacements = (Material[])shared.Clone();
                    replacements[i] = replacement;
                    materialsReplaced++;
                    Debug.Log($"[ZenveRen] Restored Nord gray albedo and blackened {recolored} Frostfire accent texels on '{item.ItemDrop.name}'.");
                }
                // Assigns the new array to this renderer only.
                if (replacements != null) renderer.materials = replacements;
            }
            if (materialsReplaced == 0)
                Debug.LogWarning("[ZenveRen] Could not find the Frostfire sword albedo material on SwordGold_Draumyx.");
            return materialsReplaced;
        }

        /// <summary>
        /// Builds purple-accented variants of the texture that RecolorFrostfireBlueAccentsBlack
        /// produces: only materials whose texture is named Draumyx_NordGray_BlackAccents match, and
        /// the new texture starts from the clean Nord albedo rather than the blackened one. Returns
        /// the number of materials replaced, 0 with no warning when nothing matches.
        /// </summary>
        internal static int RecolorVeydrisSwordAccents(CustomItem item, GameObject nordPrefab, GameObject frostfirePrefab)
        {
            if (item?.ItemDrop == null || nordPrefab == null || frostfirePrefab == null) return 0;
            var nordAlbedo = FindAlbedo(nordPrefab, NordAlbedoName);
            var frostfireAlbedo = FindAlbedo(frostfirePrefab, FrostfireAlbedoName);
            // Both albedos come from prefabs here, so the size check is made once before any
            // renderer is visited.
            if (nordAlbedo == null || frostfireAlbedo == null ||
                nordAlbedo.width != frostfireAlbedo.width || nordAlbedo.height != frostfireAlbedo.height)
            {
                Debug.LogWarning("[ZenveRen] Nord/Frostfire sword albedos were unavailable or had different dimensions for Veydris.");
                return 0;
            }
            var nordPixels = ReadTexturePixels(nordAlbedo);
            var frostfirePixels = ReadTexturePixels(frostfireAlbedo);
            int materialsReplaced = 0;
            foreach (var renderer in item.ItemDrop.GetComponentsInChildren<Renderer>(true))
            {
                var shared = renderer.sharedMaterials;
                Material[] replacements = null;
                for (int i = 0; i < shared.Length; i++)
                {
                    var material = shared[i];
                    var texture = material == null || !material.HasProperty("_MainTex") ? null : material.GetTexture("_MainTex") as Texture2D;
                    if (texture == null || !string.Equals(texture.name, "Draumyx_NordGray_BlackAccents", StringComparison.OrdinalIgnoreCase)) continue;
                    // Each match works on a fresh clone, because TintSwordAccentPixels overwrites
                    // texels in the array it is given.
                    var recoloredPixels = (Color32[])nordPixels.Clone();
                    int recolored = TintSwordAccentPixels(frostfirePixels, recoloredPixels, nordAlbedo.width, nordAlbedo.height);
                    // When no texel matches, the material keeps its blackened texture.
                    if (recolored == 0) continue;
                    var recolor = new Texture2D(nordAlbedo.width, nordAlbedo.height, TextureFormat.RGBA32, true, false)
                    {
                        name = "Veydris_NordGray_PurpleAccents"
                    };
                    recolor.filterMode = nordAlbedo.filterMode;
                    recolor.wrapMode = nordAlbedo.wrapMode;
                    recolor.anisoLevel = nordAlbedo.anisoLevel;
                    recolor.SetPixels32(recoloredPixels);
                    recolor.Apply(updateMipmaps: true, makeNoLongerReadable: false);
                    var replacement = new Material(material) { name = "Veydris_PurpleAccents_" + material.name };
                    replacement.SetTexture("_MainTex", recolor);
                    if (replacements == null) replacements = (Material[])shared.Clone();
                    replacements[i] = replacement;
                    materialsReplaced++;
                    Debug.Log($"[ZenveRen] Recolored {recolored} matched Frostfire accent texels dark purple on '{item.ItemDrop.name}'.");
                }
                if (replacements != null) renderer.materials = replacements;
            }
            return materialsReplaced;
        }

        /// <summary>
        /// Equal-size mask with fixed thresholds: a texel is tinted when the Frostfire texel has
        /// any alpha, green exceeds red by at least 20 and blue exceeds red by at least 30, and the
        /// Nord texel has any alpha. Returns the number tinted.
        /// </summary>
        private static int TintSwordAccentPixels(Color32[] frostfirePixels, Color32[] nordPixels, int width, int height)
        {
            int recolored = 0;
            // Only columns from this index to the right edge are examined; for width 1024 that is
            // columns 640 through 1023.
            int accentStart = Mathf.RoundToInt(width * 0.625f);
            for (int y = 0; y < height; y++)
            for (int x = accentStart; x < width; x++)
            {
                int index = y * width + x;
                var frostfire = frostfirePixels[index];
                var nord = nordPixels[index];
                // Byte channels promote to int, so differences can go negative and simply fail;
                // e.g. (40, 70, 90) passes with 30 and 50, while (60, 70, 90) fails because green
                // leads red by only 10.
                bool bluePixel = frostfire.a > 0 && frostfire.g - frostfire.r >= 20 && frostfire.b - frostfire.r >= 30;
                bool opaqueNord = nord.a > 0;
                if (!bluePixel || !opaqueNord) continue;
                nordPixels[index] = TintVeydrisAccent(nord);
                recolored++;
            }
            return recolored;
        }

        /// <summary>
        /// General Veydris pass for other weapons. It matches materials whose texture is named
        /// Draumyx_Nord plus the label plus _BlackAccents, the name RecolorWeaponBlueAccentsBlack
        /// gives its textures, and the two albedos may differ in size. Returns the number of
        /// renderers changed, not materials.
        /// </summary>
        internal static int RecolorVeydrisMaskedAccents(CustomItem item, GameObject nordPrefab, GameObject frostfirePrefab,
            string nordTextureName, string frostfireTextureName, string weaponLabel,
            int minGreenRedDifference = 20, int minBlueRedDifference = 30, bool requireWarmNordAccent = false, float accentStartFraction = 0.625f,
            int warmRedGreenDifference = 12, int warmRedBlueDifference = 16)
        {
            if (item?.ItemDrop == null || nordPrefab == null || frostfirePrefab == null) return 0;
            var nord = FindAlbedo(nordPrefab, nordTextureName);
            var frostfire = FindAlbedo(frostfirePrefab, frostfireTextureName);
            // Missing albedos return 0 without a warning.
            if (nord == null || frostfire == null) return 0;
            var nordPixels = ReadTexturePixels(nord);
            var frostfirePixels = ReadTexturePixels(frostfire);
            // With the label Greatsword this also equals the name
            // RecolorGreatswordBlueAccentsBlack assigns.
            string materialName = "Draumyx_Nord" + weaponLabel + "_BlackAccents";
            int renderersRecolored = 0;
            foreach (var renderer in item.ItemDrop.GetComponentsInChildren<Renderer>(true))
                renderersRecolored += RecolorVeydrisRenderer(renderer, materialName, nord, nordPixels, frostfire, frostfirePixels,
                    minGreenRedDifference, minBlueRedDifference, requireWarmNordAccent, accentStartFraction, warmRedGreenDifference, warmRedBlueDifference);
            return renderersRecolored;
        }

        /// <summary>
        /// Handles one renderer: each matching slot gets its own tinted texture built from a fresh
        /// clone of the Nord pixels, and the renderer counts once however many slots changed.
        /// </summary>
        private static int RecolorVeydrisRenderer(Renderer renderer, string targetName, Texture2D nord, Color32[] nordPixels,
            Texture2D frostfire, Color32[] frostfirePixels, int minGreenRedDifference, int minBlueRedDifference,
            bool requireWarmNordAccent, float accentStartFraction, int warmRedGreenDifference, int warmRedBlueDifference)
        {
            var shared = renderer.sharedMaterials;
            Material[] replacements = null;
            for (int i = 0; i < shared.Length; i++)
            {
                var material = shared[i];
                var texture = material == null || !material.HasProperty("_MainTex") ? null : material.GetTexture("_MainTex") as Texture2D;
                if (texture == null || !string.Equals(texture.name, targetName, StringComparison.OrdinalIgnoreCase)) continue;
                // Cloned because TintMaskedAccents writes into the array, and nordPixels is reused
                // for every slot and renderer.
                var recoloredPixels = (Color32[])nordPixels.Clone();
                int recolored = TintMaskedAccents(recoloredPixels, nord.width, nord.height, frostfirePixels, frostfire.width, frostfire.height,
                    minGreenRedDifference, minBlueRedDifference, requireWarmNordAccent, accentStartFraction, warmRedGreenDifference, warmRedBlueDifference);
                if (recolored == 0) continue;
                var replacement = CreateVeydrisMaterial(material, nord, recoloredPixels, targetName);
                if (replacements == null) replacements = (Material[])shared.Clone();
                replacements[i] = replacement;
                Debug.Log($"[ZenveRen] Recolored {recolored} {targetName} accent texels dark purple.");
            }
            // Returning 1 rather than a slot count makes the caller's total a renderer count.
            if (replacements == null) return 0;
            renderer.materials = replacements;
            return 1;
        }

        /// <summary>
        /// Builds the purple texture at the Nord albedo's size with its sampling settings and wraps
        /// it in a copy of the source material, leaving the source material unchanged.
        /// </summary>
        private static Material CreateVeydrisMaterial(Material source, Texture2D nord, Color32[] pixels, string targetName)
        {
            var recolor = new Texture2D(nord.width, nord.height, TextureFormat.RGBA32, true, false)
            { name = "Veydris_PurpleAccents_" + targetName };
            recolor.filterMode = nord.filterMode;
            recolor.wrapMode = nord.wrapMode;
            recolor.anisoLevel = nord.anisoLevel;
            recolor.SetPixels32(pixels);
            recolor.Apply(updateMipmaps: true, makeNoLongerReadable: false);
            var replacement = new Material(source) { name = "Veydris_PurpleAccents_" + source.name };
            replacement.SetTexture("_MainTex", recolor);
            return replacement;
        }

        /// <summary>
        /// Size-independent Veydris mask: walks every Nord texel, samples the Frostfire texel at
        /// the same relative position, and tints the Nord texel purple when that Frostfire texel is
        /// blue enough and, if requested, the Nord texel is a warm accent.
        /// </summary>
        private static int TintMaskedAccents(Color32[] nordPixels, int nordWidth, int nordHeight,
            Color32[] frostfirePixels, int frostfireWidth, int frostfireHeight,
            int minGreenRedDifference, int minBlueRedDifference, bool requireWarmNordAccent, float accentStartFraction,
            int warmRedGreenDifference, int warmRedBlueDifference)
        {
            int recolored = 0;
            // The cut-off is measured in Frostfire columns, so it keeps its place in the Frostfire
            // layout whatever the Nord width.
            int frostfireAccentStart = Mathf.RoundToInt(frostfireWidth * accentStartFraction);
            for (int y = 0; y < nordHeight; y++)
            {
                // Nearest-sample row mapping through texel centres; e.g. Nord height 512 and
                // Frostfire height 1024 map row 10 to floor(10.5 × 1024 / 512) = 21. The clamp
                // keeps the row inside the Frostfire texture.
                int frostfireY = Mathf.Clamp(Mathf.FloorToInt((y + 0.5f) * frostfireHeight / nordHeight), 0, frostfireHeight - 1);
                for (int x = 0; x < nordWidth; x++)
                {
                    // Same mapping for columns; with Nord width 1024 and Frostfire width 512,
                    // column 3 maps to floor(3.5 × 512 / 1024) = 1.
                    int frostfireX = Mathf.Clamp(Mathf.FloorToInt((x + 0.5f) * frostfireWidth / nordWidth), 0, frostfireWidth - 1);
                    if (frostfireX < frostfireAccentStart) continue;
                    int index = y * nordWidth + x;
                    var frostfire = frostfirePixels[frostfireY * frostfireWidth + frostfireX];
                    var nord = nordPixels[index];
                    bool bluePixel = frostfire.a > 0 && frostfire.g - frostfire.r >= minGreenRedDifference && frostfire.b - frostfire.r >= minBlueRedDifference;
                    // A warm accent is a visible texel with red above 40 that leads green and blue
                    // by the given margins; with the defaults 12 and 16, (120, 90, 80) passes and
                    // (120, 115, 80) fails.
                    bool warmNordAccent = nord.a > 0 && nord.r > 40 &&
                        nord.r - nord.g >= warmRedGreenDifference &&
                        nord.r - nord.b >= warmRedBlueDifference;
                    // && binds tighter than ||: skip when not blue, or when the warm check is
                    // required and fails.
                    if (!bluePixel || requireWarmNordAccent && !warmNordAccent) continue;
                    nordPixels[index] = TintVeydrisAccent(nord);
                    recolored++;
                }
            }
            return recolored;
        }

        /// <summary>
        /// Replaces the Nord colour with the purple base scaled by the Nord texel's Rec. 601 luma
        /// and keeps the Nord alpha, so the accent retains some of the underlying shading.
        /// </summary>
        private static Color32 TintVeydrisAccent(Color32 nord)
        {
            float luminance = (nord.r * 0.299f + nord.g * 0.587f + nord.b * 0.114f) / 255f;
            // Maps luma 0..1 onto 0.72..1; mid gray (128, 128, 128) gives about 0.86, and the
            // truncating byte casts yield (60, 36, 79).
            float shade = 0.72f + 0.28f * luminance;
            return new Color32((byte)(VeydrisAccentPurple.r * shade), (byte)(VeydrisAccentPurple.g * shade),
                (byte)(VeydrisAccentPurple.b * shade), nord.a);
        }

        /// <summary>
        /// Greatsword form of the Draumyx blackening: both albedos come from prefabs, their sizes
        /// may differ through the scaled mask, and a warm Nord texel is always required, so only
        /// warm accent texels under Frostfire-blue areas turn black. Returns the number of
        /// materials replaced.
        /// </summary>
        internal static int RecolorGreatswordBlueAccentsBlack(CustomItem item, GameObject nordPrefab, GameObject frostfirePrefab)
        {
            if (item?.ItemDrop == null || nordPrefab == null || frostfirePrefab == null) return 0;

            var nordAlbedo = FindAlbedo(nordPrefab, "nordlongsword_d");
            var frostfireAlbedo = FindAlbedo(frostfirePrefab, "nordlongsword_frostflame_d");
            if (nordAlbedo == null || frostfireAlbedo == null)
            {
                Debug.LogWarning("[ZenveRen] Could not find both Nord and Frostfire Greatsword albedos for the Draumyx accent mask.");
                return 0;
            }

            var nordPixels = ReadTexturePixels(nordAlbedo);
            var frostfirePixels = ReadTexturePixels(frostfireAlbedo);
            int materialsReplaced = 0;

            foreach (var renderer in item.ItemDrop.GetComponentsInChildren<Renderer>(true))
            {
                var shared = renderer.sharedMaterials;
                Material[] replacements = null;
                for (int i = 0; i < shared.Length; i++)
                {
                    var material = shared[i];
                    var texture = material == null || !material.HasProperty("_MainTex") ? null : material.GetTexture("_MainTex") as Texture2D;
                    // Compares with the Frostfire texture's actual name, so an item already
                    // showing the Draumyx greatsword texture is not recoloured again.
                    if (texture == null || !string.Equals(texture.name, frostfireAlbedo.name, StringComparison.OrdinalIgnoreCase)) continue;
                    // Every match starts from a fresh copy, since the mask writes black into the
                    // array it receives.
                    var recoloredPixels = (Color32[])nordPixels.Clone();
                    int recolored = BlackenGreatswordBlueAccents(frostfirePixels, frostfireAlbedo.width, frostfireAlbedo.height,
                        recoloredPixels, nordAlbedo.width, nordAlbedo.height);
                    if (recolored == 0)
                    {
                        Debug.LogWarning("[ZenveRen] No Greatsword accent texels matched the normalized Frostfire blue mask.");
                        continue;
                    }

                    var recolor = new Texture2D(nordAlbedo.width, nordAlbedo.height, TextureFormat.RGBA32, true, false)
                    {
                        name = "Draumyx_NordGreatsword_BlackAccents"
                    };
                    recolor.filterMode = nordAlbedo.filterMode;
                    recolor.wrapMode = nordAlbedo.wrapMode;
                    recolor.anisoLevel = nordAlbedo.anisoLevel;
                    recolor.SetPixels32(recoloredPixels);
                    recolor.Apply(updateMipmaps: true, makeNoLongerReadable: false);

                    var replacement = new Material(material)
                    {
                        name = "Draumyx_Blackened_" + material.name
                    };
                    replacement.SetTexture("_MainTex", recolor);
                    if (replacements == null) replacements = (Material[])shared.Clone();
                    replacements[i] = replacement;
                    materialsReplaced++;
                    Debug.Log($"[ZenveRen] Restored Nord gray Greatsword albedo and blackened {recolored} Frostfire-mask texels on '{item.ItemDrop.name}'.");
                }
                if (replacements != null) renderer.materials = replacements;
            }

            if (materialsReplaced == 0)
                Debug.LogWarning("[ZenveRen] Could not find the Frostfire Greatsword albedo material on THSwordGold_Draumyx.");
            return materialsReplaced;
        }

        /// <summary>
        /// Shared blackening path for other weapons, set by texture names and thresholds. The mask
        /// is computed once before any renderer is visited, and each matching material gets its own
        /// texture built from that same pixel array.
        /// </summary>
        internal static int RecolorWeaponBlueAccentsBlack(CustomItem item, GameObject nordPrefab, GameObject frostfirePrefab,
            string nordTextureName, string frostfireTextureName, string weaponLabel,
            int minGreenRedDifference = 20, int minBlueRedDifference = 30, bool requireWarmNordAccent = false,
            float accentStartFraction = 0.625f)
        {
            if (item?.ItemDrop == null || nordPrefab == null || frostfirePrefab == null)
                return 0;

            var nordAlbedo = FindAlbedo(nordPrefab, nordTextureName);
            var frostfireAlbedo = FindAlbedo(frostfirePrefab, frostfireTextureName);
            if (nordAlbedo == null || frostfireAlbedo == null)
            {
                Debug.LogWarning($"[ZenveRen] Nord or Frostfire {weaponLabel} albedo was unavailable.");
                return 0;
            }

            var nordPixels = ReadTexturePixels(nordAlbedo);
            // nordPixels is blackened in place; one computed array serves every material below,
            // which only read it.
            int pixelsBlackened = BlackenBlueAccentPixelsNormalized(
                ReadTexturePixels(frostfireAlbedo), frostfireAlbedo.width, frostfireAlbedo.height,
                nordPixels, nordAlbedo.width, nordAlbedo.height,
                minGreenRedDifference, minBlueRedDifference, requireWarmNordAccent, accentStartFraction);
            // An empty mask returns before any material is touched.
            if (pixelsBlackened == 0)
            {
                Debug.LogWarning($"[ZenveRen] No Frostfire-blue Nord {weaponLabel} accent texels matched the Draumyx recolor mask.");
                return 0;
            }

            int materialsReplaced = 0;
            foreach (var renderer in item.ItemDrop.GetComponentsInChildren<Renderer>(true))
            {
                var shared = renderer.sharedMaterials;
                Material[] replacements = null;
                for (int i = 0; i < shared.Length; i++)
                {
                    var material = shared[i];
                    var texture = material == null || !material.HasProperty("_MainTex") ? null : material.GetTexture("_MainTex") as Texture2D;
                    if (texture == null) continue;
                    // Materials showing either the Frostfire or the plain Nord albedo are
                    // replaced, so the pass also works on an item still using the Nord texture.
                    if (!string.Equals(texture.name, frostfireAlbedo.name, StringComparison.OrdinalIgnoreCase) &&
                        !string.Equals(texture.name, nordAlbedo.name, StringComparison.OrdinalIgnoreCase)) continue;

                    var recolor = new Texture2D(nordAlbedo.width, nordAlbedo.height, TextureFormat.RGBA32, true, false)
                    {
                        name = "Draumyx_Nord" + weaponLabel + "_BlackAccents"
                    };
                    recolor.filterMode = nordAlbedo.filterMode;
                    recolor.wrapMode = nordAlbedo.wrapMode;
                    recolor.anisoLevel = nordAlbedo.anisoLevel;
                    recolor.SetPixels32(nordPixels);
                    recolor.Apply(updateMipmaps: true, makeNoLongerReadable: false);

                    var replacement = new Material(material) { name = "Draumyx_Blackened_" + material.name };
                    replacement.SetTexture("_MainTex", recolor);
                    if (replacements == null) replacements = (Material[])shared.Clone();
                    replacements[i] = replacement;
                    materialsReplaced++;
                }
                if (replacements != null) renderer.materials = replacements;
            }
            // Logged once for the whole item, even when no material matched and the return is 0.
            Debug.Log($"[ZenveRen] Restored Nord gray {weaponLabel} albedo and blackened {pixelsBlackened} Frostfire-mask texels on '{item.ItemDrop.name}'.");
            return materialsReplaced;
        }

        /// <summary>
        /// Fixed-threshold form of BlackenBlueAccentPixelsNormalized with the warm-Nord check
        /// always on: the same centre-sampled scaling, a cut-off at 62.5 percent of the Frostfire
        /// width, and black texels that keep the Nord alpha.
        /// </summary>
        private static int BlackenGreatswordBlueAccents(Color32[] frostfirePixels, int frostfireWidth, int frostfireHeight,
            Color32[] nordPixels, int nordWidth, int nordHeight)
        {
            int pixelsBlackened = 0;
            int accentStart = Mathf.RoundToInt(frostfireWidth * 0.625f);
            for (int y = 0; y < nordHeight; y++)
            {
                int frostfireY = Mathf.Clamp(Mathf.FloorToInt((y + 0.5f) * frostfireHeight / nordHeight), 0, frostfireHeight - 1);
                for (int x = 0; x < nordWidth; x++)
                {
                    int frostfireX = Mathf.Clamp(Mathf.FloorToInt((x + 0.5f) * frostfireWidth / nordWidth), 0, frostfireWidth - 1);
                    if (frostfireX < accentStart) continue;
                    var frostfire = frostfirePixels[frostfireY * frostfireWidth + frostfireX];
                    int nordIndex = y * nordWidth + x;
                    var nord = nordPixels[nordIndex];
                    bool bluePixel = frostfire.a != 0 && frostfire.g - frostfire.r >= 20 && frostfire.b - frostfire.r >= 30;
                    bool warmNordAccent = nord.a != 0 && nord.r > 40 &&
                        nord.r - nord.g >= 12 && nord.r - nord.b >= 16;
                    if (!bluePixel || !warmNordAccent) continue;

                    nordPixels[nordIndex] = new Color32(0, 0, 0, nord.a);
                    pixelsBlackened++;
                }
            }
            return pixelsBlackened;
        }

        /// <summary>
        /// Returns the first main texture named textureName, compared case-insensitively, across
        /// all renderers of the prefab including inactive ones, or null when none matches.
        /// </summary>
        private static Texture2D FindAlbedo(GameObject prefab, string textureName)
        {
            foreach (var renderer in prefab.GetComponentsInChildren<Renderer>(true))
            {
                foreach (var material in renderer.sharedMaterials)
                {
                    if (material == null || !material.HasProperty("_MainTex")) continue;
                    if (!(material.GetTexture("_MainTex") is Texture2D texture)) continue;
                    if (string.Equals(texture.name, textureName, StringComparison.OrdinalIgnoreCase))
                        return texture;
                }
            }
            return null;
        }

        /// <summary>
        /// Returns the pixels row by row, matching the y × width + x indexing of the mask loops. A
        /// readable texture is read directly; otherwise, or if that read throws, the texture is
        /// drawn on the GPU into a temporary render texture and read back.
        /// </summary>
        private static Color32[] ReadTexturePixels(Texture2D source)
        {
            if (source.isReadable)
            {
                // The exception is swallowed and the GPU path below is used instead.
                try { return source.GetPixels32(); }
                catch (UnityException) { }
            }

            // Same size as the source; only the top mip level is copied.
            var temporary = RenderTexture.GetTemporary(source.width, source.height, 0,
                RenderTextureFormat.ARGB32, RenderTextureReadWrite.Default);
            // Saved so the finally block can restore whatever render target was active before.
            var previous = RenderTexture.active;
            Texture2D readable = null;
            try
            {
                Graphics.Blit(source, temporary);
                RenderTexture.active = temporary;
                readable = new Texture2D(source.width, source.height,
                    TextureFormat.RGBA32, false, false);
                // ReadPixels reads from the active render texture, which is why the temporary was
                // made active first.
                readable.ReadPixels(new Rect(0, 0, source.width, source.height), 0, 0, recalculateMipMaps: false);
                readable.Apply(updateMipmaps: false, makeNoLongerReadable: false);
                return readable.GetPixels32();
            }
            finally
            {
                // Runs on success and failure alike, so the previous target is restored and the
                // temporary and scratch textures are released either way.
                RenderTexture.active = previous;
                RenderTexture.ReleaseTemporary(temporary);
                if (readable != null) UnityEngine.Object.Destroy(readable);
            }
        }

        /// <summary>
        /// Equal-size mask: each index refers to the same position in both arrays, so callers check
        /// that sizes match. Blue Frostfire texels at or right of the cut-off column turn the Nord
        /// texel black with its alpha kept; with requireWarmNordAccent set, the Nord texel must
        /// also be a warm accent. Returns the number blackened.
        /// </summary>
        private static int BlackenBlueAccentPixels(Color32[] frostfirePixels, Color32[] nordPixels, int width, int height,
            int minGreenRedDifference = 20, int minBlueRedDifference = 30,
            bool requireWarmNordAccent = false, float accentStartFraction = 0.625f)
        {
            int pixelsBlackened = 0;
            // With the default fraction, width 512 starts at column 320.
            int accentStart = Mathf.RoundToInt(width * accentStartFraction);
            for (int y = 0; y < height; y++)
            {
                for (int x = accentStart; x < width; x++)
                {
                    int index = y * width + x;
                    var frostfire = frostfirePixels[index];
                    var nord = nordPixels[index];
                    bool bluePixel = frostfire.a != 0 &&
                        frostfire.g - frostfire.r >= minGreenRedDifference &&
                        frostfire.b - frostfire.r >= minBlueRedDifference;
                    bool warmNordAccent = nord.a != 0 && nord.r > 40 &&
                        nord.r - nord.g >= 12 && nord.r - nord.b >= 16;
                    if (!bluePixel || requireWarmNordAccent && !warmNordAccent) continue;

                    nordPixels[index] = new Color32(0, 0, 0, nord.a);
                    pixelsBlackened++;
                }
            }
            return pixelsBlackened;
        }

        /// <summary>
        /// Size-independent mask with the same rules as BlackenBlueAccentPixels: each Nord texel is
        /// tested against the Frostfire texel at the same relative position, found by scaling its
        /// centre and clamping to the Frostfire bounds.
        /// </summary>
        private static int BlackenBlueAccentPixelsNormalized(Color32[] frostfirePixels, int frostfireWidth, int frostfireHeight,
            Color32[] nordPixels, int nordWidth, int nordHeight, int minGreenRedDifference, int minBlueRedDifference,
            bool requireWarmNordAccent, float accentStartFraction)
        {
            int pixelsBlackened = 0;
            int frostfireAccentStart = Mathf.RoundToInt(frostfireWidth * accentStartFraction);
            for (int y = 0; y < nordHeight; y++)
            {
                int frostfireY = Mathf.Clamp(Mathf.FloorToInt((y + 0.5f) * frostfireHeight / nordHeight), 0, frostfireHeight - 1);
                for (int x = 0; x < nordWidth; x++)
                {
                    int frostfireX = Mathf.Clamp(Mathf.FloorToInt((x + 0.5f) * frostfireWidth / nordWidth), 0, frostfireWidth - 1);
                    // Texels whose mapped Frostfire column lies left of the cut-off are skipped.
                    if (frostfireX < frostfireAccentStart) continue;
                    int nordIndex = y * nordWidth + x;
                    var frostfire = frostfirePixels[frostfireY * frostfireWidth + frostfireX];
                    var nord = nordPixels[nordIndex];
                    bool bluePixel = frostfire.a != 0 &&
                        frostfire.g - frostfire.r >= minGreenRedDifference &&
                        frostfire.b - frostfire.r >= minBlueRedDifference;
                    bool warmNordAccent = nord.a != 0 && nord.r > 40 &&
                        nord.r - nord.g >= 12 && nord.r - nord.b >= 16;
                    if (!bluePixel || requireWarmNordAccent && !warmNordAccent) continue;

                    nordPixels[nordIndex] = new Color32(0, 0, 0, nord.a);
                    pixelsBlackened++;
                }
            }
            return pixelsBlackened;
        }

        /// <summary>
        /// Clones the source's UpgraderGlow branch onto the item's attach node and its Clouds
        /// branch into attach/default/VFX, recolouring particles and lights on each copy by
        /// brightness. Returns 2 when all four paths resolve, otherwise 0 with nothing changed.
        /// </summary>
        internal static int AttachTestVisual(CustomItem item, GameObject sourcePrefab)
        {
            if (item?.ItemDrop == null || sourcePrefab == null) return 0;

            var sourceGlow = sourcePrefab.transform.Find("attach/UpgraderGlow");
            var targetAttach = item.ItemDrop.transform.Find("attach");
            var targetDefault = targetAttach == null ? null : targetAttach.Find("default");
            var sourceClouds = sourcePrefab.transform.Find("attach/default/VFX/Clouds");

            // Every path is checked before anything is destroyed or created, so a partial
            // hierarchy leaves the item unchanged.
            if (sourceGlow == null || targetAttach == null || targetDefault == null || sourceClouds == null)
            {
                Debug.LogWarning("[ZenveRen] Draumyx sword visual source or target paths are incomplete.");
                return 0;
            }

            // The glow is renamed below, so ReplaceChild's lookup by source name misses an earlier
            // copy; that copy is removed here.
            var oldGlow = targetAttach.Find("DraumyxGlow");
            if (oldGlow != null) UnityEngine.Object.DestroyImmediate(oldGlow.gameObject);
            var glow = ReplaceChild(sourceGlow, targetAttach, GlowColor);
            // Renamed after ReplaceChild, which names the clone after the source.
            glow.name = "DraumyxGlow";
            // Forced active whatever the active state ReplaceChild copied from the source.
            glow.gameObject.SetActive(true);

            // Creates the VFX node under default when the item lacks one.
            var targetVfxParent = GetOrCreateChild(targetDefault, "VFX");
            // ReplaceChild removes an earlier Clouds child of the same name first, so repeated
            // calls keep one copy; this copy keeps the source's active state.
            ReplaceChild(sourceClouds, targetVfxParent, SmokeColor);
            Debug.Log("[ZenveRen] Added teal BloodLightning glow and Clouds to SwordGold_Draumyx only.");
            return 2;
        }


        /// <summary>
        /// Copies only the Swirls particle branch from the source's attach/default/glow node under
        /// a new anchor on the item's attach/default node, places the anchor from the glow node's
        /// pose through the local-transform chain, tints the start colour black and plays it.
        /// Returns 1 on success, 0 when a path is missing.
        /// </summary>
        internal static int AttachCharcoalNidhoggSwirls(CustomItem item, GameObject nidhoggBloodPrefab)
        {
            if (item?.ItemDrop == null || nidhoggBloodPrefab == null) return 0;
            var sourceSwirls = nidhoggBloodPrefab.transform.Find("attach/default/glow/Swirls");
            var targetDefault = item.ItemDrop.transform.Find("attach/default");
            // Derived from the found branch, so after a successful lookup these are the source's
            // default and attach nodes.
            var sourceDefault = sourceSwirls == null ? null : sourceSwirls.parent.parent;
            var sourceAttach = sourceDefault == null ? null : sourceDefault.parent;
            var targetAttach = targetDefault == null ? null : targetDefault.parent;
            if (sourceSwirls == null || sourceDefault == null || sourceAttach == null || targetDefault == null || targetAttach == null)
            {
                Debug.LogWarning("[ZenveRen] Could not find the Nidhogg Swirls source or Draumyx sword default attachment.");
                return 0;
            }

            var existing = targetDefault.Find("DraumyxSwirlsAnchor");
            // Removes the anchor from an earlier call so only one copy exists.
            if (existing != null) UnityEngine.Object.DestroyImmediate(existing.gameObject);
            var anchor = new GameObject("DraumyxSwirlsAnchor");
            anchor.transform.SetParent(targetDefault, false);
            // The glow node, parent of Swirls, supplies the anchor pose; the glow itself is not
            // copied.
            CopySourceAnchorIntoTargetFrame(sourceAttach, sourceDefault, sourceSwirls.parent, targetAttach, targetDefault, anchor.transform);
            var swirls = UnityEngine.Object.Instantiate(sourceSwirls.gameObject, anchor.transform, false);
            // Gives the copy the branch's local pose relative to the new anchor.
            CopyTransform(sourceSwirls, swirls.transform);
            swirls.name = "Swirls";
            TintNidhoggSwirls(swirls, Color.black);

            var particleSystems = swirls.GetComponentsInChildren<ParticleSystem>(true);
            // Play(true) also starts child systems.
            foreach (var particleSystem in particleSystems) particleSystem.Play(true);
            Debug.Log("[ZenveRen] Added charcoal Nidhogg Swirls to SwordGold_Draumyx; omitted the glow mesh and blood drip.");
            return 1;
        }

        /// <summary>
        /// Clones every outermost swirl-named particle branch under the source's
        /// attach/Elemental_effect_area onto the item's attach node, one indexed anchor per branch,
        /// then forces each copy's particle systems on. Returns the number of branches copied.
        /// </summary>
        internal static int AttachCharcoalAxeBloodSwirls(CustomItem item, GameObject vaBloodAxePrefab)
        {
            if (item?.ItemDrop == null || vaBloodAxePrefab == null) return 0;

            var sourceAttach = vaBloodAxePrefab.transform.Find("attach");
            var sourceElementalEffectArea = sourceAttach == null ? null : sourceAttach.Find("Elemental_effect_area");
            var targetAttach = item.ItemDrop.transform.Find("attach");
            if (sourceAttach == null || sourceElementalEffectArea == null || targetAttach == null)
            {
                Debug.LogWarning("[ZenveRen] Could not find VAFlametal_Axe_Blood/attach/Elemental_effect_area or the Draumyx axe attach root.");
                return 0;
            }

            int mapped = 0;
            // Branches come in depth-first order, which fixes the index in each anchor name.
            foreach (var sourceSwirls in FindSwirlBranches(sourceElementalEffectArea))
            {
                var sourceBranchParent = sourceSwirls.parent;
                if (sourceBranchParent == null) continue;

                // Indexed names let a repeated call find and replace the anchor at the same index,
                // as long as the source yields its branches in the same order.
                string anchorName = "DraumyxAxeSwirlsAnchor_" + mapped;
                var existing = targetAttach.Find(anchorName);
                if (existing != null) UnityEngine.Object.DestroyImmediate(existing.gameObject);

                var anchor = new GameObject(anchorName);
                anchor.transform.SetParent(targetAttach, false);
                // attach is both the mapping frame and the anchor's parent, so the pose is
                // expressed directly in attach space; the scale is the source parent's local
                // scale.
                CopySourceAnchorBetweenAttachFrames(sourceAttach, sourceBranchParent, targetAttach, targetAttach, anchor.transform);

                var swirls = UnityEngine.Object.Instantiate(sourceSwirls.gameObject, anchor.transform, false);
                CopyTransform(sourceSwirls, swirls.transform);
                swirls.name = "Blood_Swirls";
                // Shifts the copy inside its anchor: y lowered by 0.2, x raised by 0.1, and z set
                // to 0.722 whatever the source had.
                Vector3 elevated = swirls.transform.localPosition;
                elevated.y -= 0.2f;
                elevated.x += 0.1f;
                elevated.z = 0.722f;
                swirls.transform.localPosition = elevated;
                swirls.SetActive(true);
                TintNidhoggSwirls(swirls, Color.black);

                foreach (var particleSystem in swirls.GetComponentsInChildren<ParticleSystem>(true))
                {
                    // Some source helpers are disabled even though their particle systems are meant to run.
                    // Activate only that branch; do not touch any Clouds/Shadows source or Draumyx token.
                    for (var node = particleSystem.transform; node != null && node != anchor.transform; node = node.parent)
                    {
                        if (!node.gameObject.activeSelf) node.gameObject.SetActive(true);
                    }
                    var emission = particleSystem.emission;
                    // Emission is switched on in case the source had it off.
                    emission.enabled = true;
                    var renderer = particleSystem.GetComponent<ParticleSystemRenderer>();
                    if (renderer != null) renderer.enabled = true;
                    particleSystem.Play(true);
                }
                mapped++;
            }

            Debug.Log($"[ZenveRen] Added {mapped} charcoal VAFlametal_Axe_Blood Swirls branch(es) to '{item.ItemDrop.name}' under attach.");
            return mapped;
        }

        /// <summary>
        /// Copies four Swirls branches from the dual-dagger source: right and left ground branches
        /// onto the item's frostfire_vfx_right/left nodes under attach, and right and left held
        /// branches onto the matching frostfire_vfx_skin nodes under attach_skin. A missing pair is
        /// logged and skipped; returns the number copied, up to 4.
        /// </summary>
        internal static int AttachCharcoalDualDaggerBloodSwirls(CustomItem item, GameObject bloodDualDaggerPrefab)
        {
            if (item?.ItemDrop == null || bloodDualDaggerPrefab == null) return 0;

            var sourceAttach = bloodDualDaggerPrefab.transform.Find("attach");
            var sourceSkin = bloodDualDaggerPrefab.transform.Find("attach_skin");
            var targetAttach = item.ItemDrop.transform.Find("attach");
            var targetSkin = item.ItemDrop.transform.Find("attach_skin");
            // All four roots must exist before any branch is copied.
            if (sourceAttach == null || sourceSkin == null || targetAttach == null || targetSkin == null)
            {
                Debug.LogWarning("[ZenveRen] Draumyx Dual Daggers could not find the inspected Blood/Frostfire attach roots.");
                return 0;
            }

            // The Blood dual-dagger source has two Swirls branches below
            // attach/blood_knife_{right,left}/elemental_addon and two held
            // branches below attach_skin. Map each branch by its side-matched
            // path onto the Frostfire ground and held-in-hand anchors.
            var sourceGroundBranchPaths = new[]
            {
                "attach/blood_knife_right/elemental_addon/Blood_Swirls",
                "attach/blood_knife_left/elemental_addon/Blood_Swirls"
            };
            // Kept in step with the source paths, so entry i in every array is the same side.
            var targetGroundPaths = new[]
            {
                "attach/frostfire_vfx_right",
                "attach/frostfire_vfx_left"
            };
            var sourceHeldBranchPaths = new[]
            {
                "attach_skin/Right_Effect",
                "attach_skin/Left_Effect"
            };
            var targetHeldPaths = new[]
            {
                "attach_skin/frostfire_vfx_skin_right",
                "attach_skin/frostfire_vfx_skin_left"
            };

            int mapped = 0;
            for (int i = 0; i < sourceGroundBranchPaths.Length; i++)
            {
                var sourceSwirls = bloodDualDaggerPrefab.transform.Find(sourceGroundBranchPaths[i]);
                var targetGround = item.ItemDrop.transform.Find(targetGroundPaths[i]);
                if (sourceSwirls == null || targetGround == null)
                {
                    Debug.LogWarning($"[ZenveRen] Draumyx Dual Daggers missing ground Swirls mapping '{sourceGroundBranchPaths[i]}' -> '{targetGroundPaths[i]}'.");
                    continue;
                }
                // Ground branches are placed from their parent's pose measured in source attach
                // space and re-expressed in the item's attach space. No side label is passed, so
                // mesh rebinding takes the side from the target node's name.
                if (CopyCharcoalDualDaggerBranch(sourceSwirls, sourceSwirls.parent, sourceAttach, targetAttach,
                        targetGround, item.ItemDrop.transform, bloodDualDaggerPrefab.transform))
                    mapped++;
            }

            for (int i = 0; i < sourceHeldBranchPaths.Length; i++)
            {
                var sourceSwirls = bloodDualDaggerPrefab.transform.Find(sourceHeldBranchPaths[i]);
                var targetHeld = item.ItemDrop.transform.Find(targetHeldPaths[i]);
                if (sourceSwirls == null || targetHeld == null)
                {
                    Debug.LogWarning($"[ZenveRen] Draumyx Dual Daggers missing held Swirls mapping '{sourceHeldBranchPaths[i]}' -> '{targetHeldPaths[i]}'.");
                    continue;
                }
                // Held branches pass the branch itself as the anchor to place, measured in
                // attach_skin space.
                if (CopyCharcoalDualDaggerBranch(sourceSwirls, sourceSwirls, sourceSkin, targetSkin,
                        targetHeld, item.ItemDrop.transform, bloodDualDaggerPrefab.transform))
                    mapped++;
            }

            Debug.Log($"[ZenveRen] Cloned {mapped}/4 charcoal ValheimArmory Blood dual-dagger Swirls branches across matching right/left ground and held anchors.");
            return mapped;
        }

        /// <summary>
        /// Fits the right-hand dual-dagger Swirls onto a claw item: the ground branch goes under
        /// attach/VFX (2), or attach when that node is absent, and the held branch under a VFX (2)
        /// node below attach_skin's WolfClaw2.006, created if missing. Returns the number of
        /// branches with at least one particle system, up to 2.
        /// </summary>
        internal static int AttachCharcoalDualDaggerSwirlsToFist(CustomItem item, GameObject bloodDualDaggerPrefab)
        {
            if (item?.ItemDrop == null || bloodDualDaggerPrefab == null) return 0;

            var sourceAttach = bloodDualDaggerPrefab.transform.Find("attach");
            var sourceSkin = bloodDualDaggerPrefab.transform.Find("attach_skin");
            var targetAttach = item.ItemDrop.transform.Find("attach");
            var targetSkin = item.ItemDrop.transform.Find("attach_skin");
            if (sourceAttach == null || sourceSkin == null || targetAttach == null || targetSkin == null)
            {
                Debug.LogWarning("[ZenveRen] Draumyx Knucklechains could not find the dual-dagger source or Knucklechains attachment roots.");
                return 0;
            }

            var targetGroundAnchor = targetAttach.Find("VFX (2)") ?? targetAttach;
            var heldWeaponRoot = targetSkin.Find("weapon");
            var targetHeldAnchor = heldWeaponRoot == null ? null : heldWeaponRoot.Find("WolfClaw2.006");
            // Falls back to a depth-first, case-insensitive search anywhere under attach_skin.
            if (targetHeldAnchor == null) targetHeldAnchor = FindNamedTransform(targetSkin, "WolfClaw2.006");
            // The conditional binds looser than ??, so with an anchor an existing VFX (2) child is
            // used or one is created; without an anchor the result is null and the held branch is
            // skipped.
            var targetHeldVfx = targetHeldAnchor == null ? null : targetHeldAnchor.Find("VFX (2)") ?? GetOrCreateChild(targetHeldAnchor, "VFX (2)");
            if (targetHeldAnchor == null)
                Debug.LogWarning("[ZenveRen] Draumyx Knucklechains could not find attach_skin/weapon/WolfClaw2.006 for held Swirls.");

            var sourceGroundSwirls = bloodDualDaggerPrefab.transform.Find("attach/blood_knife_right/elemental_addon/Blood_Swirls");
            var sourceHeldSwirls = bloodDualDaggerPrefab.transform.Find("attach_skin/Right_Effect");
            int mapped = 0;
            if (sourceGroundSwirls == null)
                Debug.LogWarning("[ZenveRen] Draumyx Knucklechains could not find the right ground Swirls source branch.");
            else if (CopyCharcoalFistSwirlBranch(sourceGroundSwirls, sourceGroundSwirls.parent,
                    sourceAttach, targetGroundAnchor, item.ItemDrop.transform, bloodDualDaggerPrefab.transform, null, "Ground", false))
            { mapped++; }
            if (sourceHeldSwirls == null)
                Debug.LogWarning("[ZenveRen] Draumyx Knucklechains could not find the right held Swirls source branch.");
            else if (targetHeldVfx != null && CopyCharcoalFistSwirlBranch(sourceHeldSwirls, null,
                    sourceSkin, targetHeldVfx, item.ItemDrop.transform, bloodDualDaggerPrefab.transform, targetHeldAnchor, "Claw", true))
            { mapped++; }

            Debug.Log($"[ZenveRen] Added {mapped} charcoal dual-dagger Blood Swirls branches to Draumyx Knucklechains ground/claw VFX anchors.");
            return mapped;
        }

        /// <summary>
        /// Creates a labelled anchor under targetAnchor, copies the branch into it, tints it black,
        /// rebinds mesh-shaped emitters and starts every particle system. Returns true only when
        /// the copy holds at least one particle system.
        /// </summary>
        private static bool CopyCharcoalFistSwirlBranch(
            Transform sourceBranch, Transform sourceAnchor, Transform sourceFrame,
            Transform targetAnchor, Transform targetWeaponRoot, Transform sourceWeaponRoot, Transform clawRendererRoot,
            string anchorLabel, bool resetBranchPosition)
        {
            string anchorName = "DraumyxFistBloodSwirlsAnchor_" + anchorLabel;
            var existing = targetAnchor.Find(anchorName);
            if (existing != null) UnityEngine.Object.DestroyImmediate(existing.gameObject);

            var anchor = new GameObject(anchorName);
            var anchorTransform = anchor.transform;
            anchorTransform.SetParent(targetAnchor, false);
            // With a reset, or without a source frame or anchor, the anchor keeps an identity
            // local pose under targetAnchor.
            if (!resetBranchPosition && sourceFrame != null && sourceAnchor != null)
                CopySourceAnchorBetweenAttachFrames(sourceFrame, sourceAnchor, targetAnchor, targetAnchor, anchorTransform, matchAttachmentScale: true);
            var swirls = UnityEngine.Object.Instantiate(sourceBranch.gameObject, anchorTransform, false);
            CopyTransform(sourceBranch, swirls.transform);
            // Only position is reset; rotation and scale stay at the source branch's local values.
            if (resetBranchPosition) swirls.transform.localPosition = Vector3.zero;
            swirls.name = "Blood_Swirls";

            bool sourceWasActive = sourceBranch.gameObject.activeSelf || sourceBranch.gameObject.activeInHierarchy;
            swirls.SetActive(sourceWasActive);
            TintNidhoggSwirls(swirls, Color.black);

            // The source mesh shapes point at the dual daggers' own meshes.
            // Rebind them to the Knucklechains meshes; Clouds/Shadows are untouched.
            int rebound = RemapSwirlParticleShapes(swirls, targetWeaponRoot, sourceWeaponRoot, targetAnchor);
            int started = 0;
            foreach (var particleSystem in swirls.GetComponentsInChildren<ParticleSystem>(true))
            {
                // Activates each inactive node from the system up to, but not including, the
                // anchor, which takes in the copy's root.
                for (var node = particleSystem.transform; node != null && node != anchorTransform; node = node.parent)
                {
                    if (!node.gameObject.activeSelf) node.gameObject.SetActive(true);
                }
                var shape = particleSystem.shape;
                // Runs after the general rebinding, so for the held branch the claw's own renderer
                // replaces whatever RemapSwirlParticleShapes chose; a claw without a renderer of
                // the matching type keeps that earlier choice.
                if (clawRendererRoot != null && shape.enabled)
                {
                    if (shape.shapeType == ParticleSystemShapeType.SkinnedMeshRenderer)
                    {
                        var clawSkinnedRenderer = clawRendererRoot.GetComponent<SkinnedMeshRenderer>();
                        if (clawSkinnedRenderer != null) shape.skinnedMeshRenderer = clawSkinnedRenderer;
                    }
                    else if (shape.shapeType == ParticleSystemShapeType.MeshRenderer)
                    {
                        var clawMeshRenderer = clawRendererRoot.GetComponent<MeshRenderer>();
                        if (clawMeshRenderer != null) shape.meshRenderer = clawMeshRenderer;
                    }
                }
                var renderer = particleSystem.GetComponent<ParticleSystemRenderer>();
                if (renderer != null) renderer.enabled = true;
                particleSystem.Play(true);
                started++;
            }
            Debug.Log($"[ZenveRen] Cloned Knucklechains Swirls '{sourceBranch.name}' to '{GetTransformPath(targetWeaponRoot, targetAnchor)}': particle systems found={started}, mesh shapes rebound={rebound}.");
            return started > 0;
        }

        /// <summary>
        /// Dual-dagger counterpart of CopyCharcoalFistSwirlBranch: the anchor is always placed from
        /// sourceAnchor with matched scale, only particle renderers in the copy stay enabled, and
        /// the result is true once the copy exists.
        /// </summary>
        private static bool CopyCharcoalDualDaggerBranch(Transform sourceBranch, Transform sourceAnchor,
            Transform sourceFrame, Transform targetFrame, Transform targetAnchor, Transform targetWeaponRoot,
            Transform sourceWeaponRoot, string sideLabel = null)
        {
            // Without a side label every branch uses the same anchor name; Find only searches the
            // given target node, so copies on different nodes stay apart.
            string anchorName = "DraumyxDualDaggerBloodSwirlsAnchor" + (string.IsNullOrEmpty(sideLabel) ? string.Empty : "_" + sideLabel);
            var existing = targetAnchor.Find(anchorName);
            if (existing != null) UnityEngine.Object.DestroyImmediate(existing.gameObject);

            var anchor = new GameObject(anchorName);
            var anchorTransform = anchor.transform;
            anchorTransform.SetParent(targetAnchor, false);
            CopySourceAnchorBetweenAttachFrames(sourceFrame, sourceAnchor, targetFrame, targetAnchor, anchorTransform, matchAttachmentScale: true);
            var swirls = UnityEngine.Object.Instantiate(sourceBranch.gameObject, anchorTransform, false);
            CopyTransform(sourceBranch, swirls.transform);
            swirls.name = "Blood_Swirls";
            swirls.SetActive(true);
            TintNidhoggSwirls(swirls, Color.black);

            // The source's child shapes still reference the source's local blood
            // daggers. Rebind matching renderers to Draumyx's own right/left
            // meshes; never touch Clouds/Shadows.
            int meshShapesRebound = RemapSwirlParticleShapes(swirls, targetWeaponRoot, sourceWeaponRoot, targetAnchor, sideLabel);
            var particleSystems = swirls.GetComponentsInChildren<ParticleSystem>(true);
            int started = 0;
            // Only the Swirls particles may render. The copied glow and blood-drip
            // items are children of the source branch and otherwise produce an
            // unintended second effect.
            foreach (var renderer in swirls.GetComponentsInChildren<Renderer>(true))
            {
                if (!(renderer is ParticleSystemRenderer)) renderer.enabled = false;
            }
            // The source can disable individual particle sub-objects.
            // Activate only this copied branch, never Clouds/Shadows or the source.
            foreach (var particleSystem in particleSystems)
            {
                for (var node = particleSystem.transform; node != null && node != anchorTransform; node = node.parent)
                {
                    if (!node.gameObject.activeSelf) node.gameObject.SetActive(true);
                }
                var emission = particleSystem.emission;
                emission.enabled = true;
                var renderer = particleSystem.GetComponent<ParticleSystemRenderer>();
                if (renderer != null) renderer.enabled = true;
                particleSystem.Play(true);
                // Counts only systems reporting isPlaying right after Play; the figure is used in
                // the log alone.
                if (particleSystem.isPlaying) started++;
            }
            Debug.Log($"[ZenveRen] Cloned dual-dagger Blood Swirls '{sourceBranch.name}' to '{GetTransformPath(targetWeaponRoot, targetAnchor)}': particle systems found={particleSystems.Length}, playing immediately={started}, mesh shapes rebound={meshShapesRebound}.");
            return swirls != null;
        }

        /// <summary>
        /// Puts a copy of the source's attach/Swirls on each of the item's right and left ground
        /// nodes and a copy of attach_skin/berzerkr/Swirls on each right and left held node, so one
        /// source branch serves both sides. Returns the number of copies, up to 4.
        /// </summary>
        internal static int AttachCharcoalDualAxeBloodSwirls(CustomItem item, GameObject bloodDualAxePrefab)
        {
            if (item?.ItemDrop == null || bloodDualAxePrefab == null) return 0;

            var groundSwirl = bloodDualAxePrefab.transform.Find("attach/Swirls");
            var heldSwirl = bloodDualAxePrefab.transform.Find("attach_skin/berzerkr/Swirls");
            // Both sources are required up front; a missing target node only skips that side.
            if (groundSwirl == null || heldSwirl == null)
            {
                Debug.LogWarning("[ZenveRen] AxeBerzerkrBlood is missing attach/Swirls or attach_skin/berzerkr/Swirls for Draumyx Dual Axes.");
                return 0;
            }

            // Attach the source ground and held-in-hand branches to both the
            // right and left Frostfire anchors.
            var targetAnchors = new[]
            {
                "attach/frostfire_vfx_right",
                "attach/frostfire_vfx_left",
            };
            var heldTargetAnchors = new[]
            {
                "attach_skin/frostfire_vfx_skin_right",
                "attach_skin/frostfire_vfx_skin_left",
            };
            int mapped = 0;
            foreach (var anchorPath in targetAnchors)
            {
                var targetAnchor = item.ItemDrop.transform.Find(anchorPath);
                if (targetAnchor == null)
                {
                    Debug.LogWarning($"[ZenveRen] Draumyx Dual Axes is missing the inspected Frostfire anchor '{anchorPath}'.");
                    continue;
                }
                if (CopyCharcoalDualAxeSwirl(groundSwirl, targetAnchor, item.ItemDrop.transform, bloodDualAxePrefab.transform)) mapped++;
            }
            foreach (var anchorPath in heldTargetAnchors)
            {
                var targetAnchor = item.ItemDrop.transform.Find(anchorPath);
                if (targetAnchor == null)
                {
                    Debug.LogWarning($"[ZenveRen] Draumyx Dual Axes is missing the inspected Frostfire held anchor '{anchorPath}'.");
                    continue;
                }
                if (CopyCharcoalDualAxeSwirl(heldSwirl, targetAnchor, item.ItemDrop.transform, bloodDualAxePrefab.transform)) mapped++;
            }

            Debug.Log($"[ZenveRen] Added {mapped} charcoal AxeBerzerkrBlood Swirls branches to '{item.ItemDrop.name}' across its matching right/left ground and held anchors.");
            return mapped;
        }

        /// <summary>
        /// Places an identity anchor under the target node, copies the branch with its own local
        /// pose, tints it black, rebinds mesh shapes for the side named in the target node and
        /// starts every system; always returns true once reached.
        /// </summary>
        private static bool CopyCharcoalDualAxeSwirl(Transform sourceSwirls, Transform targetAnchor,
            Transform targetWeaponRoot, Transform sourceWeaponRoot)
        {
            var existing = targetAnchor.Find("DraumyxBloodSwirlsAnchor");
            if (existing != null) UnityEngine.Object.DestroyImmediate(existing.gameObject);

            var anchor = new GameObject("DraumyxBloodSwirlsAnchor");
            var anchorTransform = anchor.transform;
            anchorTransform.SetParent(targetAnchor, false);

            // Copy the source branch's local transform relative to the target anchor.
            var swirls = UnityEngine.Object.Instantiate(sourceSwirls.gameObject, anchorTransform, false);
            CopyTransform(sourceSwirls, swirls.transform);
            swirls.name = "Blood_Swirls";
            swirls.SetActive(true);
            TintNidhoggSwirls(swirls, Color.black);

            // AxeBerzerkrBlood's mesh shape modules reference source-local
            // renderers. Remap those modules to Draumyx's left/right renderers.
            int meshShapesRebound = RemapSwirlParticleShapes(swirls, targetWeaponRoot, sourceWeaponRoot, targetAnchor);

            int started = 0;
            foreach (var particleSystem in swirls.GetComponentsInChildren<ParticleSystem>(true))
            {
                for (var node = particleSystem.transform; node != null && node != anchorTransform; node = node.parent)
                {
                    if (!node.gameObject.activeSelf) node.gameObject.SetActive(true);
                }
                var emission = particleSystem.emission;
                emission.enabled = true;
                var renderer = particleSystem.GetComponent<ParticleSystemRenderer>();
                if (renderer != null) renderer.enabled = true;
                particleSystem.Play(true);
                started++;
            }
            Debug.Log($"[ZenveRen] Cloned dual-axe Swirls '{sourceSwirls.name}' to '{GetTransformPath(targetWeaponRoot, targetAnchor)}': systems={started}, mesh shapes rebound={meshShapesRebound}.");
            return true;
        }

        /// <summary>
        /// Points each enabled mesh- or skinned-mesh-shaped emitter in the copy at a renderer of
        /// the same kind under targetRoot, chosen by FindMatchingRenderer. Emitters with other
        /// shapes or no renderer set are left alone. Returns the number rebound.
        /// </summary>
        internal static int RemapSwirlParticleShapes(GameObject visual, Transform targetRoot, Transform sourceRoot, Transform targetAnchor, string sideOverride = null)
        {
            int remapped = 0;
            // E.g. a target node named frostfire_vfx_left gives left; a name with neither word
            // gives an empty side, which skips the side search.
            string preferredSide = string.IsNullOrEmpty(sideOverride) ? GetDualWeaponSide(targetAnchor) : sideOverride;
            foreach (var particleSystem in visual.GetComponentsInChildren<ParticleSystem>(true))
            {
                var shape = particleSystem.shape;
                if (!shape.enabled) continue;

                if (shape.shapeType == ParticleSystemShapeType.SkinnedMeshRenderer)
                {
                    var sourceRenderer = shape.skinnedMeshRenderer;
                    if (sourceRenderer == null) continue;
                    var targetRenderer = FindMatchingRenderer<SkinnedMeshRenderer>(targetRoot, sourceRoot, sourceRenderer.transform, sourceRenderer.name, preferredSide);
                    if (targetRenderer == null) continue;
                    shape.skinnedMeshRenderer = targetRenderer;
                    Debug.Log($"[ZenveRen] Bound dual-axe Swirls mesh shape to '{targetRenderer.name}' for side '{preferredSide}'.");
                    remapped++;
                }
                else if (shape.shapeType == ParticleSystemShapeType.MeshRenderer)
                {
                    var sourceRenderer = shape.meshRenderer;
                    if (sourceRenderer == null) continue;
                    var targetRenderer = FindMatchingRenderer<MeshRenderer>(targetRoot, sourceRoot, sourceRenderer.transform, sourceRenderer.name, preferredSide);
                    if (targetRenderer == null) continue;
                    shape.meshRenderer = targetRenderer;
                    Debug.Log($"[ZenveRen] Bound dual-axe Swirls mesh shape to '{targetRenderer.name}' for side '{preferredSide}'.");
                    remapped++;
                }
            }
            return remapped;
        }

        /// <summary>
        /// Picks a target renderer in falling order: the first whose path below targetRoot contains
        /// the side word, then the one at the source renderer's path relative to sourceRoot, then
        /// the first with exactly the same name, then the first of type T at all. Returns null only
        /// when targetRoot or the source transform is missing or targetRoot holds no T.
        /// </summary>
        private static T FindMatchingRenderer<T>(Transform targetRoot, Transform sourceRoot,
            Transform sourceRendererTransform, string rendererName, string preferredSide) where T : Component
        {
            if (targetRoot == null || sourceRendererTransform == null) return null;

            if (!string.IsNullOrEmpty(preferredSide))
            {
                foreach (var candidate in targetRoot.GetComponentsInChildren<T>(true))
                {
                    string candidatePath = GetTransformPath(targetRoot, candidate.transform);
                    // Plain case-insensitive substring test: side right matches
                    // attach/frostfire_vfx_right/mesh and any other path containing right.
                    if (candidatePath.IndexOf(preferredSide, StringComparison.OrdinalIgnoreCase) >= 0)
                        return candidate;
                }
            }

            // The relative path only means something when the source renderer lies under
            // sourceRoot.
            if (sourceRoot != null && IsTransformDescendant(sourceRendererTransform, sourceRoot))
            {
                string sourcePath = GetTransformPath(sourceRoot, sourceRendererTransform);
                var pathMatch = targetRoot.Find(sourcePath);
                var pathRenderer = pathMatch == null ? null : pathMatch.GetComponent<T>();
                if (pathRenderer != null) return pathRenderer;
            }

            foreach (var candidate in targetRoot.GetComponentsInChildren<T>(true))
            {
                if (string.Equals(candidate.name, rendererName, StringComparison.Ordinal))
                    return candidate;
            }

            var candidates = targetRoot.GetComponentsInChildren<T>(true);
            return candidates.Length == 0 ? null : candidates[0];
        }

        /// <summary>
        /// Right is tested first, so a name containing both words yields right.
        /// </summary>
        private static string GetDualWeaponSide(Transform targetAnchor)
        {
            if (targetAnchor == null) return string.Empty;
            string name = targetAnchor.name;
            if (name.IndexOf("right", StringComparison.OrdinalIgnoreCase) >= 0) return "right";
            if (name.IndexOf("left", StringComparison.OrdinalIgnoreCase) >= 0) return "left";
            return string.Empty;
        }

        /// <summary>
        /// Starts at node itself, so a node counts as its own descendant.
        /// </summary>
        private static bool IsTransformDescendant(Transform node, Transform root)
        {
            for (var current = node; current != null; current = current.parent)
            {
                if (current == root) return true;
            }
            return false;
        }

        /// <summary>
        /// Places targetAnchor so its pose relative to targetAttach matches sourceAnchor's pose
        /// relative to sourceAttach, using world-space conversions so every scale and rotation in
        /// both chains counts. targetAnchor must be a direct child of targetDefault, because the
        /// results are written as local values in that frame.
        /// </summary>
        internal static void CopySourceAnchorBetweenAttachFrames(Transform sourceAttach, Transform sourceAnchor,
            Transform targetAttach, Transform targetDefault, Transform targetAnchor,
            bool matchAttachmentScale = false)
        {
            // Transform the source anchor's attachment-local point into the target attachment's
            // coordinate frame, then express it relative to the target frame.
            var sourceAttachmentLocal = sourceAttach.InverseTransformPoint(sourceAnchor.position);
            // E.g. an anchor 0.5 above sourceAttach at scale 1, mapped onto a targetAttach with
            // world scale 2, lands 1.0 above targetAttach in world units before being re-expressed
            // in targetDefault.
            var targetAttachmentPoint = targetAttach.TransformPoint(sourceAttachmentLocal);
            targetAnchor.localPosition = targetDefault.InverseTransformPoint(targetAttachmentPoint);

            var sourceAttachmentLocalRotation = Quaternion.Inverse(sourceAttach.rotation) * sourceAnchor.rotation;
            var targetRotation = targetAttach.rotation * sourceAttachmentLocalRotation;
            // The source rotation relative to its attach frame is re-applied on the target attach
            // frame, then made local to targetDefault.
            targetAnchor.localRotation = Quaternion.Inverse(targetDefault.rotation) * targetRotation;
            // By default the anchor keeps its own local scale. When requested, the
            // source anchor/frame scale ratio is applied relative to the target frame.
            if (matchAttachmentScale)
            {
                // E.g. source anchor world scale 0.5 over attach 1 gives 0.5; times target attach
                // 2 gives 1; divided by targetDefault's world scale 2 gives local scale 0.5.
                var sourceRelativeScale = DivideScale(sourceAnchor.lossyScale, sourceAttach.lossyScale);
                var mappedScale = Vector3.Scale(targetAttach.lossyScale, sourceRelativeScale);
                targetAnchor.localScale = DivideScale(mappedScale, targetDefault.lossyScale);
            }
            else
            {
                // Without scale matching, the source anchor's own local scale is copied unchanged.
                targetAnchor.localScale = sourceAnchor.localScale;
            }
        }

        /// <summary>
        /// Per-axis division in which a divisor within 0.0001 of zero leaves that axis of value
        /// undivided.
        /// </summary>
        private static Vector3 DivideScale(Vector3 value, Vector3 divisor)
        {
            return new Vector3(
                Mathf.Abs(divisor.x) < 0.0001f ? value.x : value.x / divisor.x,
                Mathf.Abs(divisor.y) < 0.0001f ? value.y : value.y / divisor.y,
                Mathf.Abs(divisor.z) < 0.0001f ? value.z : value.z / divisor.z);
        }

        /// <summary>
        /// Lazily yields the outermost descendants of root whose names contain swirl,
        /// case-insensitive, and that hold a particle system in themselves or below, inactive
        /// included. Root itself is never yielded, and a swirl node is skipped when an ancestor
        /// below root already matched. Order follows the depth-first order of
        /// GetComponentsInChildren.
        /// </summary>
        private static IEnumerable<Transform> FindSwirlBranches(Transform root)
        {
            if (root == null) yield break;
            foreach (var candidate in root.GetComponentsInChildren<Transform>(true))
            {
                if (candidate == root) continue;
                if (candidate.name.IndexOf("swirl", StringComparison.OrdinalIgnoreCase) < 0 ||
                    candidate.GetComponentInChildren<ParticleSystem>(true) == null) continue;
                bool hasSwirlAncestor = false;
                // The walk stops at root, so root's own name never counts as a swirl ancestor.
                for (var ancestor = candidate.parent; ancestor != null && ancestor != root; ancestor = ancestor.parent)
                {
                    if (ancestor.name.IndexOf("swirl", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        hasSwirlAncestor = true;
                        break;
                    }
                }
                if (!hasSwirlAncestor) yield return candidate;
            }
        }

        /// <summary>
        /// General path: copies every outermost swirl branch of the blood prefab under indexed
        /// anchors on the item's attach frame, with optional offsets, a single-branch pick and
        /// spacing compression. Returns the number of branches left on the item.
        /// </summary>
        internal static int AttachCharcoalBloodSwirls(CustomItem item, GameObject bloodPrefab, string weaponLabel,
            bool mapToDefaultAttachment = true, Vector3? targetLocalOffset = null,
            float spacingMultiplier = 1f, bool keepSingleSwirlNearestToClouds = false,
            Vector3? targetLocalRotationOffset = null, bool matchAttachmentScale = false)
        {
            if (item?.ItemDrop == null || bloodPrefab == null) return 0;

            var targetItemRoot = item.ItemDrop.transform;
            // Depth-first, case-insensitive search anywhere under the item, with the item root as
            // the last resort.
            var targetAttach = FindNamedTransform(targetItemRoot, "attach") ??
                FindNamedTransform(targetItemRoot, "attach_skin") ?? targetItemRoot;
            // Anchors are parented to targetDefault; targetAttach only supplies the mapping frame.
            var targetDefault = mapToDefaultAttachment
                ? FindNamedTransform(targetAttach, "default") ?? targetAttach
                : targetAttach;
            var swirlBranches = new List<Transform>();
            // Collected into a list so the empty case is reported before anything is created.
            foreach (var sourceBranch in FindSwirlBranches(bloodPrefab.transform)) swirlBranches.Add(sourceBranch);

            if (swirlBranches.Count == 0)
            {
                Debug.LogWarning($"[ZenveRen] Matching Blood prefab '{bloodPrefab.name}' was found, but no particle branch with 'swirl' in its hierarchy was found for {weaponLabel}.");
                return 0;
            }

            int mapped = 0;
            var swirlInstances = new List<Transform>();
            foreach (var sourceSwirls in swirlBranches)
            {
                var sourceAnchor = sourceSwirls.parent;
                if (sourceAnchor == null) continue;

                // Indexed by the copy count, so a repeated call with the same source order finds
                // and replaces each earlier anchor.
                string anchorName = $"Draumyx{weaponLabel}SwirlsAnchor_{mapped}";
                var existing = targetDefault.Find(anchorName);
                if (existing != null) UnityEngine.Object.DestroyImmediate(existing.gameObject);

                var anchor = new GameObject(anchorName);
                anchor.transform.SetParent(targetDefault, false);
                // The nearest ancestor, the branch itself included, named attach or attach_skin,
                // else the prefab root.
                var sourceAttachFrame = FindAncestorNamed(sourceSwirls, "attach") ??
                    FindAncestorNamed(sourceSwirls, "attach_skin") ?? bloodPrefab.transform;
                Debug.Log($"[ZenveRen] Mapping {weaponLabel} Blood Swirls source path '{GetTransformPath(bloodPrefab.transform, sourceSwirls)}' from frame '{GetTransformPath(bloodPrefab.transform, sourceAttachFrame)}'.");
                CopySourceAnchorBetweenAttachFrames(sourceAttachFrame, sourceAnchor, targetAttach, targetDefault, anchor.transform, matchAttachmentScale);
                if (matchAttachmentScale)
                {
                    Debug.Log($"[ZenveRen] Mapped {weaponLabel} Swirls effective scale from source parent: source={sourceAnchor.lossyScale}, targetFrame={targetDefault.lossyScale}, result={anchor.transform.localScale}.");
                }
                // Added in targetDefault space after the mapping.
                if (targetLocalOffset.HasValue) anchor.transform.localPosition += targetLocalOffset.Value;
                if (targetLocalRotationOffset.HasValue)
                    anchor.transform.localRotation = Quaternion.Euler(targetLocalRotationOffset.Value) *
                        anchor.transform.localRotation;

                var swirls = UnityEngine.Object.Instantiate(sourceSwirls.gameObject, anchor.transform, false);
                CopyTransform(sourceSwirls, swirls.transform);
                swirls.name = "Blood_Swirls";
                swirls.SetActive(true);
                // Gathered for the selection and spacing steps after the loop.
                swirlInstances.Add(swirls.transform);
                TintNidhoggSwirls(swirls, Color.black);

                int started = 0;
                foreach (var particleSystem in swirls.GetComponentsInChildren<ParticleSystem>(true))
                {
                    for (var node = particleSystem.transform; node != null && node != anchor.transform; node = node.parent)
                    {
                        if (!node.gameObject.activeSelf) node.gameObject.SetActive(true);
                    }
                    var emission = particleSystem.emission;
                    emission.enabled = true;
                    var renderer = particleSystem.GetComponent<ParticleSystemRenderer>();
                    if (renderer != null) renderer.enabled = true;
                    particleSystem.Play(true);
                    if (particleSystem.isPlaying) started++;
                }
                Debug.Log($"[ZenveRen] Started {started} particle system(s) in {weaponLabel} Blood Swirls branch '{sourceSwirls.name}'.");
                mapped++;
            }

            // Runs before spacing, so a single survivor is never compressed; the returned count
            // follows the survivors.
            if (keepSingleSwirlNearestToClouds)
            {
                KeepSingleSwirlNearestToClouds(swirlInstances, item.ItemDrop.transform, weaponLabel);
                mapped = swirlInstances.Count;
            }

            // Only multipliers strictly between 0 and 1 compress, and at least two copies are
            // needed.
            if (spacingMultiplier > 0f && spacingMultiplier < 1f && swirlInstances.Count > 1)
            {
                Vector3 center = Vector3.zero;
                foreach (var swirl in swirlInstances) center += targetDefault.InverseTransformPoint(swirl.position);
                center /= swirlInstances.Count;
                foreach (var swirl in swirlInstances)
                {
                    var local = targetDefault.InverseTransformPoint(swirl.position);
                    // Each copy moves toward the centroid in targetDefault space; e.g. copies at x
                    // −0.2 and 0.2 with multiplier 0.5 end at −0.1 and 0.1. The copies move, not
                    // their anchors.
                    swirl.position = targetDefault.TransformPoint(center + (local - center) * spacingMultiplier);
                }
                Debug.Log($"[ZenveRen] Compressed {weaponLabel} Blood Swirls spacing to x{spacingMultiplier:0.##} around the attachment midpoint.");
            }

            Debug.Log($"[ZenveRen] Added {mapped} charcoal {bloodPrefab.name} Swirls branch(es) to '{item.ItemDrop.name}'; target attach='{targetAttach.name}', target frame='{targetDefault.name}'.");
            return mapped;
        }

        /// <summary>
        /// Keeps only the copy closest to any Clouds or Shadows node on the item and destroys the
        /// others' anchors, removing them from the list the caller reads. With fewer than two
        /// copies or no such node, nothing changes.
        /// </summary>
        private static void KeepSingleSwirlNearestToClouds(List<Transform> swirlBranches, Transform itemRoot, string weaponLabel)
        {
            if (swirlBranches == null || swirlBranches.Count < 2 || itemRoot == null) return;

            var clouds = new List<Transform>();
            foreach (var candidate in itemRoot.GetComponentsInChildren<Transform>(true))
            {
                // A trailing (Clone), seven characters, is cut and trailing spaces trimmed, so
                // Clouds (Clone) compares as Clouds.
                string candidateName = candidate.name.EndsWith("(Clone)", StringComparison.OrdinalIgnoreCase)
                    ? candidate.name.Substring(0, candidate.name.Length - 7).TrimEnd()
                    : candidate.name;
                if (!string.Equals(candidateName, "Clouds", StringComparison.OrdinalIgnoreCase) &&
                    !string.Equals(candidateName, "Shadows", StringComparison.OrdinalIgnoreCase)) continue;
                // Only the outermost Clouds or Shadows nodes are candidates.
                if (!HasCloudsOrShadowsAncestor(candidate, itemRoot)) clouds.Add(candidate);
            }

            if (clouds.Count == 0)
            {
                Debug.LogWarning($"[ZenveRen] Could not select one {weaponLabel} Swirls branch: no Clouds/Shadows branch exists on the target item.");
                return;
            }

            Transform nearest = null;
            float nearestDistance = float.MaxValue;
            foreach (var swirl in swirlBranches)
            {
                foreach (var cloud in clouds)
                {
                    // Squared distances are enough for the comparison; a tie keeps the earlier
                    // copy because only a strictly smaller distance replaces it.
                    float distance = (swirl.position - cloud.position).sqrMagnitude;
                    if (distance < nearestDistance)
                    {
                        nearestDistance = distance;
                        nearest = swirl;
                    }
                }
            }
            if (nearest == null) return;

            int removed = 0;
            // Iterates over a copy because the loop removes entries from swirlBranches.
            foreach (var swirl in new List<Transform>(swirlBranches))
            {
                if (swirl == nearest) continue;
                // The anchor is destroyed together with its copy, leaving no empty anchor.
                var anchor = swirl.parent;
                if (anchor != null) UnityEngine.Object.DestroyImmediate(anchor.gameObject);
                swirlBranches.Remove(swirl);
                removed++;
            }
            Debug.Log($"[ZenveRen] Kept the {weaponLabel} Swirls branch nearest to Shadows (distance={Mathf.Sqrt(nearestDistance):0.###}); removed {removed} opposite branch(es).");
        }

        /// <summary>
        /// Checks ancestors strictly between node and root, with the same (Clone) stripping.
        /// </summary>
        private static bool HasCloudsOrShadowsAncestor(Transform node, Transform root)
        {
            for (var current = node.parent; current != null && current != root; current = current.parent)
            {
                string name = current.name.EndsWith("(Clone)", StringComparison.OrdinalIgnoreCase)
                    ? current.name.Substring(0, current.name.Length - 7).TrimEnd()
                    : current.name;
                if (string.Equals(name, "Clouds", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(name, "Shadows", StringComparison.OrdinalIgnoreCase)) return true;
            }
            return false;
        }

        /// <summary>
        /// Builds a slash-joined name path from just below root down to node; when root is not an
        /// ancestor the path runs to the top of the hierarchy. A null node yields &lt;missing&gt;.
        /// </summary>
        private static string GetTransformPath(Transform root, Transform node)
        {
            if (node == null) return "<missing>";
            string path = node.name;
            for (var parent = node.parent; parent != null && parent != root; parent = parent.parent)
                path = parent.name + "/" + path;
            return path;
        }

        /// <summary>
        /// Copies each outermost swirl branch of the dual-sword prefab onto the matching weapon
        /// frame of the item, keeping the source's active state and particle settings apart from
        /// the black start colour. Branches without a matching frame are logged and skipped.
        /// Returns the number copied.
        /// </summary>
        internal static int AttachCharcoalDualSwordBloodSwirls(CustomItem item, GameObject bloodDualPrefab)
        {
            if (item?.ItemDrop == null || bloodDualPrefab == null) return 0;

            int mapped = 0;
            foreach (var sourceBranch in FindSwirlBranches(bloodDualPrefab.transform))
            {
                var sourceBranchParent = sourceBranch.parent;
                if (sourceBranchParent == null ||
                    !TryFindDualSwordWeaponFrame(bloodDualPrefab.transform, item.ItemDrop.transform, sourceBranch, out var sourceFrame, out var targetFrame))
                {
                    Debug.LogWarning($"[ZenveRen] Could not map DualSwords Blood Swirls '{GetTransformPath(bloodDualPrefab.transform, sourceBranch)}' to a matching weapon frame on '{item.ItemDrop.name}'.");
                    continue;
                }

                string anchorName = "DraumyxBloodSwirls_" + mapped;
                // The anchor from an earlier run is looked up under the name it is given below.
                var existing = targetFrame.Find(anchorName + "Anchor");
                if (existing != null) UnityEngine.Object.DestroyImmediate(existing.gameObject);
                var anchor = new GameObject(anchorName + "Anchor");
                anchor.transform.SetParent(targetFrame, false);
                // The anchor gets the source parent's pose relative to the source frame, applied
                // locally under the target frame.
                CopyAnchorRelativeToFrame(sourceFrame, sourceBranchParent, anchor.transform);
                var swirls = UnityEngine.Object.Instantiate(sourceBranch.gameObject, anchor.transform, false);
                CopyTransform(sourceBranch, swirls.transform);
                // The copy takes the indexed name rather than a fixed one.
                swirls.name = anchorName;
                // No nodes are activated and Play is not called here.
                swirls.SetActive(sourceBranch.gameObject.activeSelf);
                TintNidhoggSwirls(swirls, Color.black);
                int systems = 0;
                foreach (var particleSystem in swirls.GetComponentsInChildren<ParticleSystem>(true)) systems++;
                Debug.Log($"[ZenveRen] Mapped DualSwords Blood Swirls '{GetTransformPath(bloodDualPrefab.transform, sourceBranch)}' to weapon frame '{GetTransformPath(item.ItemDrop.transform, targetFrame)}'; preserved source activation and settings for {systems} particle system(s).");
                mapped++;
            }

            Debug.Log($"[ZenveRen] Added {mapped} charcoal DualSwords Blood Swirls branch(es) to '{item.ItemDrop.name}'.");
            return mapped;
        }

        /// <summary>
        /// Finds the frame on the item matching the source branch: the direct child of sourceRoot
        /// containing the branch, then the same-named child of targetRoot. When that child is named
        /// attach or attach_skin, the two are the frames; otherwise the frame is the side root's
        /// child containing the branch, matched on the target by sibling index.
        /// </summary>
        private static bool TryFindDualSwordWeaponFrame(Transform sourceRoot, Transform targetRoot, Transform sourceSwirls,
            out Transform sourceFrame, out Transform targetFrame)
        {
            sourceFrame = null;
            targetFrame = null;
            var sourceSideRoot = sourceSwirls;
            // Climbs to the direct child of sourceRoot that contains the branch.
            while (sourceSideRoot.parent != null && sourceSideRoot.parent != sourceRoot)
                sourceSideRoot = sourceSideRoot.parent;
            // Fails when the branch is not under sourceRoot.
            if (sourceSideRoot.parent != sourceRoot) return false;

            var targetSideRoot = targetRoot.Find(sourceSideRoot.name);
            if (targetSideRoot == null) return false;
            // Exact, case-sensitive comparison.
            if (sourceSideRoot.name == "attach" || sourceSideRoot.name == "attach_skin")
            {
                sourceFrame = sourceSideRoot;
                targetFrame = targetSideRoot;
                return true;
            }

            sourceFrame = sourceSwirls;
            while (sourceFrame.parent != null && sourceFrame.parent != sourceSideRoot) sourceFrame = sourceFrame.parent;
            if (sourceFrame.parent != sourceSideRoot) return false;
            int siblingIndex = sourceFrame.GetSiblingIndex();
            // E.g. a branch under the second child of its side root needs a target side root with
            // at least two children, and then uses the target's second child.
            if (siblingIndex >= targetSideRoot.childCount) return false;
            targetFrame = targetSideRoot.GetChild(siblingIndex);
            return true;
        }

        /// <summary>
        /// Sets the target anchor's local pose to the source anchor's pose measured in the source
        /// frame; scale is the anchor's world scale over the frame's, an axis left undivided only
        /// when the frame scale is exactly zero.
        /// </summary>
        private static void CopyAnchorRelativeToFrame(Transform sourceFrame, Transform sourceAnchor, Transform targetAnchor)
        {
            targetAnchor.localPosition = sourceFrame.InverseTransformPoint(sourceAnchor.position);
            targetAnchor.localRotation = Quaternion.Inverse(sourceFrame.rotation) * sourceAnchor.rotation;
            var frameScale = sourceFrame.lossyScale;
            var anchorScale = sourceAnchor.lossyScale;
            targetAnchor.localScale = new Vector3(
                frameScale.x == 0f ? anchorScale.x : anchorScale.x / frameScale.x,
                frameScale.y == 0f ? anchorScale.y : anchorScale.y / frameScale.y,
                frameScale.z == 0f ? anchorScale.z : anchorScale.z / frameScale.z);
        }

        /// <summary>
        /// Depth-first search including root and inactive nodes, case-insensitive; the first match
        /// wins.
        /// </summary>
        private static Transform FindNamedTransform(Transform root, string name)
        {
            if (root == null) return null;
            foreach (var candidate in root.GetComponentsInChildren<Transform>(true))
            {
                if (string.Equals(candidate.name, name, StringComparison.OrdinalIgnoreCase)) return candidate;
            }
            return null;
        }

        /// <summary>
        /// Walks upward from node itself; the first match wins.
        /// </summary>
        private static Transform FindAncestorNamed(Transform node, string name)
        {
            for (var candidate = node; candidate != null; candidate = candidate.parent)
            {
                if (string.Equals(candidate.name, name, StringComparison.OrdinalIgnoreCase)) return candidate;
            }
            return null;
        }

        /// <summary>
        /// Uses the sword's default paths with the restricted options of the overload below.
        /// </summary>
        internal static int TintDraumyxWeaponGlow(CustomItem item)
            => TintDraumyxWeaponGlow(item, "attach/UpgraderGlow", "attach/default/Burny vfx");

        /// <summary>
        /// Upgrader particles and the weapon-wide fallback are both off, so only lights under the
        /// two paths are tinted.
        /// </summary>
        internal static int TintDraumyxWeaponGlow(CustomItem item, string upgraderGlowPath, string bladeGlowPath)
            => TintWeaponGlow(item, upgraderGlowPath, bladeGlowPath, GlowColor, allowWeaponWideFallback: false,
                tintUpgraderParticles: false);

        /// <summary>
        /// Sword form with the fallback on: upgrader particles are tinted, and when no particles or
        /// no lights are found there, the whole item is tinted outside cloud, shadow and swirl
        /// branches.
        /// </summary>
        internal static int TintDraumyxSwordGlow(CustomItem item)
            => TintWeaponGlow(item, "attach/UpgraderGlow", "attach/default/Burny vfx", GlowColor);

        /// <summary>
        /// Tints particles and lights under the two held glow branches of attach_skin, skipping any
        /// that are absent, and returns the total.
        /// </summary>
        internal static int TintDraumyxKnucklechainsGlow(CustomItem item)
        {
            if (item?.ItemDrop == null) return 0;
            // attach_skin is the visible held-in-hand mesh. It carries the
            // burning wrapper branch as well as the blade-tip branch under the
            // WolfClaw2.006 cap mesh. Tint them explicitly without changing the
            // attach/UpgraderGlow item-drop glow.
            var heldGlowPaths = new[]
            {
                "attach_skin/weapon/WolfClaw2.006/Burny vfx",
                "attach_skin/weapon/Burny vfx (1)"
            };
            int particleSystemsTinted = 0;
            int lightsTinted = 0;
            foreach (var heldGlowPath in heldGlowPaths)
            {
                // The lookup tolerates (Clone) suffixes on each segment.
                var glowBranch = FindTransformPath(item.ItemDrop.transform, heldGlowPath);
                if (glowBranch == null) continue;
                particleSystemsTinted += TintParticleBranch(glowBranch.gameObject, GlowColor);
                lightsTinted += TintLights(glowBranch, GlowColor);
            }
            Debug.Log($"[ZenveRen] Tinted Draumyx Knucklechains held glow branches: particles={particleSystemsTinted}, lights={lightsTinted}; left the dropped-item branch unchanged.");
            return particleSystemsTinted + lightsTinted;
        }

        /// <summary>
        /// Sets every light under the item, active or not, to GlowColor, with no branch exclusions;
        /// returns the count.
        /// </summary>
        internal static int TintDraumyxAllWeaponLights(CustomItem item)
        {
            if (item?.ItemDrop == null) return 0;
            int lightsTinted = 0;
            foreach (var light in item.ItemDrop.GetComponentsInChildren<Light>(true))
            {
                if (light == null) continue;
                light.color = GlowColor;
                lightsTinted++;
            }
            return lightsTinted;
        }

        /// <summary>
        /// Public form with the weapon-wide fallback on and upgrader particles tinted.
        /// </summary>
        internal static int TintWeaponGlow(CustomItem item, string upgraderGlowPath, string bladeGlowPath, Color tint)
            => TintWeaponGlow(item, upgraderGlowPath, bladeGlowPath, tint, allowWeaponWideFallback: true);

        /// <summary>
        /// Veydris form: only lights under the two paths change.
        /// </summary>
        internal static int TintVeydrisWeaponGlow(CustomItem item, string upgraderGlowPath, string bladeGlowPath, Color tint)
            => TintWeaponGlow(item, upgraderGlowPath, bladeGlowPath, tint, allowWeaponWideFallback: false,
                tintUpgraderParticles: false);

        /// <summary>
        /// Tints particles under the upgrader glow branch when asked and lights under both
        /// branches; particles under the blade branch are not touched. With the fallback, a zero
        /// particle count or zero light count is replaced by a weapon-wide tint that skips cloud,
        /// shadow and swirl branches. Returns particles plus lights tinted.
        /// </summary>
        private static int TintWeaponGlow(CustomItem item, string upgraderGlowPath, string bladeGlowPath, Color tint,
            bool allowWeaponWideFallback, bool tintUpgraderParticles = true)
        {
            if (item?.ItemDrop == null) return 0;

            // An empty upgrader path leaves that branch out.
            var upgraderGlow = string.IsNullOrEmpty(upgraderGlowPath)
                ? null : FindTransformPath(item.ItemDrop.transform, upgraderGlowPath);
            var bladeObject = FindTransformPath(item.ItemDrop.transform, bladeGlowPath);
            int particleSystemsTinted = upgraderGlow != null && tintUpgraderParticles
                ? TintParticleBranch(upgraderGlow.gameObject, tint) : 0;
            int lightsTinted = TintLights(upgraderGlow, tint) + TintLights(bladeObject, tint);
            // Particles and lights fall back independently of each other.
            if (allowWeaponWideFallback && particleSystemsTinted == 0)
                particleSystemsTinted = TintWeaponEffectParticles(item.ItemDrop.transform, tint);
            if (allowWeaponWideFallback && lightsTinted == 0)
                lightsTinted = TintWeaponEffectLights(item.ItemDrop.transform, tint);
            Debug.Log($"[ZenveRen] Tinted weapon glow on '{item.ItemDrop.name}' to {tint}: particles={particleSystemsTinted}, lights={lightsTinted}.");
            return particleSystemsTinted + lightsTinted;
        }

        /// <summary>
        /// Follows the slash-separated path one direct child at a time, accepting the plain name or
        /// the name with (Clone) appended; e.g. attach/UpgraderGlow also matches
        /// attach(Clone)/UpgraderGlow(Clone). Returns null on a missing root, an empty path or any
        /// missing segment.
        /// </summary>
        private static Transform FindTransformPath(Transform root, string path)
        {
            if (root == null || string.IsNullOrEmpty(path)) return null;
            var current = root;
            foreach (var segment in path.Split('/'))
            {
                var next = current.Find(segment);
                if (next == null) next = current.Find(segment + "(Clone)");
                if (next == null) return null;
                current = next;
            }
            return current;
        }

        private static int TintWeaponEffectParticles(Transform root, Color tint)
        {
            int tinted = 0;
            foreach (var particle in root.GetComponentsInChildren<ParticleSystem>(true))
            {
                // Skips a system when it or any ancestor, up to the top of the hierarchy, has
                // cloud, shadow or swirl in its name.
                if (IsShadowOrSwirlEffect(particle.transform)) continue;
                var main = particle.main;
                main.startColor = TintParticleGradient(main.startColor, tint);
                var colorOverLifetime = particle.colorOverLifetime;
                if (colorOverLifetime.enabled) colorOverLifetime.color = TintParticleGradient(colorOverLifetime.color, tint);
                var colorBySpeed = particle.colorBySpeed;
                if (colorBySpeed.enabled) colorBySpeed.color = TintParticleGradient(colorBySpeed.color, tint);
                tinted++;
            }
            return tinted;
        }

        private static int TintWeaponEffectLights(Transform root, Color tint)
        {
            int tinted = 0;
            foreach (var light in root.GetComponentsInChildren<Light>(true))
            {
                if (IsShadowOrSwirlEffect(light.transform)) continue;
                light.color = tint;
                tinted++;
            }
            return tinted;
        }

        /// <summary>
        /// Case-insensitive substring test on node and every ancestor.
        /// </summary>
        private static bool IsShadowOrSwirlEffect(Transform node)
        {
            for (var current = node; current != null; current = current.parent)
            {
                string name = current.name;
                if (name.IndexOf("cloud", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    name.IndexOf("shadow", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    name.IndexOf("swirl", StringComparison.OrdinalIgnoreCase) >= 0) return true;
            }
            return false;
        }

        /// <summary>
        /// Replaces the RGB of the start colour, and of the colour-over-lifetime and
        /// colour-by-speed modules where enabled, keeping every alpha; returns the number of
        /// systems.
        /// </summary>
        internal static int TintParticleBranch(GameObject branch, Color tint)
        {
            int tinted = 0;
            foreach (var particle in branch.GetComponentsInChildren<ParticleSystem>(true))
            {
                var main = particle.main;
                main.startColor = TintParticleGradient(main.startColor, tint);
                var colorOverLifetime = particle.colorOverLifetime;
                if (colorOverLifetime.enabled) colorOverLifetime.color = TintParticleGradient(colorOverLifetime.color, tint);
                var colorBySpeed = particle.colorBySpeed;
                if (colorBySpeed.enabled) colorBySpeed.color = TintParticleGradient(colorBySpeed.color, tint);
                tinted++;
            }
            return tinted;
        }

        /// <summary>
        /// Swaps each colour's RGB for the tint and keeps its alpha in every gradient mode; colour
        /// keys keep their times and alpha keys are reused unchanged.
        /// </summary>
        internal static ParticleSystem.MinMaxGradient TintParticleGradient(
            ParticleSystem.MinMaxGradient source, Color tint)
        {
            switch (source.mode)
            {
                case ParticleSystemGradientMode.TwoColors:
                    return new ParticleSystem.MinMaxGradient(
                        WithRgb(source.colorMin, tint), WithRgb(source.colorMax, tint));
                case ParticleSystemGradientMode.RandomColor:
                // RandomColor is rebuilt through the single-gradient constructor along with
                // Gradient.
                case ParticleSystemGradientMode.Gradient:
                    return new ParticleSystem.MinMaxGradient(TintGradient(source.gradient, tint));
                case ParticleSystemGradientMode.TwoGradients:
                    return new ParticleSystem.MinMaxGradient(
                        TintGradient(source.gradientMin, tint), TintGradient(source.gradientMax, tint));
                default:
                    // The remaining single-colour mode converts implicitly back to a constant
                    // gradient.
                    return WithRgb(source.color, tint);
            }
        }

        /// <summary>
        /// Like TintParticleGradient, but scales the tint by each colour's brightest channel, so
        /// dark keys stay dark.
        /// </summary>
        internal static ParticleSystem.MinMaxGradient TintParticleGradientPreservingIntensity(
            ParticleSystem.MinMaxGradient source, Color tint)
        {
            switch (source.mode)
            {
                case ParticleSystemGradientMode.TwoColors:
                    return new ParticleSystem.MinMaxGradient(
                        WithRgbPreservingIntensity(source.colorMin, tint),
                        WithRgbPreservingIntensity(source.colorMax, tint));
                case ParticleSystemGradientMode.RandomColor:
                case ParticleSystemGradientMode.Gradient:
                    return new ParticleSystem.MinMaxGradient(TintGradientPreservingIntensity(source.gradient, tint));
                case ParticleSystemGradientMode.TwoGradients:
                    return new ParticleSystem.MinMaxGradient(
                        TintGradientPreservingIntensity(source.gradientMin, tint),
                        TintGradientPreservingIntensity(source.gradientMax, tint));
                default:
                    return WithRgbPreservingIntensity(source.color, tint);
            }
        }

        private static Color WithRgbPreservingIntensity(Color source, Color tint)
        {
            // E.g. (0.8, 0.4, 0.2) has intensity 0.8, turning GlowColor (0.66, 0.44, 0.88) into
            // (0.528, 0.352, 0.704).
            float intensity = Mathf.Max(source.r, Mathf.Max(source.g, source.b));
            return new Color(tint.r * intensity, tint.g * intensity, tint.b * intensity, source.a);
        }

        /// <summary>
        /// Builds a new gradient from rewritten copies of the colour keys and the source's alpha
        /// keys.
        /// </summary>
        private static Gradient TintGradientPreservingIntensity(Gradient source, Color tint)
        {
            var tinted = new Gradient();
            var colorKeys = source.colorKeys;
            for (int i = 0; i < colorKeys.Length; i++)
                colorKeys[i].color = WithRgbPreservingIntensity(colorKeys[i].color, tint);
            tinted.SetKeys(colorKeys, source.alphaKeys);
            return tinted;
        }

        /// <summary>
        /// Builds a new gradient with the tint's RGB on every colour key, keeping key times and the
        /// source's alpha keys.
        /// </summary>
        private static Gradient TintGradient(Gradient source, Color tint)
        {
            var tinted = new Gradient();
            var colorKeys = source.colorKeys;
            for (int i = 0; i < colorKeys.Length; i++) colorKeys[i].color = WithRgb(colorKeys[i].color, tint);
            tinted.SetKeys(colorKeys, source.alphaKeys);
            return tinted;
        }


        /// <summary>
        /// A null branch returns 0; otherwise inactive lights are included in the count.
        /// </summary>
        private static int TintLights(Transform branch, Color tint)
        {
            if (branch == null) return 0;
            var lights = branch.GetComponentsInChildren<Light>(true);
            foreach (var light in lights) light.color = tint;
            return lights.Length;
        }

        /// <summary>
        /// Only the start colour changes: two-colour mode keeps two entries, both set to the tint
        /// with their own alpha, and every other mode collapses to one constant colour whose alpha
        /// comes from the source's colour field.
        /// </summary>
        private static void TintNidhoggSwirls(GameObject visual, Color tint)
        {
            // Retint the start colours of every particle system in the copied branch.
            foreach (var particleSystem in visual.GetComponentsInChildren<ParticleSystem>(true))
            {
                var main = particleSystem.main;
                var source = main.startColor;
                if (source.mode == ParticleSystemGradientMode.TwoColors)
                {
                    main.startColor = new ParticleSystem.MinMaxGradient(
                        WithRgb(source.colorMin, tint), WithRgb(source.colorMax, tint));
                }
                else
                {
                    main.startColor = WithRgb(source.color, tint);
                }
            }
        }

        /// <summary>
        /// Takes the tint's RGB and keeps the source alpha.
        /// </summary>
        private static Color WithRgb(Color source, Color tint)
        {
            return new Color(tint.r, tint.g, tint.b, source.a);
        }

        /// <summary>
        /// Local-transform placement used by the Nidhogg copy: composes the source chain attach,
        /// default, anchor from local values, reads the result as if it shared a parent frame with
        /// targetAttach, then unwinds targetAttach and targetDefault positions and rotations. Only
        /// sourceDefault's scale is applied; the attach scales and the target scales are not.
        /// </summary>
        internal static void CopySourceAnchorIntoTargetFrame(Transform sourceAttach, Transform sourceDefault, Transform sourceAnchor,
            Transform targetAttach, Transform targetDefault, Transform targetAnchor)
        {
            // Source local path: sourceAttach -> sourceDefault -> sourceAnchor.
            var sourceAttachPosition = sourceAttach.localPosition;
            var sourceAttachRotation = sourceAttach.localRotation;
            var sourceDefaultPosition = sourceDefault.localPosition;
            var sourceDefaultRotation = sourceDefault.localRotation;

            var sourceAnchorInDefaultPosition = Vector3.Scale(sourceDefault.localScale, sourceAnchor.localPosition);
            var sourceAnchorInAttachPosition = sourceDefaultPosition +
                sourceDefaultRotation * sourceAnchorInDefaultPosition;
            // E.g. source default scale 2, anchor at (0, 0.1, 0), default at (0, 0, 0.5), identity
            // rotations and attach at the origin give (0, 0.2, 0.5).
            var sourcePosition = sourceAttachPosition + sourceAttachRotation * sourceAnchorInAttachPosition;

            // Express the source position in the target attachment and target default local spaces.
            var targetDefaultRotation = targetDefault.localRotation;
            var toAttachLocal = Quaternion.Inverse(targetAttach.localRotation);
            var targetAttachInAttachPosition = toAttachLocal * (sourcePosition - targetAttach.localPosition);
            // Continuing the example, target attach at the origin and target default at (0, 0,
            // 0.3) with identity rotations put the anchor at (0, 0.2, 0.2).
            targetAnchor.localPosition = Quaternion.Inverse(targetDefaultRotation) * (targetAttachInAttachPosition - targetDefault.localPosition);

            var sourceRotation = sourceAttachRotation * sourceDefaultRotation * sourceAnchor.localRotation;
            var targetRotation = Quaternion.Inverse(targetDefaultRotation) * Quaternion.Inverse(targetAttach.localRotation) * sourceRotation;
            targetAnchor.localRotation = targetRotation;
            // The source default's scale is baked into the anchor, 2 × the anchor's scale in the
            // example.
            targetAnchor.localScale = Vector3.Scale(sourceDefault.localScale, sourceAnchor.localScale);
        }

        /// <summary>
        /// Replaces any same-named child of targetParent with a fresh clone of source, restores its
        /// name and local pose, recolours particles and lights by brightness, copies the source's
        /// active state and plays its particle systems.
        /// </summary>
        private static Transform ReplaceChild(Transform source, Transform targetParent, Color tint)
        {
            var existing = targetParent.Find(source.name);
            if (existing != null) UnityEngine.Object.DestroyImmediate(existing.gameObject);
            var clone = UnityEngine.Object.Instantiate(source.gameObject, targetParent, false);
            // Instantiate appends (Clone); restoring the name lets the next call's Find by source
            // name catch this copy.
            clone.name = source.name;
            CopyTransform(source, clone.transform);
            RecolorParticles(clone, tint);
            RecolorLights(clone, tint);
            clone.SetActive(source.gameObject.activeSelf);
            PlayParticles(clone);
            return clone.transform;
        }

        /// <summary>
        /// Reuses an existing direct child of that name before creating one.
        /// </summary>
        private static Transform GetOrCreateChild(Transform parent, string name)
        {
            var existing = parent.Find(name);
            if (existing != null) return existing;
            var child = new GameObject(name);
            child.transform.SetParent(parent, false);
            return child.transform;
        }

        /// <summary>
        /// Brightness-keeping recolour: the start colour becomes one constant colour derived from
        /// its colour field, while enabled lifetime and speed modules are rewritten key by key.
        /// </summary>
        private static void RecolorParticles(GameObject visual, Color tint)
        {
            foreach (var particleSystem in visual.GetComponentsInChildren<ParticleSystem>(true))
            {
                var main = particleSystem.main;
                main.startColor = Retint(main.startColor.color, tint);
                var colorOverLifetime = particleSystem.colorOverLifetime;
                if (colorOverLifetime.enabled) colorOverLifetime.color = Retint(colorOverLifetime.color, tint);
                var colorBySpeed = particleSystem.colorBySpeed;
                if (colorBySpeed.enabled) colorBySpeed.color = Retint(colorBySpeed.color, tint);
            }
        }

        private static ParticleSystem.MinMaxGradient Retint(ParticleSystem.MinMaxGradient source, Color tint)
        {
            var gradient = source.gradient;
            // Without a gradient, the constant colour is retinted instead.
            if (gradient == null) return new ParticleSystem.MinMaxGradient(Retint(source.color, tint));

            var keys = gradient.colorKeys;
            for (int i = 0; i < keys.Length; i++)
            {
                // The channel average scales the tint; e.g. key (0.9, 0.6, 0.3) averages 0.6 and
                // GlowColor becomes (0.396, 0.264, 0.528).
                float value = (keys[i].color.r + keys[i].color.g + keys[i].color.b) / 3f;
                keys[i].color = new Color(tint.r * value, tint.g * value, tint.b * value, keys[i].color.a);
            }
            // Keys are written back onto the gradient read from source, keeping its alpha keys.
            gradient.SetKeys(keys, gradient.alphaKeys);
            return new ParticleSystem.MinMaxGradient(gradient);
        }

        private static Color Retint(Color source, Color tint)
        {
            float value = (source.r + source.g + source.b) / 3f;
            return new Color(tint.r * value, tint.g * value, tint.b * value, source.a);
        }

        private static void RecolorLights(GameObject visual, Color tint)
        {
            // Overwrites every light colour, inactive lights included.
            foreach (var light in visual.GetComponentsInChildren<Light>(true)) light.color = tint;
        }

        private static void PlayParticles(GameObject visual)
        {
            // Calls Play(true) on every system, inactive ones included.
            foreach (var particleSystem in visual.GetComponentsInChildren<ParticleSystem>(true)) particleSystem.Play(true);
        }

        /// <summary>
        /// Copies local position, rotation and scale, so the result is relative to the target's own
        /// parent rather than to world placement.
        /// </summary>
        private static void CopyTransform(Transform source, Transform target)
        {
            target.localPosition = source.localPosition;
            target.localRotation = source.localRotation;
            target.localScale = source.localScale;
        }
    }
}
