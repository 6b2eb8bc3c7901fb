/*
 * Tracks which switch the local player is linking from and until when. The timer uses unscaled
 * time, so time scaling does not stretch or shrink the 90 seconds. While link mode is active, the
 * door prefix passes each door use to TryHandleDoor, which sends one link toggle or one direct-use
 * toggle and then ends link mode. Switches operate doors through InteractWithoutLinking, which
 * sets a flag so that the prefix neither captures the use nor applies the linked-door block.
 */
using UnityEngine;

namespace DoorSwitch;

// A short non-blocking mode entered by Shift + Use on a switch. Existing
// Door.Interact targets are consumed to create or remove links instead of
// opening or closing.
internal static class LinkingSession
{
    private const float SessionDuration = 90f;
    private static ZDOID switchId = ZDOID.None;
    private static float expiresAt;
    private static bool suppressDoorHandling;

    internal static bool IsActive => !switchId.IsNone() && Time.unscaledTime < expiresAt;
    /// <summary>
    /// The programmatic flag also turns off capture, so a switch that operates a door during link
    /// mode does not create a link.
    /// </summary>
    internal static bool ShouldHandleDoorInteraction => IsActive && !suppressDoorHandling;
    internal static bool IsProgrammaticDoorInteraction => suppressDoorHandling;

    internal static void BeginOrCancel(ZDOID id)
    {
        // Shift-using the same switch again cancels. A different switch replaces the current one
        // and restarts the timer.
        if (IsActive && switchId == id)
        {
            Cancel("Link mode cancelled");
            return;
        }

        switchId = id;
        expiresAt = Time.unscaledTime + SessionDuration;
        ShowMessage("Link mode: Use links/unlinks; Alt + Use toggles direct door use");
    }

    internal static void Update()
    {
        if (!IsActive)
        {
            switchId = ZDOID.None;
            return;
        }
        if (ZInput.GetKeyDown(KeyCode.Escape)) Cancel("Link mode finished");
    }

    internal static bool TryHandleDoor(Door door, Humanoid user, bool alt)
    {
        if (!IsActive) return false;
        expiresAt = Time.unscaledTime + SessionDuration;

        // Without access to the door's area, link mode ends with no message and no request.
        if (!PrivateArea.CheckAccess(door.transform.position))
        {
            End();
            return true;
        }

        ZNetView view = door.GetComponentInParent<ZNetView>();
        if (view == null || !view.IsValid())
        {
            ShowMessage("That target is not networked and cannot be linked");
            End();
            return true;
        }

        // Alt, whether held or passed in, toggles the door's direct-use block instead of the link.
        if (alt || ZInput.GetKey(KeyCode.LeftAlt) || ZInput.GetKey(KeyCode.RightAlt))
        {
            SwitchRpc.RequestToggleDirectInteraction(switchId, view.GetZDO().m_uid);
        }
        else
        {
            SwitchRpc.RequestToggleLink(switchId, view.GetZDO().m_uid);
        }
        End();
        return true;
    }

    internal static bool InteractWithoutLinking(Door door, Humanoid user, ZDOID sourceSwitch, bool open)
    {
        // The previous value is restored in finally, so nested calls and exceptions leave the flag
        // as it was.
        bool previous = suppressDoorHandling;
        suppressDoorHandling = true;
        try
        {
            // Adapter doors receive the switch id and the requested open state. Other doors get a
            // plain toggle through Door.Interact, which the prefix lets through because the flag
            // is set.
            if (StoneveilCompatibility.TryInteractFromSwitch(door, user, sourceSwitch, open, out bool result))
            {
                return result;
            }
            return door.Interact(user, false, false);
        }
        finally
        {
            suppressDoorHandling = previous;
        }
    }

    private static void Cancel(string message)
    {
        End();
        ShowMessage(message);
    }

    private static void End()
    {
        switchId = ZDOID.None;
        expiresAt = 0f;
    }

    internal static void ShowMessage(string message)
    {
        if (Player.m_localPlayer != null) Player.m_localPlayer.Message(MessageHud.MessageType.Center, message);
    }
}
