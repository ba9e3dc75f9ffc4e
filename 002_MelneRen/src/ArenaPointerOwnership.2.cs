/*
 * While its session is current and owns the pointer, this re-applies the session's cursor every
 * frame.
 */
using UnityEngine;

/// <summary>
/// The high order value makes this LateUpdate run after scripts with lower order values.
/// </summary>
[DefaultExecutionOrder(32000)]
sealed class ArenaPointerOwnership : MonoBehaviour
{
    ArenaSession session;

    void Awake() { session = GetComponent<ArenaSession>(); }

    void LateUpdate()
    {
        if (session && ArenaSession.Current == session && session.OwnsPointer) session.ApplyCursor();
    }

    void OnGUI()
    {
        if (session && ArenaSession.Current == session && session.OwnsPointer) Cursor.visible = false;
    }
}
