using UnityEngine;

/// <summary>Turns the permanent cannon around its supports, then returns both parts to attached rest.</summary>
/// <remarks>The barrel pitches and yaws about a pivot on its axis; the supports follow the yaw only.</remarks>
internal sealed class ArenaCannonAim
{
  internal const float ReturnDegreesPerSecond = 45f;

  private readonly Transform platform;
  private readonly Transform barrel;
  private readonly Transform supports;
  private readonly Vector3 barrelPosition, supportPosition;
  private readonly Vector3 pivot, muzzle, axis;
  private readonly Quaternion barrelRotation, supportRotation;
  private Quaternion yaw = Quaternion.identity, pitch = Quaternion.identity;

  internal ArenaCannonAim(Transform platform, Transform barrel, Transform supports, bool blue, float scale)
  {
    this.platform = platform;
    this.barrel = barrel;
    this.supports = supports;
    barrelPosition = barrel.localPosition;
    barrelRotation = barrel.localRotation;
    supportPosition = supports.localPosition;
    supportRotation = supports.localRotation;

    // The barrel axis slopes 8 degrees upward, facing away from its own side.
    float side = blue ? 1f : -1f;
    // Blue's axis points toward negative x and red's toward positive x, each tilted 8 degrees up.
    axis = new Vector3(-side * Mathf.Cos(8f * Mathf.Deg2Rad), Mathf.Sin(8f * Mathf.Deg2Rad), 0f);
    Vector3 mount = new Vector3(side * 32.75f, 12.07f, 0f) * scale;
    // Pivot sits 1.85 units and muzzle 5.3 units along the axis from the mount, both scaled.
    pivot = mount + axis * (1.85f * scale);
    muzzle = mount + axis * (5.3f * scale);
  }

  /// <summary>World position of the muzzle under the current aim.</summary>
  internal Vector3 Muzzle => platform.TransformPoint(pivot + yaw * pitch * (muzzle - pivot));

  /// <summary>Orients the supports to the target's bearing and pitches the muzzle to its height.</summary>
  internal bool Aim(Vector3 target)
  {
    Vector3 local = platform.InverseTransformPoint(target) - pivot;
    // A target at the pivot has no direction, so the aim is left unchanged.
    if (local.sqrMagnitude < 0.0001f) return false;
    Vector3 horizontal = local;
    horizontal.y = 0f;
    // A target straight above or below keeps the previous yaw.
    if (horizontal.sqrMagnitude > 0.0001f)
      yaw = Quaternion.AngleAxis(Vector3.SignedAngle(new Vector3(axis.x, 0f, 0f), horizontal, Vector3.up), Vector3.up);
    // Pitch is measured in the yawed frame, so applying yaw then pitch reaches the target.
    pitch = Quaternion.FromToRotation(axis, Quaternion.Inverse(yaw) * local.normalized);
    Apply();
    return true;
  }

  /// <summary>Turns both parts back toward rest at a fixed rate.</summary>
  internal void Return(float seconds)
  {
    if (seconds <= 0f) return;
    // At 45 degrees per second, a 0.5 s frame turns each part up to 22.5 degrees.
    float rate = ReturnDegreesPerSecond * seconds;
    yaw = Quaternion.RotateTowards(yaw, Quaternion.identity, rate);
    pitch = Quaternion.RotateTowards(pitch, Quaternion.identity, rate);
    Apply();
  }

  private void Apply()
  {
    Quaternion pose = yaw * pitch;
    barrel.localRotation = pose * barrelRotation;
    // Rotating the rest offset about the pivot keeps the barrel turning in place rather than about
    // its own origin.
    barrel.localPosition = pivot + pose * (barrelPosition - pivot);
    // The supports take yaw only so they stay upright.
    supports.localRotation = yaw * supportRotation;
    supports.localPosition = pivot + yaw * (supportPosition - pivot);
  }

  internal void Restore()
  {
    // Checks each transform since either may already be destroyed.
    if (barrel)
    {
      barrel.localPosition = barrelPosition;
      barrel.localRotation = barrelRotation;
    }
    if (supports)
    {
      supports.localPosition = supportPosition;
      supports.localRotation = supportRotation;
    }
    yaw = pitch = Quaternion.identity;
  }
}
