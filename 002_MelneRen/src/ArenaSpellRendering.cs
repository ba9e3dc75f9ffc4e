/*
 * Builds UI/Default copies of spell materials that keep the source colour and main texture but
 * ignore depth and skip pixels whose unit stencil bit is set. UnitMask reuses Create and turns the
 * copy into a colourless stencil writer that sets, or with clear resets, those bits on unit
 * surfaces. The queue constants order these passes, and SurfaceLayer picks a decal's queue from
 * its name prefix.
 */
using UnityEngine;
using UnityEngine.Rendering;

/// <summary>Builds materials that render spell decals and unit stencil masks.</summary>
internal static class ArenaSpellRendering
{
    /// <summary>
    /// Late queues, so decals draw after ordinary opaque and transparent geometry; AREA draws
    /// before masks and surfaces, which share 4998, and FOAM draws after them.
    /// </summary>
    internal const int AreaQueue = 4997;
    internal const int SurfaceQueue = 4998;
    internal const int FoamQueue = 4999;
    internal const int SprayQueue = 5000;
    internal const int PreviewQueue = 5000;
    internal const int UnitStencil = 0x40;
    internal const int ForegroundStencil = 0x80;
    internal const int UnitPreviewQueue = 2499;
    internal const string Revision = "spell-visible-native-colors-6";

    /// <summary>Clones source material with custom render queue.</summary>
    internal static Material Create(Material source, int queue)
    {
        Shader ui = Shader.Find("UI/Default");
        // Shader.Find gives null when the shader is not in the build, so this fails loudly instead
        // of returning a material with no shader.
        if (!ui)
            throw new System.InvalidOperationException("The native spell visibility shader is unavailable.");
        Material material = new Material(ui)
        {
            name = "Arena visible spell / " + source.name,
            hideFlags = HideFlags.HideAndDontSave,
        };
        // Properties the source lacks fall back to white, no texture and an identity tiling, so
        // any source material can be copied.
        material.color = source.HasProperty("_Color") ? source.color : Color.white;
        material.mainTexture = source.HasProperty("_MainTex") ? source.mainTexture : null;
        material.mainTextureScale = source.HasProperty("_MainTex") ? source.mainTextureScale : Vector2.one;
        material.mainTextureOffset = source.HasProperty("_MainTex") ? source.mainTextureOffset : Vector2.zero;
        material.renderQueue = queue;
        material.SetInt("unity_GUIZTestMode", (int)CompareFunction.Always);
        // The test passes only where (stencil & 0x40) != 0x40, so spell pixels are dropped
        // wherever a unit mask has marked the buffer.
        material.SetInt("_StencilComp", (int)CompareFunction.NotEqual);
        material.SetInt("_Stencil", UnitStencil);
        material.SetInt("_StencilOp", (int)StencilOp.Keep);
        material.SetInt("_StencilReadMask", UnitStencil);
        // A zero write mask keeps spell materials from ever changing the stencil that masks rely
        // on.
        material.SetInt("_StencilWriteMask", 0);
        material.SetInt("_ColorMask", (int)ColorWriteMask.All);
        material.SetVector("_TextureSampleAdd", Vector4.zero);
        material.DisableKeyword("UNITY_UI_CLIP_RECT");
        material.DisableKeyword("UNITY_UI_ALPHACLIP");
        return material;
    }

    /// <summary>Creates stencil write or clear mask.</summary>
    internal static Material UnitMask(Material source, bool clear = false, bool foreground = false)
    {
        Material material = Create(source, SurfaceQueue);
        // Marking uses LessEqual, so only the visible parts of a unit set bits; clearing ignores
        // depth so every covered pixel is reset.
        material.SetInt("unity_GUIZTestMode", clear ? (int)CompareFunction.Always : (int)CompareFunction.LessEqual);
        material.SetInt("_StencilComp", (int)CompareFunction.Always);
        // Plain mask writes 0x40; foreground or clear widens it to 0xC0, and clear writes
        // reference 0 through that mask, zeroing both bits.
        int bit = UnitStencil | ((clear || foreground) ? ForegroundStencil : 0);
        material.SetInt("_Stencil", clear ? 0 : bit);
        material.SetInt("_StencilOp", (int)StencilOp.Replace);
        material.SetInt("_StencilWriteMask", bit);
        material.SetInt("_ColorMask", 0);
        material.color = Color.white;
        // Sources in queue 2450 or later, or with alpha test on, get alpha clipping so their
        // nearly transparent texels do not mark the stencil.
        if (!clear && (source.renderQueue >= 2450 || source.IsKeywordEnabled("_ALPHATEST_ON")))
            material.EnableKeyword("UNITY_UI_ALPHACLIP");
        return material;
    }

    /// <summary>Returns layer queue based on effect name.</summary>
    internal static int SurfaceLayer(string name) =>
        name.StartsWith("AREA", System.StringComparison.Ordinal) ? AreaQueue :
        name.StartsWith("FOAM", System.StringComparison.Ordinal) ? FoamQueue : SurfaceQueue;
}
