/*
 * Protects portals that carry target-portal data, meaning a stored mode or owner id, through
 * Harmony prefixes. These veto damage, removal, interaction, text edits, mode-change RPCs and
 * nearby terrain edits. Damage is refused for every such portal whoever acts. The other actions go
 * through HasPortalAccess, which admits the owner, a bypassing admin, and in group or guild mode
 * the members sharing the owner's group or guild. Before each check the owner id is mirrored into
 * an internal ZDO key, and an allowed mode change also stamps or clears the guild id. The settings
 * read as true when reading them throws, and as false when the entry is missing.
 */
using System;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace TargetPortalProtection;

/// <summary>
/// After scene Awake, clears the three target flags on the wood portal prefab's Piece. _applied
/// limits this to once per process. If protection is off at the first Awake, a later Awake can
/// still apply it. Turning protection off afterwards does not restore the flags.
/// </summary>
[HarmonyPatch(typeof(ZNetScene), "Awake")]
internal static class TargetPortalProtection_DisablePortalWoodMobTargeting
{
    private static bool _applied;

    private static bool Enabled()
    {
        try
        {
            return TargetPortalProtectionPlugin.CE_PortalProtection_Enabled != null &&
                   TargetPortalProtectionPlugin.CE_PortalProtection_Enabled.Value;
        }
        catch
        {
            return true;
        }
    }

    private static void Postfix(ZNetScene __instance)
    {
        if (_applied) return;
        if (!Enabled()) return;
        if (__instance == null) return;

        GameObject prefab = __instance.GetPrefab("portal_wood");
        if (prefab == null) return;

        Piece piece = prefab.GetComponent<Piece>();
        if (piece == null) return;

        piece.m_primaryTarget = false;
        piece.m_randomTarget = false;
        piece.m_targetNonPlayerBuilt = false;

        _applied = true;
    }
}

[HarmonyPatch]
internal static class TargetPortalProtection
{
    internal const float DefaultTerrainProtectionRadius = 5f;

    /// <summary>
    /// These three keys are read here but never written.
    /// </summary>
    private const string ZdoOwnerKey = "TargetPortal PortalOwnerId";
    private const string ZdoOwnerNameKey = "TargetPortal PortalOwnerName";
    private const string ZdoModeKey = "TargetPortal PortalMode";
    /// <summary>
    /// The only owner key this class writes; SyncOwnerMetadata keeps it equal to the normalized
    /// ZdoOwnerKey value.
    /// </summary>
    private const string ZdoInternalOwnerIdKey = "TargetPortalProtection OwnerId";
    private const string RpcChangeMode = "TargetPortals ChangePortalMode";

    private const string MsgProtected = "$tweaks_portal_protected";
    private const string MsgTerrain = "$tweaks_portal_terrain";

    /// <summary>
    /// Values as stored under ZdoModeKey; throughout, -1 stands for no stored mode.
    /// </summary>
    private const int PortalModePublic = 0;
    private const int PortalModePrivate = 1;
    private const int PortalModeGroup = 2;
    private const int PortalModeAdmin = 3;
    private const int PortalModeGuild = 4;

    internal static void Init()
    {
    }

    private static bool Enabled()
    {
        try
        {
            return TargetPortalProtectionPlugin.CE_PortalProtection_Enabled != null &&
                   TargetPortalProtectionPlugin.CE_PortalProtection_Enabled.Value;
        }
        catch
        {
            return true;
        }
    }

    /// <summary>
    /// The bypass only counts when the local player is also an admin (see IsAdminBypassed).
    /// </summary>
    private static bool AdminBypass()
    {
        try
        {
            return TargetPortalProtectionPlugin.CE_TargetPortalProtection_AdminBypass != null &&
                   TargetPortalProtectionPlugin.CE_TargetPortalProtection_AdminBypass.Value;
        }
        catch
        {
            return true;
        }
    }

    private static bool IsAdminBypassed()
    {
        return AdminBypass() && TargetPortalProtectionPlugin.IsLocalPlayerAdmin();
    }

    /// <summary>
    /// Negative settings clamp to 0, which turns terrain protection off in
    /// IsNearProtectedTargetPortal. A missing entry or an exception uses 5.
    /// </summary>
    private static float TerrainProtectionRadius()
    {
        try
        {
            if (TargetPortalProtectionPlugin.CE_TargetPortalProtection_TerrainProtectionRadius != null)
            {
                return Mathf.Max(0f, TargetPortalProtectionPlugin.CE_TargetPortalProtection_TerrainProtectionRadius.Value);
            }
        }
        catch
        {
        }

        return DefaultTerrainProtectionRadius;
    }

    /// <summary>
    /// These settings only widen access in group and guild mode; a missing entry denies and an
    /// exception allows.
    /// </summary>
    private static bool AllowGroupMembersAccess()
    {
        try
        {
            return TargetPortalProtectionPlugin.CE_TargetPortalProtection_AllowGroupMembersAccess != null &&
                   TargetPortalProtectionPlugin.CE_TargetPortalProtection_AllowGroupMembersAccess.Value;
        }
        catch
        {
            return true;
        }
    }

    private static bool AllowGuildMembersAccess()
    {
        try
        {
            return TargetPortalProtectionPlugin.CE_TargetPortalProtection_AllowGuildMembersAccess != null &&
                   TargetPortalProtectionPlugin.CE_TargetPortalProtection_AllowGuildMembersAccess.Value;
        }
        catch
        {
            return true;
        }
    }

    /// <summary>
    /// The token is localized when a Localization instance exists; otherwise the raw token text is
    /// shown.
    /// </summary>
    private static void ShowCenterMessage(Player p, string tokenOrText)
    {
        if (p == null) return;
        string text = tokenOrText;
        if (Localization.instance != null)
            text = Localization.instance.Localize(tokenOrText);
        p.Message(MessageHud.MessageType.Center, text, 0, null);
    }

    /// <summary>
    /// Removes every occurrence of the prefix, not just a leading one, so prefixed and bare ids
    /// compare equal. Null becomes "".
    /// </summary>
    internal static string Norm(string s)
    {
        if (string.IsNullOrEmpty(s)) return "";
        return s.Replace("Steam_", "");
    }

    private static string LocalUserId()
    {
        try
        {
            return Norm(UserInfo.GetLocalUser().UserId.ToString());
        }
        catch
        {
            return "";
        }
    }

    /// <summary>
    /// Prefers the internal owner copy and falls back to the owner key. With neither set, nobody is
    /// owner, not even the creator. Otherwise either a matching local user id or a ZDO creator
    /// equal to the local player id counts.
    /// </summary>
    private static bool IsLocalOwner(ZDO zdo)
    {
        string ownerIdNorm = Norm(zdo.GetString(ZdoInternalOwnerIdKey, ""));
        if (string.IsNullOrEmpty(ownerIdNorm))
            ownerIdNorm = Norm(zdo.GetString(ZdoOwnerKey, ""));

        if (string.IsNullOrEmpty(ownerIdNorm)) return false;

        string myUid = LocalUserId();
        if (!string.IsNullOrEmpty(myUid) && ownerIdNorm == myUid) return true;

        Player me = Player.m_localPlayer;
        if (me != null)
        {
            long creator = zdo.GetLong(ZDOVars.s_creator, 0L);
            if (creator != 0L && creator == me.GetPlayerID())
                return true;
        }

        return false;
    }

    private static bool IsOwnerOrAdmin(ZNetView nview)
    {
        if (!nview || !nview.IsValid()) return false;
        // Admin bypass is tested before the ZDO is read, so it passes even on portals without an
        // owner.
        if (IsAdminBypassed()) return true;

        ZDO zdo = nview.GetZDO();
        if (zdo == null) return false;

        return IsLocalOwner(zdo);
    }

    /// <summary>
    /// Returns -1 for an invalid view, a missing ZDO or no stored mode.
    /// </summary>
    private static int GetPortalMode(ZNetView nview)
    {
        if (!nview || !nview.IsValid()) return -1;

        ZDO zdo = nview.GetZDO();
        if (zdo == null) return -1;

        return zdo.GetInt(ZdoModeKey, -1);
    }

    private static string GetPortalOwnerId(ZNetView nview)
    {
        if (!nview || !nview.IsValid()) return "";

        ZDO zdo = nview.GetZDO();
        if (zdo == null) return "";

        string internalOwnerNorm = Norm(zdo.GetString(ZdoInternalOwnerIdKey, ""));
        if (!string.IsNullOrEmpty(internalOwnerNorm)) return internalOwnerNorm;

        return Norm(zdo.GetString(ZdoOwnerKey, ""));
    }

    private static string GetPortalOwnerName(ZNetView nview)
    {
        if (!nview || !nview.IsValid()) return "";

        ZDO zdo = nview.GetZDO();
        if (zdo == null) return "";

        return zdo.GetString(ZdoOwnerNameKey, "");
    }

    /// <summary>
    /// Overwrites the internal key on every call, even with "", so it always mirrors the current
    /// owner key.
    /// </summary>
    private static void SyncOwnerMetadata(ZNetView nview)
    {
        if (!nview || !nview.IsValid()) return;

        try
        {
            ZDO zdo = nview.GetZDO();
            if (zdo == null) return;

            string ownerIdNorm = Norm(zdo.GetString(ZdoOwnerKey, ""));
            zdo.Set(ZdoInternalOwnerIdKey, ownerIdNorm);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Runs before each access check so that IsLocalOwner and GetPortalOwnerId read a current
    /// internal key.
    /// </summary>
    private static void SyncPortalReadOnlyMetadata(ZNetView nview)
    {
        if (!nview || !nview.IsValid()) return;

        if (!IsTargetPortal(nview)) return;
        SyncOwnerMetadata(nview);
    }

    /// <summary>
    /// Guild mode stamps the acting client's guild id. Any other mode, including -1 when the RPC
    /// carries none, clears it.
    /// </summary>
    private static void PersistPortalModeMetadata(ZNetView nview, int mode)
    {
        if (!nview || !nview.IsValid()) return;

        if (!IsTargetPortal(nview)) return;
        SyncOwnerMetadata(nview);

        if (mode == PortalModeGuild)
        {
            TargetPortalGuildsCompat.TryStoreOwnGuildIdOnPortal(nview);
        }
        else
        {
            TargetPortalGuildsCompat.TryClearGuildIdOnPortal(nview);
        }
    }

    /// <summary>
    /// A portal counts when it has a stored mode or a non-empty owner id; every patch leaves other
    /// portals alone.
    /// </summary>
    private static bool IsTargetPortal(ZNetView nview)
    {
        if (!nview || !nview.IsValid()) return false;

        ZDO zdo = nview.GetZDO();
        if (zdo == null) return false;

        int mode = zdo.GetInt(ZdoModeKey, -1);
        string ownerId = zdo.GetString(ZdoOwnerKey, "");

        return (mode != -1) || (!string.IsNullOrEmpty(ownerId));
    }

    /// <summary>
    /// Expects the first RPC argument to be a ZDOID. A different type, an unknown id or an object
    /// not instantiated locally yields null.
    /// </summary>
    private static ZNetView FindNviewFromZdoid(object firstParam)
    {
        if (!(firstParam is ZDOID id))
            return null;

        if (ZDOMan.instance == null || ZDOMan.instance.m_objectsByID == null)
            return null;
        if (!ZDOMan.instance.m_objectsByID.TryGetValue(id, out ZDO zdo))
            return null;

        if (ZNetScene.instance == null) return null;
        return ZNetScene.instance.FindInstance(zdo);
    }

    /// <summary>
    /// Portals without target data are open to everyone. Otherwise the owner or an admin passes,
    /// and with no owner id everyone else is denied. Public, private and admin modes deny
    /// non-owners, and unknown modes deny too. For example, mode 2 with the group setting on and a
    /// shared group returns true.
    /// </summary>
    private static bool HasPortalAccess(ZNetView nview)
    {
        if (!nview || !nview.IsValid())
        {
            return false;
        }
        if (!IsTargetPortal(nview))
        {
            return true;
        }
        if (IsOwnerOrAdmin(nview))
        {
            return true;
        }
        int mode = GetPortalMode(nview);
        string ownerId = GetPortalOwnerId(nview);
        string ownerName = GetPortalOwnerName(nview);
        if (string.IsNullOrEmpty(ownerId))
        {
            return false;
        }
        switch (mode)
        {
            case PortalModePublic:
            case PortalModePrivate:
                return false;
            case PortalModeGroup:
                return AllowGroupMembersAccess() && TargetPortalGroupsCompat.IsSameGroupAsOwner(ownerId);
            case PortalModeGuild:
                return AllowGuildMembersAccess() && TargetPortalGuildsCompat.IsSameGuildAsOwner(nview, ownerId, ownerName);
            case PortalModeAdmin:
                return false;
        }

        return false;
    }

    private static TeleportWorld GetPortalFromWearNTear(WearNTear wearNTear)
    {
        if (wearNTear == null)
        {
            return null;
        }
        return wearNTear.GetComponent<TeleportWorld>();
    }

    private static ZNetView GetPortalNView(TeleportWorld portal)
    {
        if (portal == null) return null;
        ZNetView nview = portal.GetComponent<ZNetView>();
        if (!(nview != null && nview.IsValid())) return null;
        return nview;
    }

	/// <summary>
	/// Damage is refused for every target portal regardless of access, so even the owner cannot
	/// damage it, and no message is shown.
	/// </summary>
	private static bool ShouldBlockPortalDamage(WearNTear wearNTear)
    {
        if (!Enabled()) return false;

        TeleportWorld portal = GetPortalFromWearNTear(wearNTear);
        if (portal == null) return false;

        ZNetView nview = GetPortalNView(portal);
        if (nview == null) return false;
        if (!IsTargetPortal(nview)) return false;

        SyncPortalReadOnlyMetadata(nview);
        return true;
    }

    /// <summary>
    /// Removal is refused only when HasPortalAccess fails. The owner removes freely, while a
    /// stranger on a private portal is blocked.
    /// </summary>
    private static bool ShouldBlockPortalRemove(WearNTear wearNTear, bool showMessage)
    {
        if (!Enabled()) return false;

        TeleportWorld portal = GetPortalFromWearNTear(wearNTear);
        if (portal == null) return false;

        ZNetView nview = GetPortalNView(portal);
        if (nview == null) return false;
        if (!IsTargetPortal(nview)) return false;

        SyncPortalReadOnlyMetadata(nview);
        if (HasPortalAccess(nview)) return false;

        if (showMessage) ShowCenterMessage(Player.m_localPlayer, MsgProtected);
        return true;
    }

    /// <summary>
    /// Colliders within the radius are found first, then the portal's own position is rechecked.
    /// For example, with radius 5, a collider 4 away on a portal whose centre is 6 away is skipped.
    /// The first inaccessible portal in range blocks, while accessible ones let the search go on.
    /// </summary>
    private static bool IsNearProtectedTargetPortal(Vector3 point)
    {
        float radius = TerrainProtectionRadius();
        if (radius <= 0f) return false;

        Collider[] hits = Physics.OverlapSphere(point, radius);
        foreach (Collider c in hits)
        {
            TeleportWorld portal = c.GetComponentInParent<TeleportWorld>();
            if (portal == null) continue;

            ZNetView nview = GetPortalNView(portal);
            if (nview == null) continue;
            if (!IsTargetPortal(nview)) continue;
			SyncPortalReadOnlyMetadata(nview);

            float d = Vector3.Distance(point, portal.transform.position);
            if (d > radius) continue;
            if (!HasPortalAccess(nview)) return true;
        }

        return false;
    }

    /// <summary>
    /// Patches every routed RPC send on this client and filters by name; calls that cannot be
    /// resolved to a target portal pass through unchanged.
    /// </summary>
    [HarmonyPatch(typeof(ZRoutedRpc), "InvokeRoutedRPC",
        new Type[] { typeof(long), typeof(string), typeof(object[]) })]
    internal static class TP_BlockChangeModeRpc
    {
        private static bool Prefix(string methodName, object[] parameters)
        {
            if (!Enabled()) return true;
            if (methodName != RpcChangeMode) return true;
            if (parameters == null || parameters.Length == 0) return true;

            ZNetView nview = FindNviewFromZdoid(parameters[0]);
            if (nview == null || !nview.IsValid()) return true;
			if (!IsTargetPortal(nview)) return true;
			SyncPortalReadOnlyMetadata(nview);

            if (!HasPortalAccess(nview))
            {
                ShowCenterMessage(Player.m_localPlayer, MsgProtected);
                return false;
            }

            // An int second argument is taken as the new mode, so for example 4 stamps the guild
            // id before the RPC is sent. Otherwise the currently stored mode decides.
            if (parameters.Length > 1 && parameters[1] is int newMode)
                PersistPortalModeMetadata(nview, newMode);
            else
                PersistPortalModeMetadata(nview, GetPortalMode(nview));

            return true;
        }
    }

    /// <summary>
    /// Only non-hold interactions are checked. A blocked one sets __result to true so it reads as
    /// handled, and the original method is skipped.
    /// </summary>
    [HarmonyPatch(typeof(TeleportWorld), "Interact")]
    internal static class TP_BlockPortalRename
    {
        private static bool Prefix(TeleportWorld __instance, Humanoid human, bool hold, bool alt, ref bool __result)
        {
            if (!Enabled()) return true;
            if (__instance == null || hold) return true;

            ZNetView nview = __instance.GetComponent<ZNetView>();
            if (nview == null || !nview.IsValid()) return true;

            if (!IsTargetPortal(nview)) return true;
			SyncPortalReadOnlyMetadata(nview);
            if (HasPortalAccess(nview)) return true;

            ShowCenterMessage(Player.m_localPlayer, MsgProtected);
            __result = true;
            return false;
        }
    }

    /// <summary>
    /// Without access the text change is skipped entirely.
    /// </summary>
    [HarmonyPatch(typeof(TeleportWorld), "SetText")]
    internal static class TP_BlockPortalSetText
    {
        private static bool Prefix(TeleportWorld __instance)
        {
            if (!Enabled()) return true;
            if (__instance == null) return true;

            ZNetView nview = __instance.GetComponent<ZNetView>();
            if (nview == null || !nview.IsValid()) return true;

            if (!IsTargetPortal(nview)) return true;
			SyncPortalReadOnlyMetadata(nview);
            if (HasPortalAccess(nview)) return true;

            ShowCenterMessage(Player.m_localPlayer, MsgProtected);
            return false;
        }
    }

    /// <summary>
    /// This and the two other damage patches below share the same unconditional block, so direct
    /// hits, damage RPCs and ApplyDamage all stop.
    /// </summary>
    [HarmonyPatch(typeof(WearNTear), "Damage")]
    internal static class TP_Indestructible_NoDamage
    {
        private static bool Prefix(WearNTear __instance)
        {
            return !ShouldBlockPortalDamage(__instance);
        }
    }

    [HarmonyPatch(typeof(WearNTear), "RPC_Damage")]
    internal static class TP_Indestructible_NoRpcDamage
    {
        private static bool Prefix(WearNTear __instance)
        {
            return !ShouldBlockPortalDamage(__instance);
        }
    }

    [HarmonyPatch(typeof(WearNTear), "Remove")]
    internal static class TP_Protected_Remove
    {
        private static bool Prefix(WearNTear __instance)
        {
            return !ShouldBlockPortalRemove(__instance, showMessage: true);
        }
    }

    /// <summary>
    /// The RPC path blocks like local removal but shows no message.
    /// </summary>
    [HarmonyPatch(typeof(WearNTear), "RPC_Remove")]
    internal static class TP_Protected_RpcRemove
    {
        private static bool Prefix(WearNTear __instance)
        {
            return !ShouldBlockPortalRemove(__instance, showMessage: false);
        }
    }

    [HarmonyPatch(typeof(WearNTear), "ApplyDamage")]
    internal static class TP_Indestructible_NoApplyDamage
    {
        private static bool Prefix(WearNTear __instance)
        {
            return !ShouldBlockPortalDamage(__instance);
        }
    }

    /// <summary>
    /// Only the modifier's position is judged, not its size. Any operation centred within the
    /// radius of an inaccessible target portal is dropped with a message.
    /// </summary>
    [HarmonyPatch(typeof(TerrainComp), "ApplyOperation")]
    internal static class TP_Terrain_BlockTerraform
    {
        private static bool Prefix(TerrainOp modifier)
        {
            if (!Enabled()) return true;
            if (modifier == null) return true;

            Vector3 point = modifier.transform.position;
            if (IsNearProtectedTargetPortal(point))
            {
                ShowCenterMessage(Player.m_localPlayer, MsgTerrain);
                return false;
            }

            return true;
        }
    }
}
