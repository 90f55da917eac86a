/*
 * Replaces the particle and light effects a custom weapon inherits from its base prefab with spore
 * effects copied out of other weapon prefabs. Each entry point finds a source branch and a target
 * frame by transform path and clears earlier anchors or inherited effect nodes. It then
 * instantiates the copy under an anchor on the item and recolors it. Shared helpers give renderers
 * generated particle materials, set a purple start color, shrink start size, tint custom-data
 * color streams and restart every particle system, and lights in the copies are set to
 * RoyalPurple. Placement math, shape remapping and gradient tinting go through DraumyxSwordVisual,
 * and each entry point logs its work and returns a count of branches or systems added.
 */
using System;
using System.Collections.Generic;
using Jotunn.Entities;
using UnityEngine;

namespace ZenveRen
{
    /// <summary>
    /// All state here is the cached alpha texture. Every method edits the live prefab hierarchy it
    /// is given and uses DestroyImmediate, so a removed node is already gone when the same call
    /// looks it up again.
    /// </summary>
    internal static class VeydrisSwordVisual
    {
        /// <summary>
        /// Multiplies each copied spore system's existing startSizeMultiplier rather than setting
        /// it. A start size of 0.2 becomes 0.07, and a system configured twice would end at 0.2 ×
        /// 0.35 × 0.35 ≈ 0.0245.
        /// </summary>
        private const float VeydrisSporeSizeMultiplier = 0.35f;
        /// <summary>
        /// Color written to every Light this class copies or finds in a copied branch. It is
        /// internal, so code outside the class can reuse the same shade.
        /// </summary>
        internal static readonly Color RoyalPurple = new Color(0.48f, 0.10f, 0.80f, 1f);
        /// <summary>
        /// Tint used by CopySporeBranch and by the kept-material path of
        /// ReplaceInheritedEffectsWithPrimalArea, where existing gradients and custom-data colors
        /// are passed through the DraumyxSwordVisual gradient helper.
        /// </summary>
        private static readonly Color SporePurple = new Color(0.70f, 0.08f, 0.78f, 1f);
        /// <summary>
        /// Flat start color for systems that receive generated spore materials. Those materials set
        /// their tint properties to white, so the material tint leaves this particle color
        /// unchanged.
        /// </summary>
        private static readonly Color ArmoryNatureSporeColor = new Color(0.72f, 0.08f, 0.95f, 1f);
        /// <summary>
        /// Created on first use by GetVeydrisSporeAlphaTexture and shared by every generated spore
        /// material afterwards. A destroyed texture compares equal to null under Unity's equality,
        /// which makes the getter build a new one.
        /// </summary>
        private static Texture2D _veydrisSporeAlphaTexture;

        /// <summary>
        /// Copies both Spores and Spores_World from the Primal sword's attach/default/glow onto a
        /// fresh anchor under the item's attach/default, together with glow's lights. Returns 2 on
        /// success and 0 on any failure. A null item, a missing ItemDrop or a null prefab returns 0
        /// without a log line, while a missing node logs a warning.
        /// </summary>
        internal static int ReplaceInheritedEffectsWithPrimalSpores(CustomItem item,
            GameObject primalSwordPrefab,
            bool removeInheritedEffects = true)
        {
            if (item?.ItemDrop == null || primalSwordPrefab == null)
            {
                return 0;
            }

            // Each lookup is guarded, so one missing level leaves every deeper reference null and
            // the single check below reports it.
            Transform sourceAttach = primalSwordPrefab.transform.Find("attach");
            Transform sourceDefault = sourceAttach == null ? null : sourceAttach.Find("default");
            Transform sourceGlow = sourceDefault == null ? null : sourceDefault.Find("glow");
            Transform sourceSpores = sourceGlow == null ? null : sourceGlow.Find("Spores");
            Transform sourceWorldSpores = sourceGlow == null ? null : sourceGlow.Find("Spores_World");

            Transform targetAttach = item.ItemDrop.transform.Find("attach");
            Transform targetDefault = targetAttach == null ? null : targetAttach.Find("default");
            if (sourceAttach == null || sourceDefault == null || sourceGlow == null
                || sourceSpores == null || sourceWorldSpores == null || targetAttach == null || targetDefault == null)
            {
                Debug.LogWarning("[ZenveRen] Veydris sword could not map both Primal Spores branches to the sword's default attachment.");
                return 0;
            }

            // Inherited effects are removed before the anchor is built, so the new Spores copies
            // are not caught by the name filter in RemoveInheritedEffects.
            int removedInheritedEffectNodes = removeInheritedEffects ? RemoveInheritedEffects(targetAttach) : 0;
            // With removal on, RemoveInheritedEffects has already destroyed a previous anchor,
            // because this name contains Spores. This lookup covers runs with removal off, so
            // calling again replaces the anchor instead of stacking a second one. A removed anchor
            // adds one to the reported count.
            Transform existing = targetDefault.Find("VeydrisPrimalSporesAnchor");
            if (existing != null)
            {
                UnityEngine.Object.DestroyImmediate(existing.gameObject);
                removedInheritedEffectNodes++;
            }

            GameObject anchorObject = new GameObject("VeydrisPrimalSporesAnchor");
            Transform anchor = anchorObject.transform;
            // worldPositionStays false starts the anchor at the identity pose of attach/default.
            // The DraumyxSwordVisual helper then receives both attach and default frames plus the
            // source glow to set the anchor's pose.
            anchor.SetParent(targetDefault, false);
            DraumyxSwordVisual.CopySourceAnchorIntoTargetFrame(sourceAttach, sourceDefault, sourceGlow, targetAttach, targetDefault, anchor);

            // Lights are copied before the spore branches. If a branch fails, the anchor is
            // destroyed and these lights go with it.
            int copiedLights = CopyPrimalGlowLights(sourceGlow, anchor);
            // CopySporeBranch returns 1 for a copy that holds at least one ParticleSystem and 0
            // otherwise, so the sum is 2 only when both branches carried particles.
            int copied = CopySporeBranch(sourceSpores, anchor) + CopySporeBranch(sourceWorldSpores, anchor);
            if (copied != 2)
            {
                // Only the new anchor and everything under it are destroyed here. Inherited nodes
                // removed above stay removed.
                UnityEngine.Object.DestroyImmediate(anchorObject);
                Debug.LogWarning($"[ZenveRen] Veydris sword copied {copied}/2 Primal Spores branches.");
                return 0;
            }

            string removalResult = removeInheritedEffects
                ? $"Replaced {removedInheritedEffectNodes} inherited sword smoke/tendril node(s)"
                : "Retained inherited sword shadows/tendrils";
            Debug.Log($"[ZenveRen] {removalResult} and added both royal-purple Primal Spores branches with {copiedLights} Primal light(s) tinted royal purple.");
            // copied is 2 on this path.
            return copied;
        }

        /// <summary>
        /// Clones a whole effect subtree under the source prefab's attach, by default
        /// Elemental_effect_area, onto the item's attach as anchorName, keeping its pose and scale
        /// relative to attach. It then optionally pulls the emitters closer together, strips root
        /// mesh components, recolors particles and lights and adds an accent light. Returns the
        /// number of particle systems in the clone, or 0 when inputs or nodes are missing.
        /// </summary>
        internal static int ReplaceInheritedEffectsWithPrimalArea(CustomItem item,
            GameObject primalPrefab,
            GameObject primalSwordLightSource,
            string anchorName,
            string weaponLabel,
            string sourceEffectPath = "Elemental_effect_area",
            bool addSwordAccentLight = true,
            bool removeSourceRootMesh = false,
            Vector3? targetLocalRotationOffset = null,
            Vector3? targetLocalOffset = null,
            float targetEmitterSpacingMultiplier = 1f,
            float sporeSizeMultiplier = VeydrisSporeSizeMultiplier,
            bool keepSourceParticleMaterials = false,
            bool removeInheritedEffects = true)
        {
            if (item?.ItemDrop == null || primalPrefab == null)
            {
                return 0;
            }

            Transform sourceAttach = primalPrefab.transform.Find("attach");
            // FindSourceEffectBranch prefers a node under this path that actually contains
            // particle systems, and it also accepts a case-insensitive path match.
            Transform sourceEffectRoot = FindSourceEffectBranch(sourceAttach, sourceEffectPath);
            Transform targetAttach = item.ItemDrop.transform.Find("attach");
            if (sourceAttach == null || sourceEffectRoot == null || targetAttach == null)
            {
                Debug.LogWarning($"[ZenveRen] Veydris {weaponLabel} could not map its Primal /attach/{sourceEffectPath} to the Nord weapon attach root.");
                return 0;
            }

            // Removal runs before the clone exists, so nodes inside the new copy whose names
            // contain Spores, Swirl or the other removal words survive.
            int removedInheritedEffectNodes = removeInheritedEffects ? RemoveInheritedEffects(targetAttach) : 0;
            // anchorName comes from the caller. If it contains one of RemoveInheritedEffects'
            // words, that pass has already destroyed the old anchor. This lookup catches every
            // other case, including runs with removal off.
            Transform existing = targetAttach.Find(anchorName);
            if (existing != null)
            {
                UnityEngine.Object.DestroyImmediate(existing.gameObject);
                removedInheritedEffectNodes++;
            }

            // Instantiating the source root brings its components and full child hierarchy.
            // worldPositionStays false gives the clone the source root's local values, which the
            // next lines overwrite.
            GameObject anchorObject = UnityEngine.Object.Instantiate(
                sourceEffectRoot.gameObject,
                targetAttach,
                false);
            anchorObject.name = anchorName;
            Transform anchor = anchorObject.transform;
            // Position and rotation are re-expressed relative to the source attach, so the clone
            // sits on the item's attach where the effect sat on the source attach. An effect 0.4
            // units along the source attach's local Y lands 0.4 units along the item attach's
            // local Y.
            anchor.localPosition = sourceAttach.InverseTransformPoint(sourceEffectRoot.position);
            anchor.localRotation = Quaternion.Inverse(sourceAttach.rotation) * sourceEffectRoot.rotation;
            // The offset is added after the mapped position, in the item attach's local axes.
            if (targetLocalOffset.HasValue)
            {
                anchor.localPosition += targetLocalOffset.Value;
            }

            // The Euler offset is multiplied on the left, so it rotates about the item attach's
            // axes rather than the clone's own axes.
            if (targetLocalRotationOffset.HasValue)
            {
                anchor.localRotation = Quaternion.Euler(targetLocalRotationOffset.Value) * anchor.localRotation;
            }
            // Scale is the source root's world scale divided by the source attach's world scale,
            // which is the effect's size relative to attach. An effect with lossy scale 0.5 under
            // an attach with lossy scale 0.25 gets local scale 2.
            anchor.localScale = DivideScale(sourceEffectRoot.lossyScale, sourceAttach.lossyScale);
            // The clone keeps the source's active flag until this point. It is forced active
            // before emitters are measured and changed.
            anchorObject.SetActive(true);

            // This block only ever shrinks spacing. Multipliers of 0 or less, or of 1 or more,
            // skip it, as does a clone with a single emitter. With emitters at local x 0 and 2 and
            // a multiplier of 0.5, the centre is 1 and they move to 0.5 and 1.5.
            if (targetEmitterSpacingMultiplier > 0f && targetEmitterSpacingMultiplier < 1f)
            {
                ParticleSystem[] emitters = anchorObject.GetComponentsInChildren<ParticleSystem>(true);
                if (emitters.Length > 1)
                {
                    // The centre is the mean of all emitter positions in anchor space. It is the
                    // fixed point of the compression, so the cloud shrinks toward its own middle.
                    Vector3 center = Vector3.zero;
                    // Positions are read before any emitter moves, so a child emitter that moves
                    // along with its parent is still placed from where it started.
                    Vector3[] startLocals = new Vector3[emitters.Length];
                    for (int index = 0; index < emitters.Length; index++)
                    {
                        startLocals[index] = anchor.InverseTransformPoint(emitters[index].transform.position);
                        center += startLocals[index];
                    }
                    center /= emitters.Length;

                    for (int index = 0; index < emitters.Length; index++)
                    {
                        Transform emitterTransform = emitters[index].transform;
                        Vector3 local = startLocals[index];
                        Vector3 compressed = center + (local - center) * targetEmitterSpacingMultiplier;
                        // The world position is set, so each emitter ends at its own compressed
                        // place even after its parent moved.
                        emitterTransform.position = anchor.TransformPoint(compressed);
                    }
                }
            }

            // Only components on the clone's root object are removed, and meshes deeper in the
            // subtree stay. Each destroyed component counts once, so the count is 0, 1 or 2.
            int removedSourceRootMeshes = 0;
            if (removeSourceRootMesh)
            {
                MeshRenderer sourceMeshRenderer = anchorObject.GetComponent<MeshRenderer>();
                if (sourceMeshRenderer != null)
                {
                    UnityEngine.Object.DestroyImmediate(sourceMeshRenderer);
                    removedSourceRootMeshes++;
                }

                MeshFilter sourceMeshFilter = anchorObject.GetComponent<MeshFilter>();
                if (sourceMeshFilter != null)
                {
                    UnityEngine.Object.DestroyImmediate(sourceMeshFilter);
                    removedSourceRootMeshes++;
                }
            }

            // Every node, the clone root included, is switched on, so parts that were inactive in
            // the source effect also emit.
            foreach (Transform node in anchorObject.GetComponentsInChildren<Transform>(true))
            {
                node.gameObject.SetActive(true);
            }

            // These are lights inside the clone, tinted here and reported as the source prefab's
            // lights. The accent light added later is counted separately.
            Light[] lights = anchorObject.GetComponentsInChildren<Light>(true);
            foreach (Light light in lights)
            {
                light.color = RoyalPurple;
            }

            // Collected after activation, with inactive children included. When source materials
            // are kept, each system keeps its material and its start color is passed through
            // DraumyxSwordVisual.TintParticleGradientPreservingIntensity with SporePurple.
            // Otherwise each renderer gets a generated material and a flat ArmoryNatureSporeColor.
            ParticleSystem[] particleSystems = anchorObject.GetComponentsInChildren<ParticleSystem>(true);
            // ApplyVeydrisSporeMaterials returns 0 and leaves the materials in place when no
            // listed shader is loaded, so materials can be 0 even with keepSourceParticleMaterials
            // false.
            int materials = keepSourceParticleMaterials ? 0 : ApplyVeydrisSporeMaterials(anchorObject);
            int activeParticleEmitters = 0;
            foreach (ParticleSystem particleSystem in particleSystems)
            {
                ParticleSystem.MainModule main = particleSystem.main;
                main.startColor = keepSourceParticleMaterials
                    ? DraumyxSwordVisual.TintParticleGradientPreservingIntensity(main.startColor, SporePurple)
                    : ArmoryNatureSporeColor;
                // This multiplies the existing value, so the source's size curve is scaled rather
                // than replaced. The default factor 0.35 takes a start size of 1.0 to 0.35.
                main.startSizeMultiplier *= sporeSizeMultiplier;
                // The over-lifetime and by-speed colors are changed only when source materials are
                // kept and the module is already enabled. With generated materials they are left
                // as they were.
                if (keepSourceParticleMaterials)
                {
                    ParticleSystem.ColorOverLifetimeModule colorOverLifetime = particleSystem.colorOverLifetime;
                    if (colorOverLifetime.enabled)
                    {
                        colorOverLifetime.color = DraumyxSwordVisual.TintParticleGradientPreservingIntensity(colorOverLifetime.color, SporePurple);
                    }

                    ParticleSystem.ColorBySpeedModule colorBySpeed = particleSystem.colorBySpeed;
                    if (colorBySpeed.enabled)
                    {
                        colorBySpeed.color = DraumyxSwordVisual.TintParticleGradientPreservingIntensity(colorBySpeed.color, SporePurple);
                    }
                }
                // Every system in the loop is counted, so this always ends equal to
                // particleSystems.Length.
                activeParticleEmitters++;
                ParticleSystem.EmissionModule emission = particleSystem.emission;
                emission.enabled = true;
                ParticleSystemRenderer renderer = particleSystem.GetComponent<ParticleSystemRenderer>();
                if (renderer != null)
                {
                    renderer.enabled = true;
                }
                // Stopping with StopEmittingAndClear discards particles spawned under the old
                // settings. Play(true) also restarts child systems, which this loop visits again
                // on their own turn.
                particleSystem.Stop(false, ParticleSystemStopBehavior.StopEmittingAndClear);
                particleSystem.Play(true);
            }
            // Custom1 and Custom2 color streams are tinted toward SporePurple only on the
            // kept-material path.
            if (keepSourceParticleMaterials)
            {
                TintSporeCustomData(anchorObject, SporePurple);
            }
            // The accent light copies the first Light under primalSwordLightSource's
            // attach/default/glow. It is placed at the mean position of the clone's primary
            // Nature_Spores emitters in the item attach frame. The count is 0 when the light is
            // disabled or cannot be placed.
            int accentLights = addSwordAccentLight ? CopyPrimalSporePointLight(primalSwordLightSource, targetAttach, anchorObject) : 0;

            string removalResult = removeInheritedEffects
                ? $"Replaced {removedInheritedEffectNodes} inherited {weaponLabel} effect node(s)"
                : $"Retained inherited {weaponLabel} effects (removed {removedInheritedEffectNodes} nodes)";
            Debug.Log($"[ZenveRen] {removalResult} and added {particleSystems.Length} active Primal spore particle system(s) from /attach/{sourceEffectPath}, applied purple startColor and {sporeSizeMultiplier:0.##}x size to {activeParticleEmitters} systems, assigned {materials} private color-aware particle material(s), removed {removedSourceRootMeshes} source-root mesh component(s), preserved the source hierarchy/streams, and added {accentLights} supplemental purple Primal point light(s); source prefab lights={lights.Length}.");
            // The return value counts particle systems in the clone, not lights or materials.
            return particleSystems.Length;
        }

        /// <summary>
        /// Copies several named children of the source prefab's attach side by side under one new
        /// anchor on the item's attach, and turns every particle system in them into a purple spore
        /// emitter. At least two of the named children must contain a ParticleSystem. Returns the
        /// number of systems configured, or 0.
        /// </summary>
        internal static int ReplaceInheritedEffectsWithPrimalSiblingSpores(CustomItem item,
            GameObject primalPrefab,
            string anchorName,
            string weaponLabel,
            string[] sourceNodeNames,
            bool removeInheritedEffects = true)
        {
            if (item?.ItemDrop == null || primalPrefab == null || sourceNodeNames == null)
            {
                return 0;
            }

            Transform sourceAttach = primalPrefab.transform.Find("attach");
            Transform targetAttach = item.ItemDrop.transform.Find("attach");
            if (sourceAttach == null || targetAttach == null)
            {
                Debug.LogWarning($"[ZenveRen] Veydris {weaponLabel} could not find source and target attach roots.");
                return 0;
            }

            List<Transform> sourceBranches = new List<Transform>();
            foreach (string nodeName in sourceNodeNames)
            {
                // Transform.Find also accepts slash paths, so an entry may name a deeper node.
                // Names that are not found are dropped without a warning.
                Transform node = sourceAttach.Find(nodeName);
                if (node != null)
                {
                    sourceBranches.Add(node);
                }
            }

            // Both tests look for particle systems in a branch, inactive ones included, and the
            // second requires two or more such branches. If three names resolve but only one has
            // particles, the call fails here before anything on the item is removed.
            if (!sourceBranches.Exists(node => node.GetComponentInChildren<ParticleSystem>(true) != null)
                || sourceBranches.FindAll(node => node.GetComponentInChildren<ParticleSystem>(true) != null).Count < 2)
            {
                Debug.LogWarning($"[ZenveRen] Veydris {weaponLabel} found fewer than two Primal spore branches under /attach.");
                return 0;
            }

            // Removal and the anchor reset happen only after the source check passes, so a failed
            // check leaves the item untouched.
            int removedInheritedEffectNodes = removeInheritedEffects ? RemoveInheritedEffects(targetAttach) : 0;
            Transform existing = targetAttach.Find(anchorName);
            if (existing != null)
            {
                UnityEngine.Object.DestroyImmediate(existing.gameObject);
                removedInheritedEffectNodes++;
            }

            GameObject anchorObject = new GameObject(anchorName);
            Transform anchor = anchorObject.transform;
            // The anchor sits at the identity pose of attach, so the branch copies below keep
            // their layout relative to each other and to attach.
            anchor.SetParent(targetAttach, false);

            int copiedSystems = 0;
            foreach (Transform sourceBranch in sourceBranches)
            {
                // worldPositionStays false keeps the branch's local position, rotation and scale.
                // Those values were relative to the source attach and now apply relative to the
                // anchor.
                GameObject branchCopy = UnityEngine.Object.Instantiate(sourceBranch.gameObject, anchor, false);
                branchCopy.name = sourceBranch.name;
                branchCopy.SetActive(true);
                foreach (Transform node in branchCopy.GetComponentsInChildren<Transform>(true))
                {
                    node.gameObject.SetActive(true);
                }

                // Lights are tinted even in a branch that turns out to have no particle systems,
                // and that branch stays under the anchor.
                foreach (Light light in branchCopy.GetComponentsInChildren<Light>(true))
                {
                    light.color = RoyalPurple;
                }

                ParticleSystem[] emitters = branchCopy.GetComponentsInChildren<ParticleSystem>(true);
                if (emitters.Length == 0)
                {
                    continue;
                }

                // Materials are replaced branch by branch, and each renderer gets a new material
                // of its own.
                ApplyVeydrisSporeMaterials(branchCopy);
                foreach (ParticleSystem emitter in emitters)
                {
                    ParticleSystem.MainModule main = emitter.main;
                    main.startColor = ArmoryNatureSporeColor;
                    main.startSizeMultiplier *= VeydrisSporeSizeMultiplier;
                    ParticleSystem.EmissionModule emission = emitter.emission;
                    emission.enabled = true;
                    ParticleSystemRenderer renderer = emitter.GetComponent<ParticleSystemRenderer>();
                    if (renderer != null)
                    {
                        renderer.enabled = true;
                    }
                    emitter.Stop(false, ParticleSystemStopBehavior.StopEmittingAndClear);
                    emitter.Play(true);
                    // This counts systems, not branches, and it is the value returned.
                    copiedSystems++;
                }
            }

            string removalResult = removeInheritedEffects ? "Replaced" : "Retained inherited effects and added";
            Debug.Log($"[ZenveRen] {removalResult} {removedInheritedEffectNodes} inherited Veydris {weaponLabel} effect node(s); copied {copiedSystems} Primal particle system(s) from selected /attach siblings; their lights were tinted royal purple.");
            return copiedSystems;
        }

        /// <summary>
        /// Copies the RootFang bow's attach/RootFang/vfx subtree onto the item's bow frame. It
        /// strips the copy's root mesh, activates every node, recolors lights and particles, and
        /// shrinks the spores. Returns the number of particle systems copied, or 0.
        /// </summary>
        internal static int ReplaceInheritedBowEffectsWithRootfang(CustomItem item,
            GameObject rootfangPrefab,
            bool removeInheritedEffects = true)
        {
            if (item?.ItemDrop == null || rootfangPrefab == null)
            {
                return 0;
            }

            Transform sourceAttach = rootfangPrefab.transform.Find("attach");
            Transform sourceBow = sourceAttach == null ? null : sourceAttach.Find("RootFang");
            Transform sourceVfx = sourceBow == null ? null : sourceBow.Find("vfx");
            Transform targetAttach = item.ItemDrop.transform.Find("attach");
            // SnipeSnap is the preferred bow frame. When it is absent, the loop below picks one.
            Transform targetBow = targetAttach == null ? null : targetAttach.Find("SnipeSnap");

            // Fall back to the first non-particle renderer under attach as the bow mesh frame.
            if (targetBow == null && targetAttach != null)
            {
                // GetComponentsInChildren includes attach itself and visits in hierarchy order, so
                // the first renderer that is not a particle renderer decides. The chosen frame may
                // therefore be attach itself.
                foreach (Renderer renderer in targetAttach.GetComponentsInChildren<Renderer>(true))
                {
                    if (renderer is ParticleSystemRenderer)
                    {
                        continue;
                    }

                    targetBow = renderer.transform;
                    break;
                }
            }

            if (sourceVfx == null || sourceBow == null || targetAttach == null || targetBow == null)
            {
                Debug.LogWarning("[ZenveRen] Veydris Bow could not map BowAshlandsRoot attach/RootFang/vfx to a BowGold bow mesh frame.");
                return 0;
            }

            // Unlike the sword methods, this removal runs over the whole ItemDrop, so matching
            // effect nodes under any root are destroyed, not only those under attach.
            int removed = removeInheritedEffects ? RemoveInheritedEffects(item.ItemDrop.transform) : 0;
            // This anchor name contains none of RemoveInheritedEffects' words, so a previous copy
            // survives that pass and is removed here.
            Transform existing = targetBow.Find("VeydrisRootfangBowEffects");
            if (existing != null)
            {
                UnityEngine.Object.DestroyImmediate(existing.gameObject);
                removed++;
            }

            GameObject copy = UnityEngine.Object.Instantiate(sourceVfx.gameObject, targetBow, false);
            copy.name = "VeydrisRootfangBowEffects";
            // When the bow frame is attach itself, the DraumyxSwordVisual helper first places the
            // copy from the source attach and RootFang frames, and then the vfx node's own local
            // pose is layered on top. Otherwise the vfx node's pose relative to RootFang is reused
            // directly relative to the found bow frame.
            if (targetBow == targetAttach)
            {
                DraumyxSwordVisual.CopySourceAnchorBetweenAttachFrames(sourceAttach, sourceBow, targetAttach, targetAttach, copy.transform, false);
                copy.transform.localPosition += sourceVfx.localPosition;
                copy.transform.localRotation *= sourceVfx.localRotation;
                copy.transform.localScale = Vector3.Scale(copy.transform.localScale, sourceVfx.localScale);
            }
            else
            {
                copy.transform.localPosition = sourceVfx.localPosition;
                copy.transform.localRotation = sourceVfx.localRotation;
                copy.transform.localScale = sourceVfx.localScale;
            }

            // Only mesh components on the copy's root are removed. The count is 0 to 2 and appears
            // only in the log.
            int removedMeshComponents = 0;
            MeshRenderer meshRenderer = copy.GetComponent<MeshRenderer>();
            if (meshRenderer != null)
            {
                UnityEngine.Object.DestroyImmediate(meshRenderer);
                removedMeshComponents++;
            }

            MeshFilter meshFilter = copy.GetComponent<MeshFilter>();
            if (meshFilter != null)
            {
                UnityEngine.Object.DestroyImmediate(meshFilter);
                removedMeshComponents++;
            }

            foreach (Transform node in copy.GetComponentsInChildren<Transform>(true))
            {
                node.gameObject.SetActive(true);
            }

            foreach (Light light in copy.GetComponentsInChildren<Light>(true))
            {
                light.color = RoyalPurple;
                light.enabled = true;
            }

            // Materials and custom-data colors are set before the per-system loop.
            // ApplyVeydrisSporeMaterials replaces a renderer's material only if that renderer
            // already had one.
            ApplyVeydrisSporeMaterials(copy);
            TintSporeCustomData(copy, ArmoryNatureSporeColor);

            ParticleSystem[] systems = copy.GetComponentsInChildren<ParticleSystem>(true);
            foreach (ParticleSystem system in systems)
            {
                ParticleSystem.MainModule main = system.main;
                main.startColor = ArmoryNatureSporeColor;
                main.startSizeMultiplier *= VeydrisSporeSizeMultiplier;
                ParticleSystem.EmissionModule emission = system.emission;
                emission.enabled = true;
                ParticleSystemRenderer renderer = system.GetComponent<ParticleSystemRenderer>();
                if (renderer != null)
                {
                    renderer.enabled = true;
                }
                system.Stop(false, ParticleSystemStopBehavior.StopEmittingAndClear);
                system.Play(true);
            }

            // Systems are checked only after configuration. An empty copy is destroyed, while
            // inherited effects removed earlier stay gone.
            if (systems.Length == 0)
            {
                UnityEngine.Object.DestroyImmediate(copy);
                Debug.LogWarning("[ZenveRen] BowAshlandsRoot attach/RootFang/vfx contained no active particle systems.");
                return 0;
            }

            Debug.Log($"[ZenveRen] Replaced {removed} inherited Veydris Bow effect node(s) with {systems.Length} Rootfang spore systems and {copy.GetComponentsInChildren<Light>(true).Length} purple point light(s) at BowGold mesh frame '{targetBow.name}'; removed {removedMeshComponents} source mesh component(s).");
            return systems.Length;
        }

        /// <summary>
        /// Recolors existing particle branches on the item, given as paths relative to the ItemDrop
        /// root, through DraumyxSwordVisual.TintParticleBranch, and restarts their systems. Paths
        /// that do not resolve are skipped without a warning. Returns the sum of the helper's
        /// counts per branch.
        /// </summary>
        internal static int TintInheritedParticleBranches(CustomItem item, Color tint, params string[] branchPaths)
        {
            if (item?.ItemDrop == null || branchPaths == null)
            {
                return 0;
            }

            int tinted = 0;
            foreach (string branchPath in branchPaths)
            {
                Transform branch = item.ItemDrop.transform.Find(branchPath);
                if (branch == null)
                {
                    continue;
                }

                int branchCount = DraumyxSwordVisual.TintParticleBranch(branch.gameObject, tint);
                // Restarting after the tint clears particles that are already alive with the old
                // colors.
                foreach (ParticleSystem system in branch.GetComponentsInChildren<ParticleSystem>(true))
                {
                    system.Stop(false, ParticleSystemStopBehavior.StopEmittingAndClear);
                    system.Play(true);
                }

                tinted += branchCount;
            }

            // An empty path list logs an empty name and returns 0.
            Debug.Log($"[ZenveRen] Recolored {tinted} inherited Veydris {string.Join("/", branchPaths)} particle system(s).");
            return tinted;
        }

        /// <summary>
        /// Clears Cloud, Shadow and Tendril branches and asks DraumyxSwordVisual to attach fist
        /// swirl anchors from the dual-dagger prefab. It then tints every transform whose name
        /// contains DraumyxFistBloodSwirlsAnchor_ to RoyalPurple and restarts it. Returns the tint
        /// count, not the anchor count.
        /// </summary>
        internal static int ReplaceKnucklechainsEffectsWithPurpleSwirls(CustomItem item,
            GameObject dualDaggerBloodPrefab)
        {
            if (item?.ItemDrop == null || dualDaggerBloodPrefab == null)
            {
                return 0;
            }

            // Removal runs first. RemoveInheritedSmokeAndTendrils skips nodes named like the swirl
            // anchors, so anchors already present are not destroyed by it.
            int removed = RemoveInheritedSmokeAndTendrils(item.ItemDrop.transform);
            int anchored = DraumyxSwordVisual.AttachCharcoalDualDaggerSwirlsToFist(item, dualDaggerBloodPrefab);
            int tinted = 0;
            // Any transform anywhere under the ItemDrop whose name contains the prefix, in any
            // case, is treated as an anchor.
            foreach (Transform anchor in item.ItemDrop.GetComponentsInChildren<Transform>(true))
            {
                if (anchor.name.IndexOf("DraumyxFistBloodSwirlsAnchor_", StringComparison.OrdinalIgnoreCase) < 0)
                {
                    continue;
                }

                tinted += DraumyxSwordVisual.TintParticleBranch(anchor.gameObject, RoyalPurple);
                foreach (ParticleSystem system in anchor.GetComponentsInChildren<ParticleSystem>(true))
                {
                    system.Stop(false, ParticleSystemStopBehavior.StopEmittingAndClear);
                    system.Play(true);
                }
            }
            Debug.Log($"[ZenveRen] Prepared Veydris Knucklechains: removed {removed} inherited Clouds/Shadows/tendril branch(es), rebuilt {anchored} dual-dagger Swirl anchors, tinted {tinted} particle system(s) royal purple.");
            return tinted;
        }

        /// <summary>
        /// Copies two Primal dual-dagger spore branches onto the Knucklechains: the right knife's
        /// elemental_addon as ground spores and attach_skin/Right_Effect as held spores on the
        /// claw. Returns how many of the two anchors received particle systems. The held one is
        /// skipped with a warning when no claw is found.
        /// </summary>
        internal static int ReplaceKnucklechainsSwirlsWithPurpleSpores(CustomItem item,
            GameObject primalDualDaggerPrefab,
            bool removeInheritedEffects = true)
        {
            if (item?.ItemDrop == null || primalDualDaggerPrefab == null)
            {
                return 0;
            }

            Transform sourceAttach = primalDualDaggerPrefab.transform.Find("attach");
            Transform sourceAttachSkin = primalDualDaggerPrefab.transform.Find("attach_skin");
            Transform targetAttach = item.ItemDrop.transform.Find("attach");
            Transform targetAttachSkin = item.ItemDrop.transform.Find("attach_skin");
            Transform sourceGround = primalDualDaggerPrefab.transform.Find("attach/Primal_Knife_right/elemental_addon");
            Transform sourceHeld = primalDualDaggerPrefab.transform.Find("attach_skin/Right_Effect");
            if (sourceAttach == null || sourceAttachSkin == null || targetAttach == null || targetAttachSkin == null
                || sourceGround == null || sourceHeld == null)
            {
                Debug.LogWarning("[ZenveRen] Veydris Knucklechains could not find the dual-dagger Nature source branches or Knucklechains attachment roots.");
                return 0;
            }

            // Inherited effects are cleared across the whole ItemDrop before any target frame is
            // looked up, so removed nodes cannot be chosen as frames.
            int removedInheritedEffectNodes = removeInheritedEffects ? RemoveInheritedEffects(item.ItemDrop.transform) : 0;
            // Anchor the held spores to the claw mesh's VFX frame under attach_skin/weapon/WolfClaw2.006.
            Transform targetVfxAnchorGround = targetAttach.Find("VFX (2)") ?? targetAttach;
            Transform targetWeaponWithVfx = targetAttachSkin.Find("weapon");
            Transform targetClawWithVfx = targetWeaponWithVfx == null ? null : targetWeaponWithVfx.Find("WolfClaw2.006");
            if (targetClawWithVfx == null)
            {
                // Last-resort search for the claw anywhere below attach_skin.
                targetClawWithVfx = FindNamedChild(targetAttachSkin, "WolfClaw2.006");
            }
            // When the claw exists but has no VFX (2) child, a new empty object is made. It starts
            // with no parent, and the next check uses that to tell it apart from a found child.
            Transform targetVfxAnchorHeld = targetClawWithVfx == null
                ? null
                : (targetClawWithVfx.Find("VFX (2)") ?? new GameObject("VFX (2)").transform);
            // worldPositionStays false puts the new frame at the claw's origin with identity
            // rotation and unit scale.
            if (targetVfxAnchorHeld != null && targetVfxAnchorHeld.parent == null)
            {
                targetVfxAnchorHeld.SetParent(targetClawWithVfx, false);
            }
            if (targetVfxAnchorHeld == null)
            {
                Debug.LogWarning("[ZenveRen] Veydris Knucklechains could not find the WolfClaw2.006 claw anchor for held Primal spores.");
            }

            int copied = 0;
            // The ground branch is always attempted. Its frame falls back to attach itself when
            // attach has no VFX (2) child.
            copied += CopyKnucklechainsSporeBranch(
                sourceGround,
                sourceAttach,
                targetAttach,
                targetVfxAnchorGround,
                item.ItemDrop.transform,
                primalDualDaggerPrefab.transform,
                "Ground",
                false);
            // The held branch is added only when a claw frame was found or made.
            if (targetVfxAnchorHeld != null)
            {
                copied += CopyKnucklechainsSporeBranch(
                    sourceHeld,
                    sourceAttachSkin,
                    targetAttachSkin,
                    targetVfxAnchorHeld,
                    item.ItemDrop.transform,
                    primalDualDaggerPrefab.transform,
                    "Claw",
                    true);
            }
            Debug.Log($"[ZenveRen] Prepared Veydris Knucklechains: removed {removedInheritedEffectNodes} inherited Clouds/Shadows/Swirls/tendrils/spores and added {copied}/2 royal-purple Primal spore branches to ground/claw anchors.");
            return copied;
        }

        /// <summary>
        /// Builds one labelled anchor under targetVfxFrame and places it with
        /// DraumyxSwordVisual.CopySourceAnchorBetweenAttachFrames from the source branch's pose in
        /// sourceFrame. It then fills the anchor with spore copies. Returns 1 when at least one
        /// particle system was configured, and otherwise destroys the empty anchor and returns 0.
        /// </summary>
        private static int CopyKnucklechainsSporeBranch(
            Transform sourceBranch,
            Transform sourceFrame,
            Transform targetFrameRoot,
            Transform targetVfxFrame,
            Transform targetWeaponRoot,
            Transform sourceWeaponRoot,
            string anchorLabel,
            bool held)
        {
            if (sourceBranch == null || sourceFrame == null || targetFrameRoot == null || targetVfxFrame == null)
            {
                return 0;
            }

            // The labels Ground and Claw give distinct names, such as
            // VeydrisPrimalKnucklechainsSporesAnchor_Claw, so the two anchors never replace each
            // other.
            string name = $"VeydrisPrimalKnucklechainsSporesAnchor_{anchorLabel}";
            Transform existing = targetVfxFrame.Find(name);
            if (existing != null)
            {
                UnityEngine.Object.DestroyImmediate(existing.gameObject);
            }

            GameObject anchor = new GameObject(name);
            Transform anchorTransform = anchor.transform;
            anchorTransform.SetParent(targetVfxFrame, false);
            DraumyxSwordVisual.CopySourceAnchorBetweenAttachFrames(
                sourceFrame,
                sourceBranch,
                targetFrameRoot,
                targetVfxFrame,
                anchorTransform,
                true);

            int activated = 0;
            // Held copies take the whole branch and have their particle shapes remapped by the
            // DraumyxSwordVisual helper from both weapon roots and the VFX frame. They are
            // configured with the fixed lifetime of 1 to 3 seconds.
            if (held)
            {
                // Copy the entire Right_Effect branch.
                GameObject copyObject = UnityEngine.Object.Instantiate(sourceBranch.gameObject, anchorTransform, false);
                copyObject.name = sourceBranch.name;
                copyObject.transform.localPosition = sourceBranch.localPosition;
                copyObject.transform.localRotation = sourceBranch.localRotation;
                copyObject.transform.localScale = sourceBranch.localScale;
                copyObject.SetActive(true);
                DraumyxSwordVisual.RemapSwirlParticleShapes(copyObject, targetWeaponRoot, sourceWeaponRoot, targetVfxFrame);
                activated += ConfigureVeydrisSporeBranch(copyObject, true);
            }
            else
            {
                // Ground copies take only the two named spore children. Either may be missing, and
                // a branch with neither leaves activated at 0.
                foreach (string childName in new[] { "Nature_Spores", "Nature_Spores_World" })
                {
                    Transform sourceChild = sourceBranch.Find(childName);
                    if (sourceChild == null)
                    {
                        continue;
                    }

                    GameObject copyObject = UnityEngine.Object.Instantiate(sourceChild.gameObject, anchorTransform, false);
                    copyObject.name = sourceChild.name;
                    copyObject.transform.localPosition = sourceChild.localPosition;
                    copyObject.transform.localRotation = sourceChild.localRotation;
                    copyObject.transform.localScale = sourceChild.localScale;
                    copyObject.SetActive(true);
                    activated += ConfigureVeydrisSporeBranch(copyObject);
                }
            }

            if (activated == 0)
            {
                UnityEngine.Object.DestroyImmediate(anchor);
                return 0;
            }

            Debug.Log($"[ZenveRen] Added {activated} Primal spore system(s) to Veydris Knucklechains {anchorLabel} anchor.");
            return 1;
        }

        /// <summary>
        /// Searches root and every descendant, inactive ones included, depth-first for an exact,
        /// case-sensitive name. Returns the first match in hierarchy order, or null.
        /// </summary>
        private static Transform FindNamedChild(Transform root, string name)
        {
            if (root == null)
            {
                return null;
            }

            foreach (Transform node in root.GetComponentsInChildren<Transform>(true))
            {
                if (node.name == name)
                {
                    return node;
                }
            }
            return null;
        }

        /// <summary>
        /// Copies every glow node in the Primal dual-sword prefab that has both Spores and
        /// Spores_World children onto the matching frame of the item, strips its root mesh and
        /// recolors it. Returns the number of glow copies kept.
        /// </summary>
        internal static int ReplaceInheritedDualSwordEffectsWithPrimalSpores(CustomItem item,
            GameObject primalDualSwordPrefab,
            bool removeInheritedEffects = true)
        {
            if (item?.ItemDrop == null || primalDualSwordPrefab == null)
            {
                return 0;
            }

            int removed = removeInheritedEffects ? RemoveInheritedEffects(item.ItemDrop.transform) : 0;
            int copied = 0;
            // Each Primal glow carrying both Spores branches is copied onto the matching weapon frame.
            foreach (Transform glow in primalDualSwordPrefab.GetComponentsInChildren<Transform>(true))
            {
                // Glow nodes missing either spore child are skipped without a log line. The match
                // on glow is exact and case-sensitive.
                if (glow.name != "glow" || glow.Find("Spores") == null || glow.Find("Spores_World") == null)
                {
                    continue;
                }

                if (!TryMapDualSwordWeaponFrame(primalDualSwordPrefab.transform, item.ItemDrop.transform, glow,
                        out Transform sourceFrame, out Transform targetFrame))
                {
                    // Skip only the unmapped branch and report it.
                    Debug.LogWarning($"[ZenveRen] Could not map Primal Dual Sword spore branch '{GetRelativePath(primalDualSwordPrefab.transform, glow)}' to a matching Veydris weapon frame.");
                    continue;
                }

                // The copy is parented to the mapped frame and then placed by the helper from the
                // glow's pose in the source frame, with attachment scale matching on.
                GameObject glowCopy = UnityEngine.Object.Instantiate(glow.gameObject, targetFrame, false);
                glowCopy.name = "VeydrisPrimalDualSwordGlow";
                DraumyxSwordVisual.CopySourceAnchorBetweenAttachFrames(sourceFrame, glow, targetFrame, targetFrame, glowCopy.transform, matchAttachmentScale: true);
                // The source glow's activeSelf is copied, so an inactive source gives an inactive
                // copy. That copy is still kept and counted if it holds particle systems.
                glowCopy.SetActive(glow.gameObject.activeSelf);

                MeshRenderer meshRenderer = glowCopy.GetComponent<MeshRenderer>();
                MeshFilter meshFilter = glowCopy.GetComponent<MeshFilter>();
                // Counted before DestroyImmediate, because destroyed components compare as null
                // afterwards.
                int removedDualSwordMeshComponents = (meshRenderer != null ? 1 : 0) + (meshFilter != null ? 1 : 0);
                if (meshRenderer != null)
                {
                    UnityEngine.Object.DestroyImmediate(meshRenderer);
                }
                if (meshFilter != null)
                {
                    UnityEngine.Object.DestroyImmediate(meshFilter);
                }

                // ConfigureVeydrisSporeBranch counts every system in the copy, inactive ones
                // included.
                int glowCount = ConfigureVeydrisSporeBranch(glowCopy);
                int lightsTinted = 0;
                foreach (Light light in glowCopy.GetComponentsInChildren<Light>(true))
                {
                    light.color = RoyalPurple;
                    lightsTinted++;
                }
                // A glow copy with no systems is destroyed after its lights were tinted, and it is
                // neither logged nor counted.
                if (glowCount == 0)
                {
                    UnityEngine.Object.DestroyImmediate(glowCopy);
                    continue;
                }
                Debug.Log($"[ZenveRen] Added {glowCount} Primal spore system(s), tinted {lightsTinted} light(s), and removed {removedDualSwordMeshComponents} green source mesh component(s) on Veydris Dual Swords frame '{GetRelativePath(item.ItemDrop.transform, targetFrame)}'.");
                copied++;
            }

            Debug.Log($"[ZenveRen] Replaced {removed} inherited Clouds/Shadows/Swirls/tendril/spore node(s) with {copied} royal-purple Primal Dual Sword glow branches.");
            return copied;
        }

        /// <summary>
        /// Finds the top-level child of sourceRoot that holds sourceEffect and the same-named child
        /// of targetRoot. For attach or attach_skin, those two are the frames. Otherwise the source
        /// frame is the node one level below that child on the path, and the target frame is the
        /// target child at the same sibling index. Returns false when sourceEffect is not under
        /// sourceRoot, the name has no target match, or the index is out of range.
        /// </summary>
        private static bool TryMapDualSwordWeaponFrame(Transform sourceRoot, Transform targetRoot,
            Transform sourceEffect, out Transform sourceFrame, out Transform targetFrame)
        {
            sourceFrame = null;
            targetFrame = null;

            // Walk to the root frame beneath the shared weapon root: attach or attach_skin.
            Transform root = sourceEffect;
            while (root.parent != null && root.parent != sourceRoot)
            {
                root = root.parent;
            }

            // The walk stops either one level below sourceRoot or at the top of the hierarchy, and
            // only the first case continues.
            if (root.parent != sourceRoot)
            {
                return false;
            }

            Transform targetRootFrame = targetRoot.Find(root.name);
            if (targetRootFrame == null)
            {
                return false;
            }

            if (root.name == "attach" || root.name == "attach_skin")
            {
                sourceFrame = root;
                targetFrame = targetRootFrame;
                return true;
            }

            // Match the immediate child index under the same root frame.
            sourceFrame = sourceEffect;
            while (sourceFrame.parent != null && sourceFrame.parent != root)
            {
                sourceFrame = sourceFrame.parent;
            }
            if (sourceFrame.parent != root)
            {
                return false;
            }

            // The mapping is by position only: the child at the same index is used whatever its
            // name.
            int siblingIndex = sourceFrame.GetSiblingIndex();
            if (siblingIndex >= targetRootFrame.childCount)
            {
                return false;
            }

            targetFrame = targetRootFrame.GetChild(siblingIndex);
            return true;
        }

        /// <summary>
        /// Destroys descendants of root whose names contain Cloud, Shadow or Tendril in any case,
        /// and spares nodes named like DraumyxFistBloodSwirlsAnchor_. Returns the number of
        /// branches destroyed, not the number of nodes.
        /// </summary>
        private static int RemoveInheritedSmokeAndTendrils(Transform root)
        {
            if (root == null)
            {
                return 0;
            }

            // Remove only the outermost Cloud/Shadow/Tendril branches, keeping the fist swirl anchors.
            Transform[] allTransforms = root.GetComponentsInChildren<Transform>(true);
            List<Transform> candidates = new List<Transform>();
            // GetComponentsInChildren lists parents before children, so any matching ancestor is
            // already in candidates when a node is tested. Clouds with a child ShadowFx gives one
            // candidate and a count of 1.
            foreach (Transform node in allTransforms)
            {
                if (node == root)
                {
                    continue;
                }

                string name = node.name;
                // Only the anchor node's own name is exempt. A Cloud, Shadow or Tendril node
                // beneath it is still a candidate, because the anchor itself is never added.
                if (name.IndexOf("DraumyxFistBloodSwirlsAnchor_", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    // Preserve the freshly attached purple Primal Swirls anchors.
                    continue;
                }
                // Cloud also matches Clouds, and the case-insensitive test catches names such as
                // shadowTrail.
                if (name.IndexOf("Cloud", StringComparison.OrdinalIgnoreCase) < 0
                    && name.IndexOf("Shadow", StringComparison.OrdinalIgnoreCase) < 0
                    && name.IndexOf("Tendril", StringComparison.OrdinalIgnoreCase) < 0)
                {
                    continue;
                }

                bool hasSelectedAncestor = false;
                for (Transform parent = node.parent; parent != null && parent != root; parent = parent.parent)
                {
                    if (candidates.Contains(parent))
                    {
                        hasSelectedAncestor = true;
                        break;
                    }
                }
                if (!hasSelectedAncestor)
                {
                    candidates.Add(node);
                }
            }

            // Destroying an outermost branch takes its whole subtree. A node that is already gone
            // compares as null and is skipped.
            foreach (Transform node in candidates)
            {
                if (node != null)
                {
                    UnityEngine.Object.DestroyImmediate(node.gameObject);
                }
            }

            return candidates.Count;
        }

        /// <summary>
        /// Copies the Primal axe's attach/Spores onto the item's two attach frost-fire frames, and
        /// its attach_skin/berzerkr/Spores onto the two attach_skin frames, with one anchor per
        /// frame. Returns how many of the four frames received a copy. A missing frame is warned
        /// about and skipped.
        /// </summary>
        internal static int ReplaceInheritedDualAxeEffectsWithPrimalSpores(CustomItem item,
            GameObject primalDualAxePrefab,
            bool removeInheritedEffects = true)
        {
            if (item?.ItemDrop == null || primalDualAxePrefab == null)
            {
                return 0;
            }

            Transform sourceAttach = primalDualAxePrefab.transform.Find("attach");
            Transform sourceSkin = primalDualAxePrefab.transform.Find("attach_skin");
            Transform sourceGroundSpores = sourceAttach == null ? null : sourceAttach.Find("Spores");
            Transform sourceHeldSpores = sourceSkin == null ? null : sourceSkin.Find("berzerkr/Spores");
            if (sourceAttach == null || sourceSkin == null || sourceGroundSpores == null || sourceHeldSpores == null)
            {
                Debug.LogWarning("[ZenveRen] Veydris Dual Axes could not find AxeBerzerkrNature attach/Spores and attach_skin/berzerkr/Spores.");
                return 0;
            }

            // This uses the narrower Cloud/Shadow/Tendril removal, so inherited Swirl and Spores
            // nodes are not removed by this pass.
            int removed = removeInheritedEffects ? RemoveInheritedSmokeAndTendrils(item.ItemDrop.transform) : 0;

            string[] effectPaths =
            {
                "attach/frostfire_vfx_right", "attach/frostfire_vfx_left",
                "attach_skin/frostfire_vfx_skin_right", "attach_skin/frostfire_vfx_skin_left"
            };
            int copied = 0;
            for (int i = 0; i < effectPaths.Length; i++)
            {
                Transform effect = item.ItemDrop.transform.Find(effectPaths[i]);
                if (effect == null)
                {
                    Debug.LogWarning($"[ZenveRen] Veydris Dual Axes is missing its Nature effect frame '{effectPaths[i]}'.");
                    continue;
                }

                // DraumyxBloodSwirlsAnchor contains none of the narrower removal's words, so it is
                // removed here by name, and only when removal is on.
                Transform inherited = effect.Find("DraumyxBloodSwirlsAnchor");
                if (removeInheritedEffects && inherited != null)
                {
                    UnityEngine.Object.DestroyImmediate(inherited.gameObject);
                }
                // Ground frames take the attach spores, held frames take the berzerkr spores.
                Transform existing = effect.Find("VeydrisPrimalSporesAnchor");
                if (existing != null)
                {
                    UnityEngine.Object.DestroyImmediate(existing.gameObject);
                }

                // Indices 0 and 1 are attach frames and take the ground spores, while 2 and 3 are
                // attach_skin frames and take the held spores. The right and left frames of each
                // pair get the same source.
                Transform source = i < 2 ? sourceGroundSpores : sourceHeldSpores;
                GameObject anchorObject = new GameObject("VeydrisPrimalSporesAnchor");
                Transform anchor = anchorObject.transform;
                anchor.SetParent(effect, false);
                // The copy reuses the source's local pose under an anchor that sits at the frame's
                // identity pose.
                GameObject spores = UnityEngine.Object.Instantiate(source.gameObject, anchor, false);
                spores.name = source.name;
                spores.transform.localPosition = source.localPosition;
                spores.transform.localRotation = source.localRotation;
                spores.transform.localScale = source.localScale;
                spores.SetActive(true);

                // Only the held (attach_skin) copies have their particle shapes rebound to the axe meshes.
                int remappedMeshShapes = i >= 2
                    ? DraumyxSwordVisual.RemapSwirlParticleShapes(spores, item.ItemDrop.transform, primalDualAxePrefab.transform, effect)
                    : 0;
                ApplyVeydrisSporeMaterials(spores);
                TintSporeCustomData(spores, ArmoryNatureSporeColor);
                foreach (ParticleSystem system in spores.GetComponentsInChildren<ParticleSystem>(true))
                {
                    ParticleSystem.MainModule main = system.main;
                    main.startColor = ArmoryNatureSporeColor;
                    main.startSizeMultiplier *= VeydrisSporeSizeMultiplier;
                    ParticleSystem.EmissionModule emission = system.emission;
                    emission.enabled = true;
                    ParticleSystemRenderer renderer = system.GetComponent<ParticleSystemRenderer>();
                    if (renderer != null)
                    {
                        renderer.enabled = true;
                    }
                    system.Stop(false, ParticleSystemStopBehavior.StopEmittingAndClear);
                    system.Play(true);
                }
                Debug.Log($"[ZenveRen] Added Veydris Primal Dual Axe '{source.name}' spores to '{effectPaths[i]}'; mesh shapes rebound={remappedMeshShapes}.");
                // A frame counts once it has a copy, whether or not the copy holds any particle
                // systems.
                copied++;
            }

            Debug.Log($"[ZenveRen] Removed {removed} inherited Clouds/Shadows/tendril branch(es) from Veydris Dual Axes before adding Primal spores.");
            return copied;
        }

        /// <summary>
        /// Maps the Primal dual daggers' right and left knife elemental_addon branches onto the
        /// item's two attach frost-fire frames, and Right_Effect and Left_Effect onto the two
        /// attach_skin frames. Returns how many of the four branches produced a configured anchor.
        /// </summary>
        internal static int ReplaceInheritedDualDaggerEffectsWithPrimalSpores(CustomItem item,
            GameObject primalDualDaggerPrefab,
            bool removeInheritedEffects = true)
        {
            if (item?.ItemDrop == null || primalDualDaggerPrefab == null)
            {
                return 0;
            }

            Transform sourceAttach = primalDualDaggerPrefab.transform.Find("attach");
            Transform sourceAttachSkin = primalDualDaggerPrefab.transform.Find("attach_skin");
            Transform targetAttach = item.ItemDrop.transform.Find("attach");
            Transform targetAttachSkin = item.ItemDrop.transform.Find("attach_skin");
            if (sourceAttach == null || sourceAttachSkin == null || targetAttach == null || targetAttachSkin == null)
            {
                Debug.LogWarning("[ZenveRen] Veydris Dual Daggers could not find the ValheimArmory/Nord dual-dagger attach roots.");
                return 0;
            }

            int removed = removeInheritedEffects ? RemoveInheritedEffects(item.ItemDrop.transform) : 0;

            // Keep Primal's ground and held pairs on their native frames.
            string[] sourcePaths =
            {
                "attach/Primal_Knife_right/elemental_addon", "attach/Primal_Knife/elemental_addon",
                "attach_skin/Right_Effect", "attach_skin/Left_Effect"
            };
            // sourcePaths[k] goes to targetPaths[k]. Right is side 0 and left is side 1, so the
            // left ground copy comes from Primal_Knife, the knife without a side suffix.
            string[] targetPaths =
            {
                "attach/frostfire_vfx_right", "attach/frostfire_vfx_left",
                "attach_skin/frostfire_vfx_skin_right", "attach_skin/frostfire_vfx_skin_left"
            };
            string[] sides = { "Right", "Left" };
            int copied = 0;
            // Each side handles ground at index side and held at index side + 2. A failed mapping
            // only warns, and the loop continues.
            for (int side = 0; side < sides.Length; side++)
            {
                Transform sourceGroundBranch = primalDualDaggerPrefab.transform.Find(sourcePaths[side]);
                Transform targetGroundFrame = item.ItemDrop.transform.Find(targetPaths[side]);
                if (sourceGroundBranch == null || targetGroundFrame == null)
                {
                    Debug.LogWarning($"[ZenveRen] Veydris Dual Daggers missing ground mapping '{sourcePaths[side]}' -> '{targetPaths[side]}'.");
                }
                else
                {
                    if (CopyDualDaggerSporeBranch(sourceGroundBranch, sourceAttach, targetAttach, targetGroundFrame,
                            item.ItemDrop.transform, primalDualDaggerPrefab.transform, sides[side], false, removeInheritedEffects))
                    {
                        copied++;
                    }
                }

                Transform sourceHeldBranch = primalDualDaggerPrefab.transform.Find(sourcePaths[side + 2]);
                Transform targetHeldFrame = item.ItemDrop.transform.Find(targetPaths[side + 2]);
                if (sourceHeldBranch == null || targetHeldFrame == null)
                {
                    Debug.LogWarning($"[ZenveRen] Veydris Dual Daggers missing held mapping '{sourcePaths[side + 2]}' -> '{targetPaths[side + 2]}'.");
                }
                else
                {
                    if (CopyDualDaggerSporeBranch(sourceHeldBranch, sourceAttachSkin, targetAttachSkin, targetHeldFrame,
                            item.ItemDrop.transform, primalDualDaggerPrefab.transform, sides[side], true, removeInheritedEffects))
                    {
                        copied++;
                    }
                }
            }

            Debug.Log($"[ZenveRen] Removed {removed} inherited Clouds/Shadows/Swirls/tendril/spore branch(es); added {copied}/4 royal-purple Primal dual-dagger spore branches across right/left ground and held anchors.");
            return copied;
        }

        /// <summary>
        /// Follows the same steps as CopyKnucklechainsSporeBranch, with names per side and kind,
        /// such as VeydrisPrimalDualDaggerSporesAnchor_Left_Held. When removal is on, it also
        /// removes that side's DraumyxDualDaggerBloodSwirlsAnchor_ node. Returns true only when at
        /// least one particle system was configured.
        /// </summary>
        private static bool CopyDualDaggerSporeBranch(Transform sourceBranch, Transform sourceFrame, Transform targetFrameRoot,
            Transform targetVfxFrame, Transform targetWeaponRoot, Transform sourceWeaponRoot, string side, bool held, bool removeInheritedEffects)
        {
            if (sourceBranch == null || sourceFrame == null || targetFrameRoot == null || targetVfxFrame == null)
            {
                return false;
            }

            string name = $"VeydrisPrimalDualDaggerSporesAnchor_{side}{(held ? "_Held" : "_Ground")}";

            // Only the swirl anchor of the matching side is looked up on this frame.
            Transform seededSwirl = targetVfxFrame.Find($"DraumyxDualDaggerBloodSwirlsAnchor_{side}");
            if (removeInheritedEffects && seededSwirl != null)
            {
                UnityEngine.Object.DestroyImmediate(seededSwirl.gameObject);
            }

            Transform existing = targetVfxFrame.Find(name);
            if (existing != null)
            {
                UnityEngine.Object.DestroyImmediate(existing.gameObject);
            }

            GameObject anchor = new GameObject(name);
            Transform anchorTransform = anchor.transform;
            anchorTransform.SetParent(targetVfxFrame, false);
            DraumyxSwordVisual.CopySourceAnchorBetweenAttachFrames(sourceFrame, sourceBranch, targetFrameRoot,
                targetVfxFrame, anchorTransform, matchAttachmentScale: true);

            int activated = 0;
            // Held daggers copy the whole effect branch; ground daggers copy only the Nature spore children.
            if (held)
            {
                GameObject copyObject = UnityEngine.Object.Instantiate(sourceBranch.gameObject, anchorTransform, false);
                copyObject.name = sourceBranch.name;
                copyObject.transform.localPosition = sourceBranch.localPosition;
                copyObject.transform.localRotation = sourceBranch.localRotation;
                copyObject.transform.localScale = sourceBranch.localScale;
                copyObject.SetActive(true);
                // side is passed so the shape remap works on this dagger's side.
                DraumyxSwordVisual.RemapSwirlParticleShapes(copyObject, targetWeaponRoot, sourceWeaponRoot, targetVfxFrame, side);
                // held is true here, so the fixed lifetime of 1 to 3 seconds applies.
                activated += ConfigureVeydrisSporeBranch(copyObject, held);
            }
            else
            {
                foreach (string childName in new[] { "Nature_Spores", "Nature_Spores_World" })
                {
                    Transform sourceChild = sourceBranch.Find(childName);
                    if (sourceChild == null)
                    {
                        continue;
                    }

                    GameObject copyObject = UnityEngine.Object.Instantiate(sourceChild.gameObject, anchorTransform, false);
                    copyObject.name = sourceChild.name;
                    copyObject.transform.localPosition = sourceChild.localPosition;
                    copyObject.transform.localRotation = sourceChild.localRotation;
                    copyObject.transform.localScale = sourceChild.localScale;
                    copyObject.SetActive(true);
                    activated += ConfigureVeydrisSporeBranch(copyObject);
                }
            }

            if (activated == 0)
            {
                UnityEngine.Object.DestroyImmediate(anchor);
                return false;
            }

            Debug.Log($"[ZenveRen] Added {activated} Primal spore system(s) to Veydris Dual Daggers {side} {(held ? "held" : "ground")} frame.");
            return true;
        }

        /// <summary>
        /// Shared recolor step. It replaces materials, tints Color-mode custom data toward
        /// ArmoryNatureSporeColor, and then for each system sets the start color, shrinks start
        /// size, enables emission and the renderer, and restarts it. Returns the number of systems,
        /// inactive ones included.
        /// </summary>
        private static int ConfigureVeydrisSporeBranch(GameObject branch, bool matchDualAxeHeldLifetime = false)
        {
            ApplyVeydrisSporeMaterials(branch);
            TintSporeCustomData(branch, ArmoryNatureSporeColor);
            int activated = 0;
            foreach (ParticleSystem system in branch.GetComponentsInChildren<ParticleSystem>(true))
            {
                ParticleSystem.MainModule main = system.main;
                main.startColor = ArmoryNatureSporeColor;
                main.startSizeMultiplier *= VeydrisSporeSizeMultiplier;
                if (matchDualAxeHeldLifetime)
                {
                    // A MinMaxCurve with two constants gives each particle a random lifetime
                    // between 1 and 3 seconds, replacing the source's curve.
                    main.startLifetime = new ParticleSystem.MinMaxCurve(1f, 3f);
                }
                ParticleSystem.EmissionModule emission = system.emission;
                emission.enabled = true;
                ParticleSystemRenderer renderer = system.GetComponent<ParticleSystemRenderer>();
                if (renderer != null)
                {
                    renderer.enabled = true;
                }
                system.Stop(false, ParticleSystemStopBehavior.StopEmittingAndClear);
                system.Play(true);
                activated++;
            }

            return activated;
        }

        /// <summary>
        /// Returns the node at sourceEffectPath under sourceAttach, preferring one that holds
        /// particle systems. The direct lookup is case-sensitive. When it misses or finds no
        /// particles, every descendant's relative path is compared case-insensitively and the first
        /// match with particles wins. If none qualifies, the direct result is returned, even when
        /// it is null or has no particles.
        /// </summary>
        private static Transform FindSourceEffectBranch(Transform sourceAttach, string sourceEffectPath)
        {
            if (sourceAttach == null || string.IsNullOrEmpty(sourceEffectPath))
            {
                return null;
            }

            Transform direct = sourceAttach.Find(sourceEffectPath);
            if (direct != null && direct.GetComponentsInChildren<ParticleSystem>(true).Length > 0)
            {
                return direct;
            }

            Transform fallback = null;
            foreach (Transform node in sourceAttach.GetComponentsInChildren<Transform>(true))
            {
                // sourceAttach itself yields an empty path, which never equals the non-empty
                // sourceEffectPath.
                if (!string.Equals(GetRelativePath(sourceAttach, node), sourceEffectPath, StringComparison.OrdinalIgnoreCase)
                    || node.GetComponentsInChildren<ParticleSystem>(true).Length == 0)
                {
                    continue;
                }

                fallback = node;
                break;
            }

            return fallback ?? direct;
        }

        /// <summary>
        /// Joins names with slashes from just below root down to node, so default/glow is returned
        /// for a glow at attach/default/glow with root attach. Returns an empty string when node is
        /// root, and a path up to the top of the hierarchy when root is not an ancestor.
        /// </summary>
        private static string GetRelativePath(Transform root, Transform node)
        {
            List<string> parts = new List<string>();
            for (Transform current = node; current != null && current != root; current = current.parent)
            {
                parts.Add(current.name);
            }
            parts.Reverse();
            return string.Join("/", parts.ToArray());
        }

        /// <summary>
        /// Picks the first name in shaderCandidates that matches a loaded shader,
        /// case-insensitively, and gives each particle renderer under area that already has a
        /// material a fresh material using that shader. Returns the number of renderers changed.
        /// When no candidate is loaded, it warns with a list of particle, unlit and glow shaders
        /// and returns 0.
        /// </summary>
        private static int ApplyVeydrisSporeMaterials(GameObject area)
        {
            string[] shaderCandidates =
            {
                "Legacy Shaders/Particles/Alpha Blended",
                "Legacy Shaders/Particles/Alpha Blended Premultiply", "Particles/Standard Unlit",
                "Unlit/Transparent", "Legacy Shaders/Particles/Additive"
            };
            // FindObjectsOfTypeAll returns shaders already in memory, so the choice depends on
            // what has been loaded when this is called. The candidate list order sets the
            // priority, not the load order.
            Shader[] loadedShaders = Resources.FindObjectsOfTypeAll<Shader>();
            Shader selectedShader = null;
            string selectedShaderName = null;
            foreach (string expectedName in shaderCandidates)
            {
                foreach (Shader shader in loadedShaders)
                {
                    if (shader == null || !string.Equals(shader.name, expectedName, StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    selectedShader = shader;
                    selectedShaderName = shader.name;
                    break;
                }

                if (selectedShader != null)
                {
                    break;
                }
            }

            if (selectedShader == null)
            {
                // This list only feeds the warning and does not change the outcome.
                List<string> loadedParticleLikeShaders = new List<string>();
                foreach (Shader shader in loadedShaders)
                {
                    if (shader != null && (shader.name.IndexOf("particle", StringComparison.OrdinalIgnoreCase) >= 0
                        || shader.name.IndexOf("unlit", StringComparison.OrdinalIgnoreCase) >= 0
                        || shader.name.IndexOf("glow", StringComparison.OrdinalIgnoreCase) >= 0))
                    {
                        loadedParticleLikeShaders.Add(shader.name);
                    }
                }

                Debug.LogWarning($"[ZenveRen] No known color-aware particle shader was available; retained original Armory materials. Loaded candidates={string.Join("|", loadedParticleLikeShaders)}");
                return 0;
            }

            int replaced = 0;
            foreach (ParticleSystemRenderer renderer in area.GetComponentsInChildren<ParticleSystemRenderer>(true))
            {
                // Renderers without a material are left without one and are not counted.
                if (renderer.sharedMaterial == null)
                {
                    continue;
                }

                // Each emitter receives its own private material with a white tint and the radial alpha texture.
                Material sporeMaterial = new Material(selectedShader)
                {
                    name = "Veydris_NatureSpore_Color"
                };
                // Each property is set only if the chosen shader declares it, since the candidates
                // differ in which of _MainTex, _TintColor and _Color they expose.
                if (sporeMaterial.HasProperty("_MainTex"))
                {
                    sporeMaterial.SetTexture("_MainTex", GetVeydrisSporeAlphaTexture());
                }
                if (sporeMaterial.HasProperty("_TintColor"))
                {
                    sporeMaterial.SetColor("_TintColor", Color.white);
                }
                if (sporeMaterial.HasProperty("_Color"))
                {
                    sporeMaterial.SetColor("_Color", Color.white);
                }
                // Each renderer gets a material made for it alone, so a later change to one
                // emitter's material does not affect the others. The previous material object is
                // not destroyed here.
                renderer.sharedMaterial = sporeMaterial;
                replaced++;
            }

            // This line is logged on every call that found a shader, even when no renderer
            // changed.
            Debug.Log($"[ZenveRen] Using alpha-blended Veydris Nature spore shader '{selectedShaderName}' with a generated radial alpha texture.");
            return replaced;
        }

        /// <summary>
        /// Builds a 64×64 white texture once and caches it in _veydrisSporeAlphaTexture. Its alpha
        /// peaks at 0.42 in the centre and falls smoothly to 0 at the edge of the inscribed circle.
        /// </summary>
        private static Texture2D GetVeydrisSporeAlphaTexture()
        {
            if (_veydrisSporeAlphaTexture != null)
            {
                return _veydrisSporeAlphaTexture;
            }

            const int size = 64;
            Texture2D texture = new Texture2D(size, size, TextureFormat.RGBA32, false)
            {
                name = "Veydris_NatureSpore_RadialAlpha"
            };
            texture.filterMode = FilterMode.Bilinear;
            texture.wrapMode = TextureWrapMode.Clamp;

            Color[] pixels = new Color[size * size];
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    // Pixel centres map to the range −1 to 1. x = 0 gives (0.5 / 64) × 2 − 1 ≈
                    // −0.984, and x = 31 gives about −0.016.
                    float dx = ((x + 0.5f) / size) * 2f - 1f;
                    float dy = ((y + 0.5f) / size) * 2f - 1f;
                    float radius = Mathf.Sqrt(dx * dx + dy * dy);
                    // Unity's SmoothStep(from, to, t) eases from 0.58 to 1 as radius goes from 0
                    // to 1, so alpha runs from 0.42 at the centre to 0 at radius 1 and beyond,
                    // corners included. Radius 0.5 eases halfway, giving 0.58 + 0.21 = 0.79 and an
                    // alpha of 0.21.
                    float alpha = 1f - Mathf.SmoothStep(0.58f, 1f, radius);
                    pixels[y * size + x] = new Color(1f, 1f, 1f, alpha);
                }
            }

            texture.SetPixels(pixels);
            // Apply with makeNoLongerReadable set to true uploads the pixels and drops the CPU
            // copy, so the texture cannot be read back or edited afterwards.
            texture.Apply(false, true);
            _veydrisSporeAlphaTexture = texture;
            return texture;
        }

        /// <summary>
        /// Walks from node up to the top of the hierarchy and decides on the first name containing
        /// Nature_Spores: true unless that name also contains World. An emitter under
        /// Nature_Spores_World is false, one under Nature_Spores is true, and one under neither is
        /// false.
        /// </summary>
        private static bool IsPrimarySporeEmitter(Transform node)
        {
            for (Transform current = node; current != null; current = current.parent)
            {
                string name = current.name;
                if (name.IndexOf("Nature_Spores", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return name.IndexOf("World", StringComparison.OrdinalIgnoreCase) < 0;
                }
            }
            return false;
        }

        /// <summary>
        /// Copies the first Light under the given prefab's attach/default/glow onto targetAttach as
        /// VeydrisPrimalSporePointLight, replacing any previous one. The light is centred on the
        /// primary Nature_Spores emitters of the copied area. Returns 1 when the light is added,
        /// otherwise 0.
        /// </summary>
        private static int CopyPrimalSporePointLight(GameObject primalSwordPrefab, Transform targetAttach,
            GameObject copiedSporeArea)
        {
            if (primalSwordPrefab == null || targetAttach == null || copiedSporeArea == null)
            {
                return 0;
            }

            Transform source = primalSwordPrefab.transform.Find("attach/default/glow");
            // GetComponentInChildren checks glow itself first and then its descendants, inactive
            // ones included.
            Light sourceLight = source == null ? null : source.GetComponentInChildren<Light>(true);
            if (sourceLight == null)
            {
                Debug.LogWarning("[ZenveRen] Could not find the Primal Sword point light to adapt for a Veydris weapon.");
                return 0;
            }

            Transform existing = targetAttach.Find("VeydrisPrimalSporePointLight");
            if (existing != null)
            {
                UnityEngine.Object.DestroyImmediate(existing.gameObject);
            }

            Vector3 sourceCenter = Vector3.zero;
            int sourceEmitters = 0;
            foreach (ParticleSystem emitter in copiedSporeArea.GetComponentsInChildren<ParticleSystem>(true))
            {
                if (!IsPrimarySporeEmitter(emitter.transform))
                {
                    continue;
                }

                // Positions are summed in targetAttach space and averaged below. Emitters at local
                // (0, 1, 0) and (0, 3, 0) put the light at (0, 2, 0).
                sourceCenter += targetAttach.InverseTransformPoint(emitter.transform.position);
                sourceEmitters++;
            }

            // This check runs after the previous light was destroyed, so an area without primary
            // emitters ends with no light under that name.
            if (sourceEmitters == 0)
            {
                Debug.LogWarning("[ZenveRen] No primary Primal spore emitters were found to position the Veydris point light.");
                return 0;
            }

            GameObject lightCopy = UnityEngine.Object.Instantiate(sourceLight.gameObject, targetAttach, false);
            lightCopy.name = "VeydrisPrimalSporePointLight";
            lightCopy.transform.localPosition = sourceCenter / sourceEmitters;
            // Rotation is reset to the attach frame, while the source light's own local scale is
            // kept.
            lightCopy.transform.localRotation = Quaternion.identity;
            lightCopy.transform.localScale = sourceLight.transform.localScale;
            lightCopy.SetActive(true);

            Light copiedLight = lightCopy.GetComponent<Light>();
            if (copiedLight == null)
            {
                UnityEngine.Object.DestroyImmediate(lightCopy);
                return 0;
            }

            copiedLight.color = RoyalPurple;
            copiedLight.enabled = true;
            return 1;
        }

        /// <summary>
        /// Divides component by component, and keeps the numerator on any axis whose divisor is
        /// within 0.0001 of zero. (2, 2, 2) divided by (0.5, 0, 4) gives (4, 2, 0.5).
        /// </summary>
        private static Vector3 DivideScale(Vector3 value, Vector3 divisor)
        {
            return new Vector3(
                Mathf.Abs(divisor.x) < 0.0001f ? value.x : value.x / divisor.x,
                Mathf.Abs(divisor.y) < 0.0001f ? value.y : value.y / divisor.y,
                Mathf.Abs(divisor.z) < 0.0001f ? value.z : value.z / divisor.z);
        }

        /// <summary>
        /// Copies one spore branch under targetAnchor with its local pose and active flag, tints
        /// its particle colors and custom data toward SporePurple, and restarts each system.
        /// Returns 1 if the copy holds any ParticleSystem, else 0. source must be non-null, which
        /// the caller has already checked.
        /// </summary>
        private static int CopySporeBranch(Transform source, Transform targetAnchor)
        {
            GameObject copy = UnityEngine.Object.Instantiate(source.gameObject, targetAnchor, false);
            copy.name = source.name;
            copy.transform.localPosition = source.localPosition;
            copy.transform.localRotation = source.localRotation;
            copy.transform.localScale = source.localScale;
            // The source's activeSelf is kept, so an inactive source branch stays inactive in the
            // copy.
            copy.SetActive(source.gameObject.activeSelf);
            DraumyxSwordVisual.TintParticleBranch(copy, SporePurple);
            TintSporeCustomData(copy, SporePurple);

            foreach (ParticleSystem system in copy.GetComponentsInChildren<ParticleSystem>(true))
            {
                system.Stop(false, ParticleSystemStopBehavior.StopEmittingAndClear);
                // Play(false) starts only this system. Child systems are started too, because the
                // loop already lists every system in the copy.
                system.Play(false);
            }

            return copy.GetComponentsInChildren<ParticleSystem>(true).Length > 0 ? 1 : 0;
        }

        /// <summary>
        /// For each system, tints Custom1 and Custom2 only when that stream is in Color mode,
        /// through DraumyxSwordVisual.TintParticleGradientPreservingIntensity. Returns the number
        /// of streams changed, so a system with both streams in Color mode adds 2.
        /// </summary>
        private static int TintSporeCustomData(GameObject branch, Color tint)
        {
            int modules = 0;
            foreach (ParticleSystem system in branch.GetComponentsInChildren<ParticleSystem>(true))
            {
                // The module is a struct handle to the live system, so SetColor through this local
                // changes the system itself.
                ParticleSystem.CustomDataModule customData = system.customData;
                foreach (ParticleSystemCustomData channel in new[] { ParticleSystemCustomData.Custom1, ParticleSystemCustomData.Custom2 })
                {
                    if (customData.GetMode(channel) != ParticleSystemCustomDataMode.Color)
                    {
                        continue;
                    }

                    ParticleSystem.MinMaxGradient color = customData.GetColor(channel);
                    customData.SetColor(channel, DraumyxSwordVisual.TintParticleGradientPreservingIntensity(color, tint));
                    modules++;
                }
            }

            return modules;
        }

        /// <summary>
        /// Copies every Light under sourceGlow, glow itself and inactive objects included, to
        /// targetAnchor. Each copy keeps its position and rotation relative to glow, gets unit
        /// scale and is recolored RoyalPurple. Returns the number of copies kept.
        /// </summary>
        private static int CopyPrimalGlowLights(Transform sourceGlow, Transform targetAnchor)
        {
            Light[] sourceLights = sourceGlow.GetComponentsInChildren<Light>(true);
            int copied = 0;
            foreach (Light sourceLight in sourceLights)
            {
                if (sourceLight == null)
                {
                    continue;
                }

                // The pose is measured in glow's frame before instantiating, so the copy sits at
                // the same offset from the anchor that the light had from glow. An object with
                // Light children is copied together with them, and those children are copied again
                // on their own turn.
                Vector3 localPosition = sourceGlow.InverseTransformPoint(sourceLight.transform.position);
                Quaternion localRotation = Quaternion.Inverse(sourceGlow.rotation) * sourceLight.transform.rotation;
                GameObject copy = UnityEngine.Object.Instantiate(sourceLight.gameObject, targetAnchor, false);
                copy.name = sourceLight.name + "_VeydrisPurple";
                copy.transform.localPosition = localPosition;
                copy.transform.localRotation = localRotation;
                copy.transform.localScale = Vector3.one;

                Light copiedLight = copy.GetComponent<Light>();
                if (copiedLight != null)
                {
                    copiedLight.color = RoyalPurple;
                    copied++;
                }
                else
                {
                    UnityEngine.Object.DestroyImmediate(copy);
                }
            }
            return copied;
        }

        // Second-pass recoloring of every light under the item once conversion has finished.
        internal static int TintAllWeaponLights(CustomItem item, Color tint)
        {
            if (item?.ItemDrop == null)
            {
                return 0;
            }

            // Lights under inactive objects are included. The returned count is the array length,
            // so it also counts any null entries that were skipped.
            Light[] lights = item.ItemDrop.GetComponentsInChildren<Light>(true);
            foreach (Light light in lights)
            {
                if (light != null)
                {
                    light.color = tint;
                }
            }
            return lights.Length;
        }

        /// <summary>
        /// Logs one line per light under the ItemDrop, giving its path from the root, whether it is
        /// active in the hierarchy, its enabled state, color, intensity, range and type. Logs a
        /// single line when there are no lights, and changes nothing.
        /// </summary>
        internal static void LogWeaponLights(CustomItem item)
        {
            if (item?.ItemDrop == null)
            {
                return;
            }

            Transform root = item.ItemDrop.transform;
            Light[] lights = root.GetComponentsInChildren<Light>(true);
            if (lights.Length == 0)
            {
                Debug.Log($"[ZenveRen] Veydris light probe '{item.ItemDrop.name}': no Light components under the ItemDrop root.");
                return;
            }

            foreach (Light light in lights)
            {
                if (light == null)
                {
                    continue;
                }

                Debug.Log($"[ZenveRen] Veydris light probe '{item.ItemDrop.name}': path={GetRelativePath(root, light.transform)}, active={light.gameObject.activeInHierarchy}, enabled={light.enabled}, color={light.color}, intensity={light.intensity:0.###}, range={light.range:0.###}, type={light.type}.");
            }
        }

        // Destroy the named effect nodes themselves rather than only hiding their renderers.
        private static int RemoveInheritedEffects(Transform root)
        {
            // Every Clouds/Shadows/Swirl/Tendril/Spores node goes, children before their parents.
            Transform[] allTransforms = root.GetComponentsInChildren<Transform>(true);
            List<Transform> candidates = new List<Transform>();
            // The match is a case-insensitive substring, so Swirl also catches Swirls and every
            // DraumyxBloodSwirlsAnchor-style node, and Spores catches the Veydris anchors whose
            // names contain Spores.
            foreach (Transform node in allTransforms)
            {
                if (node == root)
                {
                    continue;
                }

                string name = node.name;
                if (name.IndexOf("Clouds", StringComparison.OrdinalIgnoreCase) < 0
                    && name.IndexOf("Shadows", StringComparison.OrdinalIgnoreCase) < 0
                    && name.IndexOf("Swirl", StringComparison.OrdinalIgnoreCase) < 0
                    && name.IndexOf("Tendril", StringComparison.OrdinalIgnoreCase) < 0
                    && name.IndexOf("Spores", StringComparison.OrdinalIgnoreCase) < 0)
                {
                    continue;
                }

                candidates.Add(node);
            }

            int destroyed = 0;
            // Each matching node is destroyed on its own, so the count is of nodes, not branches.
            // Clouds with a child CloudsFx counts 2.
            for (int index = candidates.Count - 1; index >= 0; index--)
            {
                Transform node = candidates[index];
                if (node == null)
                {
                    continue;
                }

                UnityEngine.Object.DestroyImmediate(node.gameObject);
                destroyed++;
            }

            return destroyed;
        }
    }
}
