/*
 * Tests of state that outlives a session or crosses plugin and network boundaries. They cover
 * links and direct-use flags surviving a reload, StableIdentity repair and ambiguity, and
 * old-format links. They also cover a companion plugin's converted stone panel acting as a door,
 * and which peer's packages a client acts on. The Secret namespace at the end supplies a plain
 * Door subclass for the adapter fallback test.
 */
using System.Linq;
using BepInEx.Bootstrap;
using DoorSwitch;
using Jotunn.Managers;
using Xunit;

public class WorldTests
{
    /// <summary>
    /// The ZDO key holding the panel state that the companion sets on placement; the tests
    /// overwrite it to reach unsupported values.
    /// </summary>
    private const string StateKey = "com.zenmefen.secret.state.v1";

    [Fact]
    public void Links_and_a_direct_use_block_survive_a_world_reload()
    {
        using var h = TestHost.WithLever(2, 3);
        h.Run("use 1 shift", "use 2 alt");
        // The reload gives the door a new ZDOID, so the links can only survive by resolving
        // through the stable identity.
        ZDOID before = h.Zdo(2).m_uid;
        h.Run("reload");
        Assert.NotEqual(before, h.Zdo(2).m_uid);
        string output = h.Run("use 1", "state 2", "state 3", "hover 1", "use 2");
        Assert.Contains("Requested opening of 2 linked targets", output);
        // Neither door reads Closed, so both links resolved after the reload.
        Assert.DoesNotContain("Closed", output);
        Assert.Contains("(Toggle, 2 linked)", output);
        Assert.Contains("This door is controlled by a linked switch", output);
    }

    [Fact]
    public void A_damaged_identity_is_replaced_and_one_held_by_two_objects_resolves_to_nothing()
    {
        using var h = new TestHost();
        ZDO a = TestHost.NewZdo(), b = TestHost.NewZdo();
        // A value with the right prefix but no valid guid is replaced by Ensure, and later calls
        // return the same new id.
        a.Set(StableIdentity.Key, "g:not-a-guid");
        string id = StableIdentity.Ensure(a);
        Assert.NotEqual("g:not-a-guid", id);
        Assert.Equal(id, StableIdentity.Ensure(a));
        Assert.Same(a, StableIdentity.Resolve(id));
        b.Set(StableIdentity.Key, id);
        StableIdentity.Ensure(b);
        // With a second ZDO holding the same id, Resolve finds two holders and returns null
        // instead of picking one.
        Assert.Null(StableIdentity.Resolve(id));
    }

    [Fact]
    public void Old_format_links_ask_for_a_relink_and_the_next_link_drops_them()
    {
        using var h = TestHost.WithLever();
        // As many old links as the cap: the relink is still let through, and it drops them.
        h.Zdo(1).Set(SwitchData.LinksKey, string.Join(";", Enumerable.Range(1, DoorSwitchPlugin.MaximumLinks.Value).Select(i => $"{i}:7")));
        // The old entries make both the hover text and the activation ask for a relink.
        string old = h.Run("hover 1", "use 1");
        Assert.Contains("Old links: relink required after update", old);
        Assert.Contains("Old links need a one-time relink after this update", old);
        // The relink is accepted even though the list is full, and writing the new link drops the
        // old entries, leaving a total of 1.
        string relinked = h.Run("use 1 shift", "use 2", "hover 1");
        Assert.Contains("Target linked (1 total)", relinked);
        Assert.DoesNotContain("Old links", relinked);
    }

    [Fact]
    public void A_converted_companion_panel_is_linked_and_moved_through_InteractFromSwitch()
    {
        using var h = TestHost.WithLever();
        h.Run("place stone_wall_2x1 0 0 4");
        // Placing the panel prefab makes the companion swap in its own Door subclass and store
        // state 1.
        Assert.Equal("Secret.StoneveilDoor", h.Host[4].GetComponent<Door>().GetType().FullName);
        Assert.Equal(1, h.Zdo(4).GetInt(StateKey));
        Assert.Contains("Target linked (1 total)", h.Run("use 1 shift", "use 4"));
        // Door.Interact refuses inside a ward; the companion's own call does not.
        string output = h.Run("ward 0 0 4 1", "use 1", "state 4");
        Assert.Contains("Requested opening of 1 linked target", output);
        Assert.Contains("Open", output);
    }

    [Fact]
    public void A_panel_is_unsupported_with_a_bad_state_an_unlisted_prefab_or_no_companion()
    {
        using var h = TestHost.WithLever();
        h.Run("place stone_wall_2x1 0 0 4");
        // Each of these stored states makes the panel unsupported; state 3 is restored afterwards,
        // so the later refusals come only from the prefab table and the missing companion.
        foreach (int state in new[] { 2, 0, 129 })
        {
            h.Zdo(4).Set(StateKey, state);
            Assert.Contains("not a supported door, gate, or drawbridge", h.Run("use 1 shift", "use 4"));
        }
        h.Zdo(4).Set(StateKey, 3);
        int prefab = h.Zdo(4).GetPrefab();
        // Dropping the prefab's hash from the companion's table is enough to reject the panel.
        Secret.SecretPlugin.Supported.Remove(prefab);
        Assert.Contains("not a supported door", h.Run("use 1 shift", "use 4"));
        Secret.SecretPlugin.Supported[prefab] = "stone_wall_2x1";
        // With the companion's plugin entry gone, the panel is rejected even though the table
        // lists it again.
        Chainloader.PluginInfos.Remove("com.zenmefen.secret");
        Assert.Contains("not a supported door", h.Run("use 1 shift", "use 4"));
    }

    [Fact]
    public void An_adapter_without_InteractFromSwitch_falls_back_to_Door_Interact()
    {
        using var h = TestHost.WithLever();
        h.Run("place stone_wall_2x1 0 0 4");
        // Swapping in the local StoneveilDoor, which lacks InteractFromSwitch, forces the
        // Door.Interact path, and the ward then denies it.
        UnityEngine.Object.DestroyImmediate(h.Host[4].GetComponent<Door>());
        h.Host[4].AddComponent<Secret.StoneveilDoor>();
        h.Run("use 1 shift", "use 4");
        Assert.Contains("Linked door interaction was denied or unavailable", h.Run("ward 0 0 4 1", "use 1"));
    }

    [Fact]
    public void A_client_acts_only_on_packages_from_its_server_peer()
    {
        using var h = TestHost.WithLever(2);
        var rpc = NetworkManager.Instance.GetRPC("DoorSwitch");
        ZPackage operate = new();
        // The operate package carries a leading byte, the lever's uid, a bool, an int and door 2's
        // uid; the result package carries a byte and a message.
        operate.Write((byte)5);
        operate.Write(h.Zdo(1).m_uid);
        operate.Write(true);
        operate.Write(1);
        operate.Write(h.Zdo(2).m_uid);
        ZPackage result = new();
        result.Write((byte)4);
        result.Write("from the server");
        // The server runs an operation only when it sent it itself.
        rpc.Deliver(7, 1, operate);
        // Door 2 staying closed shows the server did not run the operation.
        Assert.Contains("Closed", h.Run("state 2"));

        // Replacing ZNet makes the host a client without a server peer, so activation is refused
        // until m_serverPeer is set.
        new ZNet(2, false);
        Assert.Contains("The server connection is not ready", h.Run("use 1"));
        ZNet.instance.m_serverPeer = new ZNetPeer(1);
        // Peer 7 is not the server peer (1), so neither package changes the door or prints a
        // message.
        rpc.Deliver(7, 2, operate);
        rpc.Deliver(7, 2, result);
        string ignored = h.Run("state 2");
        Assert.Contains("Closed", ignored);
        Assert.DoesNotContain("Message", ignored);
        // From the server peer, the client runs the operation and shows both messages.
        rpc.Deliver(1, 2, operate);
        rpc.Deliver(1, 2, result);
        string acted = h.Run("state 2");
        Assert.Contains("Message: Requested opening of 1 linked target", acted);
        Assert.Contains("Message: from the server", acted);
        Assert.Contains("Open", acted);
    }
}

namespace Secret
{
    // An adapter of the same name as the companion's, but without InteractFromSwitch.
    public class StoneveilDoor : Door { }
}
