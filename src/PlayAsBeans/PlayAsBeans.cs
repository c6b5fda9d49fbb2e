/*
 * Sets the static Instance, detaches the plugin object and hides it from the hierarchy and from
 * scene saving, then applies every Harmony patch in this assembly and logs the loaded version.
 */
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace PlayAsBeans
{
    [BepInPlugin("Belririx.PlayAsBeans", "PlayAsBeans", "1.0")]
    public class PlayAsBeans : BaseUnityPlugin
    {
        internal static PlayAsBeans Instance { get; private set; } = null!;
        internal static new ManualLogSource Logger => Instance._logger;
        private ManualLogSource _logger => base.Logger;
        internal Harmony? Harmony { get; set; }

        private void Awake()
        {
            Instance = this;

            gameObject.transform.parent = null;
            gameObject.hideFlags = HideFlags.HideAndDontSave;

            Patch();

            Logger.LogInfo($"{Info.Metadata.GUID} v{Info.Metadata.Version} has loaded!");
        }
        internal void Patch()
        {
            // The ??= keeps a second Patch call from creating another Harmony instance under the
            // same GUID.
            Harmony ??= new Harmony(Info.Metadata.GUID);
            Harmony.PatchAll();
        }

        internal void Unpatch()
        {
            Harmony?.UnpatchSelf();
        }

        private void Update()
        {
        }
    }
}
