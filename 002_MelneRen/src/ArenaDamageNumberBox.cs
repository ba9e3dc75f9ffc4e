/*
 * Makes damage numbers readable from both arena cameras: the original text turns to face the
 * side-0 camera, and a clone on another layer faces the side-1 camera. ArenaDamageNumberInitPatch
 * calls Attach after DamageIndicator.DIBehaviour.Init(float, Team). Attach builds the clone and
 * adds ArenaDamageNumberFacing, whose late-ordered LateUpdate copies the original's transform,
 * font, text, colour and visibility onto the clone. When MelneRen.Selected is false, the session
 * changes or a camera is missing, the component restores the original layers, destroys the clone
 * and removes itself.
 */
using System.Collections.Generic;
using HarmonyLib;
using TMPro;
using UnityEngine;

[DefaultExecutionOrder(10000)]
internal sealed class ArenaDamageNumberFacing : MonoBehaviour
{
    /// <summary>
    /// Holds the layer of every transform under the indicator from before Attach moved them to
    /// layer 30, so Release can put them back.
    /// </summary>
    private readonly Dictionary<Transform, int> originalLayers =
        new Dictionary<Transform, int>();
    private ArenaSession session;
    private TextMeshPro source;
    private TextMeshPro other;

    internal static void Attach(Behaviour indicator)
    {
        ArenaSession session = ArenaSession.Current;
        if (!MelneRen.Selected || !session
            || !session.CameraForSide(0) || !session.CameraForSide(1))
        {
            return;
        }

        TextMeshPro source = indicator.GetComponent<TextMeshPro>();
        if (!source) return;

        ArenaDamageNumberFacing facing = indicator.GetComponent<ArenaDamageNumberFacing>();
        if (facing)
        {
            facing.Refresh();
            return;
        }

        // The clone is made before the facing component is added, so it does not carry one. Its
        // copy of the indicator behaviour is disabled at once, because Destroy only takes effect
        // later, leaving the clone driven only by Refresh.
        GameObject clone = UnityEngine.Object.Instantiate(indicator.gameObject,
            indicator.transform.parent, false);
        clone.name = "Arena blue damage number";
        Behaviour cloneBehaviour = clone.GetComponent(indicator.GetType()) as Behaviour;
        if (cloneBehaviour) { cloneBehaviour.enabled = false; UnityEngine.Object.Destroy(cloneBehaviour); }

        TextMeshPro other = clone.GetComponent<TextMeshPro>();
        // Without a TextMeshPro on the clone there is nothing to mirror, so the clone is discarded
        // and the indicator left unchanged.
        if (!other)
        {
            clone.SetActive(false);
            UnityEngine.Object.Destroy(clone);
            return;
        }

        facing = indicator.gameObject.AddComponent<ArenaDamageNumberFacing>();
        facing.session = session;
        facing.source = source;
        facing.other = other;
        foreach (Transform transform in indicator.GetComponentsInChildren<Transform>(true))
        {
            facing.originalLayers[transform] = transform.gameObject.layer;
            transform.gameObject.layer = 30;
        }
        foreach (Transform transform in clone.GetComponentsInChildren<Transform>(true))
        {
            transform.gameObject.layer = 31;
        }
        facing.Refresh();
    }

    private void LateUpdate()
    {
        Refresh();
    }

    internal void Refresh()
    {
        if (!MelneRen.Selected || !session
            || ArenaSession.Current != session
            || !source || !session.CameraForSide(0) || !session.CameraForSide(1))
        {
            // Destroy(this) triggers OnDestroy, which calls Release again; that second call finds
            // other null and the dictionary empty.
            Release();
            enabled = false;
            UnityEngine.Object.Destroy(this);
            return;
        }

        Transform sourceTransform = source.transform;
        Quaternion red = session.CameraForSide(0).transform.rotation;
        // Each value below is written only when it differs from the source.
        if (!sourceTransform.rotation.Equals(red)) sourceTransform.rotation = red;
        if (!other) return;

        Transform otherTransform = other.transform;
        Transform parent = sourceTransform.parent;
        if (otherTransform.parent != parent) otherTransform.SetParent(parent, false);
        Vector3 position = sourceTransform.position;
        Quaternion blue = session.CameraForSide(1).transform.rotation;
        if (!otherTransform.position.Equals(position) || !otherTransform.rotation.Equals(blue))
        {
            otherTransform.SetPositionAndRotation(position, blue);
        }
        Vector3 scale = sourceTransform.localScale;
        if (!otherTransform.localScale.Equals(scale)) otherTransform.localScale = scale;
        if (other.font != source.font) other.font = source.font;
        if (other.fontSharedMaterial != source.fontSharedMaterial)
        {
            other.fontSharedMaterial = source.fontSharedMaterial;
        }
        if (other.fontSize != source.fontSize) other.fontSize = source.fontSize;
        if (other.text != source.text) other.text = source.text;
        if (other.color != source.color) other.color = source.color;
        if (other.enabled != source.enabled) other.enabled = source.enabled;
        // The clone's own active flag follows the source's effective visibility, which includes
        // inactive parents.
        if (other.gameObject.activeSelf != source.gameObject.activeInHierarchy)
        {
            other.gameObject.SetActive(source.gameObject.activeInHierarchy);
        }
    }

    private void OnDisable()
    {
        // Refresh reactivates the clone later if the component is enabled again and the source is
        // visible.
        if (other) other.gameObject.SetActive(false);
    }

    private void OnDestroy()
    {
        Release();
    }

    private void Release()
    {
        if (other)
        {
            other.gameObject.SetActive(false);
            UnityEngine.Object.Destroy(other.gameObject);
            other = null;
        }
        foreach (KeyValuePair<Transform, int> pair in originalLayers)
        {
            if (pair.Key) pair.Key.gameObject.layer = pair.Value;
        }
        originalLayers.Clear();
    }
}

// Patch only when the damage indicator's exact Init overload is present.
[HarmonyPatch]
internal static class ArenaDamageNumberInitPatch
{
    private static System.Reflection.MethodBase FindTarget()
    {
        // A missing type or overload makes this return null.
        System.Type type = AccessTools.TypeByName("DamageIndicator.DIBehaviour");
        return type == null ? null : AccessTools.Method(type, "Init",
            new[] { typeof(float), typeof(Landfall.TABS.Team) });
    }

    /// <summary>
    /// Returning false makes Harmony skip this patch when the target is absent.
    /// </summary>
    [HarmonyPrepare]
    private static bool Prepare()
    {
        return FindTarget() != null;
    }

    [HarmonyTargetMethod]
    private static System.Reflection.MethodBase TargetMethod()
    {
        return FindTarget();
    }

    /// <summary>
    /// Harmony passes the patched DIBehaviour instance as __instance, typed here as Behaviour.
    /// </summary>
    [HarmonyPostfix]
    private static void Postfix(Behaviour __instance)
    {
        ArenaDamageNumberFacing.Attach(__instance);
    }
}
