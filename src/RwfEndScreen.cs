using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace Scoreboard
{
    // RoundsWithFriends presents the match result as a "victory" menu with rematch/leave choices.
    // When it is installed, the host holds that menu back while everyone sees the game totals, and
    // the game-end hold steps aside.
    internal static class RwfEndScreen
    {
        internal static bool Active { get; private set; }

        private static MethodInfo openMethod;
        private static bool bypass;

        internal static void TryPatch(Harmony harmony)
        {
            try
            {
                Type popupType = AccessTools.TypeByName("RWF.UI.PopUpMenu");
                openMethod = popupType != null ? AccessTools.Method(popupType, "Open") : null;
                if (openMethod == null)
                {
                    Scoreboard.Log.LogInfo("RoundsWithFriends end menu not found; game totals use the game-end hook.");
                    return;
                }
                harmony.Patch(openMethod, prefix: new HarmonyMethod(typeof(RwfEndScreen), nameof(OpenPrefix)));
                Active = true;
            }
            catch (Exception e)
            {
                Active = false;
                Scoreboard.Log.LogError("Couldn't hook the RoundsWithFriends end menu: " + e);
            }
        }

        private static bool OpenPrefix(object __instance, List<string> choices, Action<string> callback)
        {
            try
            {
                // The flag is set only during OpenNow's reflective call, so the reopened menu
                // passes through instead of being held again.
                if (bypass) return true;                                     // our own delayed open comes through here
                // Only a menu offering REMATCH is treated as the victory menu. Every other popup
                // opens normally.
                if (choices == null || !choices.Contains("REMATCH")) return true;   // not a victory menu
                float duration;
                // HostFinalSettings doesn't check whether this machine is host. Any client running
                // the patch holds its own menu and broadcasts totals.
                if (!BoardSync.HostFinalSettings(out duration)) return true;

                // Hold the buttons while everyone sees the totals.
                Scoreboard.Instance.StartCoroutine(HoldMenu(__instance,
                    new List<string>(choices), callback, duration));
                // Returning false skips the original Open. HoldMenu must call it later, or the
                // menu never appears.
                return false;
            }
            catch (Exception e)
            {
                Scoreboard.Log.LogError("End menu hold failed, opening it normally: " + e);
                return true;
            }
        }

        private static IEnumerator HoldMenu(object menu, List<string> choices, Action<string> callback, float duration)
        {
            BoardSync.BroadcastFinal(duration);          // shows everyone the totals
            yield return new WaitForSecondsRealtime(duration);
            ScoreboardUI.SafeHide();
            // The copied choices and the original callback are reused, so the reopened menu
            // behaves as the intercepted one would have.
            OpenNow(menu, choices, callback);
        }

        private static void OpenNow(object menu, List<string> choices, Action<string> callback)
        {
            // The flag resets in finally, so an exception in Open can't leave later menus unheld.
            bypass = true;
            try { openMethod.Invoke(menu, new object[] { choices, callback }); }
            catch (Exception e) { Scoreboard.Log.LogError("Couldn't reopen the end menu: " + e); }
            finally { bypass = false; }
        }
    }
}
