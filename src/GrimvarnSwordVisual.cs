/*
 * Rebuilds the particle visuals on a custom item's prefab: fire emitters under Frostfire-style
 * branches are stripped, and copies of the Clouds particle branch from a BloodLightning or
 * Thunderblood prefab are added, tinted white or a given colour. Each internal entry point handles
 * one weapon layout, and each returns a count of the Clouds branches it handled. Most follow the
 * same order: rebuild or locate the "attach"/"attach_skin" roots, remove particle systems under
 * fire roots found by name prefix, then instantiate Clouds at a matching hierarchy path or under a
 * "GrimvarnClouds" wrapper on each fire anchor, recolour them and start playback. Every lookup is
 * by object name, so renaming nodes in either source prefab changes which branches are found.
 * Removals use DestroyImmediate, so removed objects are gone before the next lookup runs.
 */
using System;
using System.Collections.Generic;
using Jotunn.Entities;
using UnityEngine;
using Object = UnityEngine.Object;

namespace ZenveRen;

/// <summary>
/// Keeps the game's Frostfire weapon lights while replacing their fire
/// emitters with the Thunderblood weapon's white Clouds VFX.
/// </summary>
internal static class GrimvarnSwordVisual
{
    /// <summary>
    /// Attachment root names searched directly under an item or prefab; the methods that loop over
    /// them treat a missing root as contributing nothing and move on, with "attach" handled first.
    /// </summary>
    private static readonly string[] AttachmentRoots = { "attach", "attach_skin" };

    /// <summary>
    /// Wrapper that passes plain white as the tint; returns 1 when the Clouds were added and 0 when
    /// an argument or hierarchy path is missing.
    /// </summary>
    internal static int ReplaceSwordFrostfireFireWithWhiteClouds(
        CustomItem item,
        GameObject frostfirePrefab,
        GameObject bloodLightningPrefab) =>
        ReplaceSwordFrostfireFireWithClouds(item, frostfirePrefab, bloodLightningPrefab, Color.white);

    /// <summary>
    /// Works only on the fixed path attach/default on both prefabs and does not rebuild the tree:
    /// it edits the item's existing fire branch in place and hangs the Clouds under a VFX node
    /// beside it.
    /// </summary>
    internal static int ReplaceSwordFrostfireFireWithClouds(
        CustomItem item,
        GameObject frostfirePrefab,
        GameObject bloodLightningPrefab,
        Color cloudsColor)
    {
        if (item?.ItemDrop == null || frostfirePrefab == null || bloodLightningPrefab == null)
        {
            return 0;
        }
        // All five lookups must succeed before anything changes, so a prefab with a different
        // layout leaves the item untouched and returns 0.
        Transform sourceFire = frostfirePrefab.transform.Find("attach/default/Burny vfx");
        Transform targetFire = item.ItemDrop.transform.Find("attach/default/Burny vfx");
        Transform sourceLightning = bloodLightningPrefab.transform.Find("attach/default/VFX");
        Transform sourceClouds = sourceLightning == null ? null : sourceLightning.Find("Clouds");
        Transform targetParent = item.ItemDrop.transform.Find("attach/default");
        if (sourceFire == null || targetFire == null || sourceLightning == null || sourceClouds == null || targetParent == null)
        {
            Debug.LogWarning("[ZenveRen] Sword Frostfire/BloodLightning visual paths are incomplete; kept the item unregistered.");
            return 0;
        }
        // Only the three named direct children of the fire branch are destroyed; lights and any
        // other children under Burny vfx stay.
        RemoveNamedFireParticles(targetFire);
        // Reuses an existing VFX node, or creates one with the source VFX node's local transform
        // and active state, so repeated runs do not stack VFX nodes.
        Transform targetLightning = GetOrCreateChild(targetParent, "VFX", sourceLightning);
        Transform existingClouds = targetLightning.Find("Clouds");
        // Find returns only the first direct child named Clouds, so one earlier copy is replaced
        // per run.
        if (existingClouds != null) { Object.DestroyImmediate(existingClouds.gameObject); }
        // Instantiating under the parent with worldPositionStays false keeps the source's local
        // values; CopyTransform then sets them explicitly.
        GameObject clouds = Object.Instantiate(sourceClouds.gameObject, targetLightning, worldPositionStays: false);
        // Keeps the source name, so the lookup above finds these Clouds on the next run.
        clouds.name = sourceClouds.name;
        CopyTransform(sourceClouds, clouds.transform);
        // Only RGB is swapped and each colour's alpha is kept, so fades authored in the source
        // survive the tint.
        TintParticles(clouds, cloudsColor);
        // The copy mirrors the source's active flag, then is played so it emits at once.
        clouds.SetActive(sourceClouds.gameObject.activeSelf);
        PlayParticles(clouds);
        // Counts the particle systems left under the fire branch, inactive ones included; the
        // count is used only in the log line and does not affect the return value.
        int remainingParticles = targetFire.GetComponentsInChildren<ParticleSystem>(true).Length;
        Debug.Log($"[ZenveRen] Kept Frostfire sword prefab visuals/lights on '{item.ItemDrop.name}', removed its named fire emitters, retained fire-branch lights, and added Clouds tinted {cloudsColor}; remaining fire-branch particles={remainingParticles}.");
        return 1;
    }

    /// <summary>
    /// Replaces each attachment root's children with full copies of the BloodLightning prefab's
    /// tree, then keeps only the particle systems that sit inside a Clouds branch. The return value
    /// counts roots that had a Clouds branch, so it is 0, 1 or 2.
    /// </summary>
    internal static int CopyBloodLightningSwordVisual(
        CustomItem item,
        GameObject bloodLightningPrefab)
    {
        if (item?.ItemDrop == null || bloodLightningPrefab == null) { return 0; }
        int copied = 0;
        foreach (string rootName in AttachmentRoots)
        {
            Transform source = bloodLightningPrefab.transform.Find(rootName);
            if (source == null) { continue; }
            // An existing root is reused and reset to the source's local transform; its old
            // children are removed before the copy so nothing is duplicated.
            Transform target = GetOrCreateRoot(item.ItemDrop.transform, rootName, source);
            CopyTransform(source, target);
            ClearChildren(target);
            CopyChildren(source, target);
            Transform clouds = FindClouds(target.gameObject);
            // A root without any Clouds node skips the tint and the pruning below, keeps every
            // copied particle system, and is not counted.
            if (clouds == null) { continue; }
            TintParticlesWhite(clouds.gameObject);
            PlayParticles(clouds.gameObject);
            // Pruning runs after tint and play; it destroys systems (and their renderers) whose
            // own name and ancestors below the root do not include Clouds, so the tinted Clouds
            // systems survive.
            RemoveParticlesOutsideClouds(target);
            copied++;
        }
        Debug.Log($"[ZenveRen] Rebuilt '{item.ItemDrop.name}' from '{bloodLightningPrefab.name}' attachment trees; copied {copied} white Clouds branch(es).");
        return copied;
    }

    /// <summary>
    /// Operates on the item's own existing roots and copies nothing from the prefab argument, which
    /// is only null-checked and named in the log. The result counts every Clouds node found across
    /// both roots, so a root with two Clouds adds 2.
    /// </summary>
    internal static int CopyThunderbloodWithWhiteClouds(
        CustomItem item,
        GameObject thunderbloodPrefab)
    {
        if (item?.ItemDrop == null || thunderbloodPrefab == null) { return 0; }
        int keptClouds = 0;
        foreach (string rootName in AttachmentRoots)
        {
            Transform target = item.ItemDrop.transform.Find(rootName);
            if (target == null) { continue; }
            // Clouds intentionally remains untouched.
            RemoveThunderbloodParticles(target);
            // With a Transform argument, FindClouds returns every case-insensitive match, inactive
            // ones included.
            foreach (Transform clouds in FindClouds(target))
            {
                TintParticlesWhite(clouds.gameObject);
                PlayParticles(clouds.gameObject);
                keptClouds++;
            }
        }
        Debug.Log($"[ZenveRen] Cloned '{thunderbloodPrefab.name}' for '{item.ItemDrop.name}', kept {keptClouds} white Clouds branches, and removed Lightning/Splats particles while retaining other visual components.");
        return keptClouds;
    }

    /// <summary>
    /// Particle components are removed under any node whose name begins with Lightning (for example
    /// LightningArc) or is exactly Splats or Sparks, ignoring case. The nodes themselves and their
    /// other components stay. Matches are gathered first and stripped afterwards.
    /// </summary>
    private static void RemoveThunderbloodParticles(Transform root)
    {
        List<Transform> remove = new();
        foreach (Transform transform in root.GetComponentsInChildren<Transform>(true))
        {
            if (transform.name.StartsWith("Lightning", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(transform.name, "Splats", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(transform.name, "Sparks", StringComparison.OrdinalIgnoreCase))
            {
                remove.Add(transform);
            }
        }
        // RemoveParticleComponents reaches descendants, so children of a matching node lose their
        // particle systems even when their own names do not match.
        foreach (Transform transform in remove) { RemoveParticleComponents(transform); }
    }

    /// <summary>
    /// Rebuilds both roots from the Frostfire prefab through CopyAttachmentRoot and sums the Clouds
    /// placed per root.
    /// </summary>
    internal static int CopyFrostfireWithWhiteClouds(
        CustomItem item,
        GameObject frostfirePrefab,
        GameObject bloodLightningPrefab)
    {
        if (item?.ItemDrop == null || frostfirePrefab == null || bloodLightningPrefab == null)
        {
            Debug.LogWarning("[ZenveRen] Cannot copy Frostfire visuals: item or source prefab is missing.");
            return 0;
        }
        // This overload takes the GameObject and returns the first Clouds anywhere in the prefab;
        // here it is only an existence check made before any root is rebuilt.
        if (FindClouds(bloodLightningPrefab) == null)
        {
            Debug.LogWarning($"[ZenveRen] BloodLightning Clouds source path is missing on '{bloodLightningPrefab.name}'.");
            return 0;
        }

        int copiedClouds = 0;
        foreach (string rootName in AttachmentRoots)
        {
            copiedClouds += CopyAttachmentRoot(
                item.ItemDrop.transform,
                frostfirePrefab.transform,
                bloodLightningPrefab.transform,
                rootName);
        }
        Debug.Log($"[ZenveRen] Copied '{frostfirePrefab.name}' visuals to '{item.ItemDrop.name}'; placed {copiedClouds} white Clouds branch(es) using '{bloodLightningPrefab.name}' attachment transforms.");
        return copiedClouds;
    }

    /// <summary>
    /// Handles only the "attach" root. The item's attach tree is rebuilt from Frostfire, its fire
    /// particles are stripped, and every BloodLightning Clouds branch is copied to the same
    /// relative path, creating any missing path nodes.
    /// </summary>
    internal static int CopyGreatswordFrostfireWithWhiteClouds(
        CustomItem item,
        GameObject frostfirePrefab,
        GameObject bloodLightningPrefab)
    {
        if (item?.ItemDrop == null || frostfirePrefab == null || bloodLightningPrefab == null) { return 0; }
        Transform sourceFrost = frostfirePrefab.transform.Find("attach");
        Transform sourceBlood = bloodLightningPrefab.transform.Find("attach");
        if (sourceFrost == null || sourceBlood == null) { return 0; }

        Transform target = GetOrCreateRoot(item.ItemDrop.transform, "attach", sourceFrost);
        CopyTransform(sourceFrost, target);
        ClearChildren(target);
        CopyChildren(sourceFrost, target);
        // Under each fire root only ParticleSystem and its ParticleSystemRenderer are removed, so
        // lights and other components on those branches remain.
        foreach (Transform fireRoot in FindFireRoots(target))
        {
            RemoveParticleComponents(fireRoot);
        }
        // The source root is the BloodLightning attach node, so paths are relative to attach on
        // both sides. Example: a source Clouds at attach/default/VFX/Clouds becomes target
        // attach/default/VFX/Clouds, with default and VFX created if they are absent.
        int copied = PlaceCloudsAtAuthoredPath(target, sourceBlood);
        Debug.Log($"[ZenveRen] Copied Frostfire greatsword lights to '{item.ItemDrop.name}' and placed {copied} white Clouds branch(es) at the BloodLightning attachment path.");
        return copied;
    }
    /// <summary>
    /// Sums the two roots: attach places Clouds at the BloodLightning path, and attach_skin places
    /// them under the WolfClaw2.006 node. Either root adds 0 when its source roots or anchor are
    /// missing.
    /// </summary>
    internal static int CopyKnucklechainsFrostfireWithTunedClouds(
        CustomItem item,
        GameObject frostfirePrefab,
        GameObject bloodLightningPrefab)
    {
        if (item?.ItemDrop == null || frostfirePrefab == null || bloodLightningPrefab == null) { return 0; }

        int copied = CopyKnucklechainsCloudsRoot(
            item.ItemDrop.transform, frostfirePrefab.transform, bloodLightningPrefab.transform, "attach", clawAnchor: false)
            + CopyKnucklechainsCloudsRoot(
                item.ItemDrop.transform, frostfirePrefab.transform, bloodLightningPrefab.transform, "attach_skin", clawAnchor: true);
        Debug.Log($"[ZenveRen] Copied Frostfire Knucklechains visuals to '{item.ItemDrop.name}', adding white Clouds only (65% size, 100% start opacity, 15 particles/sec, 1.5s lifetime).");
        return copied;
    }

    /// <summary>
    /// The root is cleared and refilled from Frostfire before its fire particles are stripped, and
    /// old Clouds are destroyed only after the target parent has been resolved.
    /// </summary>
    private static int CopyKnucklechainsCloudsRoot(
        Transform targetItem, Transform frostfireItem, Transform bloodLightningItem,
        string rootName, bool clawAnchor)
    {
        Transform sourceFire = frostfireItem.Find(rootName);
        Transform sourceCloudsRoot = bloodLightningItem.Find(rootName);
        if (sourceFire == null || sourceCloudsRoot == null) { return 0; }

        Transform target = GetOrCreateRoot(targetItem, rootName, sourceFire);
        CopyTransform(sourceFire, target);
        ClearChildren(target);
        CopyChildren(sourceFire, target);
        foreach (Transform fireRoot in FindFireRoots(target)) { RemoveParticleComponents(fireRoot); }

        // The templates are all Clouds under the BloodLightning root of the same name; only the
        // first template's parent decides where the copies go.
        List<Transform> sourceClouds = FindClouds(sourceCloudsRoot);
        if (sourceClouds.Count == 0)
        {
            Debug.LogWarning($"[ZenveRen] BloodLightning Knucklechains '{rootName}' has no Clouds branch.");
            return 0;
        }
        // For attach, the first template's parent path is recreated under the rebuilt root. For
        // attach_skin, copies go beneath the first transform named exactly WolfClaw2.006 anywhere
        // below the root; if no such node exists the parent stays null and the copy step returns
        // 0.
        Transform parent = clawAnchor
            ? FindNamedTransform(target, "WolfClaw2.006")
            : GetOrCreateAuthoredPath(target, sourceCloudsRoot, GetRelativePath(sourceCloudsRoot, sourceClouds[0].parent));
        if (clawAnchor && parent != null)
        {
            // Adds or reuses a child named after the template's parent, with that parent's local
            // transform and active state, so the clouds keep their authored offset from the claw.
            parent = GetOrCreateChild(parent, sourceClouds[0].parent.name, sourceClouds[0].parent);
        }
        // Clears Clouds-named nodes anywhere below the root, not only below the chosen parent.
        foreach (Transform old in FindClouds(target)) { Object.DestroyImmediate(old.gameObject); }
        return CopyTunedCloudsToParent(sourceClouds, parent, targetItem, bloodLightningItem);
    }

    /// <summary>
    /// Returns the first match in depth-first hierarchy order, case-sensitive, inactive nodes
    /// included; null when nothing matches.
    /// </summary>
    private static Transform FindNamedTransform(Transform root, string name)
    {
        foreach (Transform transform in root.GetComponentsInChildren<Transform>(true))
        {
            if (string.Equals(transform.name, name, StringComparison.Ordinal)) { return transform; }
        }
        return null;
    }

    /// <summary>
    /// All templates are copied under the same parent, and a null parent yields 0 with nothing
    /// created. Each copy is whitened, has its skinned-mesh emitter rebound to the target weapon,
    /// gets fixed size, rate and lifetime plus the GrimvarnCloudProbe component, and is set active
    /// whatever the template's state.
    /// </summary>
    private static int CopyTunedCloudsToParent(
        List<Transform> sourceClouds, Transform targetParent,
        Transform targetWeaponRoot, Transform sourceWeaponRoot)
    {
        if (targetParent == null) { return 0; }
        int copied = 0;
        foreach (Transform source in sourceClouds)
        {
            // A child with the template's name is removed first so that this template is not
            // doubled on that parent.
            Transform old = targetParent.Find(source.name);
            if (old != null) { Object.DestroyImmediate(old.gameObject); }
            GameObject clouds = Object.Instantiate(source.gameObject, targetParent, worldPositionStays: false);
            CopyTransform(source, clouds.transform);
            TintParticlesWhite(clouds);
            RemapSkinnedMeshShapes(clouds, targetWeaponRoot, sourceWeaponRoot);
            TuneCloudParticles(
                clouds,
                sizeMultiplier: 0.65f,
                emissionRate: 15f,
                lifetimeSeconds: 1.5f);
            clouds.AddComponent<GrimvarnCloudProbe>();
            clouds.SetActive(true);
            PlayParticles(clouds);
            copied++;
        }
        return copied;
    }


    /// <summary>
    /// Size is scaled from each system's current start size, while lifetime and emission rate
    /// become fixed constants. Example: a start size of 2 becomes 1.3 with multiplier 0.65. The
    /// start colour is reset to opaque white, which overrides any alpha.
    /// </summary>
    private static void TuneCloudParticles(
        GameObject clouds, float sizeMultiplier, float emissionRate, float lifetimeSeconds)
    {
        foreach (ParticleSystem particleSystem in clouds.GetComponentsInChildren<ParticleSystem>(true))
        {
            ParticleSystem.MainModule main = particleSystem.main;
            main.startSizeMultiplier *= sizeMultiplier;
            main.startLifetime = new ParticleSystem.MinMaxCurve(lifetimeSeconds);
            main.startColor = Color.white;

            ParticleSystem.EmissionModule emission = particleSystem.emission;
            // Replaces any emission curve with a constant rate, 15 per second as called here.
            emission.rateOverTime = new ParticleSystem.MinMaxCurve(emissionRate);
        }
    }
    /// <summary>
    /// A copied system whose shape emits from a SkinnedMeshRenderer still points at the source
    /// weapon's mesh; this rebinds it to a mesh under the target weapon. Preference order: the same
    /// relative path under targetRoot, then the first renderer with the same name, then the first
    /// skinned renderer of any name.
    /// </summary>
    private static void RemapSkinnedMeshShapes(GameObject visual, Transform targetRoot, Transform sourceRoot)
    {
        foreach (ParticleSystem particleSystem in visual.GetComponentsInChildren<ParticleSystem>(true))
        {
            ParticleSystem.ShapeModule shape = particleSystem.shape;
            // Disabled shapes and shape types other than skinned mesh are left alone.
            if (!shape.enabled || shape.shapeType != ParticleSystemShapeType.SkinnedMeshRenderer) { continue; }
            SkinnedMeshRenderer sourceMesh = shape.skinnedMeshRenderer;
            if (sourceMesh == null) { continue; }

            // A path is built only when the mesh lies under sourceRoot. A mesh on sourceRoot
            // itself gives an empty path and goes straight to name matching. Example: a mesh at
            // sourceRoot/attach_skin/Claw gives the path "attach_skin/Claw".
            string sourcePath = sourceRoot != null && IsChildOf(sourceMesh.transform, sourceRoot) ? GetRelativePath(sourceRoot, sourceMesh.transform) : string.Empty;
            Transform mappedTransform = string.IsNullOrEmpty(sourcePath) ? null : targetRoot.Find(sourcePath);
            SkinnedMeshRenderer mappedMesh = mappedTransform == null ? null : mappedTransform.GetComponent<SkinnedMeshRenderer>();
            if (mappedMesh == null)
            {
                // Fall back to the first renderer with the same name under the target root.
                foreach (SkinnedMeshRenderer candidate in targetRoot.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                {
                    if (!string.Equals(candidate.name, sourceMesh.name, StringComparison.Ordinal)) { continue; }
                    mappedMesh = candidate;
                    break;
                }
            }
            if (mappedMesh == null)
            {
                SkinnedMeshRenderer[] renderers = targetRoot.GetComponentsInChildren<SkinnedMeshRenderer>(true);
                // As a last resort the shape binds to the first skinned renderer in hierarchy
                // order even though its name differs. With none under targetRoot, the shape keeps
                // its source mesh and a warning is logged.
                if (renderers.Length > 0) { mappedMesh = renderers[0]; }
            }
            if (mappedMesh != null)
            {
                shape.skinnedMeshRenderer = mappedMesh;
                Debug.Log($"[ZenveRen] Rebound Knucklechains particle shape '{particleSystem.name}' from '{sourceMesh.name}' to '{mappedMesh.name}' under '{targetRoot.name}'.");
            }
            else
            {
                Debug.LogWarning($"[ZenveRen] Could not find a target skinned mesh for Knucklechains particle shape '{particleSystem.name}' under '{targetRoot.name}'.");
            }
        }
    }
    /// <summary>
    /// Exact, case-sensitive name search returning every match in hierarchy order; a null root
    /// gives an empty list.
    /// </summary>
    private static List<Transform> FindNamedObjects(Transform root, string name)
    {
        List<Transform> result = new();
        if (root == null) { return result; }
        foreach (Transform transform in root.GetComponentsInChildren<Transform>(true))
        {
            if (string.Equals(transform.name, name, StringComparison.Ordinal)) { result.Add(transform); }
        }
        return result;
    }

    /// <summary>
    /// Walks up through the parents; a transform counts as a child of itself, so child == root
    /// returns true.
    /// </summary>
    private static bool IsChildOf(Transform child, Transform root)
    {
        for (Transform current = child; current != null; current = current.parent)
        {
            if (current == root) { return true; }
        }
        return false;
    }

    /// <summary>
    /// Works on a Frostfire clone that already has its trees. For each root it removes earlier
    /// Clouds, strips fire, Lightning, Splats and Sparks particles, then attaches one Clouds
    /// template per fire anchor. Roots missing on either side are skipped, and the result is the
    /// total attached across both roots.
    /// </summary>
    internal static int ReplaceFireOnFrostfireClone(
        CustomItem item,
        GameObject frostfirePrefab,
        GameObject bloodLightningPrefab)
    {
        if (item?.ItemDrop == null || frostfirePrefab == null || bloodLightningPrefab == null)
        {
            Debug.LogWarning("[ZenveRen] Cannot replace cloned Frostfire fire: item or Clouds source is missing.");
            return 0;
        }
        if (FindClouds(bloodLightningPrefab) == null)
        {
            Debug.LogWarning($"[ZenveRen] BloodLightning Clouds source path is missing on '{bloodLightningPrefab.name}'.");
            return 0;
        }

        int copied = 0;
        foreach (string rootName in AttachmentRoots)
        {
            Transform targetRoot = item.ItemDrop.transform.Find(rootName);
            Transform sourceRoot = bloodLightningPrefab.transform.Find(rootName);
            if (targetRoot == null || sourceRoot == null) { continue; }

            // Clouds-named nodes anywhere under the root are destroyed before anything new is
            // attached.
            foreach (Transform old in FindClouds(targetRoot)) { Object.DestroyImmediate(old.gameObject); }
            foreach (Transform fireRoot in FindFireRoots(targetRoot)) { RemoveParticleComponents(fireRoot); }
            RemoveThunderbloodParticles(targetRoot);
            List<Transform> sourceClouds = FindClouds(sourceRoot);
            // Only particle components were removed above, so the stripped fire-root transforms
            // still exist and serve as the anchors.
            List<Transform> anchors = FindFireRoots(targetRoot);
            for (int index = 0; index < anchors.Count; index++)
            {
                Transform anchor = anchors[index];
                // A template whose path shares the anchor's left/right word is preferred;
                // otherwise templates are used in rotation by anchor index.
                Transform cloud = FindCloudForAnchor(sourceRoot, sourceClouds, anchor, targetRoot, index);
                if (cloud == null) { continue; }

                // Clouds left by an earlier run lost their particles above, and the attach step
                // would keep them, so they are removed first.
                RemoveExistingGrimvarnClouds(anchor);
                AttachCloudAtWeaponAnchor(anchor, cloud, item.ItemDrop.transform, bloodLightningPrefab.transform);
                copied++;
            }
            // copied is cumulative across roots, so the second root's log line includes the first
            // root's count.
            Debug.Log($"[ZenveRen] Rebuilt '{item.ItemDrop.name}' {rootName} visual: {anchors.Count} Frostfire anchors, {sourceClouds.Count} Thunderblood Clouds templates, {copied} Clouds attached so far.");
        }
        Debug.Log($"[ZenveRen] Rebuilt '{item.ItemDrop.name}' from matching '{bloodLightningPrefab.name}' Clouds at each Frostfire left/right anchor, preserving Frostfire lights/glow and excluding fire, Lightning, Splats, and Sparks particles; total Clouds branches={copied}.");
        return copied;
    }

    /// <summary>
    /// Maps each Thunderblood Clouds to a weapon frame on the target by structure: the group
    /// directly under the item root is matched by name, and the frame beneath it by sibling index.
    /// Each Frostfire fire root then receives a Clouds from its own frame's list, in rotation. Fire
    /// roots without a match lose their visuals but get no Clouds.
    /// </summary>
    internal static int RebuildDualSwordsFrostfireWithWhiteClouds(
        CustomItem item,
        GameObject frostfirePrefab,
        GameObject bloodLightningPrefab)
    {
        if (item?.ItemDrop == null || frostfirePrefab == null || bloodLightningPrefab == null)
        {
            Debug.LogWarning("[ZenveRen] Cannot rebuild Grimvarn Dual Swords Clouds: item or source prefab is missing.");
            return 0;
        }

        // Searches the whole prefab and the whole item, not only the attachment roots, so Clouds
        // and fire branches in every group are included.
        List<Transform> sourceClouds = FindClouds(bloodLightningPrefab.transform);
        List<Transform> targetFire = FindFireRoots(item.ItemDrop.transform);
        // Nothing is changed when either list is empty.
        if (sourceClouds.Count == 0 || targetFire.Count == 0)
        {
            Debug.LogWarning($"[ZenveRen] Cannot rebuild '{item.ItemDrop.name}': fire roots={targetFire.Count}, Thunderblood Clouds={sourceClouds.Count}.");
            return 0;
        }

        // Map each Clouds instance to its structural weapon frame on the target item.
        Dictionary<Transform, List<Transform>> cloudsByWeaponFrame = new();
        foreach (Transform source in sourceClouds)
        {
            if (!TryFindDualSwordWeaponFrame(
                bloodLightningPrefab.transform, item.ItemDrop.transform, source,
                out Transform unusedSourceFrame, out Transform weaponFrame))
            {
                Debug.LogWarning($"[ZenveRen] Could not map Thunderblood Clouds '{GetRelativePath(bloodLightningPrefab.transform, source)}' onto the matching Grimvarn Dual Swords frame.");
                continue;
            }
            // Several Clouds can map to the same target frame; they keep their source order for
            // the rotation below.
            if (!cloudsByWeaponFrame.TryGetValue(weaponFrame, out List<Transform> weaponClouds))
            {
                weaponClouds = new List<Transform>();
                cloudsByWeaponFrame.Add(weaponFrame, weaponClouds);
            }
            weaponClouds.Add(source);
        }

        int copied = 0;
        int removedFireSystems = 0;
        int removedFireRenderers = 0;
        int unmatched = 0;
        Dictionary<Transform, int> matchedFireByWeaponFrame = new();
        foreach (Transform fireRoot in targetFire)
        {
            Transform targetGroup, targetWeaponFrame;
            // Any of three failures takes the unmatched path: no group or frame for the fire root,
            // no Clouds list for that frame, or an empty list.
            if (!TryGetDualSwordTargetFrame(item.ItemDrop.transform, fireRoot, out targetGroup, out targetWeaponFrame) ||
                !cloudsByWeaponFrame.TryGetValue(targetWeaponFrame, out List<Transform> availableWeaponClouds) ||
                availableWeaponClouds.Count == 0)
            {
                // Unmatched fire is still stripped, so no flame stays on that branch, only its
                // lights.
                RemoveFireVisualsPreservingLights(fireRoot, ref removedFireSystems, ref removedFireRenderers);
                unmatched++;
                Debug.LogWarning($"[ZenveRen] Removed unmatched Frostfire VFX at '{GetRelativePath(item.ItemDrop.transform, fireRoot)}'; no corresponding Thunderblood Clouds frame was found.");
                continue;
            }

            // Counts how many fire roots this frame has already served and picks the template
            // round-robin. Example: a frame with 2 templates and 3 fire roots gets templates 0, 1,
            // then 0 again.
            int mountNumber = matchedFireByWeaponFrame.TryGetValue(targetWeaponFrame, out int seen) ? seen : 0;
            matchedFireByWeaponFrame[targetWeaponFrame] = mountNumber + 1;
            Transform sourceCloud = availableWeaponClouds[mountNumber % availableWeaponClouds.Count];
            RemoveFireVisualsPreservingLights(fireRoot, ref removedFireSystems, ref removedFireRenderers);
            // The wrapper from an earlier run is removed because the attach step returns early
            // when GrimvarnClouds exists; this way a fresh copy is built.
            RemoveExistingGrimvarnClouds(fireRoot);
            AttachCloudAtWeaponAnchor(fireRoot, sourceCloud, item.ItemDrop.transform, bloodLightningPrefab.transform);
            copied++;
            Debug.Log($"[ZenveRen] Replaced Dual Swords fire at '{GetRelativePath(item.ItemDrop.transform, fireRoot)}' with white Clouds from '{GetRelativePath(bloodLightningPrefab.transform, sourceCloud)}'; frame='{GetRelativePath(item.ItemDrop.transform, targetWeaponFrame)}', group='{targetGroup.name}'.");
        }

        // Recount after all edits; it feeds only the summary log.
        int remainingFireParticles = 0;
        foreach (Transform fireRoot in FindFireRoots(item.ItemDrop.transform))
        {
            remainingFireParticles += fireRoot.GetComponentsInChildren<ParticleSystem>(true).Length;
        }
        Debug.Log($"[ZenveRen] Rebuilt Grimvarn Dual Swords '{item.ItemDrop.name}' from '{frostfirePrefab.name}' using '{bloodLightningPrefab.name}': mapped {copied}/{targetFire.Count} held/ground branches, removed {removedFireSystems} Frostfire particle systems and {removedFireRenderers} fire renderers, preserved Frostfire lighting, unmatched branches={unmatched}, remaining fire particle systems={remainingFireParticles}.");
        return copied;
    }


    /// <summary>
    /// The group is the ancestor directly below itemRoot. For an attach or attach_skin group, the
    /// group itself is the frame; for any other group, the frame is the ancestor directly below
    /// that group. Example: item/Swords/Left/Burny vfx gives group Swords and frame Left. Returns
    /// false when targetEffect is not under itemRoot.
    /// </summary>
    private static bool TryGetDualSwordTargetFrame(
        Transform itemRoot, Transform targetEffect,
        out Transform targetGroup, out Transform targetFrame)
    {
        // Find the group directly below the item root, then the frame directly below that group.
        targetGroup = targetEffect;
        // The walk ends at null when itemRoot is not an ancestor, and the next check turns that
        // into false.
        while (targetGroup != null && targetGroup.parent != itemRoot) { targetGroup = targetGroup.parent; }
        targetFrame = null;
        if (targetGroup == null || targetGroup.parent != itemRoot) { return false; }
        if (targetGroup.name == "attach" || targetGroup.name == "attach_skin")
        {
            targetFrame = targetGroup;
            return true;
        }
        targetFrame = targetEffect;
        while (targetFrame.parent != targetGroup) { targetFrame = targetFrame.parent; }
        return targetFrame.parent == targetGroup;
    }

    /// <summary>
    /// The source group is found the same way as the target's, then matched on the target by name.
    /// The frame is matched by sibling index rather than by name, so both prefabs must order their
    /// frames alike. Example: source Swords child 1 maps to target Swords.GetChild(1).
    /// </summary>
    private static bool TryFindDualSwordWeaponFrame(
        Transform sourceRoot, Transform targetRoot, Transform sourceEffect,
        out Transform sourceFrame, out Transform targetFrame)
    {
        sourceFrame = null;
        targetFrame = null;

        Transform sourceGroup = sourceEffect;
        while (sourceGroup != null && sourceGroup.parent != sourceRoot) { sourceGroup = sourceGroup.parent; }
        if (sourceGroup == null || sourceGroup.parent != sourceRoot) { return false; }

        Transform targetGroup = targetRoot.Find(sourceGroup.name);
        if (targetGroup == null) { return false; }

        if (sourceGroup.name == "attach" || sourceGroup.name == "attach_skin")
        {
            sourceFrame = sourceGroup;
            targetFrame = targetGroup;
            return true;
        }

        sourceFrame = sourceEffect;
        while (sourceFrame.parent != sourceGroup) { sourceFrame = sourceFrame.parent; }
        if (sourceFrame.parent != sourceGroup) { return false; }
        int siblingIndex = sourceFrame.GetSiblingIndex();
        // A source frame index beyond the target group's child count has no counterpart, so the
        // match fails.
        if (siblingIndex >= targetGroup.childCount) { return false; }
        targetFrame = targetGroup.GetChild(siblingIndex);
        return true;
    }

    /// <summary>
    /// Particle systems are counted before removal so the tally reflects what was there. Every
    /// remaining Renderer of any kind under the root is then destroyed, while Light components are
    /// left.
    /// </summary>
    private static void RemoveFireVisualsPreservingLights(
        Transform fireRoot, ref int removedParticleSystems, ref int removedRenderers)
    {
        removedParticleSystems += fireRoot.GetComponentsInChildren<ParticleSystem>(true).Length;
        RemoveParticleComponents(fireRoot);

        // Remove only renderers, not Light components.
        foreach (Renderer renderer in fireRoot.GetComponentsInChildren<Renderer>(true))
        {
            if (renderer == null) { continue; }
            Object.DestroyImmediate(renderer);
            removedRenderers++;
        }
    }

    /// <summary>
    /// Checks only a direct child named GrimvarnClouds.
    /// </summary>
    private static void RemoveExistingGrimvarnClouds(Transform fireRoot)
    {
        Transform old = fireRoot.Find("GrimvarnClouds");
        if (old != null) { Object.DestroyImmediate(old.gameObject); }
    }

    private static Transform FindCloudForAnchor(
        Transform sourceRoot,
        List<Transform> sourceClouds,
        Transform targetAnchor,
        Transform targetRoot,
        int anchorIndex)
    {
        // With no templates, no anchor gets Clouds.
        if (sourceClouds == null || sourceClouds.Count == 0) { return null; }

        // Prefer the template whose side (left/right) matches the target anchor,
        // falling back to ordinal selection.
        string side = GetSideToken(GetRelativePath(targetRoot, targetAnchor));
        if (!string.IsNullOrEmpty(side))
        {
            foreach (Transform cloud in sourceClouds)
            {
                if (string.Equals(GetSideToken(GetRelativePath(sourceRoot, cloud)), side, StringComparison.Ordinal))
                {
                    return cloud;
                }
            }
        }
        return sourceClouds[anchorIndex % sourceClouds.Count];
    }

    /// <summary>
    /// Lower-cases the path and reports "left" before "right", so a path containing both words
    /// yields "left". A path with neither word yields an empty token, which turns off side
    /// matching. Example: "attach/RightHand/flame" gives "right".
    /// </summary>
    private static string GetSideToken(string path)
    {
        if (string.IsNullOrEmpty(path)) { return string.Empty; }
        string lower = path.ToLowerInvariant();
        if (lower.Contains("left")) { return "left"; }
        if (lower.Contains("right")) { return "right"; }
        return string.Empty;
    }

    /// <summary>
    /// Returns the first Clouds node in depth-first order, including the root and inactive nodes
    /// and ignoring case; null when there is none or when prefab is null.
    /// </summary>
    internal static Transform FindClouds(GameObject prefab)
    {
        if (prefab == null) { return null; }
        foreach (Transform transform in prefab.GetComponentsInChildren<Transform>(true))
        {
            if (string.Equals(transform.name, "Clouds", StringComparison.OrdinalIgnoreCase))
            {
                return transform;
            }
        }
        return null;
    }

    /// <summary>
    /// Returns every Clouds node, ignoring case; a null root gives an empty list, so callers test
    /// Count instead of null.
    /// </summary>
    private static List<Transform> FindClouds(Transform root)
    {
        List<Transform> result = new();
        if (root == null) { return result; }
        foreach (Transform transform in root.GetComponentsInChildren<Transform>(true))
        {
            if (string.Equals(transform.name, "Clouds", StringComparison.OrdinalIgnoreCase))
            {
                result.Add(transform);
            }
        }
        return result;
    }

    /// <summary>
    /// Looks up direct children only; returns null when item is null.
    /// </summary>
    private static Transform FindAttachmentRoot(Transform item, string rootName) => item == null ? null : item.Find(rootName);

    /// <summary>
    /// Builds the slash path from just below root down to target. Example: root attach and target
    /// attach/default/VFX/Clouds give "default/VFX/Clouds". A target equal to root gives an empty
    /// string; if root is not an ancestor, the path runs to the top of the hierarchy.
    /// </summary>
    private static string GetRelativePath(Transform root, Transform target)
    {
        List<string> names = new();
        for (Transform current = target; current != null && current != root; current = current.parent)
        {
            names.Insert(0, current.name);
        }
        return string.Join("/", names.ToArray());
    }

    /// <summary>
    /// Finds the BloodLightning root with the same name as targetRoot, then copies each Clouds to
    /// the same relative parent only if that parent already exists on the target. Unlike
    /// PlaceCloudsAtAuthoredPath it never creates path nodes, so a 0 result lets the caller fall
    /// back.
    /// </summary>
    private static int PlaceMatchingClouds(Transform targetRoot, Transform bloodLightningRoot)
    {
        Transform source = bloodLightningRoot.Find(targetRoot.name);
        if (source == null) { return 0; }
        int copied = 0;
        foreach (Transform clouds in FindClouds(source))
        {
            string relativeParent = GetRelativePath(source, clouds.parent);
            // An empty relative path means the Clouds hang directly under the source root, so the
            // target root itself is the parent.
            Transform parent = string.IsNullOrEmpty(relativeParent) ? targetRoot : targetRoot.Find(relativeParent);
            if (parent == null) { continue; }
            Transform existing = parent.Find(clouds.name);
            if (existing != null) { Object.DestroyImmediate(existing.gameObject); }
            GameObject copy = Object.Instantiate(clouds.gameObject, parent, worldPositionStays: false);
            CopyTransform(clouds, copy.transform);
            TintParticlesWhite(copy);
            // Copies keep the template's active state rather than being forced on.
            copy.SetActive(clouds.gameObject.activeSelf);
            PlayParticles(copy);
            copied++;
        }
        return copied;
    }

    /// <summary>
    /// Like the matching placement, but missing intermediate nodes are created; a Clouds whose path
    /// cannot be followed on the source side is skipped.
    /// </summary>
    private static int PlaceCloudsAtAuthoredPath(Transform targetRoot, Transform sourceRoot)
    {
        int copied = 0;
        foreach (Transform clouds in FindClouds(sourceRoot))
        {
            string relativeParent = GetRelativePath(sourceRoot, clouds.parent);
            Transform parent = GetOrCreateAuthoredPath(targetRoot, sourceRoot, relativeParent);
            if (parent == null) { continue; }
            Transform existing = parent.Find(clouds.name);
            if (existing != null) { Object.DestroyImmediate(existing.gameObject); }
            GameObject copy = Object.Instantiate(clouds.gameObject, parent, worldPositionStays: false);
            CopyTransform(clouds, copy.transform);
            TintParticlesWhite(copy);
            copy.SetActive(clouds.gameObject.activeSelf);
            PlayParticles(copy);
            copied++;
        }
        return copied;
    }

    /// <summary>
    /// Walks the slash path one name at a time in both trees, reusing existing target nodes and
    /// creating empty ones that copy the source node's local transform and active state. Returns
    /// null as soon as the source lacks a segment, and targetRoot for an empty path. Created nodes
    /// get no components from the source.
    /// </summary>
    private static Transform GetOrCreateAuthoredPath(Transform targetRoot, Transform sourceRoot, string path)
    {
        Transform target = targetRoot;
        Transform source = sourceRoot;
        if (string.IsNullOrEmpty(path)) { return target; }
        foreach (string name in path.Split('/'))
        {
            source = source.Find(name);
            if (source == null) { return null; }
            Transform child = target.Find(name);
            if (child == null)
            {
                GameObject created = new(name);
                child = created.transform;
                child.SetParent(target, worldPositionStays: false);
                CopyTransform(source, child);
                child.gameObject.SetActive(source.gameObject.activeSelf);
            }
            target = child;
        }
        return target;
    }

    /// <summary>
    /// A system survives only if it or an ancestor below root is named Clouds. A system on root
    /// itself is removed, because the upward walk stops before checking root.
    /// </summary>
    private static void RemoveParticlesOutsideClouds(Transform root)
    {
        foreach (ParticleSystem particleSystem in root.GetComponentsInChildren<ParticleSystem>(true))
        {
            bool inside = false;
            for (Transform transform = particleSystem.transform; transform != null && transform != root; transform = transform.parent)
            {
                if (string.Equals(transform.name, "Clouds", StringComparison.OrdinalIgnoreCase)) { inside = true; break; }
            }
            if (!inside)
            {
                // The renderer is read before the system is destroyed, in the same order as
                // RemoveParticleComponents.
                ParticleSystemRenderer renderer = particleSystem.GetComponent<ParticleSystemRenderer>();
                Object.DestroyImmediate(particleSystem);
                if (renderer != null) { Object.DestroyImmediate(renderer); }
            }
        }
    }

    /// <summary>
    /// Rebuilds one root from the Frostfire source, strips fire particles, then tries path-matched
    /// Clouds placement. Only when that places nothing does it attach the root's first
    /// BloodLightning Clouds to every fire root, and it then returns the number of fire roots.
    /// </summary>
    private static int CopyAttachmentRoot(
        Transform targetItem,
        Transform sourceItem,
        Transform bloodLightningItem,
        string rootName)
    {
        Transform source = sourceItem.Find(rootName);
        if (source == null) { return 0; }

        Transform target = GetOrCreateRoot(targetItem, rootName, source);
        CopyTransform(source, target);
        ClearChildren(target);
        CopyChildren(source, target);

        // The list is kept for the fallback below; the strip removes only particle components, so
        // these transforms still exist afterwards.
        List<Transform> fireRoots = FindFireRoots(target);
        foreach (Transform fireRoot in fireRoots)
        {
            RemoveParticleComponents(fireRoot);
        }

        int placed = PlaceMatchingClouds(target, bloodLightningItem);
        if (placed > 0) { return placed; }
        Transform sourceRoot = FindAttachmentRoot(bloodLightningItem, rootName);
        List<Transform> clouds = FindClouds(sourceRoot);
        // The fallback needs both a template and somewhere to put it; sourceRoot may be null here,
        // and FindClouds turns that into an empty list.
        if (clouds.Count == 0 || fireRoots.Count == 0)
        {
            Debug.LogWarning($"[ZenveRen] Could not map matching BloodLightning Clouds onto '{target.name}' from attachment '{rootName}'.");
            return 0;
        }

        foreach (Transform fireRoot in fireRoots)
        {
            AttachCloudAtWeaponAnchor(fireRoot, clouds[0], targetItem, bloodLightningItem);
        }
        return fireRoots.Count;
    }

    /// <summary>
    /// Copies every direct child of sourceRoot, with its whole subtree, into targetRoot; existing
    /// children of targetRoot are kept, so callers clear it first.
    /// </summary>
    private static void CopyChildren(Transform sourceRoot, Transform targetRoot)
    {
        foreach (Transform child in sourceRoot)
        {
            GameObject copy = Object.Instantiate(child.gameObject, targetRoot, worldPositionStays: false);
            // Keeps the source name, so authored paths still find the copied nodes.
            copy.name = child.name;
            CopyTransform(child, copy.transform);
        }
    }

    /// <summary>
    /// Prefix match ignoring case, so "Burny vfx (1)" counts too. Nested matches are each listed,
    /// and the root itself is included if its name matches.
    /// </summary>
    private static List<Transform> FindFireRoots(Transform root)
    {
        List<Transform> result = new();
        foreach (Transform transform in root.GetComponentsInChildren<Transform>(true))
        {
            if (transform.name.StartsWith("Burny vfx", StringComparison.OrdinalIgnoreCase) ||
                transform.name.StartsWith("frostfire_vfx", StringComparison.OrdinalIgnoreCase))
            {
                result.Add(transform);
            }
        }
        return result;
    }

    /// <summary>
    /// Looks at direct children only; names that are not present are ignored.
    /// </summary>
    private static void RemoveNamedFireParticles(Transform fireRoot)
    {
        foreach (string childName in new[] { "flare", "fx_Torch_Basic", "flames" })
        {
            Transform child = fireRoot.Find(childName);
            if (child != null) { Object.DestroyImmediate(child.gameObject); }
        }
    }

    /// <summary>
    /// Removes particle systems on the node and all its descendants, inactive ones included,
    /// leaving the GameObjects and their other components.
    /// </summary>
    private static void RemoveParticleComponents(Transform fireRoot)
    {
        foreach (ParticleSystem particleSystem in fireRoot.GetComponentsInChildren<ParticleSystem>(true))
        {
            ParticleSystemRenderer renderer = particleSystem.GetComponent<ParticleSystemRenderer>();
            // The system goes first: its renderer can't be destroyed while the system exists.
            Object.DestroyImmediate(particleSystem);
            if (renderer != null) { Object.DestroyImmediate(renderer); }
        }
    }

    /// <summary>
    /// Puts the Clouds copy under a fresh "GrimvarnClouds" node at the anchor's origin. An anchor
    /// that already has that node is left as it is, so callers remove the node first when they want
    /// a fresh copy. With both weapon roots given, the copy's world pose is then set from its pose
    /// relative to the source weapon root, and the anchor only supplies the parent.
    /// </summary>
    private static void AttachCloudAtWeaponAnchor(
        Transform weaponAnchor,
        Transform sourceClouds,
        Transform targetWeaponRoot = null,
        Transform sourceWeaponRoot = null)
    {
        if (weaponAnchor.Find("GrimvarnClouds") != null) { return; }

        GameObject anchor = new("GrimvarnClouds");
        Transform anchorTransform = anchor.transform;
        anchorTransform.SetParent(weaponAnchor, worldPositionStays: false);
        // The wrapper uses an identity transform, so without weapon roots the copy sits at the
        // template's local offset from the anchor.
        anchorTransform.localPosition = Vector3.zero;
        anchorTransform.localRotation = Quaternion.identity;
        anchorTransform.localScale = Vector3.one;

        GameObject clouds = Object.Instantiate(sourceClouds.gameObject, anchorTransform, worldPositionStays: false);
        CopyTransform(sourceClouds, clouds.transform);
        TintParticlesWhite(clouds);

        // Place the clouds at the same position and rotation relative to the
        // weapon root as they have on the source weapon.
        if (targetWeaponRoot != null && sourceWeaponRoot != null)
        {
            // The source pose is expressed in the source weapon root's space, including its scale,
            // and the lines below replay it in the target root's space. Example: clouds 0.5 units
            // along the source root's local up end up 0.5 along the target root's local up when
            // both roots have unit scale.
            Vector3 localPosition = sourceWeaponRoot.InverseTransformPoint(sourceClouds.position);
            Quaternion localRotation = Quaternion.Inverse(sourceWeaponRoot.rotation) * sourceClouds.rotation;
            // Only position and rotation are overridden; the local scale copied above stays.
            clouds.transform.position = targetWeaponRoot.TransformPoint(localPosition);
            clouds.transform.rotation = targetWeaponRoot.rotation * localRotation;
            // Skinned-mesh shapes are rebound here; the path without weapon roots skips this and
            // leaves them on the source mesh.
            RemapSkinnedMeshShapes(clouds, targetWeaponRoot, sourceWeaponRoot);
        }

        clouds.SetActive(sourceClouds.gameObject.activeSelf);
        PlayParticles(clouds);
    }

    /// <summary>
    /// An existing child is returned unchanged, and only a newly created node receives the source
    /// transform, so callers reset it themselves. Unlike GetOrCreateChild, this does not copy the
    /// active state.
    /// </summary>
    private static Transform GetOrCreateRoot(Transform parent, string name, Transform source)
    {
        Transform existing = parent.Find(name);
        if (existing != null) { return existing; }
        GameObject go = new(name);
        Transform transform = go.transform;
        transform.SetParent(parent, worldPositionStays: false);
        CopyTransform(source, transform);
        return transform;
    }

    private static Transform GetOrCreateChild(Transform parent, string name, Transform source)
    {
        Transform existing = parent.Find(name);
        if (existing != null) { return existing; }
        GameObject go = new(name);
        Transform transform = go.transform;
        transform.SetParent(parent, worldPositionStays: false);
        CopyTransform(source, transform);
        transform.gameObject.SetActive(source.gameObject.activeSelf);
        return transform;
    }

    /// <summary>
    /// Walks backwards because DestroyImmediate removes the child from the list at once, which
    /// would shift the later indices under a forward loop.
    /// </summary>
    private static void ClearChildren(Transform parent)
    {
        for (int i = parent.childCount - 1; i >= 0; i--)
        {
            Object.DestroyImmediate(parent.GetChild(i).gameObject);
        }
    }

    /// <summary>
    /// Sets the start colour to opaque white and turns the colour-over-lifetime and colour-by-speed
    /// keys white while keeping their alpha; disabled modules are skipped.
    /// </summary>
    private static void TintParticlesWhite(GameObject visual)
    {
        foreach (ParticleSystem particleSystem in visual.GetComponentsInChildren<ParticleSystem>(true))
        {
            ParticleSystem.MainModule main = particleSystem.main;
            main.startColor = Color.white;
            TintGradientWhite(particleSystem.colorOverLifetime);
            TintGradientWhite(particleSystem.colorBySpeed);
        }
    }

    /// <summary>
    /// Replaces only RGB with the tint and keeps alpha. Assigning a Color to startColor turns any
    /// gradient or random start mode into one constant colour taken from its .color field.
    /// </summary>
    internal static void TintParticles(GameObject visual, Color tint)
    {
        foreach (ParticleSystem particleSystem in visual.GetComponentsInChildren<ParticleSystem>(true))
        {
            ParticleSystem.MainModule main = particleSystem.main;
            main.startColor = TintRgb(main.startColor.color, tint);
            TintGradient(particleSystem.colorOverLifetime, tint);
            TintGradient(particleSystem.colorBySpeed, tint);
        }
    }

    private static void TintGradient(ParticleSystem.ColorOverLifetimeModule module, Color tint)
    {
        if (!module.enabled) { return; }
        // Gradient keys are recoloured in place and the gradient is reassigned so the module uses
        // it; a colour-only setting becomes a constant tinted colour.
        ParticleSystem.MinMaxGradient gradient = module.color;
        if (gradient.gradient != null)
        {
            TintGradient(gradient.gradient, tint);
            module.color = new ParticleSystem.MinMaxGradient(gradient.gradient);
        }
        else
        {
            module.color = new ParticleSystem.MinMaxGradient(TintRgb(gradient.color, tint));
        }
    }

    private static void TintGradient(ParticleSystem.ColorBySpeedModule module, Color tint)
    {
        if (!module.enabled) { return; }
        ParticleSystem.MinMaxGradient gradient = module.color;
        if (gradient.gradient != null)
        {
            TintGradient(gradient.gradient, tint);
            module.color = new ParticleSystem.MinMaxGradient(gradient.gradient);
        }
        else
        {
            module.color = new ParticleSystem.MinMaxGradient(TintRgb(gradient.color, tint));
        }
    }

    private static void TintGradient(Gradient gradient, Color tint)
    {
        // colorKeys returns a copy of the array, so edits take effect only through SetKeys; the
        // alpha keys are passed back unchanged.
        GradientColorKey[] colorKeys = gradient.colorKeys;
        for (int index = 0; index < colorKeys.Length; index++)
        {
            colorKeys[index].color = TintRgb(colorKeys[index].color, tint);
        }
        gradient.SetKeys(colorKeys, gradient.alphaKeys);
    }

    /// <summary>
    /// Example: source (0.2, 0.4, 0.6, 0.5) with a white tint gives (1, 1, 1, 0.5).
    /// </summary>
    private static Color TintRgb(Color source, Color tint) => new Color(tint.r, tint.g, tint.b, source.a);

    /// <summary>
    /// Works like TintGradient with a white tint, setting every colour key to pure white.
    /// </summary>
    private static void TintGradientWhite(ParticleSystem.ColorOverLifetimeModule module)
    {
        if (!module.enabled) { return; }
        ParticleSystem.MinMaxGradient gradient = module.color;
        if (gradient.gradient != null)
        {
            SetGradientWhite(gradient.gradient);
            module.color = new ParticleSystem.MinMaxGradient(gradient.gradient);
        }
        else
        {
            module.color = new ParticleSystem.MinMaxGradient(WhiteRgb(gradient.color));
        }
    }

    private static void TintGradientWhite(ParticleSystem.ColorBySpeedModule module)
    {
        if (!module.enabled) { return; }
        Gradient gradient = module.color.gradient;
        if (gradient != null)
        {
            SetGradientWhite(gradient);
            module.color = new ParticleSystem.MinMaxGradient(gradient);
        }
        else
        {
            module.color = new ParticleSystem.MinMaxGradient(WhiteRgb(module.color.color));
        }
    }

    private static void SetGradientWhite(Gradient gradient)
    {
        GradientColorKey[] colorKeys = gradient.colorKeys;
        for (int index = 0; index < colorKeys.Length; index++)
        {
            colorKeys[index].color = Color.white;
        }
        gradient.SetKeys(colorKeys, gradient.alphaKeys);
    }

    /// <summary>
    /// Color is a struct, so this edits a copy and returns it.
    /// </summary>
    private static Color WhiteRgb(Color color)
    {
        color.r = 1f;
        color.g = 1f;
        color.b = 1f;
        return color;
    }

    /// <summary>
    /// Play(true) also starts child systems, though every system, inactive ones included, is
    /// iterated here anyway.
    /// </summary>
    private static void PlayParticles(GameObject visual)
    {
        foreach (ParticleSystem particleSystem in visual.GetComponentsInChildren<ParticleSystem>(true))
        {
            particleSystem.Play(true);
        }
    }

    /// <summary>
    /// Copies local values only, so the result depends on whatever parent the target already has.
    /// </summary>
    private static void CopyTransform(Transform source, Transform target)
    {
        target.localPosition = source.localPosition;
        target.localRotation = source.localRotation;
        target.localScale = source.localScale;
    }
}
