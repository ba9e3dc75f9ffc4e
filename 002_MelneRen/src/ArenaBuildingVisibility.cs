/// <summary>Temporary per-team visibility for ordinary deployed towers.</summary>
internal sealed class ArenaBuildingVisibility
{
  /// <summary>
  /// One toggle per side, 0 and 1; all start off.
  /// </summary>
  private readonly bool[] enabled = new bool[2];

  /// <summary>
  /// Out-of-range sides read as disabled rather than throwing.
  /// </summary>
  internal bool Enabled(int side) => side >= 0 && side < enabled.Length && enabled[side];

  /// <summary>True for the side's own three towers while its toggle is on.</summary>
  internal bool FadesTower(int side, int index) => Enabled(side) && index >= 0 && index < 6 && index / 3 == side;

  /// <summary>An overlay focused on a text field must not consume its keyboard input.</summary>
  internal void Toggle(int side, bool typing)
  {
    // Ignored while typing, and for any side but 0 or 1.
    if ((side != 0 && side != 1) || typing) return;
    enabled[side] = !enabled[side];
  }

  internal void Reset(int side)
  {
    if (side >= 0 && side < enabled.Length) enabled[side] = false;
  }
}
