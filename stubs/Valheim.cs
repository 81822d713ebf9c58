// Stand-in for the game Valheim (assembly_valheim), not the real game: only the members that this project
// and its example and tests call, each doing a small visible thing so that a run can tell blocked from allowed.
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Splatform;
using UnityEngine;

public class ZNet : MonoBehaviour
{
    public static ZNet instance;
    public readonly List<PlayerInfo> m_players = new List<PlayerInfo>();
    public readonly List<string> m_adminList = new List<string>();

    private void Awake()
    {
        instance = this;
        ZDOMan.instance = new ZDOMan();
        ZRoutedRpc.instance = new ZRoutedRpc();
    }

    /// <summary>
    /// Only the admin list counts here; the game also treats the host as admin.
    /// </summary>
    public bool LocalPlayerIsAdminOrHost() => m_adminList.Contains(UserInfo.GetLocalUser().UserId.ToString());

    public struct PlayerInfo
    {
        public CrossNetworkUserInfo m_userInfo;
    }
}

public struct CrossNetworkUserInfo
{
    public PlatformUserID m_id;
}

public class UserInfo
{
    public static UserInfo s_localUser = new UserInfo();
    public PlatformUserID UserId;

    public static UserInfo GetLocalUser() => s_localUser;
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;

    // The game's prefabs are assets: made once, inactive, and kept from one scene to the next.
    private static readonly GameObject s_portalWood = PortalWood();

    private readonly Dictionary<string, GameObject> m_namedPrefabs = new Dictionary<string, GameObject>();
    internal readonly Dictionary<ZDO, ZNetView> m_instances = new Dictionary<ZDO, ZNetView>();

    private static GameObject PortalWood()
    {
        GameObject prefab = new GameObject("portal_wood") { activeSelf = false };
        prefab.AddComponent<Piece>();
        prefab.AddComponent<ZNetView>();
        prefab.AddComponent<WearNTear>();
        prefab.AddComponent<TeleportWorld>();
        prefab.AddComponent<Collider>();
        return prefab;
    }

    private void Awake()
    {
        instance = this;
        m_namedPrefabs[s_portalWood.name] = s_portalWood;
    }

    public GameObject GetPrefab(string name) => m_namedPrefabs.TryGetValue(name, out GameObject prefab) ? prefab : null;

    public ZNetView FindInstance(ZDO zdo) => m_instances.TryGetValue(zdo, out ZNetView view) ? view : null;
}

public class Piece : MonoBehaviour
{
    public bool m_primaryTarget = true;
    public bool m_randomTarget = true;
    public bool m_targetNonPlayerBuilt = true;
}

public class ZNetView : MonoBehaviour
{
    private ZDO m_zdo;

    private void Awake()
    {
        m_zdo = ZDOMan.instance.CreateNewZDO();
        ZNetScene.instance.m_instances[m_zdo] = this;
    }

    public bool IsValid() => m_zdo != null;

    public ZDO GetZDO() => m_zdo;

    // One peer here: it owns every object that it holds.
    public bool IsOwner() => IsValid();
}

public record struct ZDOID(long UserID, uint ID);

public class ZDO
{
    public ZDOID m_uid;
    private readonly Dictionary<string, object> m_values = new Dictionary<string, object>();

    public void Set(string name, object value) => m_values[name] = value;

    public int GetInt(string name, int defaultValue = 0) => Get(name, defaultValue);

    public long GetLong(string name, long defaultValue = 0L) => Get(name, defaultValue);

    public string GetString(string name, string defaultValue = "") => Get(name, defaultValue);

    private T Get<T>(string name, T defaultValue) => m_values.TryGetValue(name, out object value) && value is T t ? t : defaultValue;
}

public static class ZDOVars
{
    public static readonly string s_creator = "creator";
}

public class ZDOMan
{
    public static ZDOMan instance;
    public readonly Dictionary<ZDOID, ZDO> m_objectsByID = new Dictionary<ZDOID, ZDO>();
    private uint m_nextUid;

    public ZDO CreateNewZDO()
    {
        ZDO zdo = new ZDO { m_uid = new ZDOID(1L, ++m_nextUid) };
        m_objectsByID[zdo.m_uid] = zdo;
        return zdo;
    }
}

public class ZRoutedRpc
{
    public static ZRoutedRpc instance;
    public readonly List<string> m_sent = new List<string>();

    /// <summary>
    /// Sends nothing and ignores the target and parameters, unlike the game, which routes the call
    /// to peers: it only records the method name.
    /// </summary>
    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters) => m_sent.Add(methodName);
}

public class Humanoid : MonoBehaviour
{
}

public class Player : Humanoid
{
    public static Player m_localPlayer;
    public long m_playerID;
    public string m_message;

    public long GetPlayerID() => m_playerID;

    /// <summary>
    /// Only keeps the text, with no display; the game shows it on the message HUD.
    /// </summary>
    public void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null) => m_message = msg;
}

public static class MessageHud
{
    public enum MessageType
    {
        Center = 2
    }
}

public class TeleportWorld : MonoBehaviour
{
    public string m_text = "";
    public bool m_textInputOpen;

    // Without hold, the game opens the text input that renames the portal.
    public bool Interact(Humanoid human, bool hold, bool alt)
    {
        if (hold) return false;
        m_textInputOpen = true;
        return true;
    }

    public void SetText(string text) => m_text = text;
}

public class WearNTear : MonoBehaviour
{
    public float m_health = 400f;

    /// <summary>
    /// Takes a plain amount and subtracts it with no resistances; the game's Damage takes a
    /// HitData.
    /// </summary>
    public void Damage(float damage) => m_health -= damage;

    public void RPC_Damage(long sender, float damage) => m_health -= damage;

    public bool ApplyDamage(float damage)
    {
        m_health -= damage;
        return true;
    }

    public void Remove() => Destroy(gameObject);

    public void RPC_Remove(long sender) => Destroy(gameObject);
}

public class TerrainOp : MonoBehaviour
{
}

public class TerrainComp : MonoBehaviour
{
    public readonly List<Vector3> m_modified = new List<Vector3>();

    public void ApplyOperation(TerrainOp modifier) => m_modified.Add(modifier.transform.position);
}

public class Localization
{
    private static Localization s_instance;
    private readonly Dictionary<string, string> m_words = new Dictionary<string, string>();

    public static Localization instance
    {
        get
        {
            if (s_instance == null)
            {
                s_instance = new Localization();
                s_instance.SetupLanguage("English");
            }
            return s_instance;
        }
    }

    // The game loads the language's words here; this stand-in ships none of them.
    public bool SetupLanguage(string language)
    {
        m_words.Clear();
        return true;
    }

    public void AddWord(string key, string value) => m_words[key] = value;

    public string Localize(string text) =>
        Regex.Replace(text, @"\$(\w+)", m => m_words.TryGetValue(m.Groups[1].Value, out string word) ? word : "[" + m.Groups[1].Value + "]");
}

namespace Splatform
{
    public readonly struct PlatformUserID
    {
        private readonly string m_id;

        public PlatformUserID(string id) => m_id = id;

        public override string ToString() => m_id;
    }
}
