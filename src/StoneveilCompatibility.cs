/*
 * Lets panels from another plugin be linked and operated, by looking up that plugin by id and
 * using reflection. IsConvertedPanel returns false when that plugin is not loaded. The adapter
 * door type is recognised by its full name.
 */
using BepInEx.Bootstrap;
using HarmonyLib;
using System;
using System.Collections;
using System.Reflection;

namespace DoorSwitch;

internal static class StoneveilCompatibility
{
    private const string PluginId = "com.zenmefen.secret";
    private const string StateKey = "com.zenmefen.secret.state.v1";

    internal static bool IsConvertedPanel(ZDO target)
    {
        if (target == null || !Chainloader.PluginInfos.TryGetValue(PluginId, out BepInEx.PluginInfo plugin))
            return false;

        int value = target.GetInt(StateKey);
        // Only odd values from 1 to 127 pass; for example 3 qualifies, while 4 and 129 do not.
        if (value < 1 || value > 127 || (value & 1) == 0)
            return false;

        Type module = plugin.Instance.GetType();
        FieldInfo field = AccessTools.Field(module, "Supported");
        // The prefab hash must be a key in the plugin's static Supported dictionary.
        return field?.GetValue(null) is IDictionary supported && supported.Contains(target.GetPrefab());
    }

    internal static bool IsAdapter(Door door)
    {
        return door?.GetType().FullName == "Secret.StoneveilDoor";
    }

    internal static bool TryInteractFromSwitch(Door door, Humanoid user, ZDOID switchId, bool open, out bool result)
    {
        result = false;
        if (!IsAdapter(door)) return false;

        MethodInfo method = AccessTools.Method(door.GetType(), "InteractFromSwitch",
            new[] { typeof(Humanoid), typeof(ZDOID), typeof(bool) });
        // Returning false when the method is missing lets the caller fall back to a plain
        // Door.Interact.
        if (method == null) return false;

        result = (bool)method.Invoke(door, new object[] { user, switchId, open });
        return true;
    }
}
