using Landfall.TABS;
/// <summary>Crossing plus facing is the commitment point for a tower shot.</summary>
internal static class ArenaCarTowerApproach
{
    internal static bool PassedFront(float nose, float rear, float towerFront, float downfieldFacing)
    {
        // Counts as passed once the rear is 1.2 beyond the front, or the nose is at the front
        // while facing downfield.
        return rear < towerFront - 1.2f || (nose <= towerFront + .05f && downfieldFacing > .9f);
    }
}
