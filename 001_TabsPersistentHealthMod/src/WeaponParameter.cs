/*
 * Describes one editable weapon value and links it to the live component through read and write
 * delegates. Value snapshots the current number and text, TryNumber checks typed input against the
 * limits, and Apply writes a stored value back, also recording the sign for percentage fields.
 */
using System;
using System.Globalization;
using System.Runtime.CompilerServices;
using HarmonyLib;
using Landfall.TABS;
using Landfall.TABS.UnitEditor;
using UnityEngine;

namespace Tabs.PersistentHealth.Mod;

internal sealed class WeaponParameter
{
    internal string Key;
    internal string Label;
    internal string Hint;
    internal string Member;
    internal Component Owner;
    internal WeaponCategory Category;
    internal WeaponValueKind Kind;
    /// <summary>
    /// The defaults leave the value unbounded.
    /// </summary>
    internal float Min = float.MinValue;
    internal float Max = float.MaxValue;
    internal float Step = .1f;
    internal bool Integer;
    internal string[] Choices;
    internal string[] LinkedKeys;
    internal bool Sound, InlineSoundControl, UnitChoice;
    internal string SoundPitchKey, SoundVolumeKey;
    internal Func<float> Read;
    internal Action<float> Write;
    internal Func<string> ReadText;
    internal Action<string> WriteText;
    internal Explosion PercentageOwner;
    internal WeaponSettingValue Value() => new()
    {
        key = Key,
        number = Read?.Invoke() ?? 0f,
        text = ReadText?.Invoke()
    };

    /// <summary>
    /// Tries the invariant culture first, so "1.5" parses everywhere, then the current culture.
    /// With Integer, rounding happens before the range check: with Min 0 and Max 10, "10.4" becomes
    /// 10 and passes, while "10.6" becomes 11 and fails. Math.Round sends halves to even, so "2.5"
    /// gives 2.
    /// </summary>
    internal bool TryNumber(string text, out float number)
    {
        if ((!float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out number)
            && !float.TryParse(text, NumberStyles.Float, CultureInfo.CurrentCulture, out number))
            || !FormationMember.Finite(number)) return false;
        if (Integer) number = (float)Math.Round((double)number);
        return number >= Min && number <= Max;
    }

    internal void Apply(WeaponSettingValue value)
    {
        // Text values skip the numeric checks; a null text is written as empty.
        if (Kind == WeaponValueKind.Text)
        {
            WriteText?.Invoke(value.text ?? "");
            return;
        }
        // Non-finite or out-of-range numbers are dropped without writing. Here the range is
        // checked on the unrounded value.
        if (!FormationMember.Finite(value.number) || value.number < Min || value.number > Max) return;
        Write?.Invoke(Integer ? (float)Math.Round((double)value.number) : value.number);
        // The percentage owner is told separately whether the value is negative.
        if (PercentageOwner != null)
            WeaponSignedPercentage.Set(PercentageOwner, value.number < 0f);
    }
}
