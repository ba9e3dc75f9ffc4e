// Stand-in for the game's unit creator colour palette (ContentDatabase.GetUnitEditorColorPalette): a few plain colour materials.
using DM;
using Landfall.TABS;
using UnityEngine;

public static class EditorPalette
{
    public static void Register()
    {
        var colors = new[] { ("Red", Color.red), ("Blue", Color.blue), ("White", Color.white), ("Black", Color.black) };
        ContentDatabase.Instance().GetUnitEditorColorPalette().Colors = System.Array.ConvertAll(colors, color =>
            new ColorPaletteEntry { m_material = new Material(Shader.Find("Standard")) { name = color.Item1, color = color.Item2 } });
    }
}
