/*
 * Stores link lists on ZDOs as one string of semicolon-separated entries. Each entry is "g:"
 * followed by a stable identity. A switch keeps its targets under LinksKey, and a door keeps the
 * switches that control it under DoorControllersKey. Reads split the string, drop blanks and
 * duplicates, and resolve stable entries through StableIdentity, skipping any that do not resolve.
 * Entries without the stable form count as legacy and are never resolved. Writes claim the ZDO on
 * a server before setting it.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DoorSwitch;

internal static class SwitchData
{
    internal const string LinksKey = "doorswitch_links";
    internal const string ModeKey = "doorswitch_mode";
    internal const string LastStateKey = "doorswitch_last_state";
    internal const string ActivationKey = "doorswitch_activation";
    internal const string DoorControllersKey = "doorswitch_controllers";
    internal const string DirectInteractionDisabledKey = "doorswitch_direct_disabled";

    internal static List<ZDOID> ReadLinks(ZDO zdo) => ReadIds(zdo, LinksKey);
    internal static List<ZDOID> ReadDoorControllers(ZDO zdo) => ReadIds(zdo, DoorControllersKey);
    /// <summary>
    /// Counts raw distinct entries, including legacy and unresolved ones.
    /// </summary>
    internal static int LinkCount(ZDO zdo) => Entries(zdo, LinksKey).Count;
    internal static bool HasLegacyLinks(ZDO zdo) => Entries(zdo, LinksKey).Any(entry => !IsStable(entry));

    internal static bool ContainsLink(ZDO source, ZDO target) => Contains(source, LinksKey, target);
    internal static void AddLink(ZDO source, ZDO target) => Add(source, LinksKey, target);
    internal static void RemoveLink(ZDO source, ZDO target) => Remove(source, LinksKey, target);

    internal static void AddController(ZDO target, ZDO controller) => Add(target, DoorControllersKey, controller);
    internal static void RemoveController(ZDO target, ZDO controller) => Remove(target, DoorControllersKey, controller);
    /// <summary>
    /// Only stable entries count, so a door whose list holds only legacy entries has a count of
    /// zero.
    /// </summary>
    internal static int ControllerCount(ZDO target) => Entries(target, DoorControllersKey).Count(IsStable);

    internal static void ClearLinks(ZDO source)
    {
        Claim(source);
        source.Set(LinksKey, string.Empty);
    }

    internal static bool IsDirectInteractionDisabled(ZDO zdo)
    {
        return zdo != null && zdo.GetBool(DirectInteractionDisabledKey, false);
    }

    internal static void SetDirectInteractionDisabled(ZDO zdo, bool disabled)
    {
        if (zdo == null) return;
        Claim(zdo);
        zdo.Set(DirectInteractionDisabledKey, disabled);
    }

    internal static void Claim(ZDO zdo)
    {
        // Ownership is taken only when running as server; on a client this does nothing.
        if (zdo != null && ZNet.instance != null && ZNet.instance.IsServer()) zdo.SetOwner(ZNet.GetUID());
    }

    private static List<string> Entries(ZDO zdo, string key)
    {
        // For example, "g:a;;g:a;b" yields ["g:a", "b"]. A null ZDO or a missing key yields an
        // empty list.
        return (zdo?.GetString(key, string.Empty) ?? string.Empty)
            .Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries)
            .Distinct().ToList();
    }

    private static bool IsStable(string entry)
    {
        // A stable entry is "g:" followed by a GUID in the 32-digit hex N format, with nothing
        // else.
        return entry.StartsWith("g:", StringComparison.Ordinal) && Guid.TryParseExact(entry.Substring(2), "N", out _);
    }
    private static List<ZDOID> ReadIds(ZDO zdo, string key)
    {
        List<ZDOID> ids = new List<ZDOID>();
        foreach (string entry in Entries(zdo, key))
        {
            if (!IsStable(entry)) continue;
            ZDO resolved = StableIdentity.Resolve(entry.Substring(2));
            if (resolved != null) ids.Add(resolved.m_uid);
        }
        return ids;
    }

    private static bool Contains(ZDO source, string key, ZDO target)
    {
        string identity = target?.GetString(StableIdentity.Key, string.Empty);
        // A target without an identity has never been added, so it is reported as not contained.
        return !string.IsNullOrEmpty(identity) && Entries(source, key).Contains("g:" + identity);
    }

    private static void Add(ZDO source, string key, ZDO target)
    {
        if (source == null || target == null) return;
        Claim(source);
        // Ensure gives the target an identity if it lacks one, which also writes to the target's
        // ZDO.
        string entry = "g:" + StableIdentity.Ensure(target);
        // Legacy entries are dropped whenever an entry is added, so adding one link removes every
        // old-format entry from that list.
        List<string> entries = Entries(source, key).Where(IsStable).ToList();
        if (!entries.Contains(entry)) entries.Add(entry);
        source.Set(key, string.Join(";", entries));
    }

    private static void Remove(ZDO source, string key, ZDO target)
    {
        if (source == null || target == null) return;
        Claim(source);
        List<string> entries = Entries(source, key);
        // Unlike Add, this keeps legacy entries in the list.
        entries.Remove("g:" + target.GetString(StableIdentity.Key, string.Empty));
        source.Set(key, string.Join(";", entries));
    }

    internal static SwitchMode ReadMode(ZDO zdo)
    {
        int mode = zdo?.GetInt(ModeKey, 0) ?? 0;
        // Stored values outside 0 to 2 fall back to Toggle. A missing key reads as 0.
        return mode >= 0 && mode <= 2 ?
            (SwitchMode)mode : SwitchMode.Toggle;
    }

    internal static string GetModeName(SwitchMode mode)
    {
        switch (mode)
        {
            case SwitchMode.Close: return "Close";
            case SwitchMode.Open: return "Open";
            default: return "Toggle";
        }
    }
}
