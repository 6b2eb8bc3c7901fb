/*
 * Integration tests that boot the plugin inside TestHost and check what its startup leaves behind:
 * config values clamped into range, localized texts, Harmony patches on Door.Interact and
 * Player.HaveRequirements, and exactly four switch prefabs on the hammer. Destroying the plugin
 * object must remove only its own patches. Other tests read the piece listing from the host's
 * "pieces" command and inspect placed objects for their visual and actuator children. They also
 * compare the bookshelf built from the vanilla shelf with the fallback frame, sample pixels of the
 * generated bookshelf icon, and check that discovery through the requirements patch depends on
 * known materials and on the piece's dlc field.
 */
using System.Linq;
using System.Reflection;
using BepInEx.Bootstrap;
using DoorSwitch;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;
using Xunit;

public class LoadAndPieceTests
{
    /// <summary>
    /// Both values lie outside their allowed ranges, so the first test can see them clamped: a cap
    /// of 0 links becomes 1, and 5000 m becomes 1000 m.
    /// </summary>
    private const string ZeroLinksFarDistance = "[General]\nMaximum links per switch = 0\nMaximum link distance = 5000\n";
    /// <summary>
    /// Looked up once, so the owners of the patches on this method can be read both before and
    /// after the plugin is destroyed.
    /// </summary>
    private static readonly MethodInfo Interact = AccessTools.Method(typeof(Door), nameof(Door.Interact));
    private static readonly MethodInfo Requirements = AccessTools.Method(typeof(Player), nameof(Player.HaveRequirements));

    [Fact]
    public void Awake_binds_clamped_settings_localizes_patches_registers_once_and_unpatches_only_itself()
    {
        // start: false lets the test check what Awake did before Start registers the pieces.
        using var h = new TestHost(ZeroLinksFarDistance, start: false);
        Assert.Equal(1, DoorSwitchPlugin.MaximumLinks.Value);
        Assert.Equal(1000f, DoorSwitchPlugin.MaximumLinkDistance.Value);
        Assert.Equal("Wooden Lever", Localization.instance.Localize("$doorswitch_wood_name"));
        Assert.Contains(DoorSwitchPlugin.ModGuid, Harmony.GetPatchInfo(Interact).Owners);
        Assert.Contains(DoorSwitchPlugin.ModGuid, Harmony.GetPatchInfo(Requirements).Owners);

        h.Host.Start();
        // The hammer's piece list; the sequence check below requires that the four switches are
        // its only entries, in this order.
        var hammer = ZNetScene.instance.GetPrefab("Hammer").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces.m_pieces;
        string[] names = { "doorswitch_wood", "doorswitch_iron", "doorswitch_rune", "doorswitch_bookshelf" };
        Assert.Equal(names, hammer.Select(prefab => prefab.name));
        Assert.All(names, name => Assert.NotNull(ZNetScene.instance.GetPrefab(name)));
        // Raising the vanilla-prefabs event a second time must not add the pieces again, so the
        // count stays at 4.
        PrefabManager.RaiseVanillaPrefabsAvailable();
        Assert.Equal(4, hammer.Count);

        // Destroying the plugin's own instance runs its teardown, which must unpatch its methods
        // and leave the other plugin's patch on ZNetView.Awake in place.
        Object.DestroyImmediate(Chainloader.PluginInfos[DoorSwitchPlugin.ModGuid].Instance);
        Assert.Empty(Harmony.GetPatchInfo(Interact).Owners);
        Assert.Empty(Harmony.GetPatchInfo(Requirements).Owners);
        Assert.Contains("com.zenmefen.secret", Harmony.GetPatchInfo(AccessTools.Method(typeof(ZNetView), "Awake")).Owners);
    }

    [Fact]
    public void Load_is_logged_and_a_zero_link_cap_refuses_the_second_link()
    {
        // With the cap clamped to 1, the first link fills the switch, so the attempt to link a
        // second door is refused.
        using var h = new TestHost(ZeroLinksFarDistance);
        Assert.Contains("LatchLink 0.9.0 loaded", h.Output);
        // Objects are numbered in placement order, so 1 is the lever and 2 and 3 are doors;
        // shift-use on 1 starts link mode, and using 2 links it.
        h.Run(TestHost.Lever, "place wood_door 3 0 0", "place wood_door -3 0 0", "use 1 shift", "use 2");
        Assert.Contains("This switch already has the maximum of 1 links", h.Run("use 1 shift", "use 3"));
    }

    [Fact]
    public void Pieces_are_on_the_hammer_with_texts_station_refunded_requirements_and_icons()
    {
        using var h = new TestHost();
        string output = h.Run("pieces");
        // Each line reads name: description | category | station | requirements | icon size |
        // known state; only this first check includes the known state.
        Assert.Contains("Wooden Lever: A simple lever for remotely operating linked doors and gates. | Misc | Workbench | " +
            "Wood 4 (refunded), Resin 1 (refunded) | icon 64x64 | unknown", output);
        Assert.Contains("Iron Button: A compact mechanical control for linked doors and gates. | Misc | Workbench | " +
            "Fine Wood 2 (refunded), Iron 2 (refunded) | icon 64x64", output);
        Assert.Contains("Rune Switch: A glowing runic control for linked doors and gates. | Misc | Workbench | " +
            "Stone 4 (refunded), Surtling Core 1 (refunded), Greydwarf Eye 2 (refunded) | icon 64x64", output);
        Assert.Contains("Secret Bookshelf: A disguised control whose telltale book operates linked doors and gates. | Misc | " +
            "Workbench | Fine Wood 10 (refunded), Deer Hide 4 (refunded), Bronze 1 (refunded) | icon 64x64", output);
    }

    [Fact]
    public void A_placed_switch_of_each_style_has_its_own_visual_and_actuator_and_no_sign()
    {
        using var h = new TestHost();
        string[] names = { "doorswitch_wood", "doorswitch_iron", "doorswitch_rune", "doorswitch_bookshelf" };
        // Each place command adds the next object, so style i lands at index i + 1.
        for (int i = 0; i < names.Length; i++)
        {
            h.Run($"place {names[i]} {i} 0 0");
            GameObject placed = h.Host[i + 1];
            DoorSwitchController controller = placed.GetComponent<DoorSwitchController>();
            Assert.Null(placed.GetComponentInChildren<Sign>(true));
            Assert.Contains(placed.transform.Cast<Transform>(), child => child.name == "DoorSwitchVisual");
            // The actuator found on the controller must sit under that same controller, not under
            // some other switch.
            Assert.Same(controller, controller.Actuator.GetComponentInParent<DoorSwitchController>());
        }
    }

    [Fact]
    public void The_bookshelf_is_built_from_the_vanilla_shelf_or_else_from_the_fallback_frame()
    {
        using (var h = new TestHost())
        {
            // With the vanilla shelf prefab present, the visual is built from it, and none of the
            // fallback's parts exist.
            h.Run("place doorswitch_bookshelf 0 0 0");
            Assert.NotNull(Part(h.Host[1], "VanillaShelf"));
            Assert.Null(Part(h.Host[1], "Back"));
            // The 2.16 x 1.34 shelf mesh is scaled to 1.08 wide, so its collider keeps the 1 m minimum height.
            Assert.Equal(1f, h.Host[1].GetComponentInChildren<BoxCollider>(true).size.y, 3);
        }
        // Removing the shelf prefab before the plugin starts forces the fallback path, which logs
        // a warning and builds its own frame.
        using (var h = new TestHost(beforeStart: () => ZNetScene.instance.m_namedPrefabs.Remove("dvergrprops_shelf".GetStableHashCode())))
        {
            Assert.Contains("Vanilla visual prefab 'dvergrprops_shelf' was not found; using the fallback bookshelf.", h.Output);
            h.Run("place doorswitch_bookshelf 0 0 0");
            Assert.NotNull(Part(h.Host[1], "Back"));
            Assert.Null(Part(h.Host[1], "VanillaShelf"));
            // The fallback's collider keeps its 1.34 m height, which is above the 1 m minimum; the
            // vanilla shelf's 1.34 m times 1.08 / 2.16 = 0.5 gives 0.67 m, which the minimum
            // raises to 1.
            Assert.Equal(1.34f, h.Host[1].GetComponentInChildren<BoxCollider>(true).size.y, 3);
        }
    }

    [Fact]
    public void The_bookshelf_icon_stands_upright_with_its_pulled_book_over_transparent_corners()
    {
        using var h = new TestHost();
        // The icon is 64 x 64, so index 0 and index 64 * 64 - 1 are opposite corners, and pixel
        // (row, column) sits at row * 64 + column.
        Color32[] pixels = ZNetScene.instance.GetPrefab("doorswitch_bookshelf").GetComponent<Piece>().m_icon.texture.GetPixels32();
        Assert.Equal(0, pixels[0].a);
        Assert.Equal(0, pixels[64 * 64 - 1].a);
        // SetPixels32 rows run from the bottom up, so the light top board lies in row 58.
        Color32 top = pixels[58 * 64 + 30], book = pixels[27 * 64 + 34];
        Assert.Equal((169, 96, 35), (top.r, top.g, top.b));
        Assert.Equal((246, 133, 55, 255), (book.r, book.g, book.b, book.a));
    }

    [Fact]
    public void A_switch_is_known_once_its_materials_are_known_and_only_through_the_patch()
    {
        using var h = new TestHost();
        // Learning both of the lever's materials makes it known, while the iron button, which also
        // needs iron, stays unknown.
        string output = h.Run("learn Wood", "learn Resin", "pieces");
        Assert.Contains("Resin 1 (refunded) | icon 64x64 | known", output);
        Assert.Contains("Iron 2 (refunded) | icon 64x64 | unknown", output);
        // Once the plugin is destroyed its requirements patch is gone, so the same lever reads
        // unknown again.
        Object.DestroyImmediate(Chainloader.PluginInfos[DoorSwitchPlugin.ModGuid].Instance);
        Assert.Contains("Resin 1 (refunded) | icon 64x64 | unknown", h.Run("pieces"));
    }

    [Fact]
    public void Discovery_hides_a_piece_of_a_missing_dlc_and_ignores_requirements_of_no_amount()
    {
        using var h = new TestHost();
        Piece lever = ZNetScene.instance.GetPrefab("doorswitch_wood").GetComponent<Piece>();
        h.Run("learn Wood");
        // The lever's second requirement, Resin, now asks for nothing, so knowing Wood alone is
        // enough to make it known.
        lever.m_resources[1].m_amount = 0;
        Assert.True(Player.m_localPlayer.HaveRequirements(lever, Player.RequirementMode.IsKnown));
        // Setting a dlc name hides the piece again even though its materials are known.
        lever.m_dlc = "beta";
        Assert.False(Player.m_localPlayer.HaveRequirements(lever, Player.RequirementMode.IsKnown));
    }

    /// <summary>
    /// Finds a descendant by name, inactive ones included, or returns null if there is none.
    /// </summary>
    private static GameObject Part(GameObject root, string name) =>
        root.GetComponentsInChildren<Transform>(true).FirstOrDefault(t => t.name == name)?.gameObject;
}
