/*
 * Keeps one spell-simulation editor scope open for the scene while a unit is tested in the unit
 * editor, and disposes it when testing ends or this component is destroyed.
 */
using UnityEngine;
using UnityEngine.SceneManagement;

internal sealed class ArenaNecromancyEditorView : MonoBehaviour
{
    private ArenaSpellSimulation.EditorScope scope;
    internal void Ensure(Scene scene, Camera camera, Vector3 origin)
    {
        // Returns early when this component already owns a scope or the scene already has one, so
        // repeated calls never open a second scope.
        if (scope != null || ArenaSpellSimulation.Editor(scene) != null) return;
        scope = ArenaSpellSimulation.EnterEditor(scene, delegate
        {
            // The scope's run check: true only while testing a unit and the game state is Fight.
            return Landfall.TABS.UnitEditor.UnitEditorManager.isTestingUnit
                && ServiceLocator.GetService<Landfall.TABS.GameState.GameStateManager>()?.GameState == Landfall.TABS.GameState.GameState.Fight;
        }, origin, origin.y);
        scope.Mask = new ArenaSpellUnitMask(null, new[] { camera }, scene);
    }
    private void Update() { if (!Landfall.TABS.UnitEditor.UnitEditorManager.isTestingUnit) Release(); }
    private void Release() { scope?.Dispose(); scope = null; }
    private void OnDestroy() { Release(); }
}
