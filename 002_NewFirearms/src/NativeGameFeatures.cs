/*
 * Gates game features on GameBuildInfo.IsFullGame: hearing protection, achievement unlocks,
 * trader-death mood penalties and the lab escape that starts when a scientist is hit. Calls behind
 * the check sit in separate NoInlining methods, so each body is JIT-compiled only after the check
 * has passed.
 */
using System.Runtime.CompilerServices;
using CUCoreLib.Helpers;
using UnityEngine;

namespace NewFirearms;

internal static class NativeGameFeatures
{
    internal static bool HasHearingProtection(Body body)
    {
        return GameBuildInfo.IsFullGame && ReadHearingProtection(body);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    static bool ReadHearingProtection(Body body)
    {
        return body.HasHearingProtection();
    }

    internal static void UnlockFiringAchievement(Body shooter)
    {
        // Only the local player's own body earns the achievement, and a null main camera skips it.
        if (GameBuildInfo.IsFullGame && PlayerCamera.main != null && shooter == PlayerCamera.main.body)
            UnlockPlayingWithFire();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    static void UnlockPlayingWithFire()
    {
        SteamManager.TryUnlockAchievement("PLAYINGWITHFIRE");
    }


    internal static void ApplyTraderDeathConsequences(Body body)
    {
        // Builds that are not the full game always apply the penalty with 30 sickness and unlock
        // nothing.
        if (GameBuildInfo.IsFullGame)
            ApplyFullGameTraderDeathConsequences(body);
        else
            ApplyTraderDeathMood(body, sickness: 30f);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    static void ApplyFullGameTraderDeathConsequences(Body body)
    {
        // A body with charType 2 gets no mood penalty but still triggers the achievement.
        // Otherwise a body without a mindWipe takes 30 sickness and one with a mindWipe takes 15.
        if (body.charType != 2)
            ApplyTraderDeathMood(body, body.mindWipe == null ? 30f : 15f);
        SteamManager.TryUnlockAchievement("MYSURVIVALOVERYOURS");
    }

    static void ApplyTraderDeathMood(Body body, float sickness)
    {
        body.happiness -= 10f;
        body.traumaAmount += 30f;
        body.sicknessAmount += sickness;
        body.StartCoroutine(body.Cry());
    }

    internal static void NotifyScientistHit(GameObject target)
    {
        if (GameBuildInfo.IsFullGame && target.CompareTag("Scientist"))
            BeginLabEscape();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    static void BeginLabEscape()
    {
        if (EndLabScript.instance != null)
            EndLabScript.instance.BeginEscapeSequence();
    }
}
