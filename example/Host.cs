// The example host: does the loader's and the game's part for the plug-in and no more. It sets up
// the stand-in world (a listen server with its local player at the origin and the vanilla prefabs),
// loads the companion plug-in and the plug-in through the stand-in loader, and then acts for the
// player, one typed line at a time, writing what the player is shown and what the log says.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using DoorSwitch;
using Jotunn.Managers;
using UnityEngine;
using Logger = BepInEx.Logging.Logger;
using Object = UnityEngine.Object;

/// <summary>
/// Owns one simulated session; Dispose destroys every root object and clears the plug-in list and
/// output buffers, so a new Host starts from an empty world.
/// </summary>
public sealed class Host : IDisposable
{
    /// <summary>
    /// Length of one simulated frame in seconds: wait 1.5 runs Math.Round(1.5 / 0.1) = 15 frames,
    /// and wait 0.04 rounds to 0 frames, so nothing updates.
    /// </summary>
    private const float FrameSeconds = 0.1f;
    private readonly TextWriter output;
    /// <summary>
    /// Placed objects by number: object n is objects[n - 1]. A removed or lost object's entry
    /// becomes null instead of being taken out, so later numbers never shift.
    /// </summary>
    private readonly List<GameObject> objects = new();

    // Settings come from <configFolder>/com.zenmefen.latchlink.cfg when that file exists.
    public Host(TextWriter output, string configFolder, bool loadCompanion = true)
    {
        this.output = output;
        // Set before any plug-in loads, because the plug-in base constructor builds its config
        // file path from it.
        Paths.ConfigPath = configFolder;
        // The localization and network singletons are created before the plug-ins, so they already
        // exist when a plug-in's Awake runs.
        Localization.instance = new Localization();
        new ZNet(1, true);
        new ZDOMan();
        new ZNetScene();
        Player.m_localPlayer = new GameObject("Player").AddComponent<Player>();
        // The companion loads first, so it is already listed in Chainloader.PluginInfos when the
        // plug-in wakes.
        if (loadCompanion) Chainloader.LoadPlugin(typeof(Secret.SecretPlugin));
        Chainloader.LoadPlugin(typeof(DoorSwitchPlugin));
    }

    // The game raises this once its vanilla prefabs exist; the plug-in registers its pieces then.
    public void Start()
    {
        // Must run once after construction and before any command that needs the plug-in's pieces;
        // Flush then shows whatever the registration produced.
        PrefabManager.RaiseVanillaPrefabsAvailable();
        Flush();
    }

    /// <summary>
    /// One-based lookup: 0, a number past the end, or a removed object's number all give null.
    /// </summary>
    public GameObject this[int number] => number >= 1 && number <= objects.Count ? objects[number - 1] : null;

    public void Execute(string line)
    {
        // A null separator array splits on any whitespace, and dropping empty entries turns 'use
        // 2   shift' into three words; a blank line returns with no echo and no flush.
        string[] words = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0) return;
        output.WriteLine("> " + string.Join(" ", words));
        try
        {
            Act(words);
        }
        catch (Exception e) when (e is FormatException || e is IndexOutOfRangeException)
        {
            output.WriteLine($"Bad arguments for '{words[0]}'");
        }
        // Runs after a failed command too, so its messages and log lines are not carried into the
        // next command's output.
        Flush();
    }

    private void Act(string[] words)
    {
        switch (words[0])
        {
            // place <prefab> x y z, e.g. place P 1 0 2 puts prefab P at (1, 0, 2).
            case "place": Place(words[1], Vector(words, 2)); break;
            case "use": Use(words); break;
            case "hover": WithObject(words[1], go => output.WriteLine(go.GetComponent<Hoverable>()?.GetHoverText() ?? "Nothing to show")); break;
            case "state": WithObject(words[1], State); break;
            case "wait": Frames((int)Math.Round(Number(words[1]) / FrameSeconds)); break;
            case "escape": Escape(); break;
            // ward x y z radius: the ward is not added to objects, so it gets no number, and the
            // radius is echoed as typed rather than as parsed.
            case "ward":
                var ward = new GameObject("guard_stone");
                ward.transform.position = Vector(words, 1);
                // PrivateArea's Awake runs inside AddComponent, before m_radius is set.
                ward.AddComponent<PrivateArea>().m_radius = Number(words[4]);
                output.WriteLine($"Ward at {ward.transform.position}, radius {words[4]}");
                break;
            case "learn": Learn(words[1]); break;
            case "pieces": Pieces(); break;
            case "remove":
                WithObject(words[1], go =>
                {
                    ZNetScene.instance.Destroy(go);
                    // The slot is set to null rather than removed, so the numbers of later objects
                    // stay the same.
                    objects[objects.IndexOf(go)] = null;
                    output.WriteLine($"Removed object {words[1]}");
                });
                break;
            case "reload": Reload(); break;
            default: output.WriteLine($"Unknown command '{words[0]}'"); break;
        }
    }

    private void Place(string prefabName, Vector3 position)
    {
        GameObject prefab = ZNetScene.instance.GetPrefab(prefabName);
        if (prefab == null)
        {
            output.WriteLine($"Unknown prefab '{prefabName}'");
            return;
        }
        objects.Add(Object.Instantiate(prefab, position, Quaternion.identity));
        output.WriteLine($"Placed {prefabName} as object {objects.Count}");
    }

    // Shift is the game's alternative use, so it is also passed as Interact's alt.
    private void Use(string[] words)
    {
        // The modifier words may appear anywhere after the command, e.g. use 3 shift alt.
        bool shift = words.Contains("shift"), alt = words.Contains("alt");
        WithObject(words[1], go =>
        {
            Interactable interactable = go.GetComponent<Interactable>();
            if (interactable == null)
            {
                output.WriteLine($"Object {words[1]} cannot be used");
                return;
            }
            // The keys are held only around Interact and released straight after it, so later
            // commands see no modifiers.
            ZInput.Hold(KeyCode.LeftShift, shift);
            ZInput.Hold(KeyCode.LeftAlt, alt);
            interactable.Interact(Player.m_localPlayer, false, shift);
            ZInput.Hold(KeyCode.LeftShift, false);
            ZInput.Hold(KeyCode.LeftAlt, false);
        });
    }

    private void State(GameObject go)
    {
        DoorSwitchController controller = go.GetComponent<DoorSwitchController>();
        ZNetView view = go.GetComponent<ZNetView>();
        if (controller != null)
        {
            output.WriteLine($"Actuator at {controller.Actuator.localPosition}, rotation {controller.Actuator.localEulerAngles}");
        }
        else if (go.GetComponent<Door>() != null && view.IsValid())
        {
            // A ZDO state of 0 reads as Closed; any other value reads as Open.
            output.WriteLine(view.GetZDO().GetInt(ZDOVars.s_state) == 0 ? "Closed" : "Open");
        }
        else
        {
            output.WriteLine("No state to show");
        }
    }

    private void Learn(string itemName)
    {
        // An unknown prefab name and a prefab without ItemDrop both end as Unknown item.
        ItemDrop item = ZNetScene.instance.GetPrefab(itemName)?.GetComponent<ItemDrop>();
        if (item == null)
        {
            output.WriteLine($"Unknown item '{itemName}'");
            return;
        }
        // The shared m_name is recorded, not the prefab name given on the command line.
        Player.m_localPlayer.m_knownMaterial.Add(item.m_itemData.m_shared.m_name);
        output.WriteLine($"Learned {Localization.instance.Localize(item.m_itemData.m_shared.m_name)}");
    }

    private void Pieces()
    {
        PieceTable hammer = ZNetScene.instance.GetPrefab("Hammer").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces;
        // Each line reads name: description | category | station | requirements | icon WxH | known
        // or unknown. The station part is empty for a piece without one, and each requirement
        // reads like 'Wood 2 (refunded)'.
        foreach (Piece piece in hammer.m_pieces.Select(prefab => prefab.GetComponent<Piece>()))
        {
            string requirements = string.Join(", ", piece.m_resources.Select(r =>
                $"{Localization.instance.Localize(r.m_resItem.m_itemData.m_shared.m_name)} {r.m_amount}{(r.m_recover ? " (refunded)" : "")}"));
            bool known = Player.m_localPlayer.HaveRequirements(piece, Player.RequirementMode.IsKnown);
            // The whole line is localized in one call, so the tokens in the name, description and
            // station name are all translated.
            output.WriteLine(Localization.instance.Localize(
                $"{piece.m_name}: {piece.m_description} | {piece.m_category} | {piece.m_craftingStation?.m_name} | {requirements} | " +
                $"icon {piece.m_icon.texture.width}x{piece.m_icon.texture.height} | {(known ? "known" : "unknown")}"));
        }
    }

    // Every placed object is found again through its ZDO, which the load gave a new ZDOID.
    private void Reload()
    {
        // The ZDOs are captured before the reload; a removed object's null slot stays null.
        List<ZDO> saved = objects.Select(go => go?.GetComponent<ZNetView>().GetZDO()).ToList();
        Dictionary<ZDO, GameObject> loaded = ZNetScene.instance.Reload();
        for (int i = 0; i < objects.Count; i++)
        {
            // A slot whose ZDO has no object after the reload becomes null, so that number then
            // reports Unknown object.
            objects[i] = saved[i] != null && loaded.TryGetValue(saved[i], out GameObject go) ? go : null;
        }
        output.WriteLine($"World reloaded with {loaded.Count} objects");
    }

    private void WithObject(string number, Action<GameObject> act)
    {
        // Non-numeric text, a number out of range and a removed object all reach the Unknown
        // object message.
        GameObject go = int.TryParse(number, out int index) ? this[index] : null;
        if (go == null) output.WriteLine($"Unknown object '{number}'");
        else act(go);
    }

    // One frame with Escape pressed.
    private static void Escape()
    {
        // The key is released after the frame, so the next frame sees no press.
        ZInput.Press(KeyCode.Escape);
        Frames(1);
        ZInput.ReleasePressed();
    }

    private static void Frames(int count)
    {
        // A count of 0 or less runs no frames.
        for (int i = 0; i < count; i++) Time.RunFrame(FrameSeconds);
    }

    /// <summary>
    /// Invariant culture, so 1.5 parses the same under every machine locale.
    /// </summary>
    private static float Number(string text) => float.Parse(text, CultureInfo.InvariantCulture);
    /// <summary>
    /// Reads three consecutive words from start: with start 2, 'place P 1 0 2' gives (1, 0, 2).
    /// </summary>
    private static Vector3 Vector(string[] words, int start) => new(Number(words[start]), Number(words[start + 1]), Number(words[start + 2]));

    private void Flush()
    {
        // Messages come before log lines, and both lists are cleared afterwards so each entry is
        // written only once.
        foreach (string message in MessageHud.Shown) output.WriteLine("Message: " + message);
        foreach (string log in Logger.Lines) output.WriteLine(log);
        MessageHud.Shown.Clear();
        Logger.Lines.Clear();
    }

    // Ends any link mode, then removes every object, the plug-ins with them.
    public void Dispose()
    {
        // Escape runs first, while the plug-in still exists to see it.
        Escape();
        // Every root is destroyed, inactive prefab containers and BepInEx_Manager included, and
        // each plug-in component goes with its object.
        foreach (Transform root in Resources.FindObjectsOfTypeAll<Transform>().Where(t => t.parent == null))
        {
            Object.DestroyImmediate(root.gameObject);
        }
        // The static lists are cleared so the next Host starts with no plug-ins listed and no
        // pending output.
        Chainloader.PluginInfos.Clear();
        MessageHud.Shown.Clear();
        Logger.Lines.Clear();
    }
}
