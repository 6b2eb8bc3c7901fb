/*
 * Gives a ZDO a random identity string stored under Key, and maps that string back to a live ZDO.
 * Links therefore do not depend on a ZDO's numeric id. Resolve reads ZDOMan's private object table
 * by reflection and caches an identity index for one second.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;

namespace DoorSwitch;

internal static class StableIdentity
{
    internal const string Key = "latchlink_identity";
    private static readonly FieldInfo ObjectsField = AccessTools.Field(typeof(ZDOMan), "m_objectsByID");
    private static readonly Stopwatch Clock = Stopwatch.StartNew();
    private static readonly Dictionary<string, ZDO> Index = new Dictionary<string, ZDO>();
    private static ZDOMan indexedManager;
    private static long nextRefresh;

    internal static string Ensure(ZDO zdo)
    {
        string value = zdo.GetString(Key, string.Empty);
        // A missing or malformed value is replaced with a new 32-digit hex GUID. On a server the
        // ZDO is claimed before the write.
        if (!Guid.TryParseExact(value, "N", out _))
        {
            SwitchData.Claim(zdo);
            value = Guid.NewGuid().ToString("N");
            zdo.Set(Key, value);
        }
        // Forcing a rebuild lets the next Resolve find the identity that was just written.
        nextRefresh = 0;
        return value;
    }

    internal static ZDO Resolve(string identity)
    {
        ZDOMan manager = ZDOMan.instance;
        if (manager == null) return null;
        if (!ReferenceEquals(manager, indexedManager) || Clock.ElapsedMilliseconds >= nextRefresh)
        {
            Index.Clear();
            indexedManager = manager;
            nextRefresh = Clock.ElapsedMilliseconds + 1000;
            foreach (ZDO zdo in ((Dictionary<ZDOID, ZDO>)ObjectsField.GetValue(manager)).Values)
            {
                string value = zdo.GetString(Key, string.Empty);
                if (string.IsNullOrEmpty(value)) continue;
                // An identity held by two ZDOs is marked null, so it resolves to nothing and not
                // to one of them at random.
                if (Index.ContainsKey(value)) Index[value] = null;
                else Index.Add(value, zdo);
            }
        }
        if (!Index.TryGetValue(identity, out ZDO candidate) || candidate == null) return null;
        // The cached ZDO must still be registered under its id and still carry the same identity,
        // because either can change within the cache interval.
        return manager.GetZDO(candidate.m_uid) == candidate &&
            candidate.GetString(Key, string.Empty) == identity ? candidate : null;
    }
}
