/*
 * Exposes a spell visual's root GameObject and its Unity Bounds.
 */
using UnityEngine;
internal interface IArenaSpellVisual
{
    GameObject Root { get; }
    Bounds Bounds { get; }
}
