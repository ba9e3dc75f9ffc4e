using System;
using Landfall.TABS.AI.Components;
using Landfall.TABS.AI.Components.Tags;
using Unity.Entities;

namespace MelneRenLocal
{
    /// <summary>
    /// Targeting mode of siege units: only buildings and towers are chosen. It carries no data; the
    /// arena's targeting patches read its presence on the blueprint.
    /// </summary>
    [Serializable]
    public struct BuildingsOnlyTargeting : ITargetingComponent, IComponentData { }
}
