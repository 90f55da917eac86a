/*
 * Defines a "Disoriented" status effect, registers it in the object database and attaches it as an
 * on-hit proc to item prefabs whose names end in one of two suffixes, with a configured chance.
 * While the effect runs, it cuts the afflicted character's outgoing damage and moves any non-boss
 * to the Players faction. It also writes an expiry time to the networked object so every client
 * can see the override. Harmony patches read that expiry to change the reported faction, hostility
 * checks, enemy health-bar checks and monster or animal wandering. The visuals come from copies of
 * the poison effects, a recolored Cold icon and a lavender point light.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace ZenveRen
{
    /// <summary>
    /// Static members hold the shared template and the borrowed visuals, which are built once.
    /// Instance fields hold per-application state that Setup sets and Stop undoes.
    /// </summary>
    internal sealed class DraumyxConfusionStatusEffect : StatusEffect
    {
        /// <summary>
        /// ConfusionStatusHash is derived from this name and is used for lookups in
        /// RefreshConfiguredSettings and IsConfusionActive, so it has to match the hash the
        /// template registers under.
        /// </summary>
        private const string EffectName = "ZenveRen_DraumyxConfusion";
        /// <summary>
        /// Both suffixes are matched case-sensitively with ordinal comparison against the end of
        /// each prefab name.
        /// </summary>
        private const string DraumyxSuffix = "_Draumyx";
        private const string ShadowsiphonSuffix = "_Shadowsiphon";
        private const float TickInterval = 1f;
        /// <summary>
        /// Used as the intensity of the light this effect creates and also as a multiplier on
        /// lights found inside borrowed effect instances.
        /// </summary>
        private const float ConfusionLightIntensity = 0.65f;
        private const float ConfusionLightRange = 3f;

        private static readonly int ConfusionStatusHash = EffectName.GetStableHashCode();
        private static readonly Color ConfusionLightColor = new Color(0.66f, 0.54f, 0.85f, 1f);
        /// <summary>
        /// ZDO key holding the override expiry as network-time ticks; zero (or any past time) means
        /// no override.
        /// </summary>
        private static readonly int DisorientedUntilKey = "ZenveRen_DraumyxConfusedUntil".GetStableHashCode();

        /// <summary>
        /// Built lazily by GetTemplate and kept for the life of the process.
        /// </summary>
        private static StatusEffect _template;
        /// <summary>
        /// Shared by every instance; stays null when the poison effect could not be found, which
        /// disables tick visuals.
        /// </summary>
        private static EffectList _poisonTickEffects;
        private static Sprite _disorientedIcon;
        /// <summary>
        /// Restored in Stop, but only when _changesFaction is true.
        /// </summary>
        private Character.Faction _originalFaction;
        private bool _changesFaction;
        private float _tickTimer;
        private GameObject _confusionLightObject;

        /// <summary>
        /// Returns the number of item prefabs that received the proc. It returns 0 for a null
        /// database or when another effect type already holds the hash. A configured chance of 25
        /// becomes 0.25, and 150 is clamped to 100 and becomes 1.
        /// </summary>
        internal static int RegisterWeaponProcs(ObjectDB objectDb)
        {
            if (objectDb == null)
            {
                return 0;
            }

            StatusEffect template = GetTemplate();
            int statusHash = template.NameHash();
            // Looking the hash up first means repeated calls on the same database reuse the
            // registered entry instead of adding a duplicate.
            StatusEffect registered = objectDb.GetStatusEffect(statusHash);
            if (registered == null)
            {
                objectDb.m_StatusEffects.Add(template);
                registered = template;
            }

            // Another effect type already owns the hash, so items would otherwise get a foreign
            // effect as their proc.
            if (!(registered is DraumyxConfusionStatusEffect))
            {
                UnityEngine.Debug.LogError(
                    "[ZenveRen] Disoriented status hash is already used by another status effect; Draumyx procs were not assigned.");
                return 0;
            }

            int assigned = 0;
            foreach (GameObject prefab in objectDb.m_items)
            {
                if (prefab == null)
                {
                    continue;
                }

                // A name can match at most one suffix, and the Draumyx chance is picked whenever
                // the Draumyx suffix matches.
                bool isDraumyx = prefab.name.EndsWith(DraumyxSuffix, StringComparison.Ordinal);
                bool isShadowsiphon = prefab.name.EndsWith(ShadowsiphonSuffix, StringComparison.Ordinal);
                if (!isDraumyx && !isShadowsiphon)
                {
                    continue;
                }

                ItemDrop itemDrop = prefab.GetComponent<ItemDrop>();
                if (itemDrop == null || itemDrop.m_itemData == null || itemDrop.m_itemData.m_shared == null)
                {
                    continue;
                }

                ItemDrop.ItemData.SharedData shared = itemDrop.m_itemData.m_shared;
                // Every matched item points at the same registered object, so
                // RefreshConfiguredSettings changes reach all of them.
                shared.m_attackStatusEffect = registered;
                shared.m_attackStatusEffectChance = Mathf.Clamp(
                    isDraumyx
                        ? ModConfig.DraumyxDisorientedProcChancePercent.Value
                        : ModConfig.ShadowsiphonDisorientedProcChancePercent.Value,
                    0f,
                    100f) / 100f;
                assigned++;
            }

            return assigned;
        }

        /// <summary>
        /// The tooltip and duration are captured from config at creation time; later config changes
        /// arrive through RefreshConfiguredSettings and ResetTime.
        /// </summary>
        private static StatusEffect GetTemplate()
        {
            if (_template == null)
            {
                DraumyxConfusionStatusEffect confusion = ScriptableObject.CreateInstance<DraumyxConfusionStatusEffect>();
                confusion.name = EffectName;
                confusion.m_name = "Disoriented";
                confusion.m_tooltip = GetTooltip();
                confusion.m_ttl = GetConfiguredDurationSeconds();
                confusion.m_icon = GetDisorientedIcon();
                // Reads the poison effect from ObjectDB.instance, not from the database passed to
                // RegisterWeaponProcs.
                SE_Poison poison = ObjectDB.instance == null ? null : ObjectDB.instance.GetStatusEffect(SEMan.s_statusEffectPoison) as SE_Poison;
                if (poison != null)
                {
                    // Copies are taken so later changes to these lists cannot alter the poison
                    // effect's own lists.
                    confusion.m_startEffects = CopyEffectList(poison.m_startEffects);
                    _poisonTickEffects = CopyEffectList(poison.m_tickEffect);
                }
                else
                {
                    UnityEngine.Debug.LogWarning(
                        "[ZenveRen] Poison status VFX were unavailable; Disoriented will run without its borrowed smoke visuals.");
                }

                // The template is cached even without poison visuals, so a missing poison effect
                // is not retried on later calls.
                _template = confusion;
            }

            return _template;
        }

        private static string GetTooltip()
        {
            // Invariant culture fixes the decimal separator. For example, 33.333 formats as
            // "33.33", 40 as "40", and -5 is clamped to "0".
            string damageReductionPercent = Mathf.Clamp(ModConfig.DisorientedDamageReductionPercent.Value, 0f, 100f)
                .ToString("0.##", CultureInfo.InvariantCulture);
            return $"Damage dealt is reduced by {damageReductionPercent}%. Creatures will wander or attack other creatures if able.";
        }

        private static float GetConfiguredDurationSeconds()
        {
            // A negative configured duration becomes 0 seconds.
            return Mathf.Max(0f, ModConfig.DisorientedDurationSeconds.Value);
        }

        /// <summary>
        /// Updates the already-registered effect in place and does nothing if the effect has not
        /// been registered yet.
        /// </summary>
        internal static void RefreshConfiguredSettings(ObjectDB objectDb)
        {
            if (objectDb == null)
            {
                return;
            }

            StatusEffect registered = objectDb.GetStatusEffect(ConfusionStatusHash);
            if (registered != null)
            {
                registered.m_tooltip = GetTooltip();
                registered.m_ttl = GetConfiguredDurationSeconds();
            }
        }

        /// <summary>
        /// A successful result is cached, but failures return null without caching, so the next
        /// call tries again.
        /// </summary>
        private static Sprite GetDisorientedIcon()
        {
            if (_disorientedIcon != null)
            {
                return _disorientedIcon;
            }

            StatusEffect coldEffect = ObjectDB.instance == null ? null : ObjectDB.instance.GetStatusEffect(SEMan.s_statusEffectCold);
            Sprite source = coldEffect == null ? null : coldEffect.m_icon;
            if (source == null || source.texture == null)
            {
                UnityEngine.Debug.LogWarning(
                    "[ZenveRen] Cold status icon was unavailable; Disoriented will have no icon.");
                return null;
            }

            try
            {
                // textureRect gives the sprite's pixel area inside its texture, which may be a
                // shared atlas.
                Rect rect = source.textureRect;
                Color32[] sourcePixels = ReadTexturePixels(source.texture);
                int x = Mathf.RoundToInt(rect.x);
                int y = Mathf.RoundToInt(rect.y);
                int width = Mathf.RoundToInt(rect.width);
                int height = Mathf.RoundToInt(rect.height);
                Color32[] recoloredPixels = new Color32[width * height];
                for (int row = 0; row < height; ++row)
                {
                    for (int column = 0; column < width; ++column)
                    {
                        // Pixels are read row by row from the full texture array. With rect x=10,
                        // y=20 and a texture 256 wide, row 0 column 0 reads index 20*256+10 =
                        // 5130.
                        Color32 sourcePixel = sourcePixels[(y + row) * source.texture.width + x + column];
                        recoloredPixels[row * width + column] = RecolorIconPixel(sourcePixel);
                    }
                }

                Texture2D texture = new Texture2D(width, height, TextureFormat.RGBA32, false, false)
                {
                    name = "ZenveRen_DisorientedIconTexture"
                };
                texture.SetPixels32(recoloredPixels);
                texture.Apply(false, false);
                // Sprite.Create takes a normalized pivot. A pivot of (32,32) in a 64x64 rect
                // becomes (0.5,0.5).
                Vector2 pivot = new Vector2(source.pivot.x / rect.width, source.pivot.y / rect.height);
                _disorientedIcon = Sprite.Create(
                    texture,
                    new Rect(0f, 0f, width, height),
                    pivot,
                    source.pixelsPerUnit,
                    0,
                    SpriteMeshType.FullRect,
                    source.border);
                _disorientedIcon.name = "ZenveRen_DisorientedIcon";
                return _disorientedIcon;
            }
            catch (Exception exception)
            {
                UnityEngine.Debug.LogWarning(
                    "[ZenveRen] Could not create the recolored Cold icon for Disoriented: " + exception.Message);
                return null;
            }
        }

        /// <summary>
        /// Transparent pixels and pixels that are neither blue nor pale pass through unchanged. The
        /// blue test runs before the pale test. For example, (60,90,200) counts as blue (200 &gt;
        /// 70.8, 200 &gt; 97.2, 200 &gt; 45) and becomes gray 60, since 200*0.3 = 60 is within
        /// [22,95].
        /// </summary>
        private static Color32 RecolorIconPixel(Color32 pixel)
        {
            if (pixel.a == 0)
            {
                return pixel;
            }

            int lowest = Mathf.Min(pixel.r, pixel.g, pixel.b);
            int highest = Mathf.Max(pixel.r, pixel.g, pixel.b);
            // Keep Cold's snowflake shading, but replace frost blue with Disoriented's pale neutral palette.
            bool containsBlue = pixel.b > pixel.r * 1.18f && pixel.b > pixel.g * 1.08f && pixel.b > 45;
            // A near-white pixel such as (200,210,220) has lowest 200 > 170 and spread 20 < 42.
            // Its highest value of 220 then yields lavender (158,134,189).
            bool isPaleHighlight = lowest > 170 && highest - lowest < 42;
            if (containsBlue)
            {
                byte value = (byte)Mathf.Clamp(Mathf.RoundToInt(highest * 0.3f), 22, 95);
                return new Color32(value, value, value, pixel.a);
            }

            if (isPaleHighlight)
            {
                float brightness = Mathf.Clamp01(highest / 255f);
                return new Color32(
                    (byte)(0.72f * brightness * 255f),
                    (byte)(0.61f * brightness * 255f),
                    (byte)(0.86f * brightness * 255f),
                    pixel.a);
            }

            return pixel;
        }

        /// <summary>
        /// Returns the pixels of the whole texture, not only the sprite's area. The GPU path blits
        /// into a temporary render texture, makes it active, and reads it back into a CPU texture.
        /// </summary>
        private static Color32[] ReadTexturePixels(Texture2D source)
        {
            if (source.isReadable)
            {
                try
                {
                    return source.GetPixels32();
                }
                catch (UnityException)
                {
                    // Some vanilla sprites still expose no readable CPU pixels. Fall back to the GPU render path.
                }
            }

            RenderTexture temporaryTexture = RenderTexture.GetTemporary(source.width, source.height, 0, RenderTextureFormat.ARGB32);
            // The active render texture is saved here so the finally block can restore it for
            // other rendering.
            RenderTexture previousTexture = RenderTexture.active;
            Texture2D readablePixels = null;
            try
            {
                Graphics.Blit(source, temporaryTexture);
                RenderTexture.active = temporaryTexture;
                readablePixels = new Texture2D(source.width, source.height, TextureFormat.RGBA32, false, false);
                readablePixels.ReadPixels(new Rect(0f, 0f, source.width, source.height), 0, 0, false);
                readablePixels.Apply(false, false);
                return readablePixels.GetPixels32();
            }
            finally
            {
                RenderTexture.active = previousTexture;
                RenderTexture.ReleaseTemporary(temporaryTexture);
                if (readablePixels != null)
                {
                    // The pixel array was already extracted, so the intermediate texture can be
                    // destroyed even on the success path.
                    UnityEngine.Object.Destroy(readablePixels);
                }
            }
        }

        /// <summary>
        /// Bosses keep their faction and have any stale synced override cleared. Every other
        /// character is switched to Players locally and gets a synced expiry. Afterwards, whatever
        /// start effect instances exist are tinted and the light is attached.
        /// </summary>
        public override void Setup(Character character)
        {
            // Captured before this method changes the faction, so Stop can put the value back.
            _originalFaction = character.m_faction;
            base.Setup(character);
            _changesFaction = _originalFaction != Character.Faction.Boss;
            if (_changesFaction)
            {
                character.m_faction = Character.Faction.Players;
                UpdateSyncedFactionOverride();
            }
            else
            {
                ClearSyncedFactionOverride();
            }

            TintEffectInstances(m_startEffectInstances);
            CreateConfusionLight(character);
        }

        /// <summary>
        /// Re-reads the configured duration on each reapplication and pushes the synced expiry out
        /// to now plus that duration.
        /// </summary>
        public override void ResetTime()
        {
            m_ttl = GetConfiguredDurationSeconds();
            base.ResetTime();
            UpdateSyncedFactionOverride();
        }

        /// <summary>
        /// For example, a 30% reduction gives a multiplier of 0.7, and a configured 150 is clamped
        /// to 100, which gives 0 damage.
        /// </summary>
        public override void ModifyAttack(Skills.SkillType skill, ref HitData hitData)
        {
            float damageMultiplier = 1f - Mathf.Clamp(ModConfig.DisorientedDamageReductionPercent.Value, 0f, 100f) / 100f;
            hitData.ApplyModifier(damageMultiplier);
        }

        /// <summary>
        /// Because _tickTimer starts at 0, the first update already spawns a smoke burst. After
        /// that, a new tinted burst appears each time a full TickInterval of dt has accumulated.
        /// </summary>
        public override void UpdateStatusEffect(float dt)
        {
            base.UpdateStatusEffect(dt);
            if (_poisonTickEffects == null || !_poisonTickEffects.HasEffects() || m_character == null)
            {
                return;
            }

            _tickTimer -= dt;
            if (_tickTimer > 0f)
            {
                return;
            }

            _tickTimer = TickInterval;
            TintEffectInstances(_poisonTickEffects.Create(m_character.transform.position, m_character.transform.rotation));
        }

        /// <summary>
        /// The synced value is cleared even for bosses, and the light is removed before the base
        /// stop logic runs.
        /// </summary>
        public override void Stop()
        {
            if (m_character != null)
            {
                if (_changesFaction)
                {
                    m_character.m_faction = _originalFaction;
                }

                ClearSyncedFactionOverride();
            }

            RemoveConfusionLight();
            base.Stop();
        }

        /// <summary>
        /// Any earlier light is removed first, so one application never owns two lights. The new
        /// light sits one unit above the character's origin and moves with it.
        /// </summary>
        private void CreateConfusionLight(Character character)
        {
            RemoveConfusionLight();
            if (character == null)
            {
                return;
            }

            _confusionLightObject = new GameObject("ZenveRen_DisorientedLight");
            Transform lightTransform = _confusionLightObject.transform;
            lightTransform.SetParent(character.transform, false);
            lightTransform.localPosition = Vector3.up;

            Light pointLight = _confusionLightObject.AddComponent<Light>();
            pointLight.type = LightType.Point;
            pointLight.color = ConfusionLightColor;
            pointLight.intensity = ConfusionLightIntensity;
            pointLight.range = ConfusionLightRange;
            pointLight.shadows = LightShadows.None;
        }

        private void RemoveConfusionLight()
        {
            if (_confusionLightObject != null)
            {
                UnityEngine.Object.Destroy(_confusionLightObject);
                _confusionLightObject = null;
            }
        }

        /// <summary>
        /// Only the owner of the networked object writes the value. The expiry is network time plus
        /// the configured duration (not the remaining ttl), in ticks, so 10 seconds adds
        /// 100,000,000 ticks.
        /// </summary>
        private void UpdateSyncedFactionOverride()
        {
            if (!_changesFaction || m_character == null || ZNet.instance == null)
            {
                return;
            }

            ZNetView view = m_character.GetComponent<ZNetView>();
            if (view != null && view.IsValid() && view.IsOwner())
            {
                long expiresAt = ZNet.instance.GetTime().AddSeconds(GetConfiguredDurationSeconds()).Ticks;
                view.GetZDO().Set(DisorientedUntilKey, expiresAt);
            }
        }

        /// <summary>
        /// Writing 0 makes IsFactionOverridden return false on every client that sees the update.
        /// </summary>
        private void ClearSyncedFactionOverride()
        {
            if (m_character == null)
            {
                return;
            }

            ZNetView view = m_character.GetComponent<ZNetView>();
            if (view != null && view.IsValid() && view.IsOwner())
            {
                view.GetZDO().Set(DisorientedUntilKey, 0L);
            }
        }

        /// <summary>
        /// Builds new EffectData objects that share prefab references; null entries stay null, and
        /// a null source yields an empty list.
        /// </summary>
        private static EffectList CopyEffectList(EffectList source)
        {
            EffectList copy = new EffectList();
            if (source?.m_effectPrefabs == null)
            {
                return copy;
            }

            copy.m_effectPrefabs = new EffectList.EffectData[source.m_effectPrefabs.Length];
            for (int index = 0; index < source.m_effectPrefabs.Length; ++index)
            {
                EffectList.EffectData original = source.m_effectPrefabs[index];
                if (original == null)
                {
                    continue;
                }

                copy.m_effectPrefabs[index] = new EffectList.EffectData
                {
                    m_prefab = original.m_prefab,
                    m_enabled = original.m_enabled,
                    m_variant = original.m_variant,
                    m_attach = original.m_attach,
                    m_follow = original.m_follow,
                    m_inheritParentRotation = original.m_inheritParentRotation,
                    m_inheritParentScale = original.m_inheritParentScale,
                    m_multiplyParentVisualScale = original.m_multiplyParentVisualScale,
                    m_randomRotation = original.m_randomRotation,
                    m_scale = original.m_scale,
                    m_childTransform = original.m_childTransform
                };
            }

            return copy;
        }

        /// <summary>
        /// Includes inactive children. Renderer.materials yields per-renderer material instances,
        /// so the tint does not reach the shared materials of other objects.
        /// </summary>
        private static void TintEffectInstances(GameObject[] roots)
        {
            if (roots == null)
            {
                return;
            }

            foreach (GameObject root in roots)
            {
                if (root == null)
                {
                    continue;
                }

                foreach (ParticleSystem particleSystem in root.GetComponentsInChildren<ParticleSystem>(true))
                {
                    ParticleSystem.MainModule main = particleSystem.main;
                    main.startColor = TintGradient(main.startColor);

                    ParticleSystem.ColorOverLifetimeModule colorOverLifetime = particleSystem.colorOverLifetime;
                    if (colorOverLifetime.enabled)
                    {
                        colorOverLifetime.color = TintGradient(colorOverLifetime.color);
                    }

                    ParticleSystem.ColorBySpeedModule colorBySpeed = particleSystem.colorBySpeed;
                    if (colorBySpeed.enabled)
                    {
                        colorBySpeed.color = TintGradient(colorBySpeed.color);
                    }
                }

                foreach (Renderer renderer in root.GetComponentsInChildren<Renderer>(true))
                {
                    foreach (Material material in renderer.materials)
                    {
                        if (material == null)
                        {
                            continue;
                        }

                        TintMaterialColor(material, "_Color");
                        TintMaterialColor(material, "_TintColor");
                        TintMaterialColor(material, "_EmissionColor");
                    }
                }

                foreach (Light light in root.GetComponentsInChildren<Light>(true))
                {
                    light.color = LavenderTint(light.color);
                    // The multiplication applies once per call, and each call here receives
                    // freshly created instances.
                    light.intensity *= ConfusionLightIntensity;
                }
            }
        }

        /// <summary>
        /// Green-dominant colors become lavender scaled by their brightness, clamped to [0.35,1].
        /// For example, (0.2,0.8,0.3) gives (0.488,0.384,0.624). Every other color becomes a dim
        /// gray, so white turns into (0.322,0.308,0.35). Alpha is kept in both cases.
        /// </summary>
        private static Color TintColor(Color source)
        {
            if (source.g > source.r * 1.12f && source.g > source.b * 1.08f)
            {
                float greenMask = Mathf.Clamp(Mathf.Max(source.r, source.g, source.b), 0.35f, 1f);
                Color lavender = new Color(0.61f, 0.48f, 0.78f, source.a);
                return new Color(lavender.r * greenMask, lavender.g * greenMask, lavender.b * greenMask, source.a);
            }

            float brightness = Mathf.Max(source.r, source.g, source.b) * 0.35f;
            return new Color(brightness * 0.92f, brightness * 0.88f, brightness, source.a);
        }

        /// <summary>
        /// Properties the shader does not have are skipped, because reading them would not yield a
        /// meaningful color.
        /// </summary>
        private static void TintMaterialColor(Material material, string property)
        {
            if (material.HasProperty(property))
            {
                material.SetColor(property, TintColor(material.GetColor(property)));
            }
        }

        /// <summary>
        /// Rebuilds the gradient in the same mode with tinted colors, and returns any other mode
        /// unchanged.
        /// </summary>
        private static ParticleSystem.MinMaxGradient TintGradient(ParticleSystem.MinMaxGradient source)
        {
            switch (source.mode)
            {
                case ParticleSystemGradientMode.Color:
                    return new ParticleSystem.MinMaxGradient(TintColor(source.color));
                case ParticleSystemGradientMode.TwoColors:
                    return new ParticleSystem.MinMaxGradient(TintColor(source.colorMin), TintColor(source.colorMax));
                case ParticleSystemGradientMode.Gradient:
                    return new ParticleSystem.MinMaxGradient(TintGradient(source.gradient));
                case ParticleSystemGradientMode.TwoGradients:
                    return new ParticleSystem.MinMaxGradient(
                        TintGradient(source.gradientMin),
                        TintGradient(source.gradientMax));
                // RandomColor samples from its single gradient, so only that gradient is tinted;
                // the gradient constructor sets Gradient mode, so RandomColor is set back.
                case ParticleSystemGradientMode.RandomColor:
                    return new ParticleSystem.MinMaxGradient(TintGradient(source.gradient)) { mode = ParticleSystemGradientMode.RandomColor };
                default:
                    return source;
            }
        }

        /// <summary>
        /// colorKeys returns a copy, so a new Gradient is built from the tinted keys; the alpha
        /// keys are reused as they are.
        /// </summary>
        private static Gradient TintGradient(Gradient source)
        {
            GradientColorKey[] colorKeys = source.colorKeys;
            for (int index = 0; index < colorKeys.Length; ++index)
            {
                colorKeys[index].color = TintColor(colorKeys[index].color);
            }

            Gradient tinted = new Gradient();
            tinted.SetKeys(colorKeys, source.alphaKeys);
            return tinted;
        }

        /// <summary>
        /// Ignores the source RGB entirely and keeps only its alpha.
        /// </summary>
        private static Color LavenderTint(Color source)
        {
            return new Color(0.56f, 0.43f, 0.72f, source.a);
        }

        /// <summary>
        /// Works on any client with a valid networked object, not only the owner. Reading m_faction
        /// rather than GetFaction matters here: the GetFaction postfix calls this method, so going
        /// through GetFaction would recurse.
        /// </summary>
        internal static bool IsFactionOverridden(Character character)
        {
            if (character == null || character.m_faction == Character.Faction.Boss || ZNet.instance == null)
            {
                return false;
            }

            ZNetView view = character.GetComponent<ZNetView>();
            if (view == null || !view.IsValid())
            {
                return false;
            }

            long expiresAt = view.GetZDO().GetLong(DisorientedUntilKey, 0L);
            // A stored value of 0 is never later than the current network time, so a cleared
            // override reads as false.
            return expiresAt > ZNet.instance.GetTime().Ticks;
        }

        /// <summary>
        /// Checks the local status-effect manager rather than the synced expiry, so this result can
        /// differ from IsFactionOverridden on other clients.
        /// </summary>
        internal static bool IsConfusionActive(Character character)
        {
            return character != null
                && character.GetSEMan() != null
                && character.GetSEMan().HaveStatusEffect(ConfusionStatusHash);
        }
    }

    /// <summary>
    /// Whenever the synced expiry lies in the future, the character reports Players as its faction,
    /// whatever its stored faction is.
    /// </summary>
    [HarmonyPatch(typeof(Character), nameof(Character.GetFaction))]
    internal static class DraumyxConfusionFactionPatch
    {
        [HarmonyPostfix]
        private static void Postfix(Character __instance, ref Character.Faction __result)
        {
            if (DraumyxConfusionStatusEffect.IsFactionOverridden(__instance))
            {
                __result = Character.Faction.Players;
            }
        }
    }

    /// <summary>
    /// Keeps a player hostile toward an overridden non-player creature, even though that creature
    /// now reports the Players faction.
    /// </summary>
    [HarmonyPatch(typeof(BaseAI), nameof(BaseAI.IsEnemy), typeof(Character), typeof(Character))]
    internal static class DraumyxConfusionPlayerTargetPatch
    {
        [HarmonyPostfix]
        private static void Postfix(Character a, Character b, ref bool __result)
        {
            if (a is Player
                && b != null
                && !b.IsPlayer()
                && DraumyxConfusionStatusEffect.IsFactionOverridden(b))
            {
                __result = true;
            }
        }
    }

    /// <summary>
    /// Redirects the hostility check in EnemyHud.UpdateHuds to IsEnemyForHealthBar.
    /// </summary>
    [HarmonyPatch(typeof(EnemyHud), "UpdateHuds")]
    internal static class DraumyxConfusionFriendlyHealthBarPatch
    {
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            MethodInfo originalCheck = AccessTools.Method(typeof(BaseAI), nameof(BaseAI.IsEnemy), new[] { typeof(Character), typeof(Character) });
            MethodInfo replacementCheck = AccessTools.Method(typeof(DraumyxConfusionFriendlyHealthBarPatch), nameof(IsEnemyForHealthBar));
            List<CodeInstruction> output = new List<CodeInstruction>();
            int replacements = 0;
            foreach (CodeInstruction instruction in instructions)
            {
                // The replacement is static with the same parameters and return type, so the
                // evaluation stack is unchanged.
                if (originalCheck != null && instruction.Calls(originalCheck))
                {
                    // The copy constructor keeps labels and exception blocks, so branches that
                    // targeted the original call still land on the replacement.
                    CodeInstruction replacement = new CodeInstruction(instruction);
                    replacement.opcode = OpCodes.Call;
                    replacement.operand = replacementCheck;
                    output.Add(replacement);
                    replacements++;
                }
                else
                {
                    output.Add(instruction);
                }
            }

            // A count other than 1 means the HUD method's shape differs from what the patch
            // expects; the patched code is still returned.
            if (replacements != 1)
            {
                UnityEngine.Debug.LogWarning(
                    $"[ZenveRen] Disoriented friendly health-bar patch found {replacements} EnemyHud faction check(s); expected 1.");
            }

            return output;
        }

        /// <summary>
        /// Overridden creatures count as non-enemies for a player here; every other pair falls back
        /// to the normal check.
        /// </summary>
        private static bool IsEnemyForHealthBar(Character player, Character target)
        {
            if (player is Player
                && target != null
                && !target.IsPlayer()
                && DraumyxConfusionStatusEffect.IsFactionOverridden(target))
            {
                return false;
            }

            return BaseAI.IsEnemy(player, target);
        }
    }

    /// <summary>
    /// Stores the AI's original wander and patrol settings in the ZDO while it is overridden and
    /// restores them afterwards. Only the owner does this, so the saved state lives on the
    /// networked object rather than in process memory.
    /// </summary>
    internal static class DraumyxConfusionWanderController
    {
        private static readonly int StateKey = "ZenveRen_ConfusionWanderState".GetStableHashCode();
        private static readonly int OriginalRangeKey = "ZenveRen_ConfusionOriginalRange".GetStableHashCode();
        private static readonly int OriginalPatrolKey = "ZenveRen_ConfusionOriginalPatrol".GetStableHashCode();
        private static readonly int OriginalPatrolPointKey = "ZenveRen_ConfusionOriginalPatrolPoint".GetStableHashCode();
        private static readonly int OriginalFollowKey = "ZenveRen_ConfusionOriginalFollow".GetStableHashCode();
        private static readonly int TemporaryPatrolPointKey = "ZenveRen_ConfusionTemporaryPatrolPoint".GetStableHashCode();
        private static readonly MethodInfo SetPatrolPointAtPosition =
            AccessTools.Method(typeof(BaseAI), nameof(BaseAI.SetPatrolPoint), new[] { typeof(Vector3) });

        /// <summary>
        /// Returns true only when the override is active and was applied on this update; the
        /// AnimalAI patch relies on this result.
        /// </summary>
        internal static bool Update(BaseAI ai, bool aiUpdated)
        {
            if (!aiUpdated)
            {
                return false;
            }

            Character character = ai.GetComponent<Character>();
            ZNetView view = character == null ? null : character.GetComponent<ZNetView>();
            if (view == null || !view.IsValid() || !view.IsOwner())
            {
                return false;
            }

            ZDO zdo = view.GetZDO();
            if (DraumyxConfusionStatusEffect.IsFactionOverridden(character))
            {
                Apply(ai, zdo);
                return true;
            }

            Restore(ai, zdo);
            return false;
        }

        private static void Apply(BaseAI ai, ZDO zdo)
        {
            // The originals are captured once per confusion episode, guarded by StateKey. Later
            // updates only reapply the range.
            if (!zdo.GetBool(StateKey, false))
            {
                zdo.Set(OriginalRangeKey, ai.m_randomMoveRange);
                zdo.Set(OriginalPatrolKey, zdo.GetBool(ZDOVars.s_patrol, false));
                zdo.Set(OriginalPatrolPointKey, zdo.GetVec3(ZDOVars.s_patrolPoint, ai.transform.position));
                zdo.Set(OriginalFollowKey, zdo.GetString(ZDOVars.s_follow, ""));
                // This position is what Restore compares against to detect whether gameplay moved
                // the patrol point.
                zdo.Set(TemporaryPatrolPointKey, ai.transform.position);
                zdo.Set(StateKey, true);
                ai.SetPatrolPoint();
            }

            // Applied on every update, so config changes take effect during an episode; negative
            // values become 0.
            ai.m_randomMoveRange = Mathf.Max(0f, ModConfig.DisorientedWanderRangeMeters.Value);
        }

        /// <summary>
        /// The range is always restored, while the patrol and follow state are restored only if
        /// nothing changed them during the episode.
        /// </summary>
        private static void Restore(BaseAI ai, ZDO zdo)
        {
            if (!zdo.GetBool(StateKey, false))
            {
                return;
            }

            ai.m_randomMoveRange = zdo.GetFloat(OriginalRangeKey, ai.m_randomMoveRange);
            bool followChanged = zdo.GetString(ZDOVars.s_follow, "") != zdo.GetString(OriginalFollowKey, "");
            // A cleared patrol flag counts as changed. Otherwise, the threshold 0.04 is a squared
            // distance (0.2 m): a point moved 0.3 m gives 0.09 and is kept as gameplay set it.
            bool patrolPointChanged = !zdo.GetBool(ZDOVars.s_patrol, false)
                || (zdo.GetVec3(ZDOVars.s_patrolPoint, ai.transform.position)
                    - zdo.GetVec3(TemporaryPatrolPointKey, ai.transform.position)).sqrMagnitude > 0.04f;
            // If gameplay changed the point or follow state while confused, preserve those changes.
            if (!followChanged && !patrolPointChanged)
            {
                if (zdo.GetBool(OriginalPatrolKey, false))
                {
                    RestorePatrolPoint(ai, zdo.GetVec3(OriginalPatrolPointKey, ai.transform.position));
                }
                else
                {
                    ai.ResetPatrolPoint();
                }
            }

            zdo.Set(StateKey, false);
        }

        /// <summary>
        /// Uses the Vector3 overload of SetPatrolPoint when reflection finds it; otherwise it falls
        /// back to the parameterless call.
        /// </summary>
        private static void RestorePatrolPoint(BaseAI ai, Vector3 point)
        {
            if (SetPatrolPointAtPosition != null)
            {
                SetPatrolPointAtPosition.Invoke(ai, new object[] { point });
                return;
            }

            ai.SetPatrolPoint();
        }
    }

    /// <summary>
    /// Passes on whether the vanilla update ran, because the controller does nothing when it did
    /// not.
    /// </summary>
    [HarmonyPatch(typeof(MonsterAI), nameof(MonsterAI.UpdateAI), new[] { typeof(float) })]
    internal static class DraumyxConfusionMonsterAIWanderPatch
    {
        [HarmonyPostfix]
        private static void Postfix(MonsterAI __instance, bool __result)
        {
            DraumyxConfusionWanderController.Update(__instance, __result);
        }
    }

    [HarmonyPatch(typeof(AnimalAI), nameof(AnimalAI.UpdateAI), new[] { typeof(float) })]
    internal static class DraumyxConfusionAnimalAIWanderPatch
    {
        // Any of these reflected fields can be null, and the code below checks for that before
        // use.
        private static readonly FieldInfo TargetField = AccessTools.Field(typeof(AnimalAI), "m_target");
        private static readonly FieldInfo NearFireTimeField = AccessTools.Field(typeof(BaseAI), "m_nearFireTime");
        private static readonly FieldInfo NearFireAreaField = AccessTools.Field(typeof(BaseAI), "m_nearFireArea");

        [HarmonyPostfix]
        private static void Postfix(AnimalAI __instance, bool __result)
        {
            // Target clearing is skipped when the override is inactive or the animal is fleeing
            // fire.
            if (!DraumyxConfusionWanderController.Update(__instance, __result) || IsAvoidingFire(__instance))
            {
                return;
            }

            Character target = TargetField == null ? null : TargetField.GetValue(__instance) as Character;
            // Drops a target that is dead or no longer counts as an enemy under the overridden
            // faction. TargetField cannot be null here, because a null field always yields a null
            // target.
            if (target != null && (target.IsDead() || !__instance.IsEnemy(target)))
            {
                TargetField.SetValue(__instance, null);
            }
        }

        // Counts as avoiding fire only if the animal fears fire, a fire area is recorded, and less
        // than 6 seconds have passed since the near-fire time. If a field is missing, the result
        // is false.
        private static bool IsAvoidingFire(AnimalAI ai)
        {
            if (!ai.m_afraidOfFire
                || NearFireTimeField == null
                || NearFireAreaField == null)
            {
                return false;
            }

            float nearFireTime = (float)NearFireTimeField.GetValue(ai);
            return (NearFireAreaField.GetValue(ai) as EffectArea) != null
                && Time.time - nearFireTime < 6f;
        }
    }
}
