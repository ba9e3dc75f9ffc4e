/*
 * Late in each frame, reapplies the current session's cursor and hides the system cursor in OnGUI
 * while that session owns the pointer.
 */
using UnityEngine;

[DefaultExecutionOrder(32000)]
internal sealed class ArenaPointerOwnership : MonoBehaviour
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
