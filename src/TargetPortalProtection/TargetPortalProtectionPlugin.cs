/*
 * Loads as a BepInEx plugin. Awake binds five settings to static entries that the rest of the
 * plugin and the tests read. It then calls TargetPortalProtection.Init and lets Harmony apply
 * every patch class in this assembly, AddWords among them. The entries stay null until Awake has
 * run. AddWords supplies the two English messages shown when an action on a protected portal, or
 * on the ground near one, is refused.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;

namespace TargetPortalProtection;

[BepInPlugin(ModGUID, ModName, ModVersion)]
public class TargetPortalProtectionPlugin : BaseUnityPlugin
{
    public const string ModGUID = "TargetPortalProtection";
    public const string ModName = "TargetPortalProtection";
    public const string ModVersion = "1.0.0";

    /// <summary>
    /// Static so they can be read without the plugin instance; the tests set their Value directly
    /// between runs.
    /// </summary>
    public static ConfigEntry<bool> CE_PortalProtection_Enabled;
    public static ConfigEntry<bool> CE_TargetPortalProtection_AdminBypass;
    public static ConfigEntry<float> CE_TargetPortalProtection_TerrainProtectionRadius;
    public static ConfigEntry<bool> CE_TargetPortalProtection_AllowGroupMembersAccess;
    public static ConfigEntry<bool> CE_TargetPortalProtection_AllowGuildMembersAccess;

    private void Awake()
    {
        CE_PortalProtection_Enabled = Config.Bind("General", "Enabled", true,
            "Protect the portals of TargetPortal.");
        CE_TargetPortalProtection_AdminBypass = Config.Bind("General", "AdminBypass", true,
            "Admins may do what a portal's owner may.");
        CE_TargetPortalProtection_TerrainProtectionRadius = Config.Bind("General", "TerrainProtectionRadius",
            TargetPortalProtection.DefaultTerrainProtectionRadius,
            "No terrain change within this many metres of a protected portal; 0 turns it off.");
        CE_TargetPortalProtection_AllowGroupMembersAccess = Config.Bind("General", "AllowGroupMembersAccess", true,
            "Members of the owner's group may change a Group mode portal (Groups mod).");
        CE_TargetPortalProtection_AllowGuildMembersAccess = Config.Bind("General", "AllowGuildMembersAccess", true,
            "Members of the owner's guild may change a Guild mode portal (Guilds mod).");

        TargetPortalProtection.Init();
        new Harmony(ModGUID).PatchAll();
    }

    public static bool IsLocalPlayerAdmin()
    {
        // False whenever no ZNet exists yet, so nobody counts as admin outside a running network
        // session.
        return ZNet.instance != null && ZNet.instance.LocalPlayerIsAdminOrHost();
    }

    [HarmonyPatch(typeof(Localization), nameof(Localization.SetupLanguage))]
    private static class AddWords
    {
        /// <summary>
        /// A postfix, so the words are added after SetupLanguage has loaded the language, and they
        /// are not cleared with the rest when the language is set up again.
        /// </summary>
        private static void Postfix(Localization __instance)
        {
            __instance.AddWord("tweaks_portal_protected", "This portal is protected: only its owner may change it.");
            __instance.AddWord("tweaks_portal_terrain", "The ground near a protected portal can't be changed.");
        }
    }
}
