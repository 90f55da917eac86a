/*
 * Adds a new item, Shadowsiphon Essence, by cloning the Frostfire Essence orb, giving it a name, a
 * description and icons, restyling its ground visuals, registering it with Jotunn's item manager
 * and adding a 50% drop to the Fallen Warrior. Register drives the flow and stops with a warning
 * if the source orb, the warrior or a needed component is missing. ShadowsiphonEssenceVisual edits
 * the cloned hierarchy under attach: it swaps in a flame-stripped copy of Frostfire's Burny vfx
 * branch, darkens the orb mesh, and grafts cloud, swirl and spore particle branches copied from
 * other prefabs. SolrythIconAssets turns embedded PNG files into sprites and caches each one by
 * folder and file name.
 */
using BepInEx.Logging;
using HarmonyLib;
using System;
using System.Linq;
using System.Reflection;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace ZenveRen
{
    /// <summary>
    /// Register runs each step in order and returns at the first failure, so a later step never
    /// runs against a half-built item. Calling it twice is harmless because the duplicate check
    /// stops the second call before any cloning.
    /// </summary>
    internal static class ShadowsiphonEssenceRegistrar
    {
        /// <summary>
        /// Name of the cloned prefab. AddWarriorDrop also matches existing drop entries against it,
        /// so it never adds a second entry.
        /// </summary>
        internal const string PrefabName = "OrbShadowSiphon";
        private const string FallenWarriorPrefab = "FallenWarrior";
        /// <summary>
        /// Chance written into the warrior's drop entry as a fraction, so 0.5 means one roll in
        /// two.
        /// </summary>
        private const float DropChance = 0.5f;

        internal static void Register(ManualLogSource logger)
        {
            var frostfireOrb = PrefabManager.Instance.GetPrefab("OrbFrostFire");
            var warrior = PrefabManager.Instance.GetPrefab(FallenWarriorPrefab);
            if (frostfireOrb == null || warrior == null)
            {
                logger.LogWarning("Could not register Shadowsiphon Essence: Frostfire Essence or Fallen Warrior prefab is unavailable.");
                return;
            }

            // Both Jotunn's custom item registry and the prefab table are checked, so a clone left
            // by an earlier run is found even if it was never added as a custom item.
            if (CustomItem.IsCustomItem(PrefabName) || PrefabManager.Instance.GetPrefab(PrefabName) != null)
            {
                logger.LogInfo("Skipping duplicate item " + PrefabName + ".");
                return;
            }

            // The source ItemDrop is read before cloning because its icons are the base for the
            // new icon set.
            var sourceDrop = frostfireOrb.GetComponent<ItemDrop>();
            if (sourceDrop == null)
            {
                logger.LogWarning("Could not register Shadowsiphon Essence: Frostfire Essence has no ItemDrop component.");
                return;
            }

            // CreateClonedPrefab copies the whole Frostfire hierarchy, including the ItemDrop and
            // the attach/default visuals that ShadowsiphonEssenceVisual edits later.
            var prefab = PrefabManager.Instance.CreateClonedPrefab(PrefabName, frostfireOrb);
            var itemDrop = prefab == null ? null : prefab.GetComponent<ItemDrop>();
            if (itemDrop == null)
            {
                logger.LogWarning("Could not clone the Frostfire Essence prefab for Shadowsiphon Essence.");
                return;
            }
            // Sets the clone's own ItemData drop prefab to the clone itself, so the item's data
            // refers to the new prefab rather than to whatever the copy carried.
            itemDrop.m_itemData.m_dropPrefab = prefab;

            // The black gemstone is optional: when it or its ItemDrop is missing, null is passed
            // as the second icon source.
            var blackGemstone = PrefabManager.Instance.GetPrefab("AncientGemstoneBlack");
            var blackGemDrop = blackGemstone == null ? null : blackGemstone.GetComponent<ItemDrop>();
            var essenceIcons = ShadowsiphonEssenceIcon.CreatePurpleBlackCopies(sourceDrop.m_itemData.m_shared.m_icons, blackGemDrop == null ? null : blackGemDrop.m_itemData.m_shared.m_icons, logger);
            var config = new ItemConfig
            {
                Name = "Shadowsiphon Essence",
                Description = "It feeds on life itself, and it hungers...",
                Icons = essenceIcons
            };

            // The visuals are applied to the CustomItem before AddItem is called.
            var item = new CustomItem(prefab, true, config);
            ShadowsiphonEssenceVisual.Apply(
                item,
                frostfireOrb,
                PrefabManager.Instance.GetPrefab("OrbThunderBlood"),
                PrefabManager.Instance.GetPrefab("FistGold_Draumyx"),
                PrefabManager.Instance.GetPrefab("FistGold_Veydris"),
                logger);

            // If registration fails, the drop is never added, so the warrior can't reference an
            // item the manager rejected.
            if (!ItemManager.Instance.AddItem(item))
            {
                logger.LogWarning("Could not register Shadowsiphon Essence with the item manager.");
                return;
            }

            // item.ItemDrop.gameObject is the registered clone, so the drop list refers to the
            // same object the item manager holds.
            if (AddWarriorDrop(warrior, item.ItemDrop.gameObject, logger))
            {
                logger.LogInfo("Registered Shadowsiphon Essence; Fallen Warrior drop chance is 50% per summon.");
            }
        }

        /// <summary>
        /// Returns true when the essence is in the drop list, whether it was already there or has
        /// just been added. It returns false only when the warrior has no CharacterDrop.
        /// </summary>
        private static bool AddWarriorDrop(GameObject warrior, GameObject essence, ManualLogSource logger)
        {
            var characterDrop = warrior.GetComponent<CharacterDrop>();
            if (characterDrop == null)
            {
                logger.LogWarning("Could not add Shadowsiphon Essence: Fallen Warrior has no CharacterDrop component.");
                return false;
            }
            // Matching is by prefab name, so an entry added by an earlier run, or any object with
            // the same name, counts as present and no duplicate is added.
            foreach (var drop in characterDrop.m_drops)
            {
                if (drop.m_prefab != null && drop.m_prefab.name == PrefabName)
                {
                    return true;
                }
            }
            // Exactly one essence per successful roll: the minimum and maximum are both 1, and
            // DropChance is the roll.
            characterDrop.m_drops.Add(new CharacterDrop.Drop
            {
                m_prefab = essence,
                m_amountMin = 1,
                m_amountMax = 1,
                m_chance = DropChance
            });
            return true;
        }
    }

    /// <summary>
    /// All edits go to the cloned item's own children. The Frostfire, Thunderblood and fist prefabs
    /// are passed in only as sources to copy branches from.
    /// </summary>
    internal static class ShadowsiphonEssenceVisual
    {
        private static readonly Color Charcoal = new Color(0.20f, 0.20f, 0.22f, 1f);
        private static readonly Color OrbBlack = new Color(0.075f, 0.070f, 0.085f, 1f);
        private static readonly Color OrbEmission = new Color(0.015f, 0.014f, 0.020f, 1f);
        /// <summary>
        /// Components above 1 let the spore tint go past the normal colour range.
        /// </summary>
        private static readonly Color SporeGlow = new Color(1.15f, 0.04f, 1.45f, 1f);

        /// <summary>
        /// Each part of the restyle is separate. A missing source prefab only makes its copy step
        /// return false, which appears in the final log line, while a missing attach/default stops
        /// the whole restyle.
        /// </summary>
        internal static void Apply(CustomItem item, GameObject frostfireOrb, GameObject thunderbloodOrb, GameObject draumyxFist, GameObject veydrisFist, ManualLogSource logger)
        {
            if (item == null || item.ItemDrop == null)
            {
                logger.LogWarning("Could not apply Shadowsiphon Essence visuals: its ItemDrop is missing.");
                return;
            }

            // The attach/default path comes from the cloned Frostfire hierarchy. Default holds
            // both the orb mesh renderer and the Burny vfx branch.
            var attach = item.ItemDrop.transform.Find("attach");
            var targetDefault = attach == null ? null : attach.Find("default");
            if (attach == null || targetDefault == null)
            {
                logger.LogWarning("Shadowsiphon Essence retained its source visuals: attach/default was unavailable.");
                return;
            }

            // When the template copies, the returned Burny vfx transform becomes the parent for
            // the swirls and spores, so they sit under default next to the retained lights.
            var targetEffects = CopyFrostfireBranchTemplate(frostfireOrb, targetDefault, logger);
            if (targetEffects == null)
            {
                logger.LogWarning("Shadowsiphon Essence could not prepare the Frostfire VFX template; its spores and Swirls will use the existing attachment structure.");
                // In this fallback, targetEffects and cloudTarget below resolve to the same
                // ShadowsiphonEssenceEffects child of attach.
                targetEffects = GetOrCreateChild(attach, "ShadowsiphonEssenceEffects");
            }
            TintOrbMesh(targetDefault, logger);

            // Clouds always go under the ShadowsiphonEssenceEffects child of attach, apart from
            // the template branch that holds the swirls and spores.
            var cloudTarget = GetOrCreateChild(attach, "ShadowsiphonEssenceEffects");
            bool cloudsCopied = CopyThunderbloodClouds(thunderbloodOrb, attach, cloudTarget);
            bool swirlsCopied = CopyKnuckleGroundAnchor(draumyxFist, "DraumyxFistBloodSwirlsAnchor_Ground", "ShadowsiphonEssenceSwirls", attach, targetEffects);
            bool sporesCopied = CopyKnuckleGroundAnchor(veydrisFist, "VeydrisPrimalKnucklechainsSporesAnchor_Ground", "ShadowsiphonEssenceSpores", attach, targetEffects);
            // Called after every copy step, so all copied branches already exist under the item
            // when it runs.
            DraumyxCharcoalVisual.TintClouds(item, Charcoal, true);

            logger.LogInfo("Prepared Shadowsiphon Essence ground visuals: charcoal Clouds=" + cloudsCopied + ", Frostfire template branch with flames removed, Draumyx black Swirls=" + swirlsCopied + ", Veydris purple Spores=" + sporesCopied + ".");
        }

        /// <summary>
        /// Returns null when Frostfire or its attach/default/Burny vfx path is missing, which sends
        /// Apply to its fallback parent.
        /// </summary>
        private static Transform CopyFrostfireBranchTemplate(GameObject frostfireOrb, Transform targetDefault, ManualLogSource logger)
        {
            var sourceAttach = frostfireOrb == null ? null : frostfireOrb.transform.Find("attach");
            var sourceBranch = sourceAttach == null ? null : sourceAttach.Find("default/Burny vfx");
            if (sourceBranch == null || targetDefault == null)
            {
                logger.LogWarning("Shadowsiphon Essence could not find Frostfire's Burny vfx template.");
                return null;
            }

            // The clone carries its own Burny vfx from Frostfire. DestroyImmediate removes it at
            // once rather than at the end of the frame, so the new copy is the only child with
            // that name.
            var existingBranch = targetDefault.Find("Burny vfx");
            if (existingBranch != null)
            {
                UnityEngine.Object.DestroyImmediate(existingBranch.gameObject);
            }

            // The branch is instantiated with worldPositionStays false, then its local position,
            // rotation and scale are copied so it sits where it did under Frostfire's default.
            var branchObject = UnityEngine.Object.Instantiate(sourceBranch.gameObject, targetDefault, false);
            branchObject.name = "Burny vfx";
            var targetBranch = branchObject.transform;
            targetBranch.localPosition = sourceBranch.localPosition;
            targetBranch.localRotation = sourceBranch.localRotation;
            targetBranch.localScale = sourceBranch.localScale;
            int removedSystems;
            int removedRenderers;
            int tintedLights;
            RemoveFlamesAndTintLights(targetBranch, out removedSystems, out removedRenderers, out tintedLights);
            logger.LogInfo("Copied Frostfire's Burny vfx hierarchy, removed " + removedSystems + " flame particle systems and " + removedRenderers + " particle renderers, and tinted " + tintedLights + " retained light(s) royal purple.");
            return targetBranch;
        }

        /// <summary>
        /// Particle systems are removed before their renderers because a ParticleSystemRenderer
        /// can't be destroyed while its ParticleSystem still exists.
        /// </summary>
        private static void RemoveFlamesAndTintLights(Transform branch, out int systemsRemoved, out int renderersRemoved, out int lightsTinted)
        {
            // Both component lists are gathered before anything is destroyed, so the counts
            // returned later reflect what the branch held at first.
            var renderers = branch.GetComponentsInChildren<ParticleSystemRenderer>(true);
            var systems = branch.GetComponentsInChildren<ParticleSystem>(true);
            foreach (var system in systems)
            {
                UnityEngine.Object.DestroyImmediate(system);
            }

            foreach (var renderer in renderers)
            {
                UnityEngine.Object.DestroyImmediate(renderer);
            }

            var lights = branch.GetComponentsInChildren<Light>(true);
            foreach (var light in lights)
            {
                // Lights are kept and forced on at both the component and the GameObject level, so
                // they glow even if they were disabled in the source.
                light.color = VeydrisSwordVisual.RoyalPurple;
                light.enabled = true;
                light.gameObject.SetActive(true);
            }
            // These counts come from the arrays gathered up front, not from what is left after
            // destruction.
            systemsRemoved = systems.Length;
            renderersRemoved = renderers.Length;
            lightsTinted = lights.Length;
        }

        private static void TintOrbMesh(Transform targetDefault, ManualLogSource logger)
        {
            var renderer = targetDefault.GetComponent<Renderer>();
            if (renderer == null)
            {
                logger.LogWarning("Shadowsiphon Essence could not find the orb mesh renderer to tint.");
                return;
            }

            // Reading renderer.material gives this renderer its own material instance, so the tint
            // does not change the shared material of Frostfire's orb.
            var material = renderer.material;
            // Each colour is set only if the shader has that property, so a shader without _Color
            // or _EmissionColor is left as it is.
            if (material.HasProperty("_Color"))
            {
                material.SetColor("_Color", OrbBlack);
            }
            if (material.HasProperty("_EmissionColor"))
            {
                material.SetColor("_EmissionColor", OrbEmission);
            }
        }

        /// <summary>
        /// Copies only the Clouds child of Thunderblood's attach/VFX. A missing link anywhere on
        /// that path gives false.
        /// </summary>
        private static bool CopyThunderbloodClouds(GameObject sourcePrefab, Transform targetAttach, Transform targetEffects)
        {
            var sourceAttach = sourcePrefab == null ? null : sourcePrefab.transform.Find("attach");
            var sourceVfx = sourceAttach == null ? null : sourceAttach.Find("VFX");
            var sourceClouds = sourceVfx == null ? null : sourceVfx.Find("Clouds");
            return CopyGroundBranch(sourceAttach, sourceVfx, targetAttach, targetEffects, "ShadowsiphonEssenceCloudAnchor", sourceClouds == null ? null : new[] { sourceClouds });
        }

        /// <summary>
        /// Copies every direct child of attach/VFX (2)/sourcePath from a fist prefab into a child
        /// named targetName, and returns false when that path is absent.
        /// </summary>
        private static bool CopyKnuckleGroundAnchor(GameObject sourcePrefab, string sourcePath, string targetName, Transform targetAttach, Transform targetEffects)
        {
            var sourceAttach = sourcePrefab == null ? null : sourcePrefab.transform.Find("attach");
            var sourceAnchor = sourceAttach == null ? null : sourceAttach.Find("VFX (2)/" + sourcePath);
            if (sourceAnchor == null)
            {
                return false;
            }

            // An anchor with no children gives an empty array, which CopyGroundBranch rejects with
            // false.
            var branches = new Transform[sourceAnchor.childCount];
            for (int i = 0; i < sourceAnchor.childCount; i++)
            {
                branches[i] = sourceAnchor.GetChild(i);
            }
            return CopyGroundBranch(sourceAttach, sourceAnchor, targetAttach, targetEffects, targetName, branches);
        }

        /// <summary>
        /// Gets or creates the target anchor and passes both attach frames and both anchors to
        /// DraumyxSwordVisual.CopySourceAnchorBetweenAttachFrames before any branch is parented. It
        /// returns true only if at least one non-null branch was copied.
        /// </summary>
        private static bool CopyGroundBranch(Transform sourceAttach, Transform sourceAnchor, Transform targetAttach, Transform targetEffects, string targetName, Transform[] branches)
        {
            if (sourceAttach == null || sourceAnchor == null || targetAttach == null || targetEffects == null || branches == null || branches.Length == 0)
            {
                return false;
            }

            // Because an existing anchor is reused, a repeated call adds new branches beside
            // earlier copies instead of replacing them.
            var targetAnchor = GetOrCreateChild(targetEffects, targetName);
            DraumyxSwordVisual.CopySourceAnchorBetweenAttachFrames(sourceAttach, sourceAnchor, targetAttach, targetEffects, targetAnchor, true);
            int copied = 0;
            foreach (var sourceBranch in branches)
            {
                if (sourceBranch == null)
                {
                    continue;
                }
                var branch = UnityEngine.Object.Instantiate(sourceBranch.gameObject, targetAnchor, false).transform;
                CopyLocalTransform(sourceBranch, branch);
                // Copies are activated even if the source branch was inactive.
                branch.gameObject.SetActive(true);
                // Each branch is treated according to the target name: spores are brightened and
                // given an updraft, swirls get only the updraft, and clouds get neither.
                if (string.Equals(targetName, "ShadowsiphonEssenceSpores", StringComparison.Ordinal))
                {
                    BrightenSpores(branch.gameObject);
                    ApplyWorldUpdraft(branch.gameObject);
                }
                else if (string.Equals(targetName, "ShadowsiphonEssenceSwirls", StringComparison.Ordinal))
                {
                    ApplyWorldUpdraft(branch.gameObject);
                }
                copied++;
            }
            return copied > 0;
        }

        /// <summary>
        /// For every particle system in the branch, inactive ones included, gravity is turned off
        /// and a constant world-space upward velocity of 0.18 per second is set, so particles rise
        /// straight up whichever way the item is rotated.
        /// </summary>
        private static void ApplyWorldUpdraft(GameObject branch)
        {
            foreach (var system in branch.GetComponentsInChildren<ParticleSystem>(true))
            {
                var main = system.main;
                main.gravityModifier = 0f;
                var velocity = system.velocityOverLifetime;
                velocity.enabled = true;
                velocity.space = ParticleSystemSimulationSpace.World;
                velocity.y = new ParticleSystem.MinMaxCurve(0.18f);
                // Stopping with StopEmittingAndClear and then playing restarts each system empty,
                // discarding particles simulated with the old settings. Play(false) does not
                // cascade, since the loop already visits every child system.
                system.Stop(false, ParticleSystemStopBehavior.StopEmittingAndClear);
                system.Play(false);
            }
        }

        /// <summary>
        /// After the shared tint, the Custom1 and Custom2 streams in Color mode are re-tinted
        /// through the intensity-preserving gradient helper. Channels in any other mode stay
        /// unchanged.
        /// </summary>
        private static void BrightenSpores(GameObject branch)
        {
            DraumyxSwordVisual.TintParticleBranch(branch, SporeGlow);
            foreach (var system in branch.GetComponentsInChildren<ParticleSystem>(true))
            {
                var customData = system.customData;
                foreach (var channel in new[] { ParticleSystemCustomData.Custom1, ParticleSystemCustomData.Custom2 })
                {
                    if (customData.GetMode(channel) == ParticleSystemCustomDataMode.Color)
                    {
                        customData.SetColor(channel, DraumyxSwordVisual.TintParticleGradientPreservingIntensity(customData.GetColor(channel), SporeGlow));
                    }
                }
            }
        }

        private static void CopyLocalTransform(Transform source, Transform target)
        {
            target.localPosition = source.localPosition;
            target.localRotation = source.localRotation;
            target.localScale = source.localScale;
        }

        /// <summary>
        /// Returns the existing child when one has that name, so repeated calls share one
        /// transform. A new child is parented with worldPositionStays false, which leaves it with
        /// an identity local transform.
        /// </summary>
        private static Transform GetOrCreateChild(Transform parent, string childName)
        {
            var existing = parent.Find(childName);
            if (existing != null)
            {
                return existing;
            }
            var child = new GameObject(childName);
            child.transform.SetParent(parent, false);
            return child.transform;
        }
    }

    /// <summary>
    /// Icons maps "folder/file" keys to loaded sprites, ignoring case. CreatedSprites and
    /// CreatedTextures keep references to every sprite and texture this class creates.
    /// </summary>
    internal static class SolrythIconAssets
    {
        private static readonly System.Collections.Generic.Dictionary<string, Sprite> Icons = new System.Collections.Generic.Dictionary<string, Sprite>(StringComparer.OrdinalIgnoreCase);
        private static readonly System.Collections.Generic.List<Sprite> CreatedSprites = new System.Collections.Generic.List<Sprite>();
        private static readonly System.Collections.Generic.List<Texture2D> CreatedTextures = new System.Collections.Generic.List<Texture2D>();

        /// <summary>
        /// The public wrappers differ only in folder name, which sets both the cache key and the
        /// embedded resource path.
        /// </summary>
        internal static Sprite[] CreateCopies(Sprite[] sourceIcons, string assetFileName, ManualLogSource logger)
        {
            return CreateCopies(sourceIcons, "SolrythIcons", assetFileName, logger);
        }

        internal static Sprite[] CreateFrostfireCopies(Sprite[] sourceIcons, string assetFileName, ManualLogSource logger)
        {
            return CreateCopies(sourceIcons, "FrostfireIcons", assetFileName, logger);
        }

        internal static Sprite[] CreateGrimvarnCopies(Sprite[] sourceIcons, string assetFileName, ManualLogSource logger)
        {
            return CreateCopies(sourceIcons, "GrimvarnIcons", assetFileName, logger);
        }

        internal static Sprite[] CreateDraumyxCopies(Sprite[] sourceIcons, string assetFileName, ManualLogSource logger)
        {
            return CreateCopies(sourceIcons, "DraumyxIcons", assetFileName, logger);
        }

        internal static Sprite[] CreateVeydrisCopies(Sprite[] sourceIcons, string assetFileName, ManualLogSource logger)
        {
            return CreateCopies(sourceIcons, "VeydrisIcons", assetFileName, logger);
        }

        internal static Sprite[] CreateShadowsiphonCopies(Sprite[] sourceIcons, string assetFileName, ManualLogSource logger)
        {
            return CreateCopies(sourceIcons, "ShadowsiphonIcons", assetFileName, logger);
        }

        /// <summary>
        /// Returns sourceIcons unchanged when it is null, empty, or the asset fails to load.
        /// Otherwise it returns an array of the same length in which every slot holds the one
        /// loaded sprite, so three source icons become three references to a single sprite.
        /// </summary>
        private static Sprite[] CreateCopies(Sprite[] sourceIcons, string assetFolder, string assetFileName, ManualLogSource logger)
        {
            if (sourceIcons == null || sourceIcons.Length == 0)
            {
                return sourceIcons;
            }
            // Only the first source icon is consulted, and only for its pixelsPerUnit.
            var sprite = LoadIcon(sourceIcons[0], assetFolder, assetFileName, logger);
            if (sprite == null)
            {
                return sourceIcons;
            }
            var result = new Sprite[sourceIcons.Length];
            for (int i = 0; i < result.Length; i++)
            {
                result[i] = sprite;
            }
            return result;
        }

        private static Sprite LoadIcon(Sprite source, string assetFolder, string assetFileName, ManualLogSource logger)
        {
            // Only successful loads are cached, so a missing or broken asset is tried again and
            // logged again on each call.
            var key = assetFolder + "/" + assetFileName;
            Sprite cached;
            if (Icons.TryGetValue(key, out cached))
            {
                return cached;
            }
            try
            {
                // The manifest name joins ZenveRen.Assets, the folder and the file with dots, so
                // folder ShadowsiphonIcons and file Orb.png give
                // ZenveRen.Assets.ShadowsiphonIcons.Orb.png.
                var resourceName = "ZenveRen.Assets." + assetFolder + "." + assetFileName;
                using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName))
                {
                    if (stream == null)
                    {
                        logger.LogWarning("Embedded Solryth icon asset was not found: " + assetFileName + "; using the base weapon icon.");
                        return null;
                    }
                    var bytes = new byte[(int)stream.Length];
                    stream.Read(bytes, 0, bytes.Length);
                    // The 2x2 size is only a starting size, because LoadImage resizes the texture
                    // to the PNG's dimensions.
                    var texture = new Texture2D(2, 2, TextureFormat.RGBA32, false, false);
                    if (!LoadPng(texture, bytes))
                    {
                        UnityEngine.Object.Destroy(texture);
                        logger.LogWarning("Could not load Solryth icon " + assetFileName + "; using the base weapon icon.");
                        return null;
                    }
                    texture.name = "ZenveRen_" + System.IO.Path.GetFileNameWithoutExtension(assetFileName) + "Texture";
                    // Point filtering keeps the icon's pixels sharp when scaled, and clamping
                    // stops edge pixels from wrapping round.
                    texture.filterMode = FilterMode.Point;
                    texture.wrapMode = TextureWrapMode.Clamp;
                    // pixelsPerUnit is copied from the replaced icon so the new sprite keeps the
                    // same scale, with 100 used when there is no source icon.
                    var pixelsPerUnit = source != null ? source.pixelsPerUnit : 100f;
                    var sprite = Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height), new Vector2(0.5f, 0.5f), pixelsPerUnit, 0u, SpriteMeshType.FullRect);
                    sprite.name = "ZenveRen_" + System.IO.Path.GetFileNameWithoutExtension(assetFileName);
                    Icons[key] = sprite;
                    CreatedTextures.Add(texture);
                    CreatedSprites.Add(sprite);
                    return sprite;
                }
            }
            catch (Exception exception)
            {
                // Exceptions from reading the stream, reflection or sprite creation are logged and
                // handled like a missing asset.
                logger.LogWarning("Could not load Solryth icon " + assetFileName + ": " + exception.Message);
                return null;
            }
        }

        /// <summary>
        /// Finds UnityEngine.ImageConversionModule among the loaded assemblies, loading it by name
        /// if needed, then invokes ImageConversion.LoadImage(Texture2D, byte[], bool) by
        /// reflection. It returns false if the assembly, type or method is missing, or if LoadImage
        /// reports failure.
        /// </summary>
        private static bool LoadPng(Texture2D texture, byte[] imageData)
        {
            var imageModule = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(loaded => loaded.GetName().Name == "UnityEngine.ImageConversionModule");
            if (imageModule == null)
            {
                try
                {
                    imageModule = Assembly.Load("UnityEngine.ImageConversionModule");
                }
                catch
                {
                    return false;
                }
            }
            var loadImage = imageModule.GetType("UnityEngine.ImageConversion")?.GetMethod("LoadImage", BindingFlags.Public | BindingFlags.Static, null, new[] { typeof(Texture2D), typeof(byte[]), typeof(bool) }, null);
            // The true argument asks LoadImage to mark the texture non-readable once uploaded.
            return loadImage != null && (bool)loadImage.Invoke(null, new object[] { texture, imageData, true });
        }
    }
}
