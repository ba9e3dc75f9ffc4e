/*
 * Exposes an Ensure call for a content database with an empty body.
 */
using DM;
using Landfall.TABS;
using UnityEngine;

static class ArenaOrbitalContent
{
    private static bool preparing;
    private static bool ready;

    internal static void Ensure(ContentDatabase database)
    { }
}
