// Stand-ins for the APIs of the Groups and Guilds mods, not the real mods: each keeps its own small state
// (the groups, the guilds) and answers from it. A mod counts as loaded once the loader lists its plugin.
using System.Collections.Generic;
using System.Linq;
using BepInEx.Bootstrap;

namespace Groups
{
    public static class API
    {
        public static readonly List<List<PlayerReference>> s_groups = new List<List<PlayerReference>>();

        public static bool IsLoaded() => Chainloader.PluginInfos.ContainsKey("org.bepinex.plugins.groups");

        public static List<PlayerReference> GroupPlayers()
        {
            PlayerReference me = new PlayerReference(UserInfo.GetLocalUser().UserId.ToString());
            return s_groups.Find(group => group.Contains(me)) ?? new List<PlayerReference>();
        }
    }

    public record struct PlayerReference(string id)
    {
        public static PlayerReference fromPlayerInfo(ZNet.PlayerInfo playerInfo) => new PlayerReference(playerInfo.m_userInfo.m_id.ToString());
    }
}

namespace Guilds
{
    public static class API
    {
        public static readonly List<Guild> s_guilds = new List<Guild>();

        public static bool IsLoaded() => Chainloader.PluginInfos.ContainsKey("org.bepinex.plugins.guilds");

        public static Guild GetOwnGuild()
        {
            string me = UserInfo.GetLocalUser().UserId.ToString();
            return s_guilds.Find(guild => guild.Members.Keys.Any(member => member.id == me));
        }

        public static Guild GetPlayerGuild(PlayerReference player) => s_guilds.Find(guild => guild.Members.ContainsKey(player));
    }

    public class Guild
    {
        public GuildGeneral General = new GuildGeneral();
        public Dictionary<PlayerReference, string> Members = new Dictionary<PlayerReference, string>();
    }

    public class GuildGeneral
    {
        public int id;
    }

    public record struct PlayerReference(string id, string name);
}
