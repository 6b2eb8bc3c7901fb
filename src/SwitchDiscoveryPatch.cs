/*
 * Replaces the known-piece check for switch pieces. A switch piece counts as known when any DLC it
 * requires is installed and every requirement with a positive amount uses a material the player
 * already knows. Other modes and other pieces go to the original method.
 */
using HarmonyLib;

namespace DoorSwitch;

[HarmonyPatch(typeof(Player), nameof(Player.HaveRequirements), new[] { typeof(Piece), typeof(Player.RequirementMode) })]
internal static class SwitchDiscoveryPatch
{
    private static bool Prefix(Player __instance, Piece piece, Player.RequirementMode mode, ref bool __result)
    {
        if (mode != Player.RequirementMode.IsKnown || !SwitchPieceFactory.IsSwitchPiece(piece)) return true;
        if (piece.m_dlc.Length > 0 && !DLCMan.instance.IsDLCInstalled(piece.m_dlc))
        {
            __result = false;
            return false;
        }
        foreach (Piece.Requirement requirement in piece.m_resources)
        {
            if (requirement.m_resItem != null && requirement.m_amount > 0 &&
                !__instance.IsKnownMaterial(requirement.m_resItem.m_itemData.m_shared.m_name))
            {
                __result = false;
                return false;
            }
        }
        // Returning false skips the original check, so for switch pieces only this result is used.
        __result = true;
        return false;
    }
}
