/*
 * Declares two empty MonoBehaviour types with no members.
 */
using UnityEngine;

internal sealed class ArenaUnitBoundary : MonoBehaviour { }
internal sealed class ArenaRiverBarrier : MonoBehaviour { }
