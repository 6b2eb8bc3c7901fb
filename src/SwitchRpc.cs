/*
 * Carries door-switch commands between players and the server over one Jotunn RPC, with a leading
 * Command byte choosing what the rest of each package holds. Clients call the Request methods, and
 * SendToServer routes them to the host peer. There, OnServerReceive dispatches to handlers that
 * check the switch ZDO, change link, mode or door flags through SwitchData and
 * DoorInteractionGuard, and Reply with a Result string. Activation instead sends an OperateTargets
 * package back to the requester, who finds each door locally and interacts with it. Initialize
 * must run first, and every reader must consume fields in the order its writer wrote them.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace DoorSwitch;

internal static class SwitchRpc
{
    /// <summary>
    /// The implicit values 0 to 6 are what goes on the wire as the first byte, so reordering or
    /// inserting members changes how both sides decode every command.
    /// </summary>
    private enum Command : byte
    {
        Activate,
        ToggleLink,
        ClearLinks,
        CycleMode,
        Result,
        OperateTargets,
        ToggleDirectInteraction
    }

    /// <summary>
    /// Stays null until Initialize runs, and SendToServer and Reply both check for that before
    /// sending.
    /// </summary>
    private static CustomRPC rpc;

    internal static void Initialize()
    {
        rpc = NetworkManager.Instance.AddRPC("DoorSwitch", OnServerReceive, OnClientReceive);
    }

    internal static void RequestActivate(ZDOID switchId)
    {
        SendToServer(Command.Activate, package => package.Write(switchId));
    }

    internal static void RequestToggleLink(ZDOID switchId, ZDOID targetId)
    {
        SendToServer(Command.ToggleLink, package =>
        {
            package.Write(switchId);
            package.Write(targetId);
        });
    }

    internal static void RequestClearLinks(ZDOID switchId)
    {
        SendToServer(Command.ClearLinks, package => package.Write(switchId));
    }

    internal static void RequestCycleMode(ZDOID switchId)
    {
        SendToServer(Command.CycleMode, package => package.Write(switchId));
    }

    internal static void RequestToggleDirectInteraction(ZDOID switchId, ZDOID targetId)
    {
        SendToServer(Command.ToggleDirectInteraction, package =>
        {
            package.Write(switchId);
            package.Write(targetId);
        });
    }

    /// <summary>
    /// Picks the receiving peer: a server sends to its own UID, and a client sends to the server
    /// peer's uid. It gives up with a message if either is missing, and writePayload appends its
    /// fields after the command byte.
    /// </summary>
    private static void SendToServer(Command command, System.Action<ZPackage> writePayload)
    {
        if (rpc == null || ZNet.instance == null)
        {
            LinkingSession.ShowMessage("The network is not ready");
            return;
        }

        long hostPeerId;
        if (ZNet.instance.IsServer())
        {
            hostPeerId = ZNet.GetUID();
        }
        else
        {
            ZNetPeer serverPeer = ZNet.instance.GetServerPeer();
            if (serverPeer == null)
            {
                LinkingSession.ShowMessage("The server connection is not ready");
                return;
            }

            hostPeerId = serverPeer.m_uid;
        }

        ZPackage package = new();
        package.Write((byte)command);
        writePayload(package);
        rpc.SendPackage(hostPeerId, package);
    }

    private static IEnumerator OnServerReceive(long sender, ZPackage package)
    {
        // The fields after this byte are read in the order the matching Request method or
        // SendOperation wrote them.
        Command command = (Command)package.ReadByte();
        switch (command)
        {
            case Command.Activate:
                OnActivate(sender, package.ReadZDOID());
                break;

            case Command.ToggleLink:
                // C# evaluates arguments left to right, so the first ReadZDOID is the switch and
                // the second is the target, matching RequestToggleLink.
                OnToggleLink(sender, package.ReadZDOID(), package.ReadZDOID());
                break;

            case Command.ClearLinks:
                OnClearLinks(sender, package.ReadZDOID());
                break;

            case Command.CycleMode:
                OnCycleMode(sender, package.ReadZDOID());
                break;

            // Result and OperateTargets arrive here when a hosting player's Reply or SendOperation
            // is addressed to its own UID.
            case Command.Result:
                OnResult(package.ReadString());
                break;

            case Command.OperateTargets:
                // Only packages from this machine's own UID may drive local door interaction, so
                // other peers cannot make the server operate doors.
                if (sender == ZNet.GetUID()) OnOperateTargets(package);
                break;

            case Command.ToggleDirectInteraction:
                OnToggleDirectInteraction(sender, package.ReadZDOID(), package.ReadZDOID());
                break;
        }
        // AddRPC takes coroutine handlers, but all the work above runs synchronously before this
        // single yield.
        yield break;
    }

    private static IEnumerator OnClientReceive(long sender, ZPackage package)
    {
        ZNetPeer serverPeer = ZNet.instance?.GetServerPeer();
        // Anything not sent by the server peer is dropped before its command byte is read.
        if (serverPeer == null || sender != serverPeer.m_uid) yield break;

        Command command = (Command)package.ReadByte();
        if (command == Command.Result)
        {
            OnResult(package.ReadString());
        }
        else if (command == Command.OperateTargets)
        {
            OnOperateTargets(package);
        }
        yield break;
    }

    private static void OnActivate(long sender, ZDOID switchId)
    {
        if (!TryGetServerSwitch(sender, switchId, out ZDO switchZdo)) return;

        List<ZDOID> links = SwitchData.ReadLinks(switchZdo);
        // When no links are read, the message falls through in priority: legacy links first, then
        // stored links that ReadLinks did not return, and otherwise no links at all.
        if (links.Count == 0)
        {
            Reply(sender, SwitchData.HasLegacyLinks(switchZdo)
                ? "Old links need a one-time relink after this update"
                : (SwitchData.LinkCount(switchZdo) > 0
                    ? "Linked doors are unavailable; links have been preserved"
                    : "This switch has no linked doors"));
            return;
        }

        List<ZDO> resolvedTargets = GetResolvedTargets(links);
        SwitchMode mode = SwitchData.ReadMode(switchZdo);
        bool desiredOpen;
        if (mode == SwitchMode.Open)
        {
            desiredOpen = true;
        }
        else if (mode == SwitchMode.Close)
        {
            desiredOpen = false;
        }
        else
        {
            // Toggle mode opens when any resolved target has state 0. For example, doors with
            // states 1, 0, 1 give desiredOpen true, and states 1, 1 give false. With no resolvable
            // targets it inverts the stored last state instead.
            desiredOpen = resolvedTargets.Count > 0
                ? resolvedTargets.Any(target => target.GetInt(ZDOVars.s_state) == 0)
                : !switchZdo.GetBool(SwitchData.LastStateKey);
        }

        // The full link list is sent, not just the targets resolved on the server. The last state
        // and activation counter update whether or not the client's interactions succeed.
        SendOperation(sender, switchId, desiredOpen, links);
        switchZdo.Set(SwitchData.LastStateKey, desiredOpen);
        switchZdo.Set(SwitchData.ActivationKey, switchZdo.GetInt(SwitchData.ActivationKey) + 1);
    }

    private static void OnToggleLink(long sender, ZDOID switchId, ZDOID targetId)
    {
        if (!TryGetServerSwitch(sender, switchId, out ZDO switchZdo)) return;

        ZDO target = ZDOMan.instance?.GetZDO(targetId);
        if (!IsDoorTarget(target))
        {
            Reply(sender, "That object is not a supported door, gate, or drawbridge");
            return;
        }

        float distance = Vector3.Distance(switchZdo.GetPosition(), target.GetPosition());
        // The straight-line distance between the two ZDO positions is compared with the configured
        // limit.
        if (distance > DoorSwitchPlugin.MaximumLinkDistance.Value)
        {
            Reply(sender, $"Target is too far away ({distance:0} m; limit {DoorSwitchPlugin.MaximumLinkDistance.Value:0} m)");
            return;
        }

        if (SwitchData.ContainsLink(switchZdo, target))
        {
            SwitchData.RemoveLink(switchZdo, target);
            DoorInteractionGuard.RemoveController(target, switchId);
            Reply(sender, $"Target unlinked ({SwitchData.LinkCount(switchZdo)} remaining)");
        }
        else
        {
            // The link cap is not enforced while the switch still holds legacy links.
            if (!SwitchData.HasLegacyLinks(switchZdo) && SwitchData.LinkCount(switchZdo) >= DoorSwitchPlugin.MaximumLinks.Value)
            {
                Reply(sender, $"This switch already has the maximum of {DoorSwitchPlugin.MaximumLinks.Value} links");
                return;
            }

            SwitchData.AddLink(switchZdo, target);
            DoorInteractionGuard.AddController(target, switchId);
            Reply(sender, $"Target linked ({SwitchData.LinkCount(switchZdo)} total)");
        }
    }

    private static void OnClearLinks(long sender, ZDOID switchId)
    {
        if (!TryGetServerSwitch(sender, switchId, out ZDO switchZdo)) return;
        foreach (ZDOID targetId in SwitchData.ReadLinks(switchZdo))
        {
            // Controller entries are removed while ReadLinks still returns the links, because
            // ClearLinks below erases them.
            DoorInteractionGuard.RemoveController(ZDOMan.instance?.GetZDO(targetId), switchId);
        }

        SwitchData.ClearLinks(switchZdo);
        Reply(sender, "All links removed");
    }

    private static void OnToggleDirectInteraction(long sender, ZDOID switchId, ZDOID targetId)
    {
        if (!TryGetServerSwitch(sender, switchId, out ZDO switchZdo)) return;

        ZDO target = ZDOMan.instance?.GetZDO(targetId);
        if (!IsDoorTarget(target))
        {
            Reply(sender, "That object is not a supported door, gate, or drawbridge");
            return;
        }

        // Only a door already linked to this switch can have its direct-interaction flag changed
        // here.
        if (!SwitchData.ContainsLink(switchZdo, target))
        {
            Reply(sender, "Link this door before changing its direct interaction");
            return;
        }

        DoorInteractionGuard.AddController(target, switchId);

        // direct is the new disabled value: true when interaction was enabled, so each call flips
        // the flag.
        bool direct = !SwitchData.IsDirectInteractionDisabled(target);
        SwitchData.SetDirectInteractionDisabled(target, direct);
        Reply(sender, direct
            ? "Direct interaction disabled for this door"
            : "Direct interaction enabled for this door");
    }

    private static void OnCycleMode(long sender, ZDOID switchId)
    {
        if (!TryGetServerSwitch(sender, switchId, out ZDO switchZdo)) return;

        // Steps through the three modes in numeric order and wraps with modulo 3, so value 2
        // becomes 0.
        SwitchMode mode = (SwitchMode)(((int)SwitchData.ReadMode(switchZdo) + 1) % 3);
        switchZdo.Set(SwitchData.ModeKey, (int)mode);
        Reply(sender, "Switch mode: " + SwitchData.GetModeName(mode));
    }

    private static bool TryGetServerSwitch(long sender, ZDOID switchId, out ZDO switchZdo)
    {
        switchZdo = null;
        // On a non-server machine this returns false with no reply at all.
        if (ZNet.instance == null || !ZNet.instance.IsServer() || ZDOMan.instance == null) return false;

        switchZdo = ZDOMan.instance.GetZDO(switchId);
        if (switchZdo == null || !SwitchPieceFactory.IsSwitchPrefab(switchZdo.GetPrefab()))
        {
            Reply(sender, "The selected switch no longer exists");
            switchZdo = null;
            return false;
        }

        // The switch is claimed only after it is confirmed to exist and to be a switch prefab.
        SwitchData.Claim(switchZdo);
        return true;
    }

    private static List<ZDO> GetResolvedTargets(IEnumerable<ZDOID> links)
    {
        // Links whose ZDO is missing or no longer a supported door are dropped, so the result can
        // be shorter than the link list.
        List<ZDO> targets = new();
        foreach (ZDOID targetId in links)
        {
            ZDO target = ZDOMan.instance?.GetZDO(targetId);
            if (IsDoorTarget(target)) targets.Add(target);
        }
        return targets;
    }

    private static bool IsDoorTarget(ZDO target)
    {
        return DoorTargets.IsSupported(target);
    }

    private static void SendOperation(long peerId, ZDOID sourceSwitch, bool desiredOpen, List<ZDOID> targetIds)
    {
        // The layout is command, switch, desired state, count, then each ID, and OnOperateTargets
        // reads it in the same order.
        ZPackage package = new();
        package.Write((byte)Command.OperateTargets);
        package.Write(sourceSwitch);
        package.Write(desiredOpen);
        package.Write(targetIds.Count);
        foreach (ZDOID targetId in targetIds) package.Write(targetId);
        rpc.SendPackage(peerId, package);
    }

    private static void OnOperateTargets(ZPackage package)
    {
        ZDOID sourceSwitch = package.ReadZDOID();
        bool desiredOpen = package.ReadBool();
        // A negative count becomes 0, and any IDs past 256 are left unread in the package.
        int count = Mathf.Clamp(package.ReadInt(), 0, 256);

        int located = 0;
        int needed = 0;
        int accepted = 0;
        Humanoid localPlayer = Player.m_localPlayer;
        // The lookup is built at most once per package, and only after some FindInstance lookup
        // fails.
        Dictionary<ZDOID, Door> loadedDoorsByZdo = null;
        List<ZDOID> missing = new();

        for (int i = 0; i < count; i++)
        {
            ZDOID targetId = package.ReadZDOID();
            GameObject instance = ZNetScene.instance?.FindInstance(targetId);
            Door door = instance != null ? instance.GetComponentInChildren<Door>(true) : null;
            if (door == null)
            {
                // Some loaded doors are not found by ZNetScene.FindInstance; fall back to a scan.
                loadedDoorsByZdo ??= GetLoadedDoorLookup();
                loadedDoorsByZdo.TryGetValue(targetId, out door);
            }

            ZNetView netView = door != null ? door.GetComponentInParent<ZNetView>() : null;
            // A target counts as missing when no door, no valid ZNetView or no local player is
            // available.
            if (door == null || netView == null || !netView.IsValid() || localPlayer == null)
            {
                missing.Add(targetId);
                continue;
            }

            located++;
            int currentState = netView.GetZDO().GetInt(ZDOVars.s_state);
            // A nonzero state counts as open, so only doors in the wrong state are interacted
            // with. For example, desiredOpen true and state 0 adds one to needed.
            if ((currentState != 0) != desiredOpen)
            {
                needed++;
                if (LinkingSession.InteractWithoutLinking(door, localPlayer, sourceSwitch, desiredOpen))
                {
                    accepted++;
                }
            }
        }

        // The outcomes are checked in order: nothing located, then any interaction accepted, then
        // nothing needed, and finally all interactions refused.
        if (located == 0)
        {
            Jotunn.Logger.LogWarning($"Could not resolve {missing.Count} linked door(s) locally; " +
                $"scanned {loadedDoorsByZdo?.Count ?? 0} loaded networked Door component(s). " +
                $"Unresolved IDs: {string.Join(", ", missing)}");
            OnResult("Linked doors are not loaded; move closer and try again");
            return;
        }

        if (accepted > 0)
        {
            OnResult($"Requested {(desiredOpen ? "opening" : "closing")} of {accepted} " +
                $"linked target{(accepted == 1 ? string.Empty : "s")}");
            return;
        }

        if (needed == 0)
        {
            OnResult("All loaded linked targets are already " +
                (desiredOpen ? "open" : "closed"));
            return;
        }

        OnResult("Linked door interaction was denied or unavailable");
    }

    private static Dictionary<ZDOID, Door> GetLoadedDoorLookup()
    {
        Dictionary<ZDOID, Door> lookup = new();
        // FindObjectsOfTypeAll also returns inactive objects, so entries are kept only when they
        // have a valid ZNetView. The first door found for each ZDO wins.
        Door[] doors = Resources.FindObjectsOfTypeAll<Door>();
        foreach (Door door in doors)
        {
            if (door == null) continue;
            ZNetView netView = door.GetComponentInParent<ZNetView>();
            ZDO zdo = netView != null && netView.IsValid() ? netView.GetZDO() : null;
            if (zdo != null && !lookup.ContainsKey(zdo.m_uid)) lookup.Add(zdo.m_uid, door);
        }
        return lookup;
    }

    private static void Reply(long peerId, string message)
    {
        // When the RPC is not registered, replies are silently dropped.
        if (rpc == null) return;
        ZPackage package = new();
        package.Write((byte)Command.Result);
        package.Write(message);
        rpc.SendPackage(peerId, package);
    }

    private static void OnResult(string message)
    {
        // Results appear on whichever machine receives them, the host included when it replies to
        // itself.
        LinkingSession.ShowMessage(message);
    }
}
