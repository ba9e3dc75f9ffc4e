// Stand-in for the HarmonyX-only members the plug-ins call on Lib.Harmony's patch records (IL manipulators, which Lib.Harmony does not have).
using System.Collections.ObjectModel;
using System.Runtime.CompilerServices;

namespace HarmonyLib
{
    public static class HarmonyXMembers
    {
        private sealed class Slot { internal Patch[] Value = new Patch[0]; }
        private static readonly ConditionalWeakTable<PatchInfo, Slot> manipulators = new();
        private static readonly ReadOnlyCollection<Patch> none = new(new Patch[0]);

        extension(PatchInfo info)
        {
            /// <summary>The IL manipulators of a patched method: always empty under Lib.Harmony, but kept per record when set.</summary>
            public ref Patch[] ilmanipulators => ref manipulators.GetValue(info, _ => new Slot()).Value;
        }

        extension(Patches patches)
        {
            public ReadOnlyCollection<Patch> ILManipulators => none;
        }
    }
}
