/*
 * Refuses a player's network request on the server by logging a warning, with a strictSync hint
 * when asked, and then sending the same message back to that player as an alert.
 */
using Together;
using UnityEngine;

namespace NewFirearms
{
    internal static class NetworkAction
    {
        public static void DenyAction(ScavPlayer plr, string msg, bool canBeFixedWithSwitchingStrictSync = false)
        {
            if (canBeFixedWithSwitchingStrictSync)
                Debug.LogWarning(
                    $"[NewFirearms] {plr}: {msg}\nThis can be fixing by toggling strictSync in Settings.json");
            else
                Debug.LogWarning($"[NewFirearms] {plr}: {msg}");
            plr.Server_DoAlertSingle(ref msg);
        }
    }
}
