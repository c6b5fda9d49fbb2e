// The host program: it plays the mod loader's and the game's part over the stand-ins in stubs/. It
// builds a multiplayer scene, loads both plugins (and the MoreHead mod with --morehead), runs 12
// simulated seconds of frames, sets each Key=Value on the Capsule config, runs one more frame, prints
// the avatars and the death head, and destroys the plugins as quitting does.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using Alranix.REPO.PlayAsBeans;
using Photon.Pun;
using UnityEngine;

// Set before anything loads: Job3 in the tests shows that with it off even an unowned avatar hides
// its capsule, while here only LocalPlayer should.
GameManager.multiplayer = true;
var avatars = new List<PlayerAvatarVisuals>
{
    Avatar("LocalPlayer", isMine: true, isMenu: false),
    Avatar("RemotePlayer", isMine: false, isMenu: false),
    Avatar("MenuAvatar", isMine: false, isMenu: true),
    Avatar("InactivePlayer", isMine: false, isMenu: false),
};
// Scene.Frames never starts an inactive object, so this avatar gets a capsule only from the
// plugin's timed sweep.
avatars[3].gameObject.SetActive(false);
var deathHead = new GameObject("DeathHead").AddComponent<PlayerDeathHead>();
deathHead.headRenderer = Part(deathHead.transform, "Head");
deathHead.eyeRenderers = new[] { Part(deathHead.transform, "EyeLeft"), Part(deathHead.transform, "EyeRight") };

// Loaded before the plugins so the MoreHead polling finds it on its first check; this needs a
// MoreHead assembly the runtime can resolve.
var moreHead = args.Contains("--morehead") ? Assembly.Load("MoreHead") : null;
var loader = new GameObject("BepInEx_Manager");
// AddComponent runs Awake at once, so each plugin binds its config and patches here, before any
// frame.
var plugin = loader.AddComponent<PlayAsBeansPlugin>();
loader.AddComponent<PlayAsBeans.PlayAsBeans>();

// 120 frames of 0.1 s make 12 s, past the one-second sweep and past the MoreHead polling, which
// gives up at 10.25 s.
Scene.Frames(120);
// An argument such as OffsetY=2 sets that entry, which raises SettingChanged. Split drops text
// after a second '=', and a value that is not a number throws FormatException.
foreach (var pair in args.Where(a => a.Contains('=')).Select(a => a.Split('=')))
    plugin.Config.Bind("Capsule", pair[0], 0f, "").Value = float.Parse(pair[1], CultureInfo.InvariantCulture);
Scene.Frames(1);

foreach (var root in avatars.Select(a => a.transform).Append(deathHead.transform))
{
    foreach (var t in root.GetComponentsInChildren<Transform>(true))
    {
        var r = t.GetComponent<Renderer>();
        // The depth difference gives two spaces per level, so Hat under
        // LocalPlayer/Mesh/HeadDecorations is indented six.
        Console.WriteLine($"{new string(' ', 2 * (Depth(t) - Depth(root)))}{t.name} active={t.gameObject.activeSelf} pos={t.localPosition} scale={t.localScale}"
            + (r == null ? "" : $" renderer={(r.enabled ? "on" : "off")} material={r.sharedMaterial?.name}"));
    }
}
if (moreHead != null)
{
    // Called through reflection because MoreHead is loaded only at run time. With the plugin's
    // patch the nodes are rig transforms, printed as paths such as
    // LocalPlayer/AlranixCapsuleRig/CapHead.
    var nodes = (Dictionary<string, Transform>)moreHead.GetType("MoreHead.DecorationUtils").GetMethod("GetDecorationParentNodes").Invoke(null, new object[] { avatars[0].transform });
    foreach (var node in nodes) Console.WriteLine($"MoreHead {node.Key}: {PathOf(node.Value)}");
}
// The stub's Destroy runs each plugin's OnDestroy at once.
UnityEngine.Object.Destroy(loader);

static PlayerAvatarVisuals Avatar(string name, bool isMine, bool isMenu)
{
    var go = new GameObject(name);
    var player = go.AddComponent<PlayerAvatar>();
    player.photonView = go.AddComponent<PhotonView>();
    player.photonView.IsMine = isMine;
    var visuals = go.AddComponent<PlayerAvatarVisuals>();
    visuals.isMenuAvatar = isMenu;
    visuals.playerAvatar = player;
    visuals.meshParent = new GameObject("Mesh").transform;
    visuals.meshParent.SetParent(go.transform, false);
    foreach (var part in new[] { "Body", "Eyes", "HeadDecorations" }) Part(visuals.meshParent, part);
    Part(visuals.meshParent.Find("HeadDecorations"), "Hat");
    return visuals;
}

static Renderer Part(Transform parent, string name)
{
    var go = new GameObject(name);
    go.transform.SetParent(parent, false);
    var renderer = go.AddComponent<Renderer>();
    renderer.sharedMaterial = new Material { name = name + "Material" };
    return renderer;
}

static int Depth(Transform t) => t.parent == null ? 0 : Depth(t.parent) + 1;

static string PathOf(Transform t) => t.parent == null ? t.name : PathOf(t.parent) + "/" + t.name;
