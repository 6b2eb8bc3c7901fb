/*
 * Starts the mod. It binds the two link limits to the config file, adds English names and
 * descriptions for the four switch pieces, sets up SwitchRpc and patches every Harmony class in
 * the assembly. Piece registration waits until vanilla prefabs are available. Each frame it drives
 * LinkingSession.Update so link mode can expire or be cancelled with Escape. On destroy it drops
 * the pending registration hook and removes its patches.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;

namespace DoorSwitch;

[BepInPlugin(ModGuid, ModName, ModVersion)]
[BepInDependency(Jotunn.Main.ModGuid, BepInDependency.DependencyFlags.HardDependency)]
[NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Minor)]
public sealed class DoorSwitchPlugin : BaseUnityPlugin
{
    public const string ModGuid = "com.zenmefen.latchlink";
    public const string ModName = "LatchLink";
    public const string ModVersion = "0.9.0";

    private Harmony harmony;

    internal static ConfigEntry<int> MaximumLinks { get; private set; }
    internal static ConfigEntry<float> MaximumLinkDistance { get; private set; }

    private void Awake()
    {
        // BepInEx keeps this value between 1 and 256, with 32 as the default.
        MaximumLinks = Config.Bind("General", "Maximum links per switch", 32,
            new ConfigDescription("Maximum number of doors controlled by one switch.",
                new AcceptableValueRange<int>(1, 256)));
        // Kept between 2 and 1000 metres, with 100 as the default.
        MaximumLinkDistance = Config.Bind("General", "Maximum link distance", 100f,
            new ConfigDescription("Maximum distance in metres between a switch and a linked target.",
                new AcceptableValueRange<float>(2f, 1000f)));

        AddLocalizations();
        SwitchRpc.Initialize();
        PrefabManager.OnVanillaPrefabsAvailable += RegisterPieces;

        harmony = new Harmony(ModGuid);
        harmony.PatchAll();
        Logger.LogInfo($"{ModName} {ModVersion} loaded");
    }

    private void Update()
    {
        LinkingSession.Update();
    }

    private void OnDestroy()
    {
        PrefabManager.OnVanillaPrefabsAvailable -= RegisterPieces;
        harmony?.UnpatchSelf();
    }

    private static void AddLocalizations()
    {
        CustomLocalization localization = LocalizationManager.Instance.GetLocalization();
        string language = "English";
        // AddTranslation takes the language by ref, so it has to be passed as a local variable and
        // not as a literal.
        localization.AddTranslation(ref language, new System.Collections.Generic.Dictionary<string, string>
        {
            ["doorswitch_wood_name"] = "Wooden Lever",
            ["doorswitch_wood_description"] = "A simple lever for remotely operating linked doors and gates.",
            ["doorswitch_iron_name"] = "Iron Button",
            ["doorswitch_iron_description"] = "A compact mechanical control for linked doors and gates.",
            ["doorswitch_rune_name"] = "Rune Switch",
            ["doorswitch_rune_description"] = "A glowing runic control for linked doors and gates.",
            ["doorswitch_bookshelf_name"] = "Secret Bookshelf",
            ["doorswitch_bookshelf_description"] = "A disguised control whose telltale book operates linked doors and gates."
        });
    }

    private static void RegisterPieces()
    {
        SwitchPieceFactory.RegisterAll();
        // Unsubscribing after the first call means a later raise of the event does not register
        // the pieces a second time.
        PrefabManager.OnVanillaPrefabsAvailable -= RegisterPieces;
    }
}
