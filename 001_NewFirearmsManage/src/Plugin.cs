/*
 * Loads as a BepInEx plugin whose Awake exposes its logger to the settings patch, then applies
 * this assembly's Harmony patches.
 */
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;

namespace NewFirearmsManage
{
    [BepInPlugin(Id, "New Firearms Manage", "1.0.0")]
    public sealed class Plugin : BaseUnityPlugin
    {
        private const string Id = "com.fennebex.newfirearmsmanage";

        internal static ManualLogSource Log { get; private set; }

        private void Awake()
        {
            Log = this.Logger;
            new Harmony(Id).PatchAll();
        }
    }
}
