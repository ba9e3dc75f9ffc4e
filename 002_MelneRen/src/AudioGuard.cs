/*
 * Holds a deploying unit's audio back. Track gives the unit a window that stays quiet until the
 * deployment delay plus 0.15 s has passed in scaled time and the placement voice has ended in
 * unscaled time. Once both are over, Update removes the window. The policy class holds the bare
 * rules. The transpiler sends the one PlayVocalSound call in VocalHandler.BatchedUpdate to
 * ArenaDeploymentVoice.PlayAmbient.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using Landfall.TABS;
using UnityEngine;

internal static class ArenaDeploymentAudioPolicy
{
    internal const float PlacementVolume = 0.19992f;

    /// <summary>
    /// The native volume is capped at the multiplier and floored at zero: 0.8 with 0.2 gives 0.2,
    /// 0.1 with 0.2 stays 0.1, and -0.1 gives 0.
    /// </summary>
    internal static float ReducedVolume(float nativeResult, float multiplier)
    {
        return System.Math.Max(0f, System.Math.Min(nativeResult, multiplier));
    }

    internal static bool Quiet(float now, float readyAfter, bool placementVoicePlaying)
    {
        return now < readyAfter || placementVoicePlaying;
    }
}

// Keeps a deploying unit quiet until it is ready and its placement voice has finished.
internal sealed class ArenaDeploymentAudioWindow : MonoBehaviour
{
    private AudioPlayer voice;
    private AudioClip clip;
    private float readyAfter;
    private float voiceEndsAt;

    internal bool Quiet
    {
        get
        {
            // The voice counts as playing only until its computed end, and only while the player
            // is still in use with the same clip, so a reused player cannot stretch the quiet.
            bool playing = Time.unscaledTime < voiceEndsAt && voice != null &&
                voice.isUsed && voice.source && voice.source.clip == clip;
            return ArenaDeploymentAudioPolicy.Quiet(Time.time, readyAfter, playing);
        }
    }

    internal static void Track(Unit unit, AudioPlayer placementVoice)
    {
        if (!unit)
        {
            return;
        }
        ArenaDeploymentAudioWindow window =
            unit.GetComponent<ArenaDeploymentAudioWindow>();
        if (!window)
        {
            window = unit.gameObject.AddComponent<ArenaDeploymentAudioWindow>();
        }
        window.voice = placementVoice;
        ArenaUnitDeployment deployment = unit.GetComponent<ArenaUnitDeployment>();
        // Uses 1.3 s when the unit has no deployment component. Tracking again restarts both
        // timers.
        window.readyAfter = Time.time + (deployment ? deployment.Duration : 1.3f) + 0.15f;
        window.clip = placementVoice.source.clip;
        // The clip length is divided by the absolute pitch, kept above 0.01: a 2 s clip at pitch 2
        // ends after 1 s. With no clip the voice counts as already ended.
        window.voiceEndsAt = Time.unscaledTime +
            (window.clip ? window.clip.length / Mathf.Max(0.01f,
                Mathf.Abs(placementVoice.source.pitch)) : 0f);
    }

    private void Update()
    {
        if (!Quiet)
        {
            Destroy(this);
        }
    }
}

// Routes the native ambient vocal call through the arena's guard.
[HarmonyPatch(typeof(VocalHandler), "BatchedUpdate")]
internal static class ArenaPlacementAmbientVoicePatch
{
    private static IEnumerable<CodeInstruction> Transpiler(
        IEnumerable<CodeInstruction> instructions)
    {
        MethodInfo original = AccessTools.Method(
            typeof(UnitSounds), "PlayVocalSound");
        MethodInfo guarded = AccessTools.Method(
            typeof(ArenaDeploymentVoice), "PlayAmbient");
        int replaced = 0;
        foreach (CodeInstruction instruction in instructions)
        {
            if ((instruction.opcode == OpCodes.Call ||
                instruction.opcode == OpCodes.Callvirt) &&
                Equals(instruction.operand, original))
            {
                // The guard is static, so a plain call takes the same stack arguments. Throwing
                // unless exactly one call was swapped stops the patch when the method body
                // differs.
                instruction.opcode = OpCodes.Call;
                instruction.operand = guarded;
                replaced++;
            }
            yield return instruction;
        }
        if (replaced != 1)
        {
            throw new System.InvalidOperationException(
                "Arena native ambient-voice call changed.");
        }
    }
}
