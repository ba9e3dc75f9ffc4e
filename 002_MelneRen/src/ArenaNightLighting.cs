/*
 * Switches the scene to a themed night look and back. The first Apply after a Restore snapshots
 * render settings, enabled directional lights and on-screen cameras. Every Apply then writes the
 * theme's trilight ambient, linear fog, moonlight and a solid sky colour to cameras. While active,
 * later Apply calls only re-theme the scene and record cameras they have not seen. Restore writes
 * the snapshots back, gives a remembered day sky to unrecorded solid-colour cameras, and clears
 * the lists. All state is static, so there is one snapshot for the whole process.
 */
using System.Collections.Generic;
using Landfall.TABS;
using UnityEngine;
using UnityEngine.Rendering;

internal static class ArenaNightLighting
{
    private sealed class LightState
    {
        internal Light Light;
        internal float Intensity;
        internal float Shadow;
        internal Color Color;
    }

    private sealed class CameraState
    {
        internal Camera Camera;
        internal CameraClearFlags Clear;
        internal Color Background;
    }

    /// <summary>
    /// Set once a camera clearing to the skybox has been seen; Restore does not reset it, so the
    /// day fallback outlives each night.
    /// </summary>
    private static bool haveDay;
    private static CameraClearFlags dayClear;
    private static Color dayBackground;
    private static bool active;
    private static AmbientMode ambientMode;
    private static Color ambientLight;
    private static Color ambientSky;
    private static Color ambientEquator;
    private static Color ambientGround;
    private static Color fogColor;
    private static float ambientIntensity;
    private static float reflection;
    private static float fogDensity;
    private static float fogStart;
    private static float fogEnd;
    private static bool fog;
    private static FogMode fogMode;
    private static Material skybox;
    private static readonly List<LightState> lights = new List<LightState>();
    private static readonly List<CameraState> cameras = new List<CameraState>();

    internal static bool Active => active;

    internal static void Apply(ArenaMapTheme theme)
    {
        // True only on the first Apply since the last Restore, the one call whose camera values
        // are the pre-night originals.
        bool remember = !active;
        if (!active)
        {
            active = true;
            ambientMode = RenderSettings.ambientMode;
            ambientLight = RenderSettings.ambientLight;
            ambientSky = RenderSettings.ambientSkyColor;
            ambientEquator = RenderSettings.ambientEquatorColor;
            ambientGround = RenderSettings.ambientGroundColor;
            ambientIntensity = RenderSettings.ambientIntensity;
            reflection = RenderSettings.reflectionIntensity;
            skybox = RenderSettings.skybox;
            fog = RenderSettings.fog;
            fogMode = RenderSettings.fogMode;
            fogColor = RenderSettings.fogColor;
            fogDensity = RenderSettings.fogDensity;
            fogStart = RenderSettings.fogStartDistance;
            fogEnd = RenderSettings.fogEndDistance;
            // Only directional lights enabled at this first call are recorded; lights added later
            // are not dimmed or restored.
            foreach (Light light in Object.FindObjectsOfType<Light>())
                if (light && light.enabled && light.type == LightType.Directional)
                    lights.Add(new LightState { Light = light, Intensity = light.intensity, Color = light.color, Shadow = light.shadowStrength });
        }
        RenderSettings.ambientMode = AmbientMode.Trilight;
        Color sky = theme.Sky;
        RenderSettings.ambientSkyColor = theme.AmbientSky;
        RenderSettings.ambientEquatorColor = theme.AmbientEquator;
        RenderSettings.ambientGroundColor = theme.AmbientGround;
        RenderSettings.ambientIntensity = 1f;
        RenderSettings.reflectionIntensity = 0.25f;
        RenderSettings.skybox = null;
        RenderSettings.fog = true;
        RenderSettings.fogMode = FogMode.Linear;
        // Fog uses the sky colour so distant geometry fades into the camera background.
        RenderSettings.fogColor = sky;
        RenderSettings.fogStartDistance = theme.FogStart;
        RenderSettings.fogEndDistance = theme.FogEnd;
        foreach (LightState state in lights)
            if (state.Light)
            {
                // Scales the snapshot intensity rather than the current one, so repeated Apply
                // calls do not compound the dimming.
                state.Light.intensity = state.Intensity * theme.MoonScale;
                state.Light.color = theme.Moon;
                // Caps shadows at 0.6 but keeps weaker originals; 1.0 becomes 0.6 and 0.4 stays
                // 0.4.
                state.Light.shadowStrength = Mathf.Min(state.Shadow, 0.6f);
            }
        Camera[] cams = Object.FindObjectsOfType<Camera>();
        foreach (Camera camera in cams)
        {
            // Render textures are previews and minimaps, not the player's sky.
            if (!camera || camera.targetTexture) continue;
            // Cameras seen by an earlier Apply get the new sky colour but are not recorded again.
            if (cameras.Exists(c => c.Camera == camera))
            {
                // A camera already recorded keeps its first snapshot.
                camera.clearFlags = CameraClearFlags.SolidColor;
                camera.backgroundColor = sky;
                continue;
            }
            if (remember)
            {
                cameras.Add(new CameraState { Camera = camera, Clear = camera.clearFlags, Background = camera.backgroundColor });
                // The first camera found clearing to the skybox supplies the day values used for
                // fallbacks in this method and in Restore.
                if (!haveDay && camera.clearFlags == CameraClearFlags.Skybox)
                {
                    haveDay = true;
                    dayClear = camera.clearFlags;
                    dayBackground = camera.backgroundColor;
                }
            }
            // If the host has a stuck copy of the previous arena, its snapshot is night. Once day
            // has been observed, reuse that day snapshot instead of poisoning the next rollback.
            else if (camera.clearFlags == CameraClearFlags.SolidColor && haveDay) cameras.Add(new CameraState { Camera = camera, Clear = dayClear, Background = dayBackground });
            else cameras.Add(new CameraState { Camera = camera, Clear = camera.clearFlags, Background = camera.backgroundColor });
            camera.clearFlags = CameraClearFlags.SolidColor;
            camera.backgroundColor = sky;
        }
        // Rebuilds the environment lighting so the changed ambient and skybox settings take
        // effect.
        DynamicGI.UpdateEnvironment();
    }

    internal static void Restore()
    {
        // Does nothing unless Apply ran since the last Restore.
        if (!active) return;
        active = false;
        RenderSettings.ambientMode = ambientMode;
        RenderSettings.ambientLight = ambientLight;
        RenderSettings.ambientSkyColor = ambientSky;
        RenderSettings.ambientEquatorColor = ambientEquator;
        RenderSettings.ambientGroundColor = ambientGround;
        RenderSettings.ambientIntensity = ambientIntensity;
        RenderSettings.reflectionIntensity = reflection;
        RenderSettings.skybox = skybox;
        RenderSettings.fog = fog;
        RenderSettings.fogMode = fogMode;
        RenderSettings.fogColor = fogColor;
        RenderSettings.fogDensity = fogDensity;
        RenderSettings.fogStartDistance = fogStart;
        RenderSettings.fogEndDistance = fogEnd;
        foreach (LightState state in lights)
            if (state.Light)
            {
                state.Light.intensity = state.Intensity;
                state.Light.color = state.Color;
                state.Light.shadowStrength = state.Shadow;
            }
        foreach (CameraState state in cameras)
            if (state.Camera)
            {
                state.Camera.clearFlags = state.Clear;
                state.Camera.backgroundColor = state.Background;
            }
        // A camera created while the night was active has no snapshot; give it the day sky.
        if (haveDay)
        {
            // Only cameras still clearing to a solid colour and missing from the snapshot are
            // changed.
            Camera[] cams = Object.FindObjectsOfType<Camera>();
            foreach (Camera camera in cams)
                if (camera && !camera.targetTexture && camera.clearFlags == CameraClearFlags.SolidColor && !cameras.Exists(c => c.Camera == camera))
                {
                    camera.clearFlags = dayClear;
                    camera.backgroundColor = dayBackground;
                }
        }
        // Emptying the lists lets the next Apply take a fresh snapshot.
        lights.Clear();
        cameras.Clear();
        DynamicGI.UpdateEnvironment();
    }
}
