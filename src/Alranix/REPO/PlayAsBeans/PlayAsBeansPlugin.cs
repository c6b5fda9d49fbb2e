/*
 * Replaces each player avatar's visible mesh with a Unity capsule primitive and gives headwear
 * decorations four anchor transforms to attach to. Awake binds the config and copies it into
 * static fields. The Harmony postfixes and the config-change handlers read those fields because
 * they run without a plugin instance. The PlayerAvatarVisuals.Start postfix and a delayed sweep
 * both call TryApplyCapsule, which builds the capsule or refreshes an existing one. A repeating
 * timer looks up MoreHead's decoration-parent method by reflection and adds a postfix that points
 * its head, neck, body and hip entries at anchors under the avatar root. PlayerDeathHead objects
 * get a smaller capsule in place of their head and eye renderers.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Photon.Pun;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace Alranix.REPO.PlayAsBeans
{
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    public class PlayAsBeansPlugin : BaseUnityPlugin
    {
        public const string PluginGuid = "alranix.repo.playasbeans";
        public const string PluginName = "PlayAsBeans";
        public const string PluginVersion = "1.4.3";

        /// <summary>
        /// Static so the static helpers and postfixes can log. It is null until Awake assigns it,
        /// which is why static code calls it as Log?.
        /// </summary>
        internal static BepInEx.Logging.ManualLogSource Log;
        private Harmony _harmony;

        // Config
        private ConfigEntry<float> _offsetYCfg;
        private ConfigEntry<float> _scaleYCfg;
        private ConfigEntry<float> _headTopPadCfg;
        private ConfigEntry<float> _offsetXCfg;
        private ConfigEntry<float> _offsetZCfg;

        // Extra scale configs
        private ConfigEntry<float> _scaleXCfg;
        private ConfigEntry<float> _scaleZCfg;

        // MoreHead proxy layout

        private const string MH_HEAD_PATH = "[RIG]/code_lean/code_tilt/ANIM BOT/_________...__________________________________/ANIM HEAD TOP/code_head_top";
        /// <summary>
        /// CreatePathIfMissing walks these paths segment by segment and trims each name, so every
        /// segment must match a child name as it appears after trimming.
        /// </summary>
        private const string MH_NECK_PATH = "[RIG]/code_lean/code_tilt/ANIM BOT/_________...____________/ANIM HEAD BOT/code_head_bot_up/code_head_bot_side";
        private const string MH_BODY_PATH = "[RIG]/code_lean/code_tilt/ANIM BOT/_________...DY TOP/code_body_top_up/code_body_top_side/ANIM BODY TOP SCALE";
        private const string MH_HIP_PATH = "[RIG]/code_lean/code_tilt/ANIM BOT/_____________________________________/ANIM BODY BOT";

        // Scan tries for MoreHead hooking
        private const int _mhMaxTries = 5;

        /// <summary>
        /// State for the TryPatchMoreHead timer: the timer stops once the patch is in, or after
        /// _mhMaxTries calls that could not find the MoreHead type.
        /// </summary>
        private bool _mhPatched = false;
        private int _mhTries = 0;

        // Current effective config (static so hooks can read them)
        internal static float CfgOffsetY = 1.1f;
        internal static float CfgScaleY = 0.69f;
        internal static float CfgHeadPad = -0.05f;
        internal static float CfgOffsetX = -0.01f;
        internal static float CfgOffsetZ = 0.019f;
        internal static float CfgScaleX = 0.8f;
        internal static float CfgScaleZ = 0.8f;

        private void Awake()
        {
            Log = Logger;
            // The Harmony id is PluginGuid, so UnpatchSelf in OnDestroy removes the patches made
            // under this id, including the MoreHead postfix that is added later.
            _harmony = new Harmony(PluginGuid);

            // Bind config before any capsules work
            _offsetYCfg = Config.Bind("Capsule", "OffsetY", 1.1f, "Vertical offset of the capsule root relative to the avatar root (meters). Positive raises it.");
            _scaleYCfg = Config.Bind("Capsule", "ScaleY", 1.0f, "Capsule vertical scale multiplier (1.0 => Unity capsule height ~2m).");
            _headTopPadCfg = Config.Bind("Capsule", "HeadTopPadY", -0.05f, "Adjustment from capsule TOP used for head anchor (negative lowers the hat).");

            // Initialize static mirrors from bound values (do NOT reference configs in static initializers)
            CfgOffsetY = _offsetYCfg.Value;
            CfgScaleY = _scaleYCfg.Value;
            CfgHeadPad = _headTopPadCfg.Value;

            // Subscribe to changes at runtime
            _offsetYCfg.SettingChanged += (_, __) => { CfgOffsetY = _offsetYCfg.Value; UpdateAllCapsules(); };
            _scaleYCfg.SettingChanged += (_, __) => { CfgScaleY = _scaleYCfg.Value; UpdateAllCapsules(); };
            _headTopPadCfg.SettingChanged += (_, __) => { CfgHeadPad = _headTopPadCfg.Value; UpdateAllCapsules(); };

            // A patch failure is logged instead of thrown, so Awake still schedules the sweep and
            // the MoreHead timer.
            try
            {
                _harmony.PatchAll(typeof(PlayAsBeansPlugin).Assembly);
            }
            catch (Exception e)
            {
                Log.LogError($"Harmony patch failed: {e}");
            }

            // Start runs only once per object, so avatars that started before the postfix was
            // installed get their capsule from this delayed sweep. Avatars that already have a
            // capsule are only refreshed.
            Invoke(nameof(InitialSweep), 1f);
            Log.LogInfo($"{PluginName} {PluginVersion} loaded (MoreHead-compatible). Attempting limited MoreHead hook...");
            // The first check runs after 0.25 s and the next ones every 2 s, until
            // TryPatchMoreHead cancels itself.
            InvokeRepeating(nameof(TryPatchMoreHead), 0.25f, 2f);
        }

        private void OnDestroy()
        {
            try { _harmony?.UnpatchSelf(); }
            catch (Exception e) { Log?.LogError($"Unpatch error: {e}"); }
        }

        private void InitialSweep()
        {
            try {
                // The true argument includes inactive avatars as well.
                var all = FindObjectsOfType<PlayerAvatarVisuals>(true);
                foreach (var pav in all)
                    TryApplyCapsule(pav);
                Log.LogDebug($"Initial sweep processed {all.Length} PlayerAvatarVisuals instances.");
            }
            catch (Exception e) { Log.LogWarning($"Initial sweep failed: {e.Message}"); }
        }

        /// <summary>
        /// This method is idempotent. The child named "AlranixCapsule" marks an avatar as already
        /// processed, so a repeat call only refreshes the transform, the anchors and the
        /// first-person hiding.
        /// </summary>
        internal static void TryApplyCapsule(PlayerAvatarVisuals pav)
        {
            if (pav == null) return;

            // Find with a plain name searches only direct children, so the marker has to sit
            // directly under the avatar root, where the build path below puts it.
            var existing = pav.transform.Find("AlranixCapsule");
            if (existing != null)
            {
                // Unlike a fresh build, the refresh does not reset rotation and does not hide the
                // renderers again.
                existing.localPosition = new Vector3(CfgOffsetX, CfgOffsetY, CfgOffsetZ);
                existing.localScale = new Vector3(CfgScaleX, CfgScaleY, CfgScaleZ);
                EnsureAnchorsAtRoot(pav.transform);
                ApplyLocalFirstPersonHiding(pav);
                return;
            }

            try
            {
                // Hide the original mesh by disabling renderer descendants (e.g., under meshParent) except decorations; rig bones stay intact
                if (pav.meshParent != null)
                {
                    // A renderer is spared if its own object is named HeadDecorations or
                    // WorldDecorationFollower, or if any ancestor is named HeadDecorations. For
                    // example, meshParent/HeadDecorations/Hat stays enabled because its parent
                    // matches.
                    int disabled = 0;
                    foreach (var r in pav.meshParent.GetComponentsInChildren<Renderer>(true))
                    {
                        // GetComponentsInParent includes the renderer's own transform and climbs
                        // to the scene root, so a HeadDecorations object even above meshParent
                        // spares every renderer beneath it.
                        bool isDeco = r.transform.name == "HeadDecorations" || r.transform.name == "WorldDecorationFollower" || r.transform.GetComponentsInParent<Transform>(true).Any(t => t.name == "HeadDecorations");
                        if (!isDeco) { r.enabled = false; disabled++; }
                    }
                    Log?.LogDebug($"Disabled {disabled} renderers under meshParent to preserve rig bones.");
                }
                else
                {
                    int disabled = 0;
                    // Same filter as above, applied to every renderer under the avatar when
                    // meshParent is unset.
                    foreach (var r in pav.GetComponentsInChildren<Renderer>(true))
                    {
                        bool isDeco = r.transform.name == "HeadDecorations" || r.transform.name == "WorldDecorationFollower" || r.transform.GetComponentsInParent<Transform>(true).Any(t => t.name == "HeadDecorations");
                        if (!isDeco) { r.enabled = false; disabled++; }
                    }
                    Log?.LogDebug($"Disabled {disabled} renderers under avatar root to preserve rig bones.");
                }

                // This is the first renderer in hierarchy order, which may be one of the
                // decorations that was left enabled. It is looked up before the capsule exists, so
                // that it is never the capsule's own. Its material and layer give the capsule the
                // look and camera culling of the avatar mesh.
                var firstRenderer = pav.meshParent != null
                    ? pav.meshParent.GetComponentsInChildren<Renderer>(true).FirstOrDefault()
                    : pav.GetComponentsInChildren<Renderer>(true).FirstOrDefault();

                // CreatePrimitive gives the capsule a mesh renderer and a capsule collider. The
                // collider is destroyed below so the visual has no physical presence.
                var go = GameObject.CreatePrimitive(PrimitiveType.Capsule);
                go.name = "AlranixCapsule";
                // worldPositionStays is false, so the values below are local to the avatar root.
                // Example: offset y 1.1 and Y scale 1.0 on the 2 m primitive put the centre 1.1 m
                // up, spanning 0.1 m to 2.1 m.
                go.transform.SetParent(pav.transform, false);
                go.transform.localPosition = new Vector3(CfgOffsetX, CfgOffsetY, CfgOffsetZ);
                go.transform.localRotation = Quaternion.identity;
                go.transform.localScale = new Vector3(CfgScaleX, CfgScaleY, CfgScaleZ);

                // Destroy is deferred until the end of the current frame, so the collider exists
                // until then.
                var col = go.GetComponent<Collider>();
                if (col != null) UnityEngine.Object.Destroy(col);

                var capRenderer = go.GetComponent<Renderer>();
                if (firstRenderer != null && capRenderer != null)
                {
                    // The empty catch keeps a material failure from skipping the layer copy and
                    // the anchor setup after it.
                    try { capRenderer.sharedMaterial = firstRenderer.sharedMaterial; } catch { }
                    go.layer = firstRenderer.gameObject.layer;
                }
                else
                {
                    // With no renderer to copy from, the capsule keeps the primitive's default
                    // material and takes the avatar root's layer.
                    go.layer = pav.gameObject.layer;
                }

                // Attach standard MoreHead-compatible anchors directly at root
                EnsureAnchorsAtRoot(pav.transform);
                // This runs after the capsule exists, so that the local player's capsule renderer
                // can be found and turned off.
                ApplyLocalFirstPersonHiding(pav);

                Log?.LogDebug($"Capsule applied to avatar: {pav.gameObject.name}");
            }
            catch (Exception e)
            {
                // If the exception comes after the capsule was parented, the named child stays, so
                // the next call takes the refresh path instead of the full build.
                Log?.LogWarning($"Failed to apply capsule to {pav.gameObject.name}: {e.Message}");
            }
        }

        /// <summary>
        /// Builds empty proxy transforms along the four paths, placed relative to the capsule's
        /// local height, and returns the head proxy. It returns null both when the head path
        /// already exists and on failure.
        /// </summary>
        private static Transform EnsureMoreHeadCompatAnchors(PlayerAvatarVisuals pav, Transform capsule)
        {
            try
            {
                // If the rig already has the translated path, skip creating again
                var existingHead = pav.transform.Find(MH_HEAD_PATH);
                // A found head path means these proxies are already provided, so nothing is
                // created.
                if (existingHead != null) return null;

                // Create proxy path under the avatar root using local offsets relative to the capsule height
                var rootY = capsule.localPosition.y;
                // With the capsule at local y 1.1, the final nodes get y 0.9, 1.3, 1.8 and 2.0.
                // Each value is local to the node above it in its path, not to the avatar root.
                var hip = CreatePathIfMissing(pav.transform, MH_HIP_PATH, new Vector3(0f, rootY - 0.2f, 0f));
                var body = CreatePathIfMissing(pav.transform, MH_BODY_PATH, new Vector3(0f, rootY + 0.2f, 0f));
                var neck = CreatePathIfMissing(pav.transform, MH_NECK_PATH, new Vector3(0f, rootY + 0.7f, 0f));
                var head = CreatePathIfMissing(pav.transform, MH_HEAD_PATH, new Vector3(0f, rootY + 0.9f, 0f)); // slightly above neck

                Log?.LogDebug("Injected MoreHead proxy anchors (head/neck/body/hip).");
                return pav.transform.Find(MH_HEAD_PATH);
            }
            catch (Exception e)
            {
                Log?.LogWarning($"EnsureMoreHeadCompatAnchors failed: {e.Message}");
                return null;
            }
        }

        /// <summary>
        /// Reuses existing children by name and creates empty GameObjects for missing ones.
        /// Intermediate nodes it creates sit at zero local offset. Only the final transform gets
        /// the given position, an identity rotation and unit scale.
        /// </summary>
        private static Transform CreatePathIfMissing(Transform root, string path, Vector3 localPosition)
        {
            var parts = path.Split('/');
            Transform current = root;
            foreach (var p in parts)
            {
                var name = p.Trim();
                // Segments that are blank after trimming are skipped, so "a//b" resolves like
                // "a/b".
                if (string.IsNullOrEmpty(name)) continue;
                var next = current.Find(name);
                if (next == null)
                {
                    var go = new GameObject(name);
                    next = go.transform;
                    next.SetParent(current, false);
                }
                current = next;
            }
            // Applied even when the final node already existed, so each call moves it back to this
            // position.
            current.localPosition = localPosition;
            current.localRotation = Quaternion.identity;
            current.localScale = Vector3.one;
            return current;
        }

        /// <summary>
        /// Same four-anchor layout as EnsureAnchorsAtRoot, but parented under the capsule, with
        /// offsets multiplied by the capsule's Y scale. Anchors are created only together with the
        /// rig, so a rig that lacks one keeps it missing and skips it.
        /// </summary>
        private static Transform EnsureCapsuleAnchors(Transform capsule)
        {
            if (capsule == null) return null;

            const string CapsuleRigName = "AlranixCapsuleRig";
            var capsuleRig = capsule.Find(CapsuleRigName);
            if (capsuleRig == null)
            {
                var rigGO = new GameObject(CapsuleRigName);
                capsuleRig = rigGO.transform;
                capsuleRig.SetParent(capsule, false);
                capsuleRig.localPosition = Vector3.zero;
                capsuleRig.localRotation = Quaternion.identity;
                capsuleRig.localScale = Vector3.one;

                // Create anchor children once per rig (stable references)
                foreach (var name in new[] { "CapHip", "CapBody", "CapNeck", "CapHead" })
                    new GameObject(name).transform.SetParent(capsuleRig, false);
            }

            // Current capsule scale (uniform assumption)
            var scaleY = Mathf.Abs(capsule.localScale.y);

            // Base offsets in capsule units (Unity capsule is 2m tall)
            const float baseHip = -0.20f;
            const float baseBody = 0.20f;
            const float baseNeck = 0.70f;
            const float baseHead = 1.00f;

            // Apply scaled offsets
            Transform hipT = capsuleRig.Find("CapHip");
            Transform bodyT = capsuleRig.Find("CapBody");
            Transform neckT = capsuleRig.Find("CapNeck");
            Transform headT = capsuleRig.Find("CapHead");

            if (hipT != null) { hipT.localPosition = new Vector3(0.0f, baseHip * scaleY, 0f); hipT.localRotation = Quaternion.identity; hipT.localScale = Vector3.one; }
            if (bodyT != null) { bodyT.localPosition = new Vector3(0.0f, baseBody * scaleY, 0f); bodyT.localRotation = Quaternion.identity; bodyT.localScale = Vector3.one; }
            if (neckT != null) { neckT.localPosition = new Vector3(0.0f, baseNeck * scaleY, 0f); neckT.localRotation = Quaternion.identity; neckT.localScale = Vector3.one; }
            if (headT != null) { headT.localPosition = new Vector3(0.0f, baseHead * scaleY + CfgHeadPad, 0f); headT.localRotation = Quaternion.identity; headT.localScale = Vector3.one; }

            return capsuleRig;
        }

        // Ensure anchors at the avatar ROOT (no capsule hierarchy needed)
        private static Transform EnsureAnchorsAtRoot(Transform root)
        {
            if (root == null) return null;

            const string RigName = "AlranixCapsuleRig";
            // Only a direct child is found. The rig and its anchors are created once and then
            // repositioned on every call.
            Transform rig = root.Find(RigName);
            if (rig == null)
            {
                var rigGO = new GameObject(RigName);
                rig = rigGO.transform;
                rig.SetParent(root, false);
                rig.localPosition = Vector3.zero;
                rig.localRotation = Quaternion.identity;
                rig.localScale = Vector3.one; // Ensure uniform anchor space

                foreach (var name in new[] { "CapHip", "CapBody", "CapNeck", "CapHead" })
                    new GameObject(name).transform.SetParent(rig, false);
            }

            // The anchors are looked up again on each call, so a refresh moves the same objects
            // and any decorations parented to them move along.
            Transform hip = rig.Find("CapHip");
            Transform body = rig.Find("CapBody");
            Transform neck = rig.Find("CapNeck");
            Transform head = rig.Find("CapHead");

            // Baseline offsets (template space)
            const float baseHip = -0.20f;
            const float baseBody = 0.20f;
            const float baseNeck = 0.70f;
            // Head example: offset 1.1, Y scale 1.0 and pad -0.05 put CapHead at 1.1 + 1.0 - 0.05
            // = 2.05, just below the capsule top at 2.1.
            const float baseHead = 1.00f;

            // Hip, body and neck are fixed root-local heights that follow neither the capsule
            // offset nor its scale; only the head tracks the config.
            if (hip != null) { hip.localPosition = new Vector3(0.0f, baseHip, 0f); hip.localRotation = Quaternion.identity; hip.localScale = Vector3.one; }
            if (body != null) { body.localPosition = new Vector3(0.0f, baseBody, 0f); body.localRotation = Quaternion.identity; body.localScale = Vector3.one; }
            if (neck != null) { neck.localPosition = new Vector3(0.0f, baseNeck, 0f); neck.localRotation = Quaternion.identity; neck.localScale = Vector3.one; }
            // The head sits at the capsule's top (its centre plus half its 2 m height, scaled),
            // moved by the head pad.
            if (head != null) { head.localPosition = new Vector3(0.0f, CfgOffsetY + baseHead * CfgScaleY + CfgHeadPad, 0f); head.localRotation = Quaternion.identity; head.localScale = Vector3.one; }

            return rig;
        }

        /// <summary>
        /// Hides the capsule only for the avatar this client controls. In single player every
        /// non-menu avatar counts as local; in multiplayer only the one whose PhotonView IsMine
        /// counts. Menu avatars return early and stay visible.
        /// </summary>
        private static void ApplyLocalFirstPersonHiding(PlayerAvatarVisuals pav)
        {
            try
            {
                if (pav == null || pav.isMenuAvatar) return;

                var pa = pav.playerAvatar;
                // In multiplayer, a null playerAvatar or photonView makes the avatar count as
                // remote, so it stays visible.
                bool isLocal = !GameManager.Multiplayer() || (pa != null && pa.photonView != null && pa.photonView.IsMine);
                if (!isLocal) return;

                // First-person: hide the visible capsule body (bones remain active for physics/IK)
                var capsuleRigFP = pav.transform.Find("AlranixCapsuleRig");
                // Deactivating the rig also deactivates the four anchors and anything parented
                // under them.
                if (capsuleRigFP != null) capsuleRigFP.gameObject.SetActive(false);

                var capFP = pav.transform.Find("AlranixCapsule");
                if (capFP != null)
                {
                    var rend = capFP.GetComponent<Renderer>();
                    // Only the renderer is turned off; the capsule object stays active and keeps
                    // receiving transform updates.
                    if (rend != null) rend.enabled = false;
                }
            }
            catch (Exception e)
            {
                Log?.LogWarning($"ApplyLocalFirstPersonHiding failed: {e.Message}");
            }
        }

        /// <summary>
        /// Reapplies the static config to every avatar that already has a capsule.
        /// </summary>
        private void UpdateAllCapsules()
        {
            try {
                var all = FindObjectsOfType<PlayerAvatarVisuals>(true);
                foreach (var pav in all)
                {
                    var capsule = pav.transform.Find("AlranixCapsule");
                    // Avatars without a capsule are skipped instead of built; they get one only
                    // through TryApplyCapsule.
                    if (capsule == null) continue;
                    capsule.localPosition = new Vector3(CfgOffsetX, CfgOffsetY, CfgOffsetZ);
                    capsule.localScale = new Vector3(CfgScaleX, CfgScaleY, CfgScaleZ);
                    EnsureAnchorsAtRoot(pav.transform);
                    ApplyLocalFirstPersonHiding(pav);
                }
                // The count covers all avatars found, including the skipped ones.
                Log?.LogInfo($"Applied config to {all.Length} avatars.");
            }
            catch (Exception e) { Log?.LogWarning($"UpdateAllCapsules failed: {e.Message}"); }
        }

        // Harmony hooks are declared in the nested class Patches below

        private void TryPatchMoreHead()
        {
            if (_mhPatched)
            {
                CancelInvoke(nameof(TryPatchMoreHead));
                return;
            }

            // Example: with the first call at 0.25 s and then every 2 s, five misses happen from
            // 0.25 s to 8.25 s, and the call at 10.25 s stops the timer.
            if (_mhTries >= _mhMaxTries)
            {
                CancelInvoke(nameof(TryPatchMoreHead));
                Log.LogInfo($"MoreHead not detected after {_mhMaxTries} checks; integration disabled.");
                return;
            }

            _mhTries++;

            try
            {
                var decoType = AccessTools.TypeByName("MoreHead.DecorationUtils");
                // A missing type is the only case that retries. A missing method or an exception
                // while patching cancels the timer for good.
                if (decoType == null) return; // Not there yet, try again later

                var target = AccessTools.Method(decoType, "GetDecorationParentNodes", new[] { typeof(Transform) });
                if (target == null) { CancelInvoke(nameof(TryPatchMoreHead)); return; }

                // The postfix is found by name with public static flags, so renaming
                // DecoParentsPostfix or changing its access breaks this lookup.
                var post = new HarmonyMethod(typeof(MoreHeadCompatHook).GetMethod(nameof(MoreHeadCompatHook.DecoParentsPostfix), BindingFlags.Public | BindingFlags.Static));
                _harmony.Patch(target, postfix: post);
                _mhPatched = true;
                CancelInvoke(nameof(TryPatchMoreHead));
                Log.LogInfo("Patched MoreHead.DecorationUtils.GetDecorationParentNodes for capsule anchors.");
            }
            catch (Exception e)
            {
                CancelInvoke(nameof(TryPatchMoreHead));
                Log.LogWarning($"Failed to patch MoreHead: {e.Message}");
            }
        }

        // ============================================================
        // MOREHEAD COMPATIBILITY HOOK
        // ============================================================
        // This hook intercepts GetDecorationParentNodes to provide
        // anchor transforms for headwear decoration systems (MoreHead, etc.).
        // Key: We return CapHead, CapNeck, CapBody, CapHip anchors from the rig,
        // which is parented directly under the avatar root.
        public static class MoreHeadCompatHook
        {
            /// <summary>
            /// Runs after GetDecorationParentNodes and overwrites its head, neck, body and hip
            /// entries with the root anchors, creating them if needed. Other keys are left
            /// unchanged, and a missing anchor keeps the original entry for its key. Harmony binds
            /// rootTransform by parameter name and __result to the return value, so both names must
            /// stay.
            /// </summary>
            public static void DecoParentsPostfix(Transform rootTransform, ref Dictionary<string, Transform> __result)
            {
                try
                {
                    // A null result dictionary means there is nothing to add to, so the postfix
                    // leaves it alone.
                    if (rootTransform == null || __result == null) return;

                    // Ensure or create anchors parented to root (no capsule hierarchy)
                    Transform rig = rootTransform.Find("AlranixCapsuleRig") ?? EnsureAnchorsAtRoot(rootTransform);
                    if (rig == null) return;

                    Transform hip = rig.Find("CapHip");
                    Transform body = rig.Find("CapBody");
                    Transform neck = rig.Find("CapNeck");
                    Transform head = rig.Find("CapHead");

                    // Expose as alternative MoreHead parents (direct local positions under root)
                    if (head != null) __result["head"] = head;
                    if (neck != null) __result["neck"] = neck;
                    if (body != null) __result["body"] = body;
                    if (hip != null) __result["hip"] = hip;
                }
                catch (Exception e)
                {
                    Log?.LogWarning($"MoreHeadCompatHook failed: {e.Message}");
                }
            }
        }

        // ============================================================
        // MOREHEAD-COMPATIBLE HOOKS
        // ============================================================
        private static class Patches
        {
            /// <summary>
            /// The method is named by string, so Harmony resolves Start by name whatever its access
            /// level.
            /// </summary>
            [HarmonyPatch(typeof(PlayerAvatarVisuals), "Start")]
            internal static class PlayerAvatarVisuals_Start
            {
                [HarmonyPostfix]
                private static void Postfix(PlayerAvatarVisuals __instance)
                {
                    TryApplyCapsule(__instance);
                }
            }

            [HarmonyPatch(typeof(PlayerDeathHead), "Start")]
            internal static class PlayerDeathHead_Start
            {
                [HarmonyPostfix]
                private static void Postfix(PlayerDeathHead __instance)
                {
                    // "AlranixDeathCapsule" guards against a second capsule when Start runs again.
                    try {
                        // Simpler approach: child capsule under PlayerDeathHead (true root)
                        var existing = __instance.transform.Find("AlranixDeathCapsule");
                        if (existing != null) return;

                        // A 0.3 scale on the 1 m wide, 2 m tall primitive gives a capsule 0.3 m
                        // wide and 0.6 m tall, centred on the head's origin.
                        var go = GameObject.CreatePrimitive(PrimitiveType.Capsule);
                        go.name = "AlranixDeathCapsule";
                        go.transform.SetParent(__instance.transform, false);
                        go.transform.localPosition = Vector3.zero;
                        go.transform.localRotation = Quaternion.identity;
                        go.transform.localScale = new Vector3(0.3f, 0.3f, 0.3f);

                        var col = go.GetComponent<Collider>();
                        if (col != null) UnityEngine.Object.Destroy(col);

                        var capRenderer = go.GetComponent<Renderer>();
                        if (__instance.headRenderer != null && capRenderer != null)
                        {
                            // The material is copied before the head renderer is disabled below;
                            // the empty catch keeps a failed copy from stopping the layer copy and
                            // the hiding.
                            try { capRenderer.sharedMaterial = __instance.headRenderer.sharedMaterial; } catch { }
                            go.layer = __instance.headRenderer.gameObject.layer;
                            // The head renderer is disabled only when both renderers exist;
                            // otherwise the original head stays visible next to the capsule.
                            __instance.headRenderer.enabled = false; // hide the default head mesh
                        }
                        else
                        {
                            go.layer = __instance.gameObject.layer;
                        }

                        // Eyes are hidden whichever branch ran above.
                        if (__instance.eyeRenderers != null)
                            foreach (var eye in __instance.eyeRenderers)
                                if (eye != null) eye.enabled = false;
                    } catch (Exception e) { Log?.LogWarning($"DeathHead capsule apply failed: {e.Message}"); }
                }
            }
        }
    }
}
