/*
 * preparing and ready are declared here, and Ensure returns without using its database argument.
 */
using Landfall.TABS;
using UnityEngine;
using UnityEngine.SceneManagement;

internal static class ArenaBombContent
{
    static bool preparing;
    static bool ready;

    internal static void Ensure(DM.ContentDatabase database)
    {
    }
}
