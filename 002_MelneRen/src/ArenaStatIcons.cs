/*
 * Loads stat icons from PNG resources named "StatIcons.<name>.png" embedded in this assembly,
 * decoding each into a texture and caching it by name. A failed load is cached as null, and
 * ArenaCardNames trims an "R." prefix for display only.
 */
using System.Collections.Generic;
using System.IO;
using UnityEngine;

/// <summary>
/// Flat stat icons embedded in the plugin assembly as resources.
/// </summary>
internal static class ArenaStatIcons
{
    static readonly Dictionary<string, Texture2D> loaded = new Dictionary<string, Texture2D>();

    internal static Texture2D Get(string name)
    {
        // Null or destroyed entries fall through, so a missing icon is looked up again on every
        // call.
        if (loaded.TryGetValue(name, out var cached) && (bool)cached)
            return cached;
        cached = null;
        try
        {
            using (Stream stream = typeof(ArenaStatIcons).Assembly
                .GetManifestResourceStream("StatIcons." + name + ".png"))
            {
                if (stream != null)
                {
                    // Read may return fewer bytes than asked for, hence the loop; a zero return
                    // stops it early.
                    byte[] bytes = new byte[stream.Length];
                    int read = 0;
                    while (read < bytes.Length)
                    {
                        int n = stream.Read(bytes, read, bytes.Length - read);
                        if (n <= 0) break;
                        read += n;
                    }
                    // The 2×2 size is a placeholder, because LoadImage resizes the texture to the
                    // decoded image.
                    var texture = new Texture2D(2, 2, TextureFormat.RGBA32, true)
                    {
                        name = "Arena stat icon " + name,
                        hideFlags = HideFlags.HideAndDontSave,
                        wrapMode = TextureWrapMode.Clamp
                    };
                    cached = texture;
                    // A failed decode destroys the texture and caches null.
                    if (!ImageConversion.LoadImage(cached, bytes, false))
                    {
                        Object.Destroy(cached);
                        cached = null;
                    }
                    else
                        cached.filterMode = FilterMode.Trilinear;
                }
            }
        }
        catch { cached = null; }
        loaded[name] = cached;
        return cached;
    }
}
/// <summary>Display-only trimming of the "R." prefix from a card name; the
/// name itself is left unchanged.</summary>
internal static class ArenaCardNames
{
    internal static string Display(string name)
    {
        if (name == null)
            return null;
        // TrimStart with an empty array trims whitespace. "  r. Knight" gives "Knight", while a
        // name without the prefix is returned untrimmed.
        string trimmedName = name.TrimStart(System.Array.Empty<char>());
        if (!trimmedName.StartsWith("R.", System.StringComparison.OrdinalIgnoreCase))
            return name;
        return trimmedName.Substring("R.".Length).TrimStart(System.Array.Empty<char>());
    }
}
