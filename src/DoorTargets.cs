/*
 * Decides whether a networked object can be a link target. It qualifies if its prefab has a Door
 * in any child, if StoneveilCompatibility marks it as a converted panel, or if its loaded instance
 * holds a Door other than the adapter type.
 */
using UnityEngine;

namespace DoorSwitch;

internal static class DoorTargets
{
    internal static bool IsSupported(ZDO target)
    {
        if (target == null || ZNetScene.instance == null) return false;

        GameObject prefab = ZNetScene.instance.GetPrefab(target.GetPrefab());
        if (prefab == null) return false;
        if (prefab.GetComponentInChildren<Door>(true) != null) return true;
        if (StoneveilCompatibility.IsConvertedPanel(target)) return true;

        Door instance = ZNetScene.instance.FindInstance(target.m_uid)?.GetComponentInChildren<Door>(true);
        return instance != null && !StoneveilCompatibility.IsAdapter(instance);
    }
}
