// Stand-in for the companion plug-in com.zenmefen.secret, which turns a stone wall panel into a
// secret door. A placed supported panel is converted: it gets a StoneveilDoor and an odd state value
// from 1 to 127 under its ZDO key; a switch moves it through InteractFromSwitch.
using System.Collections.Generic;
using BepInEx;
using HarmonyLib;

namespace Secret
{
    [BepInPlugin(Guid, "Secret", "1.0.0")]
    public class SecretPlugin : BaseUnityPlugin
    {
        public const string Guid = "com.zenmefen.secret";
        public const string StateKey = "com.zenmefen.secret.state.v1";
        // The panel prefabs it converts, by prefab hash.
        public static readonly Dictionary<int, string> Supported = new() { ["stone_wall_2x1".GetStableHashCode()] = "stone_wall_2x1" };
        private Harmony harmony;

        private void Awake()
        {
            harmony = new Harmony(Guid);
            harmony.CreateClassProcessor(typeof(PanelConversion)).Patch();
        }

        private void OnDestroy() => harmony?.UnpatchSelf();
    }

    [HarmonyPatch(typeof(ZNetView), "Awake")]
    internal static class PanelConversion
    {
        private static void Postfix(ZNetView __instance)
        {
            ZDO zdo = __instance.GetZDO();
            if (zdo == null || !SecretPlugin.Supported.ContainsKey(zdo.GetPrefab())) return;
            int state = zdo.GetInt(SecretPlugin.StateKey);
            if (state < 1 || state > 127 || (state & 1) == 0) zdo.Set(SecretPlugin.StateKey, 1);
            __instance.gameObject.AddComponent<StoneveilDoor>();
        }
    }

    public class StoneveilDoor : Door
    {
        // Sets the panel to the state the switch asks for; the switch has checked its own access.
        public bool InteractFromSwitch(Humanoid user, ZDOID switchId, bool open)
        {
            ZDO zdo = GetComponent<ZNetView>().GetZDO();
            if ((zdo.GetInt(ZDOVars.s_state) != 0) == open) return false;
            zdo.Set(ZDOVars.s_state, open ? 1 : 0);
            return true;
        }
    }
}
