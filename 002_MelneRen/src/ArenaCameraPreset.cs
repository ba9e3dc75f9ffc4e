using UnityEngine;

/// <summary>Fixed opposing command-camera presets, with the field of view widened for aspects
/// narrower than the reference aspect.</summary>
internal static class ArenaCameraPreset
{
  internal const float Distance = 60.46685f;
  internal const float Height = 76.03011f;
  internal const float Pitch = 49.369366f;
  /// <summary>
  /// At or above this aspect the reference field of view is used unchanged.
  /// </summary>
  internal const float ReferenceAspect = 0.8904364f;
  internal const float ReferenceFieldOfView = 32.14657f;

  /// <summary>
  /// Side 0 sits at negative x and side 1 at positive x, facing each other along x.
  /// </summary>
  internal static Vector3 Position(int side) => new Vector3(side == 0 ? -Distance : Distance, Height, 0f);

  /// <summary>Horizontal yaw for each side; the two sides face each other.</summary>
  internal static float Yaw(int side) => side == 0 ? 90f : 270f;

  internal static float FieldOfView(float aspect)
  {
    // Scales the half-angle tangent so narrower screens keep the same horizontal view; at half the
    // reference aspect the tangent doubles, 32.1 degrees becoming about 60.9.
    return 2f * Mathf.Atan(Mathf.Tan(ReferenceFieldOfView * Mathf.Deg2Rad * 0.5f) * Mathf.Max(1f, ReferenceAspect / aspect)) * Mathf.Rad2Deg;
  }
}
