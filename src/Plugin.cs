/*
 * When the loader adds this component, Awake publishes the logger and a LimbConfig in static
 * fields, then applies all Harmony patches in the assembly.
 */
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;

namespace RepoLimbMod;

// Moddens ingång, som BepInEx skapar.
[BepInPlugin(Guid, "RepoLimbMod", "1.0.0")]
internal sealed class Plugin : BaseUnityPlugin
{
    internal const string Guid = "RepoLimbMod";

    internal static ManualLogSource Log = null!;
    internal static LimbConfig Cfg = null!;

    private void Awake()
    {
        Log = Logger;
        Cfg = new LimbConfig(Config);
        new Harmony(Guid).PatchAll(typeof(Plugin).Assembly);
    }
}
