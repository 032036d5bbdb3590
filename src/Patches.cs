using HarmonyLib;

namespace RepoLimbMod;

// Mallen registreras när en nivå genereras.
[HarmonyPatch(typeof(LevelGenerator), "Start")]
internal static class LevelGeneratorStartPatch
{
    private static void Postfix(LevelGenerator __instance) => LimbPartTemplate.Register(__instance);
}

// Kroppsdelarna skapas när spelarna har spawnats.
[HarmonyPatch(typeof(LevelGenerator), "PlayerSpawn")]
internal static class PlayerSpawnPatch
{
    private static void Postfix() => LimbParts.SpawnAll();
}
