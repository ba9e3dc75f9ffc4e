/*
 * Holds per-blueprint behaviour settings as profiles keyed by type and a targeting flag, and
 * converts them to and from flat parallel arrays that Unity can serialize. Clone does the
 * normalizing: it drops null or untyped profiles and keeps only the last profile for each key.
 * Both From and Restore pass through Clone, so serialized and restored data never carry duplicate
 * keys. Put replaces an entry by key, and Find reads the last matching one.
 */
using System;
using System.Linq;

namespace Tabs.PersistentHealth.Mod
{
    // Array shape is serialized by Unity; empty arrays leave targeting on native code.
    [Serializable]
    public sealed class UnitBehaviourSettings
    {
        public int version=1;
        public string activeMovement;
        public string activeTargeting;
        public BehaviourProfile[] profiles=Array.Empty<BehaviourProfile>();

        /// <summary>
        /// Returns the last match, so when an array that Clone has not normalized holds duplicate
        /// keys, the same entry wins that Clone would keep. Returns null when profiles is null or
        /// nothing matches.
        /// </summary>
        internal BehaviourProfile Find(string type,bool targeting)
        {
            return profiles?.LastOrDefault(profile=>profile!=null&&profile.type==type&&profile.targeting==targeting);
        }

        internal UnitBehaviourSettings Clone()
        {
            return new UnitBehaviourSettings
            {
                activeMovement=activeMovement,
                activeTargeting=activeTargeting,
                profiles=(profiles??Array.Empty<BehaviourProfile>())
                    .Where(profile=>profile!=null&&!string.IsNullOrEmpty(profile.type))
                    .GroupBy(profile=>(profile.type,profile.targeting))
                    .Select(group=>group.Last().Clone())
                    .ToArray()
            };
        }

        /// <summary>
        /// Drops every entry with the same type and targeting flag, plus any null entries, then
        /// appends profile.Clone() at the end, where Find will pick it up. The profile argument
        /// itself must not be null.
        /// </summary>
        internal void Put(BehaviourProfile profile)
        {
            profiles=(profiles??Array.Empty<BehaviourProfile>()).Where(item=>item!=null&&(item.type!=profile.type
                    ||item.targeting!=profile.targeting))
                .Concat(new[]{profile.Clone()})
                .ToArray();
        }
    }

    [Serializable]
    public sealed class SerializedUnitBehaviour
    {
        public int version=1;
        public string[] types;
        public bool[] targeting;
        public int[] indices;
        public int[] fields;
        public float[] numbers;

        /// <summary>
        /// Flattens the normalized profiles into parallel arrays. Types and targeting have one slot
        /// per profile; indices, fields and numbers have one slot per field/value pair, and indices
        /// points back at the owning profile. Example: profile A with fields [2,5] and values
        /// [1.5,3], plus profile B with none, gives types [A,B], indices [0,0], fields [2,5],
        /// numbers [1.5,3]. activeMovement and activeTargeting are not part of these arrays.
        /// </summary>
        internal static SerializedUnitBehaviour From(UnitBehaviourSettings settings)
        {
            var profiles=settings.Clone().profiles;
            // In the inner Select the second lambda parameter is the position within fields, used
            // to pick the matching entry of values, so each profile's values must be at least as
            // long as its fields.
            var values=profiles.SelectMany((profile,index)=>profile.fields.Select(
                (field,value)=>new{index,field,number=profile.values[value]})).ToArray();
            return new SerializedUnitBehaviour
            {
                types=profiles.Select(profile=>profile.type).ToArray(),
                targeting=profiles.Select(profile=>profile.targeting).ToArray(),
                indices=values.Select(entry=>entry.index).ToArray(),
                fields=values.Select(entry=>entry.field).ToArray(),
                numbers=values.Select(entry=>entry.number).ToArray()
            };
        }

        /// <summary>
        /// A version other than 1 or any null array yields empty settings rather than an error. The
        /// profile count is capped at 128 and the pair count at 4096, each also limited by the
        /// shortest of its parallel arrays.
        /// </summary>
        internal UnitBehaviourSettings Restore()
        {
            var result=new UnitBehaviourSettings();
            if(version!=1||types==null||targeting==null||indices==null
                ||fields==null||numbers==null)return result;
            int profileCount=Math.Min(Math.Min(types.Length,targeting.Length),128);
            var profiles=Enumerable.Range(0,profileCount).Select(index=>new BehaviourProfile{
                type=types[index],targeting=targeting[index]}).ToArray();
            var usedFields=Enumerable.Range(0,profileCount).Select(_=>new System.Collections.Generic.List<int>()).ToArray();
            var usedValues=Enumerable.Range(0,profileCount).Select(_=>new System.Collections.Generic.List<float>()).ToArray();
            int valueCount=Math.Min(4096,Math.Min(indices.Length,Math.Min(fields.Length,numbers.Length)));
            for(int i=0;i<valueCount;i++)
            {
                int profile=indices[i];
                // Pairs that point outside the restored profiles, or whose number fails
                // FormationMember.Finite, are skipped one by one rather than rejecting the whole
                // record.
                if(profile<0||profile>=profileCount||!FormationMember.Finite(numbers[i]))continue;
                usedFields[profile].Add(fields[i]);usedValues[profile].Add(numbers[i]);
            }
            for(int profile=0;profile<profileCount;profile++)
            {
                profiles[profile].fields=usedFields[profile].ToArray();
                profiles[profile].values=usedValues[profile].ToArray();
            }
            result.profiles=profiles;
            // Clone drops profiles with an empty type and collapses duplicate keys to the last
            // one, so restored data follows the same rules as live settings.
            return result.Clone();
        }
    }
}
