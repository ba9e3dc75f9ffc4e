// Stand-in for UnityEngine.UI selectables (Selectable, Button) and the pointer routing that clicks them from the host's input script.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public class Selectable : UIBehaviour
    {
        public bool interactable { get; set; } = true;
        /// <summary>Interactable itself and not inside a CanvasGroup that blocks interaction.</summary>
        public virtual bool IsInteractable()
        {
            if (!interactable) return false;
            for (Transform t = transform; t; t = t.parent)
                foreach (CanvasGroup g in t.GetComponents<CanvasGroup>()) if (g.enabled && !g.interactable) return false;
            return true;
        }
    }

    public class Button : Selectable, IPointerClickHandler
    {
        [Serializable] public class ButtonClickedEvent : UnityEvent { }
        private ButtonClickedEvent clicked = new();
        public ButtonClickedEvent onClick { get => clicked; set => clicked = value; }

        public virtual void OnPointerClick(PointerEventData eventData)
        {
            if (eventData.button != PointerEventData.InputButton.Left || !IsActive() || !IsInteractable()) return;
            clicked.Invoke();
        }
    }

    /// <summary>Feeds the input script to the UI: "ui click NAME" clicks a button by name or label, mouse down/up reach pointer handlers under the cursor.</summary>
    internal static class PointerRouter
    {
        private static GameObject pressed;

        [ModuleInitializer]
        internal static void Install()
        {
            _ = Input.mousePosition; // the mouse stand-in subscribes first, so positions are current here
            InputScript.Fired += OnInput;
        }

        private static void OnInput(InputEvent e)
        {
            if (e.Device == "ui" && e.Action == "click") Click(string.Join(" ", e.Args));
            else if (e.Device.StartsWith("mouse") && (e.Action == "down" || e.Action == "up")) Mouse(e.Action == "down", e.Args.Length == 0 ? "Left" : e.Args[0]);
        }

        /// <summary>Clicks the first active object with a click handler (a Button or a game button) that is interactable and whose name or label is the name.</summary>
        private static void Click(string name)
        {
            GameObject target = Object.FindObjectsOfType<MonoBehaviour>().OfType<IPointerClickHandler>().Select(h => ((Component)h).gameObject).Distinct()
                .FirstOrDefault(go => go.GetComponents<Selectable>().All(s => s.IsInteractable()) && Names(go).Any(n => string.Equals(n?.Trim(), name, StringComparison.OrdinalIgnoreCase)));
            if (!target) { Debug.LogWarning("UI click: no active button named " + name); return; }
            Debug.Log("UI click: " + name);
            var data = new PointerEventData(EventSystem.current) { position = Input.mousePosition, pointerPress = target, clickCount = 1 };
            foreach (IPointerClickHandler handler in Handlers<IPointerClickHandler>(target)) handler.OnPointerClick(data);
        }
        private static IEnumerable<string> Names(GameObject go)
        {
            yield return go.name;
            foreach (Text t in go.GetComponentsInChildren<Text>()) yield return t.text;
            foreach (TMPro.TMP_Text t in go.GetComponentsInChildren<TMPro.TMP_Text>()) yield return t.text;
        }

        private static void Mouse(bool down, string buttonName)
        {
            var data = new PointerEventData(EventSystem.current)
            {
                position = Input.mousePosition,
                button = buttonName switch { "Right" or "1" => PointerEventData.InputButton.Right, "Middle" or "2" => PointerEventData.InputButton.Middle, _ => PointerEventData.InputButton.Left },
            };
            GameObject hit = Raycast(data.position);
            if (down)
            {
                pressed = Handler<IPointerDownHandler>(hit);
                data.pointerPress = pressed;
                foreach (var h in Handlers<IPointerDownHandler>(pressed)) h.OnPointerDown(data);
                return;
            }
            GameObject from = pressed;
            pressed = null;
            data.pointerPress = from;
            foreach (var h in Handlers<IPointerUpHandler>(Handler<IPointerUpHandler>(from ? from : hit))) h.OnPointerUp(data);
            GameObject click = Handler<IPointerClickHandler>(hit);
            if (click && (!from || click == Handler<IPointerClickHandler>(from)))
            {
                data.clickCount = 1;
                foreach (var h in Handlers<IPointerClickHandler>(click)) h.OnPointerClick(data);
            }
        }

        /// <summary>The first object from start up through its parents that has a T handler.</summary>
        private static GameObject Handler<T>(GameObject start)
        {
            for (Transform t = start ? start.transform : null; t; t = t.parent)
                if (Handlers<T>(t.gameObject).Any()) return t.gameObject;
            return null;
        }
        private static IEnumerable<T> Handlers<T>(GameObject go) => go ? go.GetComponents<T>().Where(h => !(h is Behaviour b) || b.isActiveAndEnabled) : Enumerable.Empty<T>();

        /// <summary>The topmost raycast-target graphic of a screen-space canvas whose rect holds the point.</summary>
        private static GameObject Raycast(Vector2 screen)
        {
            Graphic best = null;
            (int, int) bestKey = default;
            foreach (Graphic g in Object.FindObjectsOfType<Graphic>())
            {
                Canvas canvas = g.canvas;
                if (!g.raycastTarget || !canvas || !canvas.isActiveAndEnabled || canvas.rootCanvas.renderMode == RenderMode.WorldSpace || !RectTransformUtility.RectangleContainsScreenPoint(g.rectTransform, screen, null) || !Reachable(g.transform, screen)) continue;
                var key = (canvas.overrideSorting ? canvas.sortingOrder : canvas.rootCanvas.sortingOrder, g.depth);
                if (!best || key.CompareTo(bestKey) > 0) { best = g; bestKey = key; }
            }
            return best ? best.gameObject : null;
        }
        /// <summary>No enabled CanvasGroup above lets raycasts through, and every RectMask2D above holds the point.</summary>
        private static bool Reachable(Transform t, Vector2 screen)
        {
            for (; t; t = t.parent)
            {
                foreach (CanvasGroup g in t.GetComponents<CanvasGroup>()) if (g.enabled && !g.blocksRaycasts) return false;
                if (t.GetComponent<RectMask2D>() is RectMask2D m && m && m.enabled && !RectTransformUtility.RectangleContainsScreenPoint((RectTransform)t, screen, null)) return false;
            }
            return true;
        }
    }
}
