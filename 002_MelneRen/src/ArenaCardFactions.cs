/*
 * Flag set of unit, building and spell categories that combine bitwise.
 */
using System;
[Flags]
internal enum ArenaCardFactions
{
    None = 0,
    Units = 1,
    Buildings = 2,
    Spells = 4,
}
