// Stand-in for the game's own classes (global namespace): networked objects (ZDO, ZDOMan, ZNet,
// ZNetView, ZNetScene, ZPackage), input, doors, wards, the player, pieces and items, localization,
// and the few vanilla prefabs that the plug-in touches. There is no real network, world
// generation or rendering: one process plays the server and its local player.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using UnityEngine;

public static class StringExtensionMethods
{
    // Any fixed hash serves: FNV-1a over the UTF-16 code units.
    public static int GetStableHashCode(this string text)
    {
        unchecked
        {
            uint hash = 2166136261;
            foreach (char c in text) hash = (hash ^ c) * 16777619;
            return (int)hash;
        }
    }
}

public readonly struct ZDOID : IEquatable<ZDOID>
{
    public static readonly ZDOID None = default;

    public ZDOID(long userID, uint id) => (UserID, ID) = (userID, id);
    public long UserID { get; }
    public uint ID { get; }

    public bool IsNone() => UserID == 0 && ID == 0;
    public bool Equals(ZDOID other) => UserID == other.UserID && ID == other.ID;
    public override bool Equals(object obj) => obj is ZDOID other && Equals(other);
    public override int GetHashCode() => (UserID, ID).GetHashCode();
    public static bool operator ==(ZDOID a, ZDOID b) => a.Equals(b);
    public static bool operator !=(ZDOID a, ZDOID b) => !a.Equals(b);
    public override string ToString() => $"{UserID}:{ID}";
}

// Values are stored by the stable hash of their name; bools are stored as ints, as the game does.
public class ZDO
{
    public ZDOID m_uid;
    private readonly Dictionary<int, object> values = new();
    private readonly int prefab;
    private readonly Vector3 position;
    private long owner;

    internal ZDO(ZDOID id, int prefab, Vector3 position, Dictionary<int, object> values = null)
    {
        (m_uid, this.prefab, this.position) = (id, prefab, position);
        if (values != null) this.values = new Dictionary<int, object>(values);
    }

    internal ZDO Copy(ZDOID id) => new(id, prefab, position, values) { owner = owner };

    public int GetPrefab() => prefab;
    public Vector3 GetPosition() => position;
    public void SetOwner(long uid) => owner = uid;

    public void Set(string name, string value) => values[name.GetStableHashCode()] = value;
    public void Set(string name, int value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, bool value) => Set(name.GetStableHashCode(), value ? 1 : 0);
    public void Set(int hash, int value) => values[hash] = value;

    public string GetString(string name, string defaultValue = "") =>
        values.TryGetValue(name.GetStableHashCode(), out object value) && value is string text ? text : defaultValue;
    public int GetInt(string name, int defaultValue = 0) => GetInt(name.GetStableHashCode(), defaultValue);
    public int GetInt(int hash, int defaultValue = 0) => values.TryGetValue(hash, out object value) && value is int number ? number : defaultValue;
    public bool GetBool(string name, bool defaultValue = false) => GetInt(name.GetStableHashCode(), defaultValue ? 1 : 0) != 0;
}

public class ZDOMan
{
    private static long sessions;
    public static ZDOMan instance { get; private set; }
    private readonly Dictionary<ZDOID, ZDO> m_objectsByID = new();
    // Each manager is a session of its own, so a loaded world hands out ZDOIDs never seen before.
    private readonly long m_sessionID = ++sessions;
    private uint m_nextUid = 1;

    public ZDOMan() => instance = this;

    public ZDO GetZDO(ZDOID id) => m_objectsByID.TryGetValue(id, out ZDO zdo) ? zdo : null;
    internal List<ZDO> All => m_objectsByID.Values.ToList();

    public ZDO CreateNewZDO(Vector3 position, int prefab) => Add(new ZDO(NextId(), prefab, position));
    internal ZDO Load(ZDO saved) => Add(saved.Copy(NextId()));
    public void DestroyZDO(ZDO zdo) => m_objectsByID.Remove(zdo.m_uid);

    private ZDOID NextId() => new(m_sessionID, m_nextUid++);

    private ZDO Add(ZDO zdo)
    {
        m_objectsByID.Add(zdo.m_uid, zdo);
        return zdo;
    }
}

public class ZNetPeer
{
    public long m_uid;
    public ZNetPeer(long uid) => m_uid = uid;
}

public class ZNet
{
    private static long uid;
    private readonly bool isServer;
    // Set on a client once it is connected to its server.
    public ZNetPeer m_serverPeer;

    public ZNet(long localUid, bool server)
    {
        (uid, isServer, instance) = (localUid, server, this);
    }

    public static ZNet instance { get; private set; }
    public static long GetUID() => uid;
    public bool IsServer() => isServer;
    public ZNetPeer GetServerPeer() => isServer ? null : m_serverPeer;
}

public class ZNetView : MonoBehaviour
{
    // Set while the scene creates an object for a ZDO that already exists (a loaded world).
    internal static ZDO m_initZDO;
    private ZDO m_zdo;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        m_zdo = m_initZDO ?? ZDOMan.instance.CreateNewZDO(transform.position, Utils.GetPrefabName(gameObject).GetStableHashCode());
        m_initZDO = null;
        ZNetScene.instance.AddInstance(m_zdo, this);
    }

    private void OnDestroy() => ZNetScene.instance?.RemoveInstance(m_zdo);

    public bool IsValid() => m_zdo != null;
    public ZDO GetZDO() => m_zdo;
}

public class ZNetScene
{
    public static ZNetScene instance { get; private set; }
    public readonly Dictionary<int, GameObject> m_namedPrefabs = new();
    private readonly Dictionary<ZDO, ZNetView> m_instances = new();
    private readonly Transform prefabRoot;

    public ZNetScene()
    {
        instance = this;
        var root = new GameObject("_NetScenePrefabs");
        root.SetActive(false);
        prefabRoot = root.transform;
        CreateVanillaPrefabs();
    }

    public GameObject GetPrefab(int hash) => m_namedPrefabs.TryGetValue(hash, out GameObject prefab) ? prefab : null;
    public GameObject GetPrefab(string name) => GetPrefab(name.GetStableHashCode());
    public void AddPrefab(GameObject prefab) => m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;

    public GameObject FindInstance(ZDOID id)
    {
        ZDO zdo = ZDOMan.instance?.GetZDO(id);
        return zdo != null && m_instances.TryGetValue(zdo, out ZNetView view) ? view.gameObject : null;
    }

    internal void AddInstance(ZDO zdo, ZNetView view) => m_instances[zdo] = view;
    internal void RemoveInstance(ZDO zdo)
    {
        if (zdo != null) m_instances.Remove(zdo);
    }

    // Removes a networked object together with its ZDO, as dismantling a piece does.
    public void Destroy(GameObject gameObject)
    {
        ZNetView view = gameObject.GetComponent<ZNetView>();
        if (view != null && view.IsValid()) ZDOMan.instance.DestroyZDO(view.GetZDO());
        UnityEngine.Object.DestroyImmediate(gameObject);
    }

    // Saving and loading the world: the objects go, every ZDO comes back under a new ZDOID in a new
    // manager, and each object is created again from its prefab. Returns each old ZDO's new object.
    public Dictionary<ZDO, GameObject> Reload()
    {
        List<ZDO> saved = ZDOMan.instance.All;
        foreach (ZNetView view in m_instances.Values.ToList()) UnityEngine.Object.DestroyImmediate(view.gameObject);
        // As in the game, every ZDO is loaded before any object is created.
        var manager = new ZDOMan();
        Dictionary<ZDO, ZDO> loadedZdos = saved.ToDictionary(zdo => zdo, manager.Load);
        var loaded = new Dictionary<ZDO, GameObject>();
        foreach (ZDO zdo in saved)
        {
            GameObject prefab = GetPrefab(zdo.GetPrefab());
            if (prefab == null) continue;
            ZNetView.m_initZDO = loadedZdos[zdo];
            loaded[zdo] = UnityEngine.Object.Instantiate(prefab, zdo.GetPosition(), Quaternion.identity);
        }
        return loaded;
    }

    private void CreateVanillaPrefabs()
    {
        Localization words = Localization.instance;
        words.AddWord("KEY_Use", "E");
        var wood = new Material("wood", "_MainTex", "_Color", "_Metallic", "_EmissionColor");

        GameObject sign = Prefab("sign", "piece_sign", "Sign", wood);
        sign.AddComponent<Sign>();

        // A prop with only a mesh: no network view, so a copy of it creates no ZDO.
        var shelf = new GameObject("dvergrprops_shelf");
        shelf.transform.SetParent(prefabRoot, false);
        AddPrefab(shelf);
        var shelfMesh = new GameObject("shelf");
        shelfMesh.transform.SetParent(shelf.transform, false);
        shelfMesh.AddComponent<MeshFilter>().sharedMesh = new Mesh
        {
            name = "shelf", bounds = new Bounds(new Vector3(0f, 0.67f, 0f), new Vector3(2.16f, 1.34f, 0.45f))
        };
        shelfMesh.AddComponent<MeshRenderer>().sharedMaterial = new Material("dvergr_wood", "_MainTex", "_Color");
        shelfMesh.AddComponent<BoxCollider>();

        Prefab("wood_door", "piece_wooddoor", "Wood door", wood).AddComponent<Door>();
        Prefab("iron_grate", "piece_irongrate", "Iron gate", wood).AddComponent<Door>();
        // A stone wall panel has no door of its own; the companion plug-in converts it.
        Prefab("stone_wall_2x1", "piece_stonewall2x1", "Stone wall 2x1", wood);
        Prefab("piece_workbench", "piece_workbench", "Workbench", wood).AddComponent<CraftingStation>().m_name = "$piece_workbench";

        foreach (string item in new[] { "Wood", "Resin", "FineWood", "Iron", "Stone", "SurtlingCore", "GreydwarfEye", "DeerHide", "Bronze", "Hammer" })
        {
            string token = "item_" + item.ToLowerInvariant();
            words.AddWord(token, Regex.Replace(item, "(?<=[a-z])(?=[A-Z])", " "));
            Prefab(item, null, null, null).AddComponent<ItemDrop>().m_itemData.m_shared.m_name = "$" + token;
        }
        GameObject hammer = GetPrefab("Hammer");
        hammer.GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces = hammer.AddComponent<PieceTable>();
    }

    private GameObject Prefab(string name, string pieceToken, string pieceName, Material material)
    {
        var prefab = new GameObject(name);
        prefab.transform.SetParent(prefabRoot, false);
        prefab.AddComponent<ZNetView>();
        if (pieceToken != null)
        {
            Localization.instance.AddWord(pieceToken, pieceName);
            prefab.AddComponent<Piece>().m_name = "$" + pieceToken;
            prefab.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = name, bounds = new Bounds(Vector3.zero, Vector3.one) };
            prefab.AddComponent<MeshRenderer>().sharedMaterial = material;
        }
        AddPrefab(prefab);
        return prefab;
    }
}

// A real binary package: what is written is read back in the same order.
public class ZPackage
{
    private readonly MemoryStream stream = new();
    private readonly BinaryWriter writer;
    private readonly BinaryReader reader;

    public ZPackage()
    {
        writer = new BinaryWriter(stream);
        reader = new BinaryReader(stream);
    }

    public ZPackage(byte[] data) : this()
    {
        writer.Write(data);
        stream.Position = 0;
    }

    public byte[] GetArray()
    {
        writer.Flush();
        return stream.ToArray();
    }

    public void Write(byte value) => writer.Write(value);
    public void Write(int value) => writer.Write(value);
    public void Write(bool value) => writer.Write(value);
    public void Write(string value) => writer.Write(value);
    public void Write(ZDOID id)
    {
        writer.Write(id.UserID);
        writer.Write(id.ID);
    }

    public byte ReadByte() => reader.ReadByte();
    public int ReadInt() => reader.ReadInt32();
    public bool ReadBool() => reader.ReadBoolean();
    public string ReadString() => reader.ReadString();
    public ZDOID ReadZDOID() => new(reader.ReadInt64(), reader.ReadUInt32());
}

public static class ZDOVars
{
    public static readonly int s_state = "state".GetStableHashCode();
}

public static class ZInput
{
    private static readonly HashSet<KeyCode> held = new();
    private static readonly HashSet<KeyCode> pressed = new();

    public static bool GetKey(KeyCode key) => held.Contains(key);
    public static bool GetKeyDown(KeyCode key) => pressed.Contains(key);

    // The host's side: keys the player holds, and keys pressed in the coming frame only.
    public static void Hold(KeyCode key, bool down)
    {
        if (down) held.Add(key);
        else held.Remove(key);
    }

    public static void Press(KeyCode key) => pressed.Add(key);
    public static void ReleasePressed() => pressed.Clear();
}

public interface Hoverable
{
    string GetHoverText();
    string GetHoverName();
}

public interface Interactable
{
    bool Interact(Humanoid user, bool hold, bool alt);
    bool UseItem(Humanoid user, ItemDrop.ItemData item);
}

public class Door : MonoBehaviour, Interactable
{
    private ZNetView m_nview;

    private void Awake() => m_nview = GetComponent<ZNetView>();

    // Toggles between closed (0) and open (1); inside a ward without access it refuses.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold || m_nview == null || !m_nview.IsValid() || !PrivateArea.CheckAccess(transform.position)) return false;
        ZDO zdo = m_nview.GetZDO();
        zdo.Set(ZDOVars.s_state, zdo.GetInt(ZDOVars.s_state) == 0 ? 1 : 0);
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}

public class PrivateArea : MonoBehaviour
{
    private static readonly List<PrivateArea> allAreas = new();
    public float m_radius = 10f;

    private void Awake() => allAreas.Add(this);
    private void OnDestroy() => allAreas.Remove(this);

    // The stand-in's wards permit nobody, so inside any ward there is no access.
    public static bool CheckAccess(Vector3 point) =>
        !allAreas.Any(area => Vector3.Distance(area.transform.position, point) <= area.m_radius);
}

public class Humanoid : MonoBehaviour { }

public class Player : Humanoid
{
    public enum RequirementMode { CanBuild, IsKnown, CanAlmostBuild }

    public static Player m_localPlayer;
    public readonly HashSet<string> m_knownMaterial = new();
    public readonly HashSet<string> m_knownRecipes = new();

    public void Message(MessageHud.MessageType type, string msg) => MessageHud.Shown.Add(Localization.instance.Localize(msg));

    // The stand-in has no inventory, so only the build menu's known-piece check is modelled: a piece
    // is known once the player has discovered it.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool HaveRequirements(Piece piece, RequirementMode mode)
    {
        if (mode != RequirementMode.IsKnown) throw new NotSupportedException("Only IsKnown is modelled.");
        return m_knownRecipes.Contains(piece.m_name);
    }

    public bool IsKnownMaterial(string name) => m_knownMaterial.Contains(name);
}

public class MessageHud
{
    public enum MessageType { TopLeft = 1, Center = 2 }
    // What the player has been shown, oldest first.
    public static readonly List<string> Shown = new();
}

public class Piece : MonoBehaviour
{
    public enum PieceCategory { Misc, Crafting, Building, Furniture }

    public string m_name = "";
    public string m_description = "";
    public string m_dlc = "";
    public Sprite m_icon;
    public PieceCategory m_category;
    public CraftingStation m_craftingStation;
    public Requirement[] m_resources = new Requirement[0];

    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public bool m_recover = true;
    }
}

public class PieceTable : MonoBehaviour
{
    public readonly List<GameObject> m_pieces = new();
}

public class CraftingStation : MonoBehaviour
{
    public string m_name = "";
}

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new();

    public class ItemData
    {
        public SharedData m_shared = new();

        public class SharedData
        {
            public string m_name = "";
            public PieceTable m_buildPieces;
        }
    }
}

public class Sign : MonoBehaviour { }

public class DLCMan
{
    public static DLCMan instance { get; } = new();
    public readonly HashSet<string> m_installedDLC = new();
    public bool IsDLCInstalled(string name) => m_installedDLC.Contains(name);
}

public class Localization
{
    private readonly Dictionary<string, string> words = new();

    public static Localization instance { get; set; } = new();
    public string GetSelectedLanguage() => "English";
    public void AddWord(string key, string value) => words[key] = value;

    // Each $token becomes its text in the selected language; unknown tokens stay as they are.
    public string Localize(string text) =>
        Regex.Replace(text, @"\$(\w+)", match => words.TryGetValue(match.Groups[1].Value, out string word) ? word : match.Value);
}

public static class Utils
{
    public static string GetPrefabName(GameObject gameObject)
    {
        string name = gameObject.name;
        int clone = name.IndexOf("(Clone)", StringComparison.Ordinal);
        return clone < 0 ? name : name.Substring(0, clone).TrimEnd();
    }
}
