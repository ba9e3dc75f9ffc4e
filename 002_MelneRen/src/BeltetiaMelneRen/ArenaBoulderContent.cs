/*
 * Declares preparing and ready flags and an Ensure method taking a content database.
 */
using Landfall.TABS;
using UnityEngine;

namespace BeltetiaMelneRen
{
internal static class ArenaBoulderContent
{
    static bool preparing,ready;

    internal static void Ensure(DM.ContentDatabase database){}
}
}
