/*
 * Copies fire-effect branches (particle systems and lights) from a source weapon prefab onto the
 * prefab behind a Jotunn CustomItem, then recolors them to a warm orange palette. Entry points
 * locate children by slash-separated paths under the "attach" and "attach_skin" frames, clone
 * matching branches under the same path on the item, copy local transforms and active state, and
 * recolor through shared helpers. PrepareArmoryNordVisual works the other way round: the item
 * already holds the fire roots, so meshes and materials are pulled in from a second prefab, and
 * particle shapes are pointed at meshes inside the item. The int-returning entry points return 0
 * and usually log when inputs or anchors are missing, otherwise a count of what was attached.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Jotunn.Entities;


namespace ZenveRen
{
    internal static class FrostfireSwordVisual
    {
        /// <summary>
        /// FireMin and FireMax bound the random start color given to particle systems that have no
        /// enabled color-over-lifetime module; both are fully opaque.
        /// </summary>
        private static readonly Color FireMin = new Color(1f, 0.24f, 0.035f, 1f);
        private static readonly Color FireMax = new Color(1f, 0.78f, 0.22f, 1f);
        /// <summary>
        /// Assigned to every Light under a recolored branch; only color changes, so intensity,
        /// range and type keep the source values.
        /// </summary>
        private static readonly Color LightColor = new Color(1f, 0.34f, 0.07f, 1f);

        /// <summary>
        /// Replaces any UpgraderGlow under the item's attach frame with a fresh clone of the
        /// source's attach/UpgraderGlow, returning 1 on success and 0 when the item, source or
        /// either path is missing.
        /// </summary>
        internal static int AttachFrostfireGlowBranch(CustomItem item, GameObject frostfireSword)
        {
            if (item?.ItemDrop == null || frostfireSword == null)
            {
                Debug.LogWarning("[ZenveRen] Cannot copy Frostfire glow: item or source prefab is missing.");
                return 0;
            }

            Transform sourceGlow = frostfireSword.transform.Find("attach/UpgraderGlow");
            Transform destinationAttach = item.ItemDrop.transform.Find("attach");
            if (sourceGlow == null || destinationAttach == null)
            {
                Debug.LogWarning("[ZenveRen] Frostfire sword or Grimvarn sword is missing its attach/UpgraderGlow path.");
                return 0;
            }

            Transform existingGlow = destinationAttach.Find("UpgraderGlow");
            if (existingGlow != null)
            {
                // Object.Destroy is deferred to the end of the frame, so the old glow is still in
                // the hierarchy while the clone is being added.
                UnityEngine.Object.Destroy(existingGlow.gameObject);
            }

            // worldPositionStays false keeps the clone's values local to destinationAttach;
            // CopyTransform then sets them explicitly from the source.
            GameObject glow = UnityEngine.Object.Instantiate(sourceGlow.gameObject, destinationAttach, false);
            CopyTransform(sourceGlow, glow.transform);
            glow.SetActive(sourceGlow.gameObject.activeSelf);
            // Play(true) also starts child systems; the search includes inactive objects, though
            // systems on inactive objects do not emit until activated.
            foreach (ParticleSystem particles in glow.GetComponentsInChildren<ParticleSystem>(true))
            {
                particles.Play(true);
            }
            // The particle and light counts feed only the log line below.
            int particleCount = glow.GetComponentsInChildren<ParticleSystem>(true).Length;
            int lightCount = glow.GetComponentsInChildren<Light>(true).Length;
            Debug.Log($"[ZenveRen] Copied Frostfire attach/UpgraderGlow to '{item.ItemDrop.name}': particles={particleCount}, lights={lightCount}.");
            return 1;
        }

        /// <summary>
        /// Mirrors every fire root found in the source prefab under the same parent path on the
        /// item and returns how many branches were cloned and recolored.
        /// </summary>
        internal static int AttachWarmFireBranches(CustomItem item, GameObject frostfirePrefab)
        {
            if (item?.ItemDrop == null || frostfirePrefab == null)
            {
                Debug.LogWarning("[ZenveRen] Cannot attach Frostfire fire effects to a missing test item or source.");
                return 0;
            }

            Transform destination = item.ItemDrop.transform;
            List<Transform> fireRoots = new List<Transform>();
            // The search includes the prefab root and inactive objects. A match is kept when it is
            // active, or when its name does not start with "Burny vfx": an inactive
            // "frostfire_light" is kept, an inactive "Burny vfx (1)" is dropped. If a match sits
            // inside another that was already copied, the outer clone already holds it and the
            // duplicate check below skips it.
            foreach (Transform candidate in frostfirePrefab.GetComponentsInChildren<Transform>(true))
            {
                if (IsFireEffectRoot(candidate.name)
                    && (candidate.gameObject.activeSelf
                        || !candidate.name.StartsWith("Burny vfx", StringComparison.OrdinalIgnoreCase)))
                {
                    fireRoots.Add(candidate);
                }
            }

            int copied = 0;
            foreach (Transform sourceRoot in fireRoots)
            {
                // Empty when the root's parent is the prefab root, in which case the item root is
                // used; a parent at prefab/attach/weapon gives "attach/weapon".
                string relativeParent = GetRelativePath(frostfirePrefab.transform, sourceRoot.parent);
                Transform parent = string.IsNullOrEmpty(relativeParent) ? destination : destination.Find(relativeParent);
                // For items whose name starts with "FistGold_", a missing "attach_skin/weapon/..."
                // path is retried without the weapon segment, e.g.
                // "attach_skin/weapon/WolfClaw2.006" becomes "attach_skin/WolfClaw2.006".
                if (parent == null
                    && item.ItemDrop.name.StartsWith("FistGold_", StringComparison.Ordinal)
                    && relativeParent.StartsWith("attach_skin/weapon/", StringComparison.Ordinal))
                {
                    string adaptedPath = relativeParent.Replace(
                        "attach_skin/weapon/",
                        "attach_skin/"
                    );
                    parent = destination.Find(adaptedPath);
                    if (parent != null)
                    {
                        Debug.Log($"[ZenveRen] Adapted fist VFX parent '{relativeParent}' to Nord path '{adaptedPath}'.");
                    }
                }

                if (parent == null)
                {
                    Debug.LogWarning($"[ZenveRen] Could not match Frostfire VFX parent path '{relativeParent}' on '{item.ItemDrop.name}'.");
                    continue;
                }

                // A child with the same name already under the target parent means an earlier
                // copy, so repeated calls do not stack branches.
                if (parent.Find(sourceRoot.name) != null)
                {
                    Debug.LogWarning($"[ZenveRen] Skipped duplicate fire branch '{sourceRoot.name}' at '{relativeParent}'.");
                    continue;
                }

                GameObject branch = UnityEngine.Object.Instantiate(sourceRoot.gameObject, parent, false);
                // Instantiate appends "(Clone)"; the source name is restored so the duplicate
                // check above matches this branch on the next run.
                branch.name = sourceRoot.name;
                CopyTransform(sourceRoot, branch.transform);
                // Active state mirrors the source, so branches inactive in the source stay
                // inactive on the item.
                branch.SetActive(sourceRoot.gameObject.activeSelf);
                RecolorParticles(branch);
                RecolorLights(branch);
                copied++;
            }

            Debug.Log($"[ZenveRen] Attached {copied} warm Frostfire fire branch(es) to '{item.ItemDrop.name}'.");
            return copied;
        }

        /// <summary>
        /// Copies exactly two branches, the "Burny vfx" directly under the source attach frame
        /// (ground) and the "Burny vfx" under attach_skin/weapon/WolfClaw2.006 (claw), returning 0
        /// to 2. If any frame, branch or claw bone is missing, nothing is copied and 0 is returned.
        /// </summary>
        internal static int AttachKnucklechainsWarmFireBranches(
            CustomItem item,
            GameObject frostfirePrefab
        )
        {
            if (item?.ItemDrop == null || frostfirePrefab == null)
            {
                return 0;
            }

            Transform sourceGroundFrame = frostfirePrefab.transform.Find("attach");
            Transform sourceClawFrame = frostfirePrefab.transform.Find("attach_skin");
            Transform targetGroundFrame = item.ItemDrop.transform.Find("attach");
            Transform targetClawFrame = item.ItemDrop.transform.Find("attach_skin");
            Transform sourceGround = sourceGroundFrame == null
                ? null : sourceGroundFrame.Find("Burny vfx");
            Transform sourceClaw = sourceClawFrame == null ? null
                : sourceClawFrame.Find("weapon/WolfClaw2.006");
            Transform sourceClawBranch = sourceClaw == null ? null
                : sourceClaw.Find("Burny vfx");
            Transform destinationClaw = targetClawFrame == null ? null
                : targetClawFrame.Find("weapon/WolfClaw2.006");
            // When the exact path fails, the first Transform named "WolfClaw2.006" anywhere under
            // the target attach_skin frame, inactive ones included, is used instead.
            if (destinationClaw == null && targetClawFrame != null)
            {
                destinationClaw = FindNamedTransform(
                    targetClawFrame,
                    "WolfClaw2.006"
                );
            }
            if (sourceGroundFrame == null || sourceClawFrame == null
                || targetGroundFrame == null || targetClawFrame == null
                || sourceGround == null || sourceClawBranch == null
                || sourceClaw == null || destinationClaw == null)
            {
                Debug.LogWarning("[ZenveRen] Could not find both Frostfire ground/claw branches and Nord Knucklechains attachment anchors.");
                return 0;
            }

            // Ground branch: the anchor lives directly under the target attach frame and the
            // source anchor is the frame itself.
            int copied = CopyKnucklechainsFireBranch(
                sourceGround,
                sourceGroundFrame,
                sourceGroundFrame,
                targetGroundFrame,
                targetGroundFrame,
                targetGroundFrame,
                item.ItemDrop.transform,
                frostfirePrefab.transform,
                "Ground"
            );
            // Claw branch: the anchor is parented to the target claw bone and placed from the
            // source claw bone's pose, so the fire follows that bone.
            copied += CopyKnucklechainsFireBranch(
                sourceClawBranch,
                sourceClawFrame,
                sourceClaw,
                targetClawFrame,
                destinationClaw,
                destinationClaw,
                item.ItemDrop.transform,
                frostfirePrefab.transform,
                "Claw"
            );
            Debug.Log($"[ZenveRen] Rebuilt Solryth Knucklechains '{item.ItemDrop.name}' from the Nord prefab with {copied}/2 Frostfire fire branches, recoloring particles and lights while preserving source activation and light settings.");
            return copied;
        }

        /// <summary>
        /// Builds a fresh named anchor under targetAnchorParent, positions it through
        /// DraumyxSwordVisual.CopySourceAnchorBetweenAttachFrames, clones the branch under it, then
        /// recolors, remaps swirl shapes and starts playback. Returns 1 when the clone holds at
        /// least one ParticleSystem, otherwise 0.
        /// </summary>
        private static int CopyKnucklechainsFireBranch(
            Transform sourceBranch,
            Transform sourceFrame,
            Transform sourceAnchor,
            Transform targetFrame,
            Transform targetDefault,
            Transform targetAnchorParent,
            Transform targetWeaponRoot,
            Transform sourceWeaponRoot,
            string anchorLabel
        )
        {
            // The label gives each branch its own anchor name, so ground and claw anchors never
            // replace each other.
            string anchorName = "SolrythKnucklechainsFireAnchor_" + anchorLabel;
            Transform existingAnchor = targetAnchorParent.Find(anchorName);
            if (existingAnchor != null)
            {
                // DestroyImmediate removes the old anchor at once, so after this call the parent
                // holds only the new anchor with this name.
                UnityEngine.Object.DestroyImmediate(existingAnchor.gameObject);
            }

            GameObject anchorObject = new GameObject(anchorName);
            Transform anchor = anchorObject.transform;
            anchor.SetParent(targetAnchorParent, false);
            DraumyxSwordVisual.CopySourceAnchorBetweenAttachFrames(
                sourceFrame,
                sourceAnchor,
                targetFrame,
                targetDefault,
                anchor,
                true
            );

            GameObject branch = UnityEngine.Object.Instantiate(
                sourceBranch.gameObject,
                anchor,
                false
            );
            branch.name = sourceBranch.name;
            CopyTransform(sourceBranch, branch.transform);
            // Unlike AttachWarmFireBranches, the clone is activated whatever the source's active
            // state.
            branch.SetActive(true);
            RecolorParticles(branch);
            RecolorLights(branch);
            DraumyxSwordVisual.RemapSwirlParticleShapes(
                branch,
                targetWeaponRoot,
                sourceWeaponRoot,
                anchor
            );
            // Only systems whose own GameObject is active are played; Play(true) also starts their
            // children.
            foreach (ParticleSystem particles in branch.GetComponentsInChildren<ParticleSystem>(true))
            {
                if (particles.gameObject.activeSelf)
                {
                    particles.Play(true);
                }
            }
            // Counts systems anywhere in the clone, inactive ones included.
            return branch.GetComponentsInChildren<ParticleSystem>(true).Length == 0 ? 0 : 1;
        }

        /// <summary>
        /// Returns the first Transform in GetComponentsInChildren order, root and inactive objects
        /// included, whose name matches exactly and case-sensitively; null if none does.
        /// </summary>
        private static Transform FindNamedTransform(Transform root, string name)
        {
            foreach (Transform candidate in root.GetComponentsInChildren<Transform>(true))
            {
                if (string.Equals(candidate.name, name, StringComparison.Ordinal))
                {
                    return candidate;
                }
            }
            return null;
        }

        /// <summary>
        /// The item's prefab already carries the fire roots; meshes and materials are copied in
        /// from nordPrefab. At least one mesh must be copied and one fire root found, or 0 is
        /// returned before any recoloring. On success the fire root count is returned, not the mesh
        /// count.
        /// </summary>
        internal static int PrepareArmoryNordVisual(CustomItem item, GameObject nordPrefab)
        {
            if (item?.ItemDrop == null || nordPrefab == null)
            {
                return 0;
            }

            GameObject prefab = item.ItemDrop.gameObject;
            int copiedMeshes = CopyNordWeaponRenderers(nordPrefab, prefab);
            int fireRoots = CountArmoryFireRoots(prefab);
            if (copiedMeshes == 0 || fireRoots == 0)
            {
                Debug.LogWarning($"[ZenveRen] Could not prepare ValheimArmory test prefab '{prefab.name}': copiedMeshes={copiedMeshes}, fireRoots={fireRoots}.");
                return 0;
            }

            // Recoloring uses the broader IsFireEffectRoot names, while the count above used only
            // the four IsArmoryFireRoot names.
            RecolorFireBranches(prefab);
            // Runs after the mesh copy so shapes pointing at meshes outside this prefab are
            // rebound to same-named meshes inside it.
            RebindParticleShapes(prefab);
            Debug.Log($"[ZenveRen] Prepared '{prefab.name}' from the complete ValheimArmory Frostfire prefab: copiedNordMeshes={copiedMeshes}, retainedFireRoots={fireRoots}.");
            return fireRoots;
        }

        /// <summary>
        /// For "attach" and then "attach_skin", every MeshRenderer or SkinnedMeshRenderer under the
        /// source frame, inactive ones included, is matched by relative path under the same frame
        /// of the target. Other renderer kinds such as particle renderers are skipped, and a
        /// missing frame on either side skips that frame with a warning. Returns the number of
        /// renderers matched.
        /// </summary>
        private static int CopyNordWeaponRenderers(GameObject nordPrefab, GameObject frostfirePrefab)
        {
            string[] attachments = { "attach", "attach_skin" };
            int copied = 0;
            foreach (string path in attachments)
            {
                Transform sourceRoot = nordPrefab.transform.Find(path);
                Transform testRoot = frostfirePrefab.transform.Find(path);
                if (sourceRoot == null || testRoot == null)
                {
                    Debug.LogWarning($"[ZenveRen] Missing '{path}' attachment on a ValheimArmory test source prefab.");
                    continue;
                }

                foreach (Renderer sourceRenderer in sourceRoot.GetComponentsInChildren<Renderer>(true))
                {
                    if (!(sourceRenderer is MeshRenderer) && !(sourceRenderer is SkinnedMeshRenderer))
                    {
                        continue;
                    }
                    if (CopyNordRenderer(sourceRenderer, sourceRoot, testRoot))
                    {
                        copied++;
                    }
                }
            }
            return copied;
        }

        /// <summary>
        /// The target must sit at the same relative path and carry a component of exactly the
        /// source renderer's type; otherwise it logs a warning and returns false. On a match it
        /// copies the local pose, the materials array and the mesh.
        /// </summary>
        private static bool CopyNordRenderer(Renderer nordRenderer, Transform nordRoot, Transform testRoot)
        {
            string path = GetRelativePath(nordRoot, nordRenderer.transform);
            Transform target = testRoot.Find(path);
            Renderer testRenderer = target == null ?
                null : target.GetComponent(nordRenderer.GetType()) as Renderer;
            if (testRenderer == null)
            {
                Debug.LogWarning($"[ZenveRen] No matching Frostfire renderer for Nord path '{path}' under '{testRoot.name}'.");
                return false;
            }
            target.localPosition = nordRenderer.transform.localPosition;
            target.localRotation = nordRenderer.transform.localRotation;
            target.localScale = nordRenderer.transform.localScale;
            testRenderer.sharedMaterials = nordRenderer.sharedMaterials;
            CopyNordMesh(nordRenderer, testRenderer);
            return true;
        }

        /// <summary>
        /// Skinned renderers get the mesh and local bounds; the bones array is not touched, so the
        /// mesh is driven by the target's existing bones. Otherwise the mesh moves through the
        /// MeshFilter components, and nothing happens if either side lacks one.
        /// </summary>
        private static void CopyNordMesh(Renderer nordRenderer, Renderer testRenderer)
        {
            SkinnedMeshRenderer sourceSkinned = nordRenderer as SkinnedMeshRenderer;
            SkinnedMeshRenderer targetSkinned = testRenderer as SkinnedMeshRenderer;
            if (sourceSkinned != null && targetSkinned != null)
            {
                targetSkinned.sharedMesh = sourceSkinned.sharedMesh;
                targetSkinned.localBounds = sourceSkinned.localBounds;
                return;
            }
            MeshFilter sourceMesh = nordRenderer.GetComponent<MeshFilter>();
            MeshFilter targetMesh = testRenderer.GetComponent<MeshFilter>();
            if (sourceMesh != null && targetMesh != null)
            {
                targetMesh.sharedMesh = sourceMesh.sharedMesh;
            }
        }

        /// <summary>
        /// Counts every Transform, nested and inactive included, whose name with "(Clone)" stripped
        /// matches one of the four armory fire root names.
        /// </summary>
        private static int CountArmoryFireRoots(GameObject prefab)
        {
            int count = 0;
            foreach (Transform transform in prefab.GetComponentsInChildren<Transform>(true))
            {
                if (IsArmoryFireRoot(transform.name))
                {
                    count++;
                }
            }
            return count;
        }

        /// <summary>
        /// Each particle system with a SkinnedMeshRenderer shape whose renderer lies outside the
        /// attachment hierarchy is pointed at the first SkinnedMeshRenderer under the attachment
        /// with exactly the same name. IsChildOf is true for the attachment itself, so a renderer
        /// on the root counts as inside and is left alone.
        /// </summary>
        internal static void RebindParticleShapes(GameObject attachment)
        {
            SkinnedMeshRenderer[] liveMeshes =
                attachment.GetComponentsInChildren<SkinnedMeshRenderer>(true);
            int rebound = 0;
            foreach (ParticleSystem particles in attachment.GetComponentsInChildren<ParticleSystem>(true))
            {
                ParticleSystem.ShapeModule shape = particles.shape;
                SkinnedMeshRenderer mesh = shape.skinnedMeshRenderer;
                if (shape.shapeType != ParticleSystemShapeType.SkinnedMeshRenderer
                    || mesh == null
                    || mesh.transform.IsChildOf(attachment.transform))
                {
                    continue;
                }

                SkinnedMeshRenderer replacement = null;
                foreach (SkinnedMeshRenderer candidate in liveMeshes)
                {
                    if (candidate.name == mesh.name)
                    {
                        replacement = candidate;
                        break;
                    }
                }

                if (replacement == null)
                {
                    Debug.LogWarning($"[ZenveRen] No live weapon mesh named '{mesh.name}' found under '{attachment.name}' for particle '{particles.name}'.");
                    continue;
                }

                shape.skinnedMeshRenderer = replacement;
                // Clear(true) drops particles already emitted from the old mesh, including those
                // of child systems.
                particles.Clear(true);
                rebound++;
                Debug.Log($"[ZenveRen] Rebound particle '{particles.name}' from inactive mesh '{mesh.transform.root.name}/{mesh.name}' to live mesh '{replacement.name}' under '{attachment.name}'.");
            }
            Debug.Log($"[ZenveRen] Rebound {rebound} particle shape mesh reference(s) on '{attachment.name}'.");
        }

        /// <summary>
        /// Every matching Transform is recolored, so a match nested inside another is recolored
        /// twice with the same result.
        /// </summary>
        private static void RecolorFireBranches(GameObject visual)
        {
            foreach (Transform transform in visual.GetComponentsInChildren<Transform>(true))
            {
                if (!IsFireEffectRoot(transform.name))
                {
                    continue;
                }

                RecolorParticles(transform.gameObject);
                RecolorLights(transform.gameObject);
            }
        }

        /// <summary>
        /// Strips every "(Clone)" and then compares case-insensitively against seven names. "Burny
        /// vfx(Clone)" becomes "Burny vfx" and matches, while "Burny vfx (Clone)" leaves a trailing
        /// space and does not.
        /// </summary>
        private static bool IsFireEffectRoot(string name)
        {
            string normalized = name.Replace("(Clone)", string.Empty);
            return string.Equals(normalized, "Burny vfx", StringComparison.OrdinalIgnoreCase)
                || string.Equals(normalized, "Burny vfx (1)", StringComparison.OrdinalIgnoreCase)
                || string.Equals(normalized, "frostfire_vfx_right", StringComparison.OrdinalIgnoreCase)
                || string.Equals(normalized, "frostfire_vfx_left", StringComparison.OrdinalIgnoreCase)
                || IsValheimArmorySkinFireRoot(normalized)
                || string.Equals(normalized, "frostfire_light", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Only the four frostfire_vfx names count; the "Burny vfx" names and "frostfire_light" do
        /// not.
        /// </summary>
        private static bool IsArmoryFireRoot(string name)
        {
            string normalized = name.Replace("(Clone)", string.Empty);
            return string.Equals(normalized, "frostfire_vfx_right", StringComparison.OrdinalIgnoreCase)
                || string.Equals(normalized, "frostfire_vfx_left", StringComparison.OrdinalIgnoreCase)
                || string.Equals(normalized, "frostfire_vfx_skin_right", StringComparison.OrdinalIgnoreCase)
                || string.Equals(normalized, "frostfire_vfx_skin_left", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Does no "(Clone)" stripping of its own, so callers pass an already normalized name.
        /// </summary>
        private static bool IsValheimArmorySkinFireRoot(string name)
        {
            return string.Equals(name, "frostfire_vfx_skin_right", StringComparison.OrdinalIgnoreCase)
                || string.Equals(name, "frostfire_vfx_skin_left", StringComparison.OrdinalIgnoreCase);
        }
        /// <summary>
        /// Walks from target up to but not including root and joins the names with "/". Root prefab
        /// with target prefab/attach/weapon gives "attach/weapon", target equal to root gives "",
        /// and a root that is not an ancestor yields the path from the topmost ancestor.
        /// </summary>
        private static string GetRelativePath(Transform root, Transform target)
        {
            List<string> parts = new List<string>();
            Transform current = target;
            while (current != null && current != root)
            {
                parts.Insert(0, current.name);
                current = current.parent;
            }
            return string.Join("/", parts.ToArray());
        }

        /// <summary>
        /// Only local values are copied, so the pose is relative to whatever parent the target now
        /// has.
        /// </summary>
        private static void CopyTransform(Transform source, Transform target)
        {
            target.localPosition = source.localPosition;
            target.localRotation = source.localRotation;
            target.localScale = source.localScale;
        }

        /// <summary>
        /// When color over lifetime is enabled, start color is set to white, because Unity
        /// multiplies start color by the lifetime color and white leaves the gradient alone.
        /// Otherwise each particle starts at a random color between FireMin and FireMax. One
        /// gradient instance is built per call and shared by every system under visual.
        /// </summary>
        private static void RecolorParticles(GameObject visual)
        {
            ParticleSystem.MinMaxGradient startColor = new ParticleSystem.MinMaxGradient(FireMin, FireMax);
            ParticleSystem.MinMaxGradient lifetimeColor =
                new ParticleSystem.MinMaxGradient(CreateFireGradient());
            foreach (ParticleSystem particles in visual.GetComponentsInChildren<ParticleSystem>(true))
            {
                ParticleSystem.MainModule main = particles.main;
                main.startColor = particles.colorOverLifetime.enabled
                    ? Color.white : startColor;

                ParticleSystem.ColorOverLifetimeModule colorOverLifetime =
                    particles.colorOverLifetime;
                if (colorOverLifetime.enabled)
                {
                    colorOverLifetime.color = lifetimeColor;
                }

                RecolorCustomParticleColor(particles, lifetimeColor, ParticleSystemCustomData.Custom1);
                RecolorCustomParticleColor(particles, lifetimeColor, ParticleSystemCustomData.Custom2);
            }
        }

        /// <summary>
        /// Writes only when the custom data module is enabled and the stream is in Color mode, so
        /// disabled or vector streams keep their values.
        /// </summary>
        private static void RecolorCustomParticleColor(
            ParticleSystem particles,
            ParticleSystem.MinMaxGradient gradient,
            ParticleSystemCustomData stream
        )
        {
            ParticleSystem.CustomDataModule customData = particles.customData;
            if (customData.enabled && customData.GetMode(stream) == ParticleSystemCustomDataMode.Color)
            {
                customData.SetColor(stream, gradient);
            }
        }

        private static void RecolorLights(GameObject visual)
        {
            foreach (Light light in visual.GetComponentsInChildren<Light>(true))
            {
                light.color = LightColor;
            }
        }

        /// <summary>
        /// Color runs from pale yellow through orange at 38% of lifetime to deep red, with linear
        /// blending between keys: at 19% green is (0.82 + 0.38) / 2 = 0.60. Alpha falls from 1 to
        /// 0.86 at 55% and to 0 at the end, so particles fade out as they die.
        /// </summary>
        private static Gradient CreateFireGradient()
        {
            Gradient gradient = new Gradient();
            gradient.SetKeys(
                new[]
                {
                    new GradientColorKey(new Color(1f, 0.82f, 0.30f), 0f),
                    new GradientColorKey(new Color(1f, 0.38f, 0.055f), 0.38f),
                    new GradientColorKey(new Color(0.72f, 0.08f, 0.012f), 1f),
                },
                new[]
                {
                    new GradientAlphaKey(1f, 0f),
                    new GradientAlphaKey(0.86f, 0.55f),
                    new GradientAlphaKey(0f, 1f),
                }
            );
            return gradient;
        }

    }
}
