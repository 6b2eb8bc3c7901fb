// Stand-in for Jotunn (Jotunn, .Configs, .Entities, .Managers, .Utils): translations,
// prefab and piece registration on the game stand-in's scene and hammer, and RPCs that carry a
// package to the receiving side's handler within this one process.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace Jotunn
{
    public static class Main
    {
        public const string ModGuid = "com.jotunn.jotunn";
    }

    public static class Logger
    {
        private static readonly ManualLogSource Source = new("Jotunn");
        public static void LogWarning(object data) => Source.LogWarning(data);
    }
}

namespace Jotunn.Utils
{
    public enum CompatibilityLevel { NotEnforced, VersionCheckOnly, EveryoneMustHaveMod }
    public enum VersionStrictness { None, Major, Minor, Patch }

    [AttributeUsage(AttributeTargets.Class)]
    public class NetworkCompatibilityAttribute : Attribute
    {
        public NetworkCompatibilityAttribute(CompatibilityLevel enforceModOnClients, VersionStrictness enforceSameVersion) =>
            (EnforceModOnClients, EnforceSameVersion) = (enforceModOnClients, enforceSameVersion);
        public CompatibilityLevel EnforceModOnClients { get; }
        public VersionStrictness EnforceSameVersion { get; }
    }
}

namespace Jotunn.Configs
{
    public static class PieceTables
    {
        public const string Hammer = "Hammer";
    }

    public static class PieceCategories
    {
        public const string Misc = "Misc";
    }

    public static class CraftingStations
    {
        public const string Workbench = "piece_workbench";
    }

    public class PieceConfig
    {
        internal readonly List<(string Item, int Amount, bool Recover)> Requirements = new();
        public string Name { get; set; }
        public string Description { get; set; }
        public string PieceTable { get; set; }
        public string Category { get; set; }
        public string CraftingStation { get; set; }
        public Sprite Icon { get; set; }

        public void AddRequirement(string item, int amount, bool recover) => Requirements.Add((item, amount, recover));
    }
}

namespace Jotunn.Entities
{
    public class CustomPiece
    {
        // The piece is a copy of the vanilla base prefab under the new name, given the config's texts,
        // icon, category, station and requirements resolved to the vanilla items.
        public CustomPiece(string name, string basePrefabName, PieceConfig config)
        {
            PiecePrefab = PrefabManager.Instance.CreateClonedPrefab(name, basePrefabName);
            PieceTable = config.PieceTable;
            Piece = PiecePrefab.GetComponent<Piece>();
            Piece.m_name = config.Name;
            Piece.m_description = config.Description;
            Piece.m_icon = config.Icon;
            Piece.m_category = (Piece.PieceCategory)Enum.Parse(typeof(Piece.PieceCategory), config.Category);
            Piece.m_craftingStation = PrefabManager.Instance.GetPrefab(config.CraftingStation)?.GetComponent<CraftingStation>();
            Piece.m_resources = config.Requirements.Select(r => new Piece.Requirement
            {
                m_resItem = PrefabManager.Instance.GetPrefab(r.Item).GetComponent<ItemDrop>(),
                m_amount = r.Amount,
                m_recover = r.Recover
            }).ToArray();
        }

        public GameObject PiecePrefab { get; }
        public Piece Piece { get; }
        public string PieceTable { get; }
    }

    public class CustomLocalization
    {
        // Texts in the game's selected language reach its Localization at once; the stand-in game
        // never switches language, so others are not kept.
        public void AddTranslation(ref string language, Dictionary<string, string> words)
        {
            if (language != Localization.instance.GetSelectedLanguage()) return;
            foreach (KeyValuePair<string, string> word in words) Localization.instance.AddWord(word.Key, word.Value);
        }
    }

    public class CustomRPC
    {
        public delegate IEnumerator CoroutineHandler(long sender, ZPackage package);

        private readonly CoroutineHandler onServer;
        private readonly CoroutineHandler onClient;

        internal CustomRPC(CoroutineHandler onServer, CoroutineHandler onClient) => (this.onServer, this.onClient) = (onServer, onClient);

        public void SendPackage(long target, ZPackage package) => Deliver(ZNet.GetUID(), target, package);

        // A package from sender to target: a copy, read from its start, goes to the server's handler
        // when the target is the server and to the client's otherwise; the coroutine runs to its end.
        public void Deliver(long sender, long target, ZPackage package)
        {
            bool toServer = ZNet.instance.IsServer() ? target == ZNet.GetUID() : target == ZNet.instance.GetServerPeer()?.m_uid;
            Run((toServer ? onServer : onClient)(sender, new ZPackage(package.GetArray())));
        }

        private static void Run(IEnumerator routine)
        {
            while (routine.MoveNext())
            {
                if (routine.Current is IEnumerator nested) Run(nested);
            }
        }
    }
}

namespace Jotunn.Managers
{
    public class LocalizationManager
    {
        private readonly CustomLocalization localization = new();
        public static LocalizationManager Instance { get; } = new();
        public CustomLocalization GetLocalization() => localization;
    }

    public class PrefabManager
    {
        private GameObject container;
        public static PrefabManager Instance { get; } = new();
        public static event Action OnVanillaPrefabsAvailable;

        // The host raises this once the game's vanilla prefabs exist.
        public static void RaiseVanillaPrefabsAvailable() => OnVanillaPrefabsAvailable?.Invoke();

        public GameObject GetPrefab(string name) => ZNetScene.instance?.GetPrefab(name);

        // Copies go under an inactive container, so they stay inert prefabs.
        public GameObject CreateClonedPrefab(string name, string baseName)
        {
            if (container == null || container.destroyed)
            {
                container = new GameObject("_JotunnPrefabContainer");
                container.SetActive(false);
            }
            GameObject clone = UnityEngine.Object.Instantiate(GetPrefab(baseName), container.transform);
            clone.name = name;
            return clone;
        }
    }

    public class PieceManager
    {
        public static PieceManager Instance { get; } = new();

        // The prefab becomes known to the scene and joins the tool's piece table.
        public bool AddPiece(CustomPiece customPiece)
        {
            ZNetScene.instance.AddPrefab(customPiece.PiecePrefab);
            PieceTable table = PrefabManager.Instance.GetPrefab(customPiece.PieceTable).GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces;
            table.m_pieces.Add(customPiece.PiecePrefab);
            return true;
        }
    }

    public class NetworkManager
    {
        private readonly Dictionary<string, CustomRPC> rpcs = new();
        public static NetworkManager Instance { get; } = new();

        public CustomRPC AddRPC(string name, CustomRPC.CoroutineHandler serverReceive, CustomRPC.CoroutineHandler clientReceive) =>
            rpcs[name] = new CustomRPC(serverReceive, clientReceive);

        public CustomRPC GetRPC(string name) => rpcs.TryGetValue(name, out CustomRPC rpc) ? rpc : null;
    }
}
