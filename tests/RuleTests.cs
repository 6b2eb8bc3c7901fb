/*
 * Unit checks of the stored rules behind switches. They cover how SwitchData parses and rewrites
 * the link list kept on a ZDO, how it reads the stored mode, and when DoorInteractionGuard blocks
 * direct use of a flagged door. They also check how long a LinkingSession lasts. The tests write
 * ZDO fields directly to reach states that the game commands alone would not produce.
 */
using DoorSwitch;
using Xunit;

public class RuleTests
{
    [Fact]
    public void Link_entries_drop_empties_and_duplicates_skip_old_ones_and_lose_them_on_the_next_write()
    {
        using var h = new TestHost();
        ZDO source = TestHost.NewZdo(), a = TestHost.NewZdo(), b = TestHost.NewZdo();
        string id = StableIdentity.Ensure(a);
        // The entries are a stable-id link, an empty entry, a duplicate of the first, and an old
        // number:number entry; the empty entry and the duplicate are dropped, so the count is 2,
        // but only the id entry resolves.
        source.Set(SwitchData.LinksKey, $"g:{id};;g:{id};12345:7");
        Assert.Equal(2, SwitchData.LinkCount(source));
        Assert.True(SwitchData.HasLegacyLinks(source));
        Assert.Equal(new[] { a.m_uid }, SwitchData.ReadLinks(source));

        // Any write rebuilds the list from entries it can read, so the old entry disappears and
        // b's entry takes its place, leaving the count at 2.
        SwitchData.AddLink(source, b);
        Assert.False(SwitchData.HasLegacyLinks(source));
        Assert.Equal(2, SwitchData.LinkCount(source));
        // A target that never got an identity matches no entry.
        SwitchData.RemoveLink(source, TestHost.NewZdo());
        Assert.Equal(2, SwitchData.LinkCount(source));
    }

    [Fact]
    public void A_mode_outside_zero_to_two_falls_back_to_toggle()
    {
        using var h = new TestHost();
        ZDO zdo = TestHost.NewZdo();
        // A stored 2 reads as Close, while 3 and -1 lie outside 0..2 and read as Toggle.
        foreach ((int value, SwitchMode mode) in new[] { (2, SwitchMode.Close), (3, SwitchMode.Toggle), (-1, SwitchMode.Toggle) })
        {
            zdo.Set(SwitchData.ModeKey, value);
            Assert.Equal(mode, SwitchData.ReadMode(zdo));
        }
    }

    [Fact]
    public void A_flagged_door_blocks_only_while_a_switch_lists_it_back_and_its_last_controller_clears_the_flag()
    {
        using var h = TestHost.WithLever(2);
        // In link mode, alt-use on the linked door 2 turns its direct use off.
        h.Run("use 1 shift", "use 2 alt");
        Door door = h.Host[2].GetComponent<Door>();
        ZDO lever = h.Zdo(1), target = h.Zdo(2);
        Assert.True(DoorInteractionGuard.ShouldBlock(door));
        // Once the lever no longer lists the door, the flag alone does not block.
        SwitchData.RemoveLink(lever, target);
        Assert.False(DoorInteractionGuard.ShouldBlock(door));
        SwitchData.AddLink(lever, target);

        // A controller that lists the door but is no switch does not count.
        ZDO notSwitch = TestHost.NewZdo();
        SwitchData.AddLink(notSwitch, target);
        DoorInteractionGuard.AddController(target, notSwitch.m_uid);
        // After the last real switch is removed, only the non-switch controller remains; the flag
        // stays set but nothing blocks, and removing that controller too clears the flag.
        DoorInteractionGuard.RemoveController(target, lever.m_uid);
        Assert.True(SwitchData.IsDirectInteractionDisabled(target));
        Assert.False(DoorInteractionGuard.ShouldBlock(door));
        DoorInteractionGuard.RemoveController(target, notSwitch.m_uid);
        Assert.False(SwitchData.IsDirectInteractionDisabled(target));
    }

    [Fact]
    public void Link_mode_lasts_ninety_seconds_and_another_switch_takes_it_over()
    {
        using var h = TestHost.WithLever();
        // Link mode is still active at 89 s and has ended by 91 s.
        h.Run(TestHost.Lever, "use 1 shift", "wait 89");
        Assert.True(LinkingSession.IsActive);
        h.Run("wait 2");
        Assert.False(LinkingSession.IsActive);
        // Starting link mode on the second lever, 4, takes over from lever 1, so door 2 ends up
        // linked to 4 and not to 1.
        string output = h.Run("use 1 shift", "use 4 shift", "use 2", "hover 1", "hover 4");
        Assert.Contains("Wooden Lever (Toggle, 0 linked)", output);
        Assert.Contains("Wooden Lever (Toggle, 1 linked)", output);
    }
}
