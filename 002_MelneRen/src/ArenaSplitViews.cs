/*
 * Runs two side-by-side perspective cameras, side 0 on the left half and side 1 on the right, both
 * copied from a source camera. While they exist, the source camera and its controller are held
 * still. Move turns each seat's mouse and stick input into clamped pitch and yaw and bounded
 * flying movement, using the game's look sensitivity, invert and smoothing settings.
 * HoldNativeCamera can be called repeatedly: it re-disables the native camera, and it recomputes
 * aspect and field of view only when the screen size changes. Dispose destroys both cameras and
 * restores the source camera and controller movement.
 */
using System;
using Landfall.TABS;
using UnityEngine;

internal sealed class ArenaSplitViews : IDisposable
{
    public readonly Camera[] Cameras = new Camera[2];
    /// <summary>
    /// Angles are stored per side, so pitch is clamped on the stored value rather than read back
    /// from the transform's Euler angles.
    /// </summary>
    private readonly float[] yaw = new float[2], pitch = new float[2];
    private readonly Vector2[] lookVelocity = new Vector2[2];
    /// <summary>
    /// sourceEnabled is recorded so Dispose can restore the source camera's original state.
    /// </summary>
    private readonly Camera source; private readonly SandboxPlacementCamera nativeController; private readonly bool sourceEnabled;
    private readonly SettingsInstance lookSettings, invertX, invertY;
    private readonly MouseLook nativeLook;
    private bool fullscreen;
    /// <summary>
    /// -1 forces the first HoldNativeCamera call to compute aspect and field of view.
    /// </summary>
    private int screenWidth = -1, screenHeight = -1;
    public ArenaSplitViews(Transform parent, Camera source, SandboxPlacementCamera controller)
    {
        this.source = source; nativeController = controller; sourceEnabled = source.enabled;
        lookSettings = ServiceLocator.GetService<GlobalSettingsHandler>().GetSettingsInstance("CONTROL_LOOK");
        nativeLook = controller ? controller.GetComponent<MouseLook>() : null;
        invertX = ServiceLocator.GetService<GlobalSettingsHandler>().GetSettingsInstance("CONTROL_INVERT_X");
        invertY = ServiceLocator.GetService<GlobalSettingsHandler>().GetSettingsInstance("CONTROL_INVERT_Y");
        for (int side = 0; side < 2; side++) {
            var go = new GameObject(side == 0 ? "Arena red perspective" : "Arena blue perspective");
            go.transform.SetParent(parent, false);
            // Tagging side 0 MainCamera lets Camera.main find it.
            if (side == 0) go.tag = "MainCamera";
            var cam = go.AddComponent<Camera>(); cam.CopyFrom(source); cam.forceIntoRenderTexture = true;
            // Depth source+2+side draws both halves after the source camera, with side 1 above
            // side 0.
            cam.rect = new Rect(side * .5f, 0, .5f, 1); cam.depth = source.depth + 2 + side;
            cam.orthographic = false; cam.nearClipPlane = .15f; cam.farClipPlane = 800f; cam.enabled = true;
            Cameras[side] = cam; Reset(side);
        }
        HoldNativeCamera();
    }
    public void Reset(int side)
    {
        var cam = Cameras[side];
        cam.transform.position = ArenaCameraPreset.Position(side);
        pitch[side] = 49.369366f; yaw[side] = ArenaCameraPreset.Yaw(side);
        lookVelocity[side] = Vector2.zero;
        cam.transform.rotation = Quaternion.Euler(pitch[side], yaw[side], 0);
    }
    public void Move(int side, ArenaLocalSeat input, float dt)
    {
        // A seat that has not joined or is in the shop does not turn, and its smoothing velocity
        // is cleared so the view does not drift when input resumes.
        if (!input.Joined || input.Shop) { lookVelocity[side] = Vector2.zero; return; }
        var cam = Cameras[side].transform;
        // The slider is doubled with a floor of 0.05, so a slider value of 0.5 gives 1.0 and a
        // slider value of 0 gives 0.05.
        float scale = Mathf.Max(.05f, lookSettings == null ? 1 : lookSettings.NormalizedSliderValue * 2);
        MouseLookPreset preset = null;
        // The native sensitivity and the current preset's sensitivity multiply in only for a valid
        // preset index; that preset is kept for the smoothing step.
        if (nativeLook) { scale *= nativeLook.sensitivity; var presets = nativeLook.m_MouseLookPresets; int index = nativeLook.m_currentMouseLookPreset; if (presets != null && index >= 0 && index < presets.Length) scale *= (preset = presets[index]).sensitivity; }
        Vector2 motion = new Vector2(input.DeltaX * InControl.MouseBindingSource.ScaleX, input.DeltaY * InControl.MouseBindingSource.ScaleY) * scale;
        if (invertX != null && invertX.currentValue == 1) motion.x = -motion.x;
        if (invertY != null && invertY.currentValue == 1) motion.y = -motion.y;
        // Smoothing caps dt at 0.02, adds motion*dt to the velocity, removes a damper*dt*2
        // fraction of it, and outputs velocity*dt*100. For example, from rest with motion 1, dt
        // 0.02 and damper 5: velocity becomes 0.02*0.8=0.016, and the output is 0.032.
        if (preset != null && preset.smoothCam) { float applyMotionDt = Mathf.Clamp(dt, 0, .02f); lookVelocity[side] += motion * applyMotionDt; lookVelocity[side] -= lookVelocity[side] * Mathf.Clamp01(preset.damper * applyMotionDt * 2); motion = lookVelocity[side] * applyMotionDt * 100; } else lookVelocity[side] = Vector2.zero;
        // Pitch stays within ±85 degrees so the view never flips over vertical. Sticks add 105
        // degrees per second of pitch and 125 of yaw.
        pitch[side] = Mathf.Clamp(pitch[side] + motion.y + input.LookY * 105 * dt, -85, 85); yaw[side] += motion.x + input.LookX * 125 * dt;
        cam.rotation = Quaternion.Euler(pitch[side], yaw[side], 0);
        Vector3 v = cam.forward * input.MoveZ + cam.right * input.MoveX + Vector3.up * input.Height;
        // Normalizing only above length 1 keeps diagonals from moving faster while partial analog
        // input stays slow.
        if (v.sqrMagnitude > 1) v.Normalize();
        Vector3 pos = cam.position + v * (input.Fast ? 42 : 19) * dt;
        // Position is kept inside a fixed box over the arena, 13 to 140 high.
        pos.x = Mathf.Clamp(pos.x, -110, 110); pos.y = Mathf.Clamp(pos.y, 13, 140); pos.z = Mathf.Clamp(pos.z, -105, 105);
        cam.position = pos;
    }
    public void SetFullscreen(bool value)
    {
        // Does nothing if the mode is unchanged or either camera is gone.
        if (fullscreen == value || !Cameras[0] || !Cameras[1]) return;
        fullscreen = value; Cameras[0].rect = value ? new Rect(0,0,1,1) : new Rect(0,0,.5f,1); Cameras[1].enabled = !value;
        // Resetting the width makes the next HoldNativeCamera call recompute the aspect for the
        // new rect.
        screenWidth = -1;
    }
    public void HoldNativeCamera()
    {
        if (source) source.enabled = false;
        if (nativeController)
        {
            nativeController.AllowMovement(false); nativeController.StopAllCoroutines();
            var look = nativeController.GetComponent<MouseLook>(); if (look) look.AlowInput(false);
            var movement = nativeController.GetComponent<CameraMovement>(); if (movement) movement.Velocity = Vector3.zero;
        }
        if (screenWidth == Screen.width && screenHeight == Screen.height) return;
        screenWidth = Screen.width; screenHeight = Screen.height;
        // Aspect uses the viewport's pixel width, so a 1920x1080 screen split in half gives
        // 960/1080≈0.89. Max(1) avoids dividing by zero.
        foreach (var cam in Cameras) if (cam) { cam.aspect = Mathf.Max(1, Screen.width * cam.rect.width) / Mathf.Max(1, Screen.height); cam.fieldOfView = ArenaCameraPreset.FieldOfView(cam.aspect); }
    }
    public void Dispose()
    {
        foreach (var c in Cameras) if (c) UnityEngine.Object.Destroy(c.gameObject);
        // Restores the source camera's recorded enabled state and re-enables controller movement.
        if (source) source.enabled = sourceEnabled; if (nativeController) nativeController.AllowMovement(true);
    }
}
