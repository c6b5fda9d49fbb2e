/*
 * Drives both plugins through the stub engine. Each test builds avatars or death heads with the
 * helpers, loads the plugin onto a manager object and advances simulated time with Scene.Frames.
 * It then asserts on transforms, renderers, config entries, Harmony patch owners and the captured
 * console output. A new instance per test redirects the console and turns multiplayer on; Dispose
 * clears the scene, which destroys the loaded plugin and resets the clock, so each test starts
 * empty at time zero.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Alranix.REPO.PlayAsBeans;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;
using Xunit;
using Xunit.Abstractions;
using Xunit.Sdk;

// The tests share the scene, the static config mirrors and Harmony, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PlayAsBeansTests
{
    // Job 1 waits for the MoreHead polling to give up, which needs MoreHead not yet loaded; job 7
    // loads it for the rest of the run. Running the tests in the order of their names keeps job 1 first.
    public class ByName : ITestCaseOrderer
    {
        /// <summary>
        /// Ordinal comparison sorts by character codes, so Job1 runs before Job2 through Job9, and
        /// Job2_CapsuleReplaces… runs before Job2_WithoutMeshParent….
        /// </summary>
        public IEnumerable<T> OrderTestCases<T>(IEnumerable<T> testCases) where T : ITestCase =>
            testCases.OrderBy(t => t.TestMethod.Method.Name, StringComparer.Ordinal);
    }

    /// <summary>
    /// The second argument must be this test assembly's name for xUnit to find ByName.
    /// </summary>
    [TestCaseOrderer("PlayAsBeansTests.ByName", "PlayAsBeans.Tests")]
    public class PluginTests : IDisposable
    {
        /// <summary>
        /// Kept so Dispose can hand the console back.
        /// </summary>
        private readonly TextWriter _console = Console.Out;
        /// <summary>
        /// Both the logger stub and the engine stub's exception handler write to Console, so this
        /// buffer gathers everything the plugins print during one test.
        /// </summary>
        private readonly StringWriter _log = new StringWriter();

        public PluginTests()
        {
            Console.SetOut(_log);
            // Job3 turns multiplayer off; this restores it for every later test.
            GameManager.multiplayer = true;
        }

        public void Dispose()
        {
            // Runs first, while output still goes to the buffer: it destroys the manager object,
            // whose OnDestroy removes the first plugin's patches as Job8 shows, and resets
            // Scene.time for the timed tests.
            Scene.Clear();
            // Only Job9 adds the second plugin; when Instance is null nothing is unpatched.
            global::PlayAsBeans.PlayAsBeans.Instance?.Unpatch();
            Console.SetOut(_console);
        }

        /// <summary>
        /// The stub runs Awake inside AddComponent, so binding and patching are done when this
        /// returns, which Job1 checks before any frame.
        /// </summary>
        private static PlayAsBeansPlugin Load() => new GameObject("BepInEx_Manager").AddComponent<PlayAsBeansPlugin>();

        /// <summary>
        /// The layer lets tests tell which object the capsule copies its layer from.
        /// </summary>
        private static Renderer Part(Transform parent, string name, int layer = 0)
        {
            var go = new GameObject(name) { layer = layer };
            go.transform.SetParent(parent, false);
            var renderer = go.AddComponent<Renderer>();
            renderer.sharedMaterial = new Material { name = name };
            return renderer;
        }

        /// <summary>
        /// Builds Avatar/Mesh holding Body on layer 5, HeadDecorations with Hat, and
        /// WorldDecorationFollower, each with a renderer. Its Start waits for the next frame, so
        /// the plugin has not touched it yet.
        /// </summary>
        private static PlayerAvatarVisuals Avatar(bool isMine = false, bool isMenu = false)
        {
            var go = new GameObject("Avatar");
            var pav = go.AddComponent<PlayerAvatarVisuals>();
            pav.isMenuAvatar = isMenu;
            pav.playerAvatar = go.AddComponent<PlayerAvatar>();
            pav.playerAvatar.photonView = go.AddComponent<PhotonView>();
            pav.playerAvatar.photonView.IsMine = isMine;
            pav.meshParent = new GameObject("Mesh").transform;
            pav.meshParent.SetParent(go.transform, false);
            Part(pav.meshParent, "Body", layer: 5);
            Part(Part(pav.meshParent, "HeadDecorations").transform, "Hat");
            Part(pav.meshParent, "WorldDecorationFollower");
            return pav;
        }

        /// <summary>
        /// Throws NullReferenceException if no rig or capsule was made, so each call also checks
        /// that both exist.
        /// </summary>
        private static (bool rigActive, bool capsuleShown) Shown(PlayerAvatarVisuals pav) =>
            (pav.transform.Find("AlranixCapsuleRig").gameObject.activeSelf, pav.transform.Find("AlranixCapsule").GetComponent<Renderer>().enabled);

        /// <summary>
        /// Bind's default applies only to a key not bound before; after Load the plugin's entry
        /// exists, so this reads its current value.
        /// </summary>
        private static float Setting(PlayAsBeansPlugin plugin, string key) => plugin.Config.Bind("Capsule", key, 0f, "").Value;

        [Fact]
        public void Job1_LoadBindsConfigPatchesAndPollsMoreHead()
        {
            var plugin = Load();

            Assert.Equal((1.1f, 1.0f, -0.05f), (Setting(plugin, "OffsetY"), Setting(plugin, "ScaleY"), Setting(plugin, "HeadTopPadY")));
            Assert.Equal((1.1f, 1.0f, -0.05f), (PlayAsBeansPlugin.CfgOffsetY, PlayAsBeansPlugin.CfgScaleY, PlayAsBeansPlugin.CfgHeadPad));
            Assert.Contains(PlayAsBeansPlugin.PluginGuid, Harmony.GetPatchInfo(AccessTools.Method(typeof(PlayerAvatarVisuals), "Start")).Owners);
            Assert.Contains(PlayAsBeansPlugin.PluginGuid, Harmony.GetPatchInfo(AccessTools.Method(typeof(PlayerDeathHead), "Start")).Owners);
            Assert.Contains("PlayAsBeans 1.4.3 loaded (MoreHead-compatible).", _log.ToString());

            // Five checks at 0.25 s and every 2 s after; the sixth call, at 10.25 s, gives up.
            const string GiveUp = "MoreHead not detected after 5 checks; integration disabled.";
            // 102 frames of 0.1 s reach about 10.2 s, just before the sixth call. 30 more reach
            // 13.2 s, and Single checks the give-up is logged exactly once.
            Scene.Frames(102);
            Assert.DoesNotContain(GiveUp, _log.ToString());
            Scene.Frames(30);
            Assert.Single(_log.ToString().Split('\n'), line => line.Contains(GiveUp));
        }

        [Fact]
        public void Job2_CapsuleReplacesTheMeshAndASecondCallOnlyRefreshes()
        {
            var pav = Avatar();
            Load();
            // One frame runs the avatar's Start, and the plugin's postfix on it builds the capsule
            // and rig.
            Scene.Frames(1);

            var renderers = pav.meshParent.GetComponentsInChildren<Renderer>(true);
            // Depth-first order is Body, HeadDecorations, Hat, WorldDecorationFollower; only Body
            // is turned off and the decoration renderers stay on.
            Assert.Equal(new[] { false, true, true, true }, renderers.Select(r => r.enabled));
            var capsule = pav.transform.Find("AlranixCapsule");
            // The y values are the defaults Job1 checks: OffsetY 1.1 and ScaleY 1.0.
            Assert.Equal(new Vector3(-0.01f, 1.1f, 0.019f), capsule.localPosition);
            Assert.Equal(new Vector3(0.8f, 1.0f, 0.8f), capsule.localScale);
            Assert.Null(capsule.GetComponent<Collider>());
            // renderers[0] is Body, so the capsule reuses the body's material and, next, its layer
            // 5.
            Assert.Same(renderers[0].sharedMaterial, capsule.GetComponent<Renderer>().sharedMaterial);
            Assert.Equal(5, capsule.gameObject.layer);
            var rig = pav.transform.Find("AlranixCapsuleRig");
            Assert.Equal(new[] { -0.2f, 0.2f, 0.7f }, new[] { "CapHip", "CapBody", "CapNeck" }.Select(n => rig.Find(n).localPosition.y));
            // In both tests that check it, CapHead's y equals OffsetY + ScaleY + HeadTopPadY. That
            // is 1.1 + 1.0 − 0.05 = 2.05 here and 2 + 0.69 + 0.1 = 2.79 in Job5; five digits of
            // precision allow for float rounding in that sum.
            Assert.Equal(2.05f, rig.Find("CapHead").localPosition.y, 5);

            // Moving both by hand and calling again checks that a second call puts them back
            // without adding a second capsule or rig.
            capsule.localPosition = Vector3.zero;
            rig.Find("CapHead").localPosition = Vector3.zero;
            PlayAsBeansPlugin.TryApplyCapsule(pav);
            Assert.Equal(1.1f, capsule.localPosition.y);
            Assert.Equal(2.05f, rig.Find("CapHead").localPosition.y, 5);
            Assert.Single(pav.GetComponentsInChildren<Transform>(true), t => t.name == "AlranixCapsule");
            Assert.Single(pav.GetComponentsInChildren<Transform>(true), t => t.name == "CapHead");
        }

        [Fact]
        public void Job2_WithoutMeshParentTheAvatarsRenderersAndLayerServe()
        {
            // Bare has no meshParent and no renderers, so its capsule's layer, 9, comes from the
            // avatar's own GameObject.
            var bare = new GameObject("Bare") { layer = 9 }.AddComponent<PlayerAvatarVisuals>();
            var meshless = new GameObject("Meshless").AddComponent<PlayerAvatarVisuals>();
            // With meshParent null, the renderers under the avatar's own transform are the ones
            // hidden and copied from.
            var body = Part(meshless.transform, "Body", layer: 4);
            var hat = Part(Part(meshless.transform, "HeadDecorations").transform, "Hat");
            Load();
            Scene.Frames(1);

            Assert.Equal((false, true), (body.enabled, hat.enabled));
            Assert.Equal(4, meshless.transform.Find("AlranixCapsule").gameObject.layer);
            Assert.Same(body.sharedMaterial, meshless.transform.Find("AlranixCapsule").GetComponent<Renderer>().sharedMaterial);
            Assert.Equal(9, bare.transform.Find("AlranixCapsule").gameObject.layer);
        }

        [Fact]
        public void Job3_OnlyTheLocalAvatarHidesItsCapsule()
        {
            var local = Avatar(isMine: true);
            var remote = Avatar();
            // Owned but a menu avatar, and it still shows its capsule.
            var menu = Avatar(isMine: true, isMenu: true);
            var noView = Avatar();
            // A missing photonView or playerAvatar leaves the capsule shown rather than failing.
            noView.playerAvatar.photonView = null;
            var noPlayer = Avatar();
            noPlayer.playerAvatar = null;
            Load();
            Scene.Frames(1);

            Assert.Equal((false, false), Shown(local));
            Assert.All(new[] { remote, menu, noView, noPlayer }, pav => Assert.Equal((true, true), Shown(pav)));

            // Clear destroys the loaded plugin and its patches, so Load must run again. With
            // multiplayer off, even an unowned avatar then hides its capsule.
            Scene.Clear();
            GameManager.multiplayer = false;
            var single = Avatar();
            Load();
            Scene.Frames(1);
            Assert.Equal((false, false), Shown(single));
        }

        [Fact]
        public void Job4_SweepGivesInactiveAvatarsTheirCapsuleAfterOneSecond()
        {
            var hidden = Avatar();
            // Scene.Frames never starts an inactive object, so only the plugin's timed sweep can
            // reach this avatar.
            hidden.gameObject.SetActive(false);
            Load();

            // The previous Dispose reset the clock, so 9 frames reach 0.9 s with no capsule, and 2
            // more reach 1.1 s with one.
            Scene.Frames(9);
            Assert.Null(hidden.transform.Find("AlranixCapsule"));
            Scene.Frames(2);
            Assert.NotNull(hidden.transform.Find("AlranixCapsule"));
        }

        [Fact]
        public void Job5_NewConfigValuesMoveAndRescaleEveryCapsule()
        {
            var avatars = new[] { Avatar(), Avatar() };
            var plugin = Load();
            Scene.Frames(1);

            // Each set raises SettingChanged, so the three sets log three applications, each
            // covering both avatars.
            plugin.Config.Bind("Capsule", "OffsetY", 0f, "").Value = 2f;
            plugin.Config.Bind("Capsule", "ScaleY", 0f, "").Value = 0.69f;
            plugin.Config.Bind("Capsule", "HeadTopPadY", 0f, "").Value = 0.1f;

            Assert.All(avatars, pav => Assert.Equal(new Vector3(-0.01f, 2f, 0.019f), pav.transform.Find("AlranixCapsule").localPosition));
            Assert.All(avatars, pav => Assert.Equal(new Vector3(0.8f, 0.69f, 0.8f), pav.transform.Find("AlranixCapsule").localScale));
            Assert.All(avatars, pav => Assert.Equal(2.79f, pav.transform.Find("AlranixCapsuleRig/CapHead").localPosition.y, 5));
            Assert.Equal(3, _log.ToString().Split('\n').Count(line => line.Contains("Applied config to 2 avatars.")));
        }

        [Fact]
        public void Job6_DeathHeadGetsOneSmallCapsule()
        {
            var head = new GameObject("DeathHead").AddComponent<PlayerDeathHead>();
            head.headRenderer = Part(head.transform, "Head", layer: 6);
            head.eyeRenderers = new[] { Part(head.transform, "EyeLeft"), Part(head.transform, "EyeRight") };
            var noHead = new GameObject("NoHead") { layer = 8 }.AddComponent<PlayerDeathHead>();
            noHead.eyeRenderers = new[] { Part(noHead.transform, "Eye") };
            Load();
            Scene.Frames(1);
            // Calling the patched Start again runs the postfix a second time; the Single check
            // below shows no second capsule appears.
            AccessTools.Method(typeof(PlayerDeathHead), "Start").Invoke(head, null);

            var capsule = head.transform.Find("AlranixDeathCapsule");
            Assert.Equal(Vector3.zero, capsule.localPosition);
            Assert.Equal(new Vector3(0.3f, 0.3f, 0.3f), capsule.localScale);
            Assert.Null(capsule.GetComponent<Collider>());
            Assert.Same(head.headRenderer.sharedMaterial, capsule.GetComponent<Renderer>().sharedMaterial);
            Assert.Equal(6, capsule.gameObject.layer);
            Assert.False(head.headRenderer.enabled);
            Assert.All(head.eyeRenderers, eye => Assert.False(eye.enabled));
            Assert.Single(head.GetComponentsInChildren<Transform>(true), t => t.name == "AlranixDeathCapsule");

            // NoHead has no headRenderer, so its layer, 8, comes from its GameObject, yet the
            // capsule still gets a material and the one eye is hidden.
            var plain = noHead.transform.Find("AlranixDeathCapsule");
            Assert.Equal(8, plain.gameObject.layer);
            Assert.NotNull(plain.GetComponent<Renderer>().sharedMaterial);
            Assert.False(noHead.eyeRenderers[0].enabled);
        }

        [Fact]
        public void Job7_MoreHeadAnchorsDecorationsOnTheCapsuleRig()
        {
            // Touching the type loads the MoreHead stub assembly, which the plugin's polling then
            // finds; it stays loaded for the rest of the run.
            _ = typeof(MoreHead.DecorationUtils).Assembly;
            var pav = Avatar();
            // With these nodes the unpatched method would return them, so getting rig children
            // back shows the patch replaced the result.
            foreach (var node in new[] { "code_head_top", "code_head_bot_side", "ANIM BODY TOP SCALE", "ANIM BODY BOT" })
                new GameObject(node).transform.SetParent(pav.transform, false);
            Load();
            // Three frames reach 0.3 s, past the first MoreHead check at 0.25 s.
            Scene.Frames(3);

            var nodes = MoreHead.DecorationUtils.GetDecorationParentNodes(pav.transform);
            var rig = pav.transform.Find("AlranixCapsuleRig");
            // head, neck, body and hip map to CapHead, CapNeck, CapBody and CapHip in that order.
            Assert.Equal(new[] { "CapHead", "CapNeck", "CapBody", "CapHip" }.Select(rig.Find), new[] { "head", "neck", "body", "hip" }.Select(k => nodes[k]));
            Assert.Contains("Patched MoreHead.DecorationUtils.GetDecorationParentNodes for capsule anchors.", _log.ToString());
        }

        [Fact]
        public void Job8_UnloadRemovesThePluginsPatches()
        {
            var plugin = Load();
            Scene.Frames(3);
            // The stub destroys at once and calls the plugin's OnDestroy, so the patch check right
            // after needs no frame.
            UnityEngine.Object.Destroy(plugin.gameObject);

            Assert.False(Harmony.HasAnyPatches(PlayAsBeansPlugin.PluginGuid));
            // Started after unloading, this avatar gets no capsule because nothing patches Start
            // any more.
            var later = Avatar();
            Scene.Frames(1);
            Assert.Null(later.transform.Find("AlranixCapsule"));
        }

        [Fact]
        public void Job9_SecondPluginMovesToTheRootAndPatchesItsAssembly()
        {
            var plugin = new GameObject("Plugin");
            // Parented so the test can see the plugin detach its object during Awake.
            plugin.transform.SetParent(new GameObject("Parent").transform, false);
            plugin.AddComponent<global::PlayAsBeans.PlayAsBeans>();

            Assert.Null(plugin.transform.parent);
            Assert.Equal(HideFlags.HideAndDontSave, plugin.hideFlags);
            // The second plugin patches the same Start under its own Harmony id.
            Assert.Contains("Belririx.PlayAsBeans", Harmony.GetPatchInfo(AccessTools.Method(typeof(PlayerAvatarVisuals), "Start")).Owners);
            Assert.Contains("Belririx.PlayAsBeans v1.0 has loaded!", _log.ToString());
        }
    }
}
