using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace ModHub
{
    /// <summary>
    /// Patches GameCamera.UpdateMouseCapture, with the target looked up by name so a missing method
    /// disables the patch instead of failing the load.
    /// </summary>
    [HarmonyPatch]
    internal static class GameCameraMouseCapturePatch
    {
        private static MethodBase TargetMethod()
        {
            return AccessTools.Method(typeof(GameCamera), "UpdateMouseCapture");
        }

        private static bool Prepare()
        {
            // Harmony skips this patch when Prepare returns false, so a null lookup never reaches
            // patching.
            return TargetMethod() != null;
        }

        // While the hub is blocking, hold the cursor open / not locked so you can
        // never get stuck clicking.
        private static bool Prefix()
        {
            if (!HubState.Blocked) return true;
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
            // Returning false skips the game's capture logic, so it cannot re-lock the cursor
            // every frame.
            return false;
        }
    }

    // Skips the pause Menu's Update while the hub suppresses the pause menu.
    [HarmonyPatch]
    internal static class MenuUpdatePatch
    {
        private static MethodBase TargetMethod()
        {
            return AccessTools.Method(typeof(Menu), "Update");
        }

        private static bool Prepare()
        {
            return TargetMethod() != null;
        }

        private static bool Prefix()
        {
            // False skips the original Update entirely.
            return !HubState.SuppressPauseMenu;
        }
    }
}
