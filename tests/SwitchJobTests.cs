/*
 * End-to-end checks of how a player uses a switch through TestHost commands, with the returned
 * output searched for messages and door states. They cover the hover text, link mode with its
 * range limit and its refusal of warded doors, and activation results in each mode. They also
 * cover removing all links, turning off direct door use, and how each switch style's actuator
 * moves. Objects are numbered in placement order: WithLever gives a lever at 1 and doors at 2 and
 * 3, so the next placed object is 4.
 */
using System.Text.RegularExpressions;
using DoorSwitch;
using Xunit;

public class SwitchJobTests
{
    /// <summary>
    /// Escapes the text so it is counted as a literal string rather than as a pattern.
    /// </summary>
    private static int Count(string output, string text) => Regex.Matches(output, Regex.Escape(text)).Count;

    [Fact]
    public void Hover_names_the_switch_its_mode_its_keys_and_a_link_count_that_follows_the_links()
    {
        using var h = TestHost.WithLever();
        Assert.Contains("Wooden Lever (Toggle, 0 linked)\n[<color=yellow><b>E</b></color>] Activate\n" +
            "[<color=yellow><b>Shift + E</b></color>] Link  [<color=yellow><b>Alt + E</b></color>] Mode", h.Run("hover 1"));
        Assert.Contains("(Toggle, 1 linked)", h.Run("use 1 shift", "use 2", "hover 1"));
    }

    [Fact]
    public void Link_mode_links_and_unlinks_a_door_without_opening_it_and_ends_by_cancel_escape_or_time()
    {
        using var h = TestHost.WithLever();
        Assert.Contains("Link mode: Use links/unlinks; Alt + Use toggles direct door use", h.Run("use 1 shift"));
        // Using a door in link mode only records the link; the door itself stays closed.
        string linked = h.Run("use 2", "state 2");
        Assert.Contains("Target linked (1 total)", linked);
        Assert.Contains("Closed", linked);
        Assert.Contains("Target unlinked (0 remaining)", h.Run("use 1 shift", "use 2"));
        Assert.Contains("Link mode cancelled", h.Run("use 1 shift", "use 1 shift"));
        Assert.Contains("Link mode finished", h.Run("use 1 shift", "escape"));
        // After 91 s link mode has lapsed, so using door 2 opens it as an ordinary door instead of
        // linking it.
        string lapsed = h.Run("use 1 shift", "wait 91", "use 2", "state 2");
        Assert.DoesNotContain("Target", lapsed);
        Assert.Contains("Open", lapsed);
    }

    [Fact]
    public void Link_mode_refuses_a_door_too_far_and_a_warded_door_ends_it_with_no_change()
    {
        using var h = TestHost.WithLever();
        h.Run("place wood_door 150 0 0");
        Assert.Contains("Target is too far away (150 m; limit 100 m)", h.Run("use 1 shift", "use 4"));
        // The first use of the warded door ends link mode without linking it; the second use is an
        // ordinary door use, and neither prints a target message.
        string warded = h.Run("ward 3 0 0 1", "use 1 shift", "use 2", "use 2", "hover 1");
        Assert.DoesNotContain("Target", warded);
        Assert.Contains("(Toggle, 0 linked)", warded);
    }

    [Fact]
    public void Activation_opens_and_closes_the_linked_doors_and_reports_every_outcome()
    {
        using var h = TestHost.WithLever();
        Assert.Contains("This switch has no linked doors", h.Run("use 1"));
        // Links doors 2 and 3 in two separate link sessions.
        h.Run("use 1 shift", "use 2", "use 1 shift", "use 3");
        string opened = h.Run("use 1", "state 2", "state 3");
        Assert.Contains("Requested opening of 2 linked targets", opened);
        Assert.Equal(2, Count(opened, "Open"));
        Assert.Contains("Requested closing of 2 linked targets", h.Run("use 1"));
        // After the doors are closed, alt-use sets mode Open; the first use opens them, and the
        // second finds nothing to change.
        Assert.Contains("All loaded linked targets are already open", h.Run("use 1 alt", "use 1", "use 1"));
        // Alt-use again sets mode Close, and with both open doors warded every close request is
        // refused.
        Assert.Contains("Linked door interaction was denied or unavailable", h.Run("use 1 alt", "ward 3 0 0 1", "ward -3 0 0 1", "use 1"));
        // With both door objects removed, the lever reports them unavailable but keeps its stored
        // links.
        Assert.Contains("Linked doors are unavailable; links have been preserved", h.Run("remove 2", "remove 3", "use 1"));
    }

    [Fact]
    public void Activation_with_linked_doors_not_loaded_here_asks_to_move_closer()
    {
        using var h = TestHost.WithLever(2);
        // Destroying only the GameObject leaves the linked door unloaded rather than removed, so
        // the lever asks the player to move closer.
        UnityEngine.Object.DestroyImmediate(h.Host[2]);
        string output = h.Run("use 1");
        Assert.Contains("Linked doors are not loaded; move closer and try again", output);
        Assert.Contains("Could not resolve 1 linked door(s) locally", output);
    }

    [Fact]
    public void Alt_use_cycles_toggle_open_close_and_activation_follows_the_mode()
    {
        using var h = TestHost.WithLever(2);
        string modes = h.Run("use 1 alt", "use 1 alt", "use 1 alt");
        // Each alt-use advances the mode from Toggle to Open, then Close, then back to Toggle.
        Assert.Matches("Switch mode: Open(.|\n)*Switch mode: Close(.|\n)*Switch mode: Toggle", modes);
        // Singular "target" followed directly by a newline, so the plural message cannot match.
        Assert.Contains("Requested opening of 1 linked target\n", h.Run("use 1"));
        // Toggle opened the door; mode Open now finds it already open, and mode Close then closes
        // it once.
        Assert.Contains("already open", h.Run("use 1 alt", "use 1"));
        Assert.Contains("Requested closing of 1 linked target", h.Run("use 1 alt", "use 1"));
        Assert.Contains("already closed", h.Run("use 1"));
    }

    [Fact]
    public void Shift_alt_use_removes_every_link_and_the_doors_controller_entries()
    {
        using var h = TestHost.WithLever(2, 3);
        // Shift + Alt clears the lever's links and also removes the lever from each door's
        // controller list.
        string output = h.Run("use 1 shift alt", "hover 1");
        Assert.Contains("All links removed", output);
        Assert.Contains("(Toggle, 0 linked)", output);
        Assert.Equal(0, SwitchData.ControllerCount(h.Zdo(2)));
        Assert.Equal(0, SwitchData.ControllerCount(h.Zdo(3)));
    }

    [Fact]
    public void Direct_use_of_a_linked_door_can_be_turned_off_while_the_switch_still_drives_it()
    {
        using var h = TestHost.WithLever(2);
        // Alt-use on door 3, which is not linked, is refused.
        Assert.Contains("Link this door before changing its direct interaction", h.Run("use 1 shift", "use 3 alt"));
        Assert.Contains("Direct interaction disabled for this door", h.Run("use 1 shift", "use 2 alt"));
        // Direct use is refused and the door stays closed, yet the lever can still open it.
        string blocked = h.Run("use 2", "state 2");
        Assert.Contains("This door is controlled by a linked switch", blocked);
        Assert.Contains("Closed", blocked);
        Assert.Contains("Open", h.Run("use 1", "state 2"));
        // Re-enabling direct use lets door 2 be closed by hand again.
        Assert.Contains("Direct interaction enabled for this door", h.Run("use 1 shift", "use 2 alt"));
        Assert.Contains("Closed", h.Run("use 2", "state 2"));
        h.Run("use 1 shift", "use 2 alt");
        // Once the lever is removed no switch lists the door any more, so direct use works again
        // despite the flag.
        Assert.Contains("Open", h.Run("remove 1", "use 2", "state 2"));
    }

    [Fact]
    public void Actuators_follow_the_doors_keep_the_last_state_and_the_bookshelf_book_pulses()
    {
        using var h = TestHost.WithLever(2);
        h.Run("place doorswitch_iron 0 1 0", "place doorswitch_rune 0 2 0", "place doorswitch_bookshelf 0 3 0");
        // The iron button (4), rune switch (5) and bookshelf (6) are each linked to door 2.
        foreach (int piece in new[] { 4, 5, 6 }) h.Run($"use {piece} shift", "use 2");
        // After 1 s each actuator has settled: the lever is checked by its rotation, and the
        // button and rune switch by their offsets.
        string active = h.Run("use 1", "wait 1", "state 1", "state 4", "state 5");
        Assert.Contains("Actuator at (0.000, 0.000, 0.000), rotation (0.000, 0.000, 25.000)", active);
        Assert.Contains("Actuator at (0.000, 0.000, 0.065)", active);
        Assert.Contains("Actuator at (0.000, 0.000, -0.018)", active);
        // The bookshelf's book slides out on activation and goes back after its pulse, whatever the doors do.
        string rest = h.Run("state 6").Split('\n')[1];
        Assert.Contains("rotation (340.000, 0.000, 0.000)", h.Run("use 6", "wait 0.3", "state 6"));
        Assert.Contains(rest, h.Run("wait 1", "state 6"));
        // Using the bookshelf toggled door 2 closed, so lever 1's actuator followed to 335
        // degrees, the mirror of 25.
        Assert.Contains("rotation (0.000, 0.000, 335.000)", h.Run("state 1"));
        // Opening the door again and then removing it leaves the lever at the last state it saw,
        // 25 degrees.
        Assert.Contains("rotation (0.000, 0.000, 25.000)", h.Run("use 1", "remove 2", "wait 1", "state 1"));
    }
}
