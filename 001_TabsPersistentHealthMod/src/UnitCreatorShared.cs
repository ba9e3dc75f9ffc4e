/*
 * Shared unit creator helpers: matching components by runtime type, turning type names into
 * labels, guarding pitch and turn speed, finding or building a voice bundle, plus a serializable
 * record of unit defaults.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Landfall.TABS;
using System.Text.RegularExpressions;

namespace Tabs.PersistentHealth.Mod
{
    internal static class UnitDefaultsControls
    {
        /// <summary>
        /// Matches by exact runtime type rather than equality and returns the first hit; null or no
        /// match gives -1.
        /// </summary>
        internal static int IndexOf<T>(IList<T> choices, T selected)
        {
            if (selected == null) return -1;
            for (int index = 0; index < choices.Count; index++)
                if (choices[index] != null && choices[index].GetType() == selected.GetType())
                    return index;
            return -1;
        }

        internal static string TypeName(object component)
        {
            string name = component?.GetType().Name ?? "None";
            // Suffixes are stripped in order, so FooTargetingMovement loses both, while a name
            // equal to a suffix is kept.
            foreach (var suffix in new[] { "Movement", "Targeting" })
                if (name.EndsWith(suffix, StringComparison.Ordinal) && name.Length > suffix.Length)
                    name = name.Substring(0, name.Length - suffix.Length);
            // A space goes before each capital that follows a lowercase letter or digit:
            // KeepPreferredDistance becomes Keep Preferred Distance.
            return Regex.Replace(name, "(?<=[a-z0-9])([A-Z])", " $1");
        }

        internal static float EffectivePitch(float pitch) =>
            FormationMember.Finite(pitch) && pitch > 0f ? pitch : 1f;

        /// <summary>
        /// TurnSpeed is read as a percentage, so 150 gives 1.5; a null blueprint or non-finite
        /// value gives 1.
        /// </summary>
        internal static float TurnSpeedMultiplier(UnitBlueprint blueprint) =>
            blueprint != null && FormationMember.Finite(blueprint.TurnSpeed)
                ? blueprint.TurnSpeed / 100f
                : 1f;

        internal static VoiceBundle ResolveVoice(
            UnitBlueprint source,
            IEnumerable<VoiceBundle> voices,
            out bool temporary)
        {
            temporary = false;
            if (source.voiceBundle != null) return source.voiceBundle;
            string vocal = source.VocalRef ?? "";
            string death = source.DeathRef ?? "";
            var existing = voices.FirstOrDefault(voice =>
                voice != null
                && (voice.VocalRef ?? "") == vocal
                && (voice.DeathRef ?? "") == death);
            if (existing != null) return existing;

            // With no match, a new bundle gets a copied entity with a fresh ID, and temporary
            // tells the caller it was created here.
            var created = ScriptableObject.CreateInstance<VoiceBundle>();
            created.VocalRef = vocal;
            created.DeathRef = death;
            created.Entity = source.Entity.ShallowCopy();
            created.Entity.GenerateNewID();
            // Takes the text after the last slash, so a/b/c gives c; with no slash the whole ref
            // is kept, and an empty result becomes No voice.
            string name = vocal.Substring(vocal.LastIndexOf('/') + 1);
            created.Entity.Name = string.IsNullOrEmpty(name) ? "No voice" : name;
            temporary = true;
            return created;
        }
    }

    [Serializable]
    public sealed class SerializedUnitDefaults
    {
        public int version = 1;
        public int sourceMod;
        public int sourceUnit;
        public string[] fields;
        public string[] values;
        public int[] riderMods;
        public int[] riderUnits;
        public int mountMod;
        public int mountUnit;
        public string[] movementJson;
        public string targetingJson;
        public string[] extraFields;
        public string[] extraJson;
    }
}
