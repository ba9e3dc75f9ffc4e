/// <summary>
/// Holds one constant, 0.5, named as a distance in metres.
/// </summary>
internal static class ArenaBuildingPlacementGap
{
    internal const float Metres = 0.5f;
}
