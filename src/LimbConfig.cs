/*
 * Binds the mod's settings in the BepInEx config file under the sections Trigger, Legs, Arms and
 * Debug, each with a default value. The rest of the mod reads each entry's Value at the moment it
 * is used, not once at startup.
 */
using BepInEx.Configuration;

namespace RepoLimbMod;

internal sealed class LimbConfig
{
    internal readonly ConfigEntry<float> MinDamagePercent;
    internal readonly ConfigEntry<float> ArmZoneHeight;
    internal readonly ConfigEntry<float> OneLegSpeed;
    internal readonly ConfigEntry<float> OneLegJump;
    internal readonly ConfigEntry<float> NoLegsSpeed;
    internal readonly ConfigEntry<float> OneArmGrabStrength;
    internal readonly ConfigEntry<bool> OneArmBlocksRotate;
    internal readonly ConfigEntry<bool> DumpHierarchy;

    internal LimbConfig(ConfigFile cfg)
    {
        // LimbState.OnDamaged skips any hit where damage < maxHealth * this value. Example: with
        // the default 0.2 and 100 max health, a hit must deal at least 20 to cost a limb.
        MinDamagePercent = cfg.Bind("Trigger", "MinDamagePercent", 0.2f,
            "Andel av maxhälsan (0-1) som en enskild träff måste ta för att lemmen i träffzonen ska förloras.");
        // Compared with the hit's height as a fraction of the body bounds. A fraction at or above
        // this value counts as the arm zone.
        ArmZoneHeight = cfg.Bind("Trigger", "ArmZoneHeight", 0.5f,
            "Relativ höjd på kroppen (0 = fötter, 1 = topp) där armzonen börjar. Under = ben.");
        // Passed to OverrideSpeed when exactly one leg is lost. NoLegsSpeed is used instead when
        // both legs are lost.
        OneLegSpeed = cfg.Bind("Legs", "OneLegSpeed", 0.6f,
            "Hastighetsmultiplikator med ett ben. Sprint är avstängd.");
        // Multiplies JumpForce for that frame only. The legs patch restores the original value
        // afterwards.
        OneLegJump = cfg.Bind("Legs", "OneLegJump", 0.6f,
            "Hoppkraftsmultiplikator med ett ben.");
        NoLegsSpeed = cfg.Bind("Legs", "NoLegsSpeed", 0.6f,
            "Hastighetsmultiplikator utan ben (utöver tvingad crouch). Hopp och sprint är avstängda.");
        // Multiplied into the local grabber's grab strength only when exactly one arm is lost.
        OneArmGrabStrength = cfg.Bind("Arms", "OneArmGrabStrength", 0.5f,
            "Greppstyrkemultiplikator med en arm. Utan armar kan inget greppas.");
        OneArmBlocksRotate = cfg.Bind("Arms", "OneArmBlocksRotate", true,
            "Om rotation av greppade objekt är avstängd med en arm.");
        // When true, each player's visuals hierarchy is logged as the player starts, with two
        // spaces of indent per depth level.
        DumpHierarchy = cfg.Bind("Debug", "DumpHierarchy", false,
            "Skriver spelarmodellens hierarki till loggen (för att hitta lemmar till visuell fas).");
    }
}
