/*
 * Decides whether the local player is in the same guild as a portal's owner. When a portal enters
 * guild mode, the client owning its ZDO stamps that client's own guild id into the ZDO. Later
 * checks compare the viewer's guild with that stored id. Only when no positive id is stored do
 * they ask the guilds API for the owner's guild. Each API or ZDO call is wrapped so that failures
 * become false, 0 or null instead of exceptions.
 */
using BepInEx.Bootstrap;
using HarmonyLib;

namespace TargetPortalProtection;

internal static class TargetPortalGuildsCompat
{
    /// <summary>
    /// Holds the stamped guild id. A value of 0 means none is stored, so a cleared portal and a
    /// never-stamped one look the same.
    /// </summary>
    private const string ZdoGuildIdKey = "TargetPortalProtection GuildId";

    internal static bool IsLoaded()
    {
        try
        {
            return Chainloader.PluginInfos.ContainsKey("org.bepinex.plugins.guilds") && Guilds.API.IsLoaded();
        }
        catch
        {
            return false;
        }
    }

    private static bool TryGetZdo(ZNetView nview, out ZDO zdo)
    {
        zdo = null;
        if (!nview || !nview.IsValid())
        {
            return false;
        }
        try
        {
            zdo = nview.GetZDO();
            return zdo != null;
        }
        catch
        {
            zdo = null;
            return false;
        }
    }

    private static int GetOwnGuildId()
    {
        try
        {
            Guilds.Guild own = Guilds.API.GetOwnGuild();
            return own != null ? own.General.id : 0;
        }
        catch
        {
            return 0;
        }
    }

    /// <summary>
    /// Only the ZDO owner writes, and it writes its own guild, not necessarily the portal owner's.
    /// A player without a guild stores 0, which IsSameGuildAsOwner treats as absent.
    /// </summary>
    internal static void TryStoreOwnGuildIdOnPortal(ZNetView nview)
    {
        if (!IsLoaded())
        {
            return;
        }
        if (!nview || !nview.IsValid() || !nview.IsOwner())
        {
            return;
        }
        if (!TryGetZdo(nview, out ZDO zdo) || zdo == null)
        {
            return;
        }
        try
        {
            zdo.Set(ZdoGuildIdKey, GetOwnGuildId());
        }
        catch
        {
        }
    }

    /// <summary>
    /// Unlike storing, clearing does not check IsLoaded, so leaving guild mode resets the id even
    /// when the guilds plugin is missing.
    /// </summary>
    internal static void TryClearGuildIdOnPortal(ZNetView nview)
    {
        if (!nview || !nview.IsValid() || !nview.IsOwner())
        {
            return;
        }
        if (!TryGetZdo(nview, out ZDO zdo) || zdo == null)
        {
            return;
        }
        try
        {
            zdo.Set(ZdoGuildIdKey, 0);
        }
        catch
        {
        }
    }

    private static int GetStoredGuildId(ZNetView nview)
    {
        if (!TryGetZdo(nview, out ZDO zdo) || zdo == null)
        {
            return 0;
        }
        try
        {
            return zdo.GetInt(ZdoGuildIdKey, 0);
        }
        catch
        {
            return 0;
        }
    }

    private static Guilds.Guild GetOwnGuild()
    {
        try
        {
            return IsLoaded() ? Guilds.API.GetOwnGuild() : null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Rebuilds the id with exactly one prefix, whether or not the stored id had one. An empty id
    /// stays empty rather than becoming a bare prefix.
    /// </summary>
    private static Guilds.PlayerReference MakeOwnerReference(string ownerId, string ownerName)
    {
        string id = TargetPortalProtection.Norm(ownerId);
        return new Guilds.PlayerReference
        {
            id = string.IsNullOrEmpty(id) ? "" : "Steam_" + id,
            name = ownerName ?? ""
        };
    }

    internal static bool IsSameGuildAsOwner(ZNetView nview, string ownerId, string ownerName)
    {
        if (!IsLoaded())
        {
            return false;
        }
        try
        {
            Guilds.Guild ownGuild = GetOwnGuild();
            if (ownGuild == null)
            {
                return false;
            }
            // A stored id decides outright. For example, a stored 12 with a viewer guild of 12
            // grants access, while a viewer guild of 15 denies it, and the owner's current guild
            // is never consulted.
            int storedGuildId = GetStoredGuildId(nview);
            if (storedGuildId > 0)
            {
                return ownGuild.General.id == storedGuildId;
            }
            Guilds.PlayerReference playerRef = MakeOwnerReference(ownerId, ownerName);
            Guilds.Guild ownerGuild = Guilds.API.GetPlayerGuild(playerRef);
            if (ownerGuild != null)
            {
                return ownerGuild.General.id == ownGuild.General.id;
            }
            // When the owner's guild cannot be resolved, the viewer's guild member list is
            // searched for the rebuilt reference. An empty stored owner name denies outright.
            return !string.IsNullOrEmpty(ownerName) && ownGuild.Members.ContainsKey(playerRef);
        }
        catch
        {
            return false;
        }
    }
}
