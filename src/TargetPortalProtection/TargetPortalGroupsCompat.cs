/*
 * Answers whether the local player shares a group with a portal's owner. It needs the groups
 * plugin to be both registered and reporting itself loaded. It then finds the owner among the
 * connected players by normalized id and looks for them in the group member list. Any missing step
 * or exception gives false.
 */
using System;
using BepInEx.Bootstrap;
using HarmonyLib;

namespace TargetPortalProtection;

internal static class TargetPortalGroupsCompat
{
    internal static bool IsLoaded()
    {
        try
        {
            return Chainloader.PluginInfos.ContainsKey("org.bepinex.plugins.groups") && Groups.API.IsLoaded();
        }
        catch
        {
            return false;
        }
    }

    private static bool TryGetOwnerPlayerInfo(string ownerId, out ZNet.PlayerInfo ownerPlayer)
    {
        ownerPlayer = default(ZNet.PlayerInfo);
        if (ZNet.instance == null || ZNet.instance.m_players == null)
		{
			return false;
		}
		string ownerIdNorm = TargetPortalProtection.Norm(ownerId);
		if (string.IsNullOrEmpty(ownerIdNorm))
		{
			return false;
		}
		foreach (ZNet.PlayerInfo player in ZNet.instance.m_players)
        {
            // Ids are compared after Norm, so prefixed and unprefixed forms match. Only connected
            // players are searched, so an offline owner is never a group member.
            if (TargetPortalProtection.Norm(player.m_userInfo.m_id.ToString()) != ownerIdNorm)
            {
                continue;
            }
            ownerPlayer = player;
            return true;
        }
        return false;
    }

    internal static bool IsSameGroupAsOwner(string ownerId)
    {
        if (!IsLoaded())
        {
            return false;
        }
        if (!TryGetOwnerPlayerInfo(ownerId, out var ownerPlayer))
        {
            return false;
        }
        try
        {
            return Groups.API.GroupPlayers().Contains(Groups.PlayerReference.fromPlayerInfo(ownerPlayer));
        }
        catch
        {
            return false;
        }
    }
}
