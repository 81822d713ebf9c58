// Plays the part of BepInEx and the game (through the stand-ins in stubs/): loads the plugin, starts the
// scene, places a TargetPortal portal owned by Alice, and tries each protected action as Bob, then as Alice.
using static System.Console;
using Splatform;
using TargetPortalProtection;
using UnityEngine;

// AddComponent runs the plugin's Awake at once, so its settings are bound and its Harmony patches
// applied before any game object below exists.
new GameObject("BepInEx_Manager").AddComponent<TargetPortalProtectionPlugin>();

GameObject net = new GameObject("_NetScene");
// ZNet's Awake creates ZDOMan and ZRoutedRpc, and the Awake of each placed portal's ZNetView needs
// both, as well as ZNetScene.instance.
net.AddComponent<ZNet>();
net.AddComponent<ZNetScene>();
GameObject prefab = ZNetScene.instance.GetPrefab("portal_wood");
Piece piece = prefab.GetComponent<Piece>();
WriteLine($"portal_wood: mobs target it: {piece.m_primaryTarget || piece.m_randomTarget || piece.m_targetNonPlayerBuilt}");
TerrainComp terrain = new GameObject("terrain").AddComponent<TerrainComp>();

foreach ((string name, string userId) in new[] { ("Bob", "Steam_222"), ("Alice", "Steam_111") })
{
    // Each pass places a fresh copy at the origin, because the end of each pass destroys its
    // portal whether or not the removal was refused.
    GameObject portal = Object.Instantiate(prefab, new Vector3(0f, 0f, 0f));
    ZDO zdo = portal.GetComponent<ZNetView>().GetZDO();
    zdo.Set("TargetPortal PortalOwnerId", "Steam_111");
    zdo.Set("TargetPortal PortalOwnerName", "Alice");
    zdo.Set("TargetPortal PortalMode", 1);
    // The local user's ID, not the player's name, decides which pass is the owner's: only
    // Steam_111 matches the stored owner ID.
    UserInfo.s_localUser.UserId = new PlatformUserID(userId);
    Player.m_localPlayer = new GameObject(name).AddComponent<Player>();
    WriteLine($"-- as {name}, {(name == "Alice" ? "the owner" : "not the owner")} --");

    WearNTear wear = portal.GetComponent<WearNTear>();
    wear.Damage(100f);
    Report("damage", $"health {wear.m_health} of 400");
    TeleportWorld teleport = portal.GetComponent<TeleportWorld>();
    teleport.Interact(Player.m_localPlayer, false, false);
    teleport.SetText("Home");
    Report("rename", teleport.m_text == "Home" ? "renamed to Home" : "name unchanged");
    ZRoutedRpc.instance.InvokeRoutedRPC(0L, "TargetPortals ChangePortalMode", zdo.m_uid, 0);
    // The stub records every RPC it is asked to send, so Remove tells whether the call got through
    // and clears it for the next pass.
    Report("mode change", ZRoutedRpc.instance.m_sent.Remove("TargetPortals ChangePortalMode") ? "sent" : "not sent");
    TerrainOp op = new GameObject("dig").AddComponent<TerrainOp>();
    op.transform.position = new Vector3(2f, 0f, 0f);
    terrain.ApplyOperation(op);
    Report("terrain change 2 m away", terrain.m_modified.Remove(op.transform.position) ? "done" : "refused");
    wear.Remove();
    // A destroyed object converts to false, so a refused removal reports still standing.
    Report("remove", portal ? "still standing" : "removed");
    Object.Destroy(portal);
}

static void Report(string action, string result)
{
    WriteLine($"{action}: {result}" + (Player.m_localPlayer.m_message != null ? $" - message: {Player.m_localPlayer.m_message}" : ""));
    // Cleared so that the next report shows only the message of its own action.
    Player.m_localPlayer.m_message = null;
}
