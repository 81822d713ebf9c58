/*
 * Checks with xUnit that the plugin blocks each protected action on a TargetPortal portal for a
 * non-owner, and lets it through for the owner and for those the settings admit. The static
 * constructor loads the plugin once. Each instance constructor resets the settings and the Groups
 * and Guilds registries and builds a new network scene, so no test sees another's state. Every
 * check reads a visible effect the stubs leave: health, portal text, a recorded RPC, a modified
 * terrain point, the destroyed flag, or the local player's last message.
 */
using BepInEx.Bootstrap;
using Splatform;
using UnityEngine;
using Xunit;

// Harmony's patches and the game's statics are process-wide.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TargetPortalProtection.Tests;

// Each test loads the plugin as BepInEx would, starts a scene, and places a Private portal of TargetPortal's
// owned by Alice (Steam_111), with Bob (Steam_222) as the local player.
public class PortalProtectionTests
{
    private const string Owner = "Steam_111";
    private const string ChangeMode = "TargetPortals ChangePortalMode";
    private const string Protected = "This portal is protected: only its owner may change it.";
    private const string TerrainRefused = "The ground near a protected portal can't be changed.";

    /// <summary>
    /// Static and never reset, so positions keep growing across all tests of a run: the first Place
    /// gives x = 100, the next 200, and so on.
    /// </summary>
    private static float s_x;
    private readonly GameObject m_portal;
    private readonly ZDO m_zdo;
    private readonly WearNTear m_wear;
    private readonly TeleportWorld m_teleport;

    static PortalProtectionTests()
    {
        // Runs once per process, so the plugin's Awake and Harmony's patching happen once; a
        // second load would apply every patch again.
        new GameObject("BepInEx_Manager").AddComponent<TargetPortalProtectionPlugin>();
    }

    public PortalProtectionTests()
    {
        // All five settings are static and some tests change them, so each test sets them back;
        // the radius is set to 5 m rather than left at its default.
        TargetPortalProtectionPlugin.CE_PortalProtection_Enabled.Value = true;
        TargetPortalProtectionPlugin.CE_TargetPortalProtection_AdminBypass.Value = true;
        TargetPortalProtectionPlugin.CE_TargetPortalProtection_TerrainProtectionRadius.Value = 5f;
        TargetPortalProtectionPlugin.CE_TargetPortalProtection_AllowGroupMembersAccess.Value = true;
        TargetPortalProtectionPlugin.CE_TargetPortalProtection_AllowGuildMembersAccess.Value = true;
        // Emptied so that Groups and Guilds count as not loaded, and hold no groups or guilds,
        // until a test adds them.
        Chainloader.PluginInfos.Clear();
        Groups.API.s_groups.Clear();
        Guilds.API.s_guilds.Clear();

        // A new ZNet and ZNetScene replace the static instances, and with them ZDOMan and
        // ZRoutedRpc, so ZDOs, recorded RPCs, players and the admin list start empty; the portal
        // prefab itself is shared.
        GameObject net = new GameObject("_NetScene");
        net.AddComponent<ZNet>();
        net.AddComponent<ZNetScene>();
        m_portal = Place();
        m_zdo = Protect(m_portal);
        m_wear = m_portal.GetComponent<WearNTear>();
        m_teleport = m_portal.GetComponent<TeleportWorld>();
        PlayAs("Steam_222");
    }

    // Portals stand 100 m apart, so that no test's terrain change reaches another test's portal.
    private static GameObject Place() => Object.Instantiate(ZNetScene.instance.GetPrefab("portal_wood"), new Vector3(s_x += 100f, 0f, 0f));

    private static ZDO Protect(GameObject portal)
    {
        ZDO zdo = portal.GetComponent<ZNetView>().GetZDO();
        zdo.Set("TargetPortal PortalOwnerId", Owner);
        zdo.Set("TargetPortal PortalOwnerName", "Alice");
        zdo.Set("TargetPortal PortalMode", 1);
        return zdo;
    }

    private static void PlayAs(string userId, long playerId = 0L)
    {
        UserInfo.s_localUser.UserId = new PlatformUserID(userId);
        Player.m_localPlayer = new GameObject(userId).AddComponent<Player>();
        Player.m_localPlayer.m_playerID = playerId;
    }

    private static string Message()
    {
        string message = Player.m_localPlayer.m_message;
        Player.m_localPlayer.m_message = null;
        return message;
    }

    private static void AddGuild(int id, params Guilds.PlayerReference[] members)
    {
        // Registering the plugin makes Guilds.API.IsLoaded true.
        Chainloader.PluginInfos["org.bepinex.plugins.guilds"] = new BepInEx.PluginInfo();
        Guilds.Guild guild = new Guilds.Guild { General = { id = id } };
        foreach (Guilds.PlayerReference member in members)
        {
            guild.Members[member] = "Member";
        }
        Guilds.API.s_guilds.Add(guild);
    }

    private bool CanRename()
    {
        // The text is reset first, so a rename that succeeded earlier can't make a blocked one
        // look successful.
        m_teleport.m_text = "";
        m_teleport.SetText("Home");
        return m_teleport.m_text == "Home";
    }

    private bool SendModeChange(int mode)
    {
        ZRoutedRpc.instance.InvokeRoutedRPC(0L, ChangeMode, m_zdo.m_uid, mode);
        // True only if the RPC was recorded, that is, not blocked; Remove also clears it for the
        // next call.
        return ZRoutedRpc.instance.m_sent.Remove(ChangeMode);
    }

    private bool TerrainChanged(float distance)
    {
        // A new TerrainComp for each call, so a count of 1 means this operation alone was applied.
        TerrainComp terrain = new GameObject("terrain").AddComponent<TerrainComp>();
        TerrainOp op = new GameObject("dig").AddComponent<TerrainOp>();
        op.transform.position = new Vector3(m_portal.transform.position.x + distance, 0f, 0f);
        terrain.ApplyOperation(op);
        return terrain.m_modified.Count == 1;
    }

    [Fact]
    public void MobsDoNotTargetTheWoodenPortal()
    {
        Piece piece = ZNetScene.instance.GetPrefab("portal_wood").GetComponent<Piece>();

        Assert.False(piece.m_primaryTarget);
        Assert.False(piece.m_randomTarget);
        Assert.False(piece.m_targetNonPlayerBuilt);
    }

    [Fact]
    public void OnlyPortalsWithTargetPortalDataTakeNoDamage()
    {
        WearNTear plain = Place().GetComponent<WearNTear>();

        // Three damage paths of 50 each: the plain portal, with no TargetPortal data, loses 150
        // and ends at 250, while the protected one stays at 400.
        foreach (WearNTear wear in new[] { m_wear, plain })
        {
            wear.Damage(50f);
            wear.RPC_Damage(0L, 50f);
            wear.ApplyDamage(50f);
        }

        Assert.Equal(400f, m_wear.m_health);
        Assert.Equal(250f, plain.m_health);
    }

    [Fact]
    public void OnlyTheOwnerRemovesThePortal()
    {
        m_wear.Remove();
        Assert.True(m_portal);
        Assert.Equal(Protected, Message());
        // RPC_Remove is refused as well, but without a message.
        m_wear.RPC_Remove(0L);
        Assert.True(m_portal);
        Assert.Null(Message());

        PlayAs(Owner);
        m_wear.Remove();
        Assert.False(m_portal);

        GameObject built = Place();
        // A portal whose creator value equals the local player's ID, 7, can be removed by a user
        // who is not the stored owner.
        Protect(built).Set(ZDOVars.s_creator, 7L);
        PlayAs("Steam_333", 7L);
        built.GetComponent<WearNTear>().Remove();
        Assert.False(built);
    }

    [Fact]
    public void OnlyTheOwnerRenamesThePortal()
    {
        // A hold interaction shows no message; a plain one returns true but opens no text input,
        // and the refusal message appears instead.
        Assert.False(m_teleport.Interact(Player.m_localPlayer, true, false));
        Assert.Null(Message());
        Assert.True(m_teleport.Interact(Player.m_localPlayer, false, false));
        Assert.False(m_teleport.m_textInputOpen);
        Assert.Equal(Protected, Message());
        Assert.False(CanRename());

        PlayAs(Owner);
        Assert.True(m_teleport.Interact(Player.m_localPlayer, false, false));
        Assert.True(m_teleport.m_textInputOpen);
        Assert.True(CanRename());
    }

    [Fact]
    public void OnlyTheOwnerChangesTheModeAndTheGuildIdFollowsIt()
    {
        AddGuild(7, new Guilds.PlayerReference(Owner, "Alice"));

        Assert.False(SendModeChange(4));
        Assert.Equal(Protected, Message());

        PlayAs(Owner);
        Assert.True(SendModeChange(4));
        // After the owner's change to mode 4, the ZDO keeps the owner's ID without its Steam_
        // prefix and the owner's guild, 7; a change back to mode 1 sets the guild to 0.
        Assert.Equal("111", m_zdo.GetString("TargetPortalProtection OwnerId"));
        Assert.Equal(7, m_zdo.GetInt("TargetPortalProtection GuildId"));
        Assert.True(SendModeChange(1));
        Assert.Equal(0, m_zdo.GetInt("TargetPortalProtection GuildId"));
    }

    [Fact]
    public void NoTerrainChangeWithinTheRadius()
    {
        // With the 5 m radius, a dig 2 m away is refused with a message, one 8 m away is applied,
        // and a radius of 0 lets the 2 m dig through.
        Assert.False(TerrainChanged(2f));
        Assert.Equal(TerrainRefused, Message());
        Assert.True(TerrainChanged(8f));

        TargetPortalProtectionPlugin.CE_TargetPortalProtection_TerrainProtectionRadius.Value = 0f;
        Assert.True(TerrainChanged(2f));
    }

    [Fact]
    public void GroupMembersOfAnOnlineOwnerMayChangeAGroupPortal()
    {
        // Bob may rename here with Groups loaded, the owner online and both in one group; turning
        // the setting off, or playing as Steam_333, who is in no group, blocks it.
        m_zdo.Set("TargetPortal PortalMode", 2);
        Chainloader.PluginInfos["org.bepinex.plugins.groups"] = new BepInEx.PluginInfo();
        ZNet.instance.m_players.Add(new ZNet.PlayerInfo { m_userInfo = { m_id = new PlatformUserID(Owner) } });
        Groups.API.s_groups.Add([new Groups.PlayerReference(Owner), new Groups.PlayerReference("Steam_222")]);

        Assert.True(CanRename());
        TargetPortalProtectionPlugin.CE_TargetPortalProtection_AllowGroupMembersAccess.Value = false;
        Assert.False(CanRename());
        TargetPortalProtectionPlugin.CE_TargetPortalProtection_AllowGroupMembersAccess.Value = true;
        PlayAs("Steam_333");
        Assert.False(CanRename());
    }

    [Fact]
    public void GuildMembersMayChangeAGuildPortalByStoredOrOwnersGuild()
    {
        m_zdo.Set("TargetPortal PortalMode", 4);
        AddGuild(7, new Guilds.PlayerReference(Owner, "Alice"), new Guilds.PlayerReference("Steam_222", "Bob"));
        AddGuild(8, new Guilds.PlayerReference("Steam_333", "Carol"));

        Assert.True(CanRename());
        PlayAs("Steam_333");
        Assert.False(CanRename());

        // A stored guild ID takes precedence over the owner's guild: with 8 stored, Carol of guild
        // 8 may rename and Bob of guild 7 may not.
        m_zdo.Set("TargetPortalProtection GuildId", 8);
        Assert.True(CanRename());
        PlayAs("Steam_222");
        Assert.False(CanRename());

        // With the setting off, even a member of the stored guild is refused.
        TargetPortalProtectionPlugin.CE_TargetPortalProtection_AllowGuildMembersAccess.Value = false;
        PlayAs("Steam_333");
        Assert.False(CanRename());
    }

    [Fact]
    public void AdminsMayDoWhatTheOwnerMayOnlyWithAdminBypass()
    {
        // Bob is an admin here, so he may rename until AdminBypass is turned off.
        ZNet.instance.m_adminList.Add("Steam_222");

        Assert.True(CanRename());
        TargetPortalProtectionPlugin.CE_TargetPortalProtection_AdminBypass.Value = false;
        Assert.False(CanRename());
    }

    [Fact]
    public void NothingIsBlockedWhenProtectionIsOff()
    {
        TargetPortalProtectionPlugin.CE_PortalProtection_Enabled.Value = false;

        // With protection off, damage applies in full, 400 - 50 = 350, every action goes through
        // and no message is shown.
        m_wear.Damage(50f);
        Assert.Equal(350f, m_wear.m_health);
        Assert.True(CanRename());
        Assert.True(SendModeChange(4));
        Assert.True(TerrainChanged(2f));
        m_wear.Remove();
        Assert.False(m_portal);
        Assert.Null(Message());
    }
}
