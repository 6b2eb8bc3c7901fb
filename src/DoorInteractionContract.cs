/*
 * Keeps doors that a switch controls from being opened by hand, while still letting the switch
 * drive them. The door's ZDO holds a disabled flag and a list of controller identities. A block
 * applies only when the flag is set and at least one listed controller still exists, is a switch
 * prefab and links back to the door. The Interact prefix first sends door use to an open linking
 * session, then lets switch-driven calls through, and only then applies the block.
 */
using HarmonyLib;

namespace DoorSwitch;

// A linked door has its Use interaction disabled through its ZDO so independent
// mods cannot expose a side-specific bypass button. Programmatic operation from
// a switch is preserved.
internal static class DoorInteractionGuard
{
    internal static bool ShouldBlock(Door door)
    {
        ZNetView view = door != null ? door.GetComponentInParent<ZNetView>() : null;
        if (view == null || !view.IsValid()) return false;

        ZDO target = view.GetZDO();
        // Both conditions are required, so a flag left behind after its switches were destroyed or
        // unlinked does not lock the door.
        return SwitchData.IsDirectInteractionDisabled(target) && HasValidController(target);
    }

    internal static void AddController(ZDO target, ZDOID controllerId)
    {
        if (target == null || controllerId.IsNone()) return;

        SwitchData.AddController(target, ZDOMan.instance?.GetZDO(controllerId));
    }

    internal static void RemoveController(ZDO target, ZDOID controllerId)
    {
        if (target == null) return;

        SwitchData.RemoveController(target, ZDOMan.instance?.GetZDO(controllerId));
        // Once no stable controller entries remain, the flag is cleared and the door can be used
        // by hand again.
        if (SwitchData.ControllerCount(target) == 0)
        {
            SwitchData.SetDirectInteractionDisabled(target, false);
        }
    }

    private static bool HasValidController(ZDO target)
    {
        foreach (ZDOID controllerId in SwitchData.ReadDoorControllers(target))
        {
            ZDO controller = ZDOMan.instance?.GetZDO(controllerId);
            // The switch must also list this door among its own links; a controller entry that
            // points only one way does not count.
            if (controller != null && SwitchPieceFactory.IsSwitchPrefab(controller.GetPrefab()) &&
                SwitchData.ContainsLink(controller, target))
            {
                return true;
            }
        }
        return false;
    }
}

[HarmonyPatch(typeof(Door), nameof(Door.Interact))]
[HarmonyPriority(Priority.Last)]
[HarmonyAfter("Harmony.Azumatt.WardIsLove")]
internal static class DoorInteractionPatch
{
    // WardIsLove adds its permitted-player menu at Door.Interact. Running last
    // keeps linked-control and link-session operations deterministic.
    private static bool Prefix(Door __instance, Humanoid character, bool hold, bool alt, ref bool __result)
    {
        if (hold) return true;

        if (LinkingSession.ShouldHandleDoorInteraction)
        {
            __result = LinkingSession.TryHandleDoor(__instance, character, alt);
            return false;
        }
        // Calls made through LinkingSession.InteractWithoutLinking set the programmatic flag, so a
        // switch can still operate a blocked door.
        if (!LinkingSession.IsProgrammaticDoorInteraction && DoorInteractionGuard.ShouldBlock(__instance))
        {
            LinkingSession.ShowMessage("This door is controlled by a linked switch");
            // Reporting true marks the use as handled, and returning false skips the original
            // Door.Interact.
            __result = true;
            return false;
        }
        return true;
    }
}
