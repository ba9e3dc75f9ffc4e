/*
 * While MelneRen is selected, swaps the battle start button's filled highlight to the default UI
 * material and hides its raycast images without disabling them. LateUpdate searches GameScene once
 * a second until it finds that button, then records the original material, alphas and cull flags.
 * BeforeCanvasRender then reapplies the changes before every canvas render. Restore writes the
 * recorded values back before a new button is captured and on disable.
 */
using System.Collections.Generic;
using Landfall.TABS;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

public sealed class ArenaBattleHud : MonoBehaviour
{
    private void OnEnable()
    {
        Canvas.willRenderCanvases += BeforeCanvasRender;
    }

    private void LateUpdate()
    {
        // Scanning stops once a background is held. Unscaled time keeps the one-second throttle
        // running while the game is paused.
        if (background || Time.unscaledTime < nextScan)
        {
            return;
        }

        nextScan = Time.unscaledTime + 1;
        var gameScene = SceneManager.GetSceneByName("GameScene");
        if (!gameScene.IsValid() || !gameScene.isLoaded)
        {
            return;
        }

        foreach (var root in gameScene.GetRootGameObjects())
        {
            foreach (var button in root.GetComponentsInChildren<SimpleButton>(true))
            {
                if (button.name is not "StartButton")
                {
                    continue;
                }

                var art = button.transform.Find("BackgroundHighlight");
                var image = art ? art.GetComponent<Image>() : null;
                if (image && image.sprite && image.sprite.name is "UI_StartBattle_Filled")
                {
                    // Any earlier capture is restored first, so two buttons never hold changed
                    // state at once.
                    Restore();
                    background = image;
                    originalMaterial = image.material;
                    foreach (var hit in button.GetComponentsInChildren<Image>(true))
                    {
                        // Only the alpha and mesh culling of these images change; the images
                        // themselves stay enabled.
                        if (hit.name is "raycast" or "raycast (1)")
                        {
                            hitAreas.Add(new()
                            {
                                Image = hit,
                                Alpha = hit.color.a,
                                CullTransparent = hit.canvasRenderer.cullTransparentMesh
                            });
                        }
                    }
                    BeforeCanvasRender();
                    Debug.Log("MelneRen: battle badge uses normal UI rendering; native click targets retained.");
                    return;
                }
            }
        }
    }

    /// <summary>
    /// Runs before each canvas render. It does nothing until a button is captured, and it leaves
    /// the current state as it is while MelneRen is not selected.
    /// </summary>
    private void BeforeCanvasRender()
    {
        if (!background || !MelneRen.Selected)
        {
            return;
        }

        // Values are compared first, so assignments that would change nothing are skipped.
        if (background.material != Graphic.defaultGraphicMaterial)
        {
            background.material = Graphic.defaultGraphicMaterial;
        }

        foreach (var hit in hitAreas)
        {
            if (!hit.Image)
            {
                continue;
            }

            var color = hit.Image.color;
            if (color.a != 0)
            {
                color.a = 0;
                hit.Image.color = color;
            }
            hit.Image.canvasRenderer.cullTransparentMesh = true;
        }
    }

    private void Restore()
    {
        if (background)
        {
            background.material = originalMaterial;
        }

        foreach (var hit in hitAreas)
        {
            if (!hit.Image)
            {
                continue;
            }

            var color = hit.Image.color;
            color.a = hit.Alpha;
            hit.Image.color = color;
            hit.Image.canvasRenderer.cullTransparentMesh = hit.CullTransparent;
        }

        hitAreas.Clear();
        background = null;
        originalMaterial = null;
    }

    private void OnDisable()
    {
        // Unsubscribes from the static event, so a disabled HUD no longer receives render
        // callbacks.
        Canvas.willRenderCanvases -= BeforeCanvasRender;
        Restore();
    }

    private sealed class HitArea
    {
        public Image Image;
        public float Alpha;
        public bool CullTransparent;
    }

    private readonly List<HitArea> hitAreas = [];
    private Image background;
    private Material originalMaterial;
    private float nextScan;
}
