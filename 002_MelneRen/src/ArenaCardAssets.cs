/*
 * Loads card frame images from one directory and caches unit portraits for cards. Frames are
 * loaded lazily per rarity from the catalog's relative paths, must stay inside the directory and
 * must be 1024 by 1536 PNGs, and each texture is kept with its sprite so both are freed together.
 * The first portrait request for an id starts ArenaCardPicture.Request, and later requests queue
 * their callbacks. CompletePicture caches the result and runs every waiter. After Dispose,
 * GoldIcon, Frame and Picture throw.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Landfall.TABS;
using UnityEngine;

// A loaded image, its Unity sprite, and the objects to release together.
internal sealed class ArenaCardImage : IDisposable
{
    internal Texture2D Texture;
    internal Sprite Sprite;
    /// <summary>
    /// Destroys the sprite before the texture it was cut from and nulls both, so a second Dispose
    /// does nothing.
    /// </summary>
    public void Dispose()
    {
        if (Sprite) UnityEngine.Object.Destroy(Sprite);
        if (Texture) UnityEngine.Object.Destroy(Texture);
        Sprite = null; Texture = null;
    }
}

// Native-size card frames and cached unit portraits.
public sealed class ArenaCardAssets : IDisposable
{
    private readonly string directory;
    private readonly ArenaCardCatalog catalog;
    private bool disposed;
    private readonly Dictionary<ArenaCardRarity, ArenaCardImage> frames = new Dictionary<ArenaCardRarity, ArenaCardImage>();
    private readonly Dictionary<DatabaseID, Sprite> portraits = new Dictionary<DatabaseID, Sprite>();
    private readonly HashSet<DatabaseID> pending = new HashSet<DatabaseID>();
    private readonly Dictionary<DatabaseID, List<Action<Sprite>>> callbacks = new Dictionary<DatabaseID, List<Action<Sprite>>>();
    // Inner art frame, in native image space.
    internal static readonly Rect ArtRect = new Rect(110f, 455f, 804f, 953f);
    internal int PendingPictures => pending.Count;
    private Sprite goldIcon;

    internal Sprite GoldIcon
    {
        get
        {
            EnsureAlive();
            // The icon is searched by name among all loaded sprites and cached; if it is missing,
            // every access throws until it appears.
            if (goldIcon) return goldIcon;
            var sprites = Resources.FindObjectsOfTypeAll<Sprite>();
            goldIcon = sprites.FirstOrDefault(sprite => sprite && sprite.name == "Icon_Money1");
            if (!goldIcon) throw new InvalidOperationException("Native TABS money icon is unavailable.");
            return goldIcon;
        }
    }

    internal void PreloadPictures(IEnumerable<ArenaUnitCard> cards)
    {
        // The empty callback still registers the card, so later Picture calls hit the cache or
        // join the pending queue.
        foreach (var card in cards) Picture(card, sprite => { });
    }

    internal void SettlePictures()
    {
        // Resolves each still-pending portrait with null. The copy is needed because
        // CompletePicture removes ids from pending. A load that finishes later overwrites the
        // cached null and finds no waiters.
        foreach (var id in new List<DatabaseID>(pending)) CompletePicture(id, null);
    }

    private void CompletePicture(DatabaseID id, Sprite sprite)
    {
        // A load result arriving after Dispose is dropped.
        if (disposed) return;
        // A null sprite is cached too, so later requests get null at once instead of loading
        // again.
        pending.Remove(id); portraits[id] = sprite;
        if (!callbacks.TryGetValue(id, out var waiters)) return;
        callbacks.Remove(id);
        foreach (var waiting in waiters) waiting(sprite);
    }

    internal void Picture(ArenaUnitCard card, Action<Sprite> ready)
    {
        EnsureAlive();
        if (portraits.TryGetValue(card.Id, out var cached)) { ready(cached); return; }
        if (callbacks.TryGetValue(card.Id, out var waiters)) { waiters.Add(ready); return; }
        callbacks.Add(card.Id, new List<Action<Sprite>> { ready }); pending.Add(card.Id);
        ArenaCardPicture.Request(card, loaded => CompletePicture(card.Id, loaded));
    }

    public ArenaCardCatalog Catalog => catalog;
    // Art center relative to the card's center, in native coordinates.
    internal static Vector2 ArtPosition => ArtRect.center - new Vector2(512f, 768f);

    public ArenaCardAssets(string cardsDirectory)
    {
        // The path is normalized once so Load's containment check compares against the same
        // absolute prefix.
        directory = Path.GetFullPath(cardsDirectory ?? throw new ArgumentNullException(nameof(cardsDirectory)));
        catalog = new ArenaCardCatalog(this.directory);
    }

    internal Sprite Frame(ArenaCardRarity rarity)
    {
        EnsureAlive();
        // A failed load throws and caches nothing, so the same rarity is tried again on the next
        // call.
        if (!frames.TryGetValue(rarity, out var image)) frames[rarity] = image = Load(catalog.Data.Frames[rarity]);
        return image.Sprite;
    }

    private ArenaCardImage Load(string relativePath)
    {
        if (string.IsNullOrEmpty(relativePath) || Path.IsPathRooted(relativePath))
            throw new InvalidDataException("Card assets must use relative paths.");
        var path = Path.GetFullPath(Path.Combine(directory, relativePath));
        // The trailing separator keeps a sibling directory whose name starts with the same text
        // from passing, and it also rejects the directory itself.
        if (!path.StartsWith(directory + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Card asset path leaves its asset directory.");
        var image = new ArenaCardImage();
        // If any step throws, the partly built image is disposed before the exception is rethrown.
        try
        {
            var data = File.ReadAllBytes(path);
            image.Texture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
            // LoadImage resizes the 2x2 placeholder to the file's size, and true makes the pixels
            // non-readable after upload.
            if (!image.Texture.LoadImage(data, true))
                throw new InvalidDataException("Invalid card PNG: " + relativePath);
            if (image.Texture.width != 1024 ||
                image.Texture.height != 1536)
                throw new InvalidDataException("Card PNG must be 1024 x 1536: " + relativePath);
            image.Texture.name = "Arena card " + relativePath;
            image.Texture.wrapMode = TextureWrapMode.Clamp;
            image.Texture.filterMode = FilterMode.Bilinear;
            // A centred pivot at 100 pixels per unit makes a card 10.24 by 15.36 world units.
            image.Sprite = Sprite.Create(image.Texture,
                new Rect(0f, 0f, 1024f, 1536f),
                new Vector2(0.5f, 0.5f), 100f, 0, SpriteMeshType.FullRect);
            return image;
        }
        catch { image.Dispose(); throw; }
    }

    private void EnsureAlive()
    { if (disposed) throw new ObjectDisposedException(nameof(ArenaCardAssets)); }

    public void Dispose()
    {
        // Repeated calls return at once. Frame images are destroyed, while portrait sprites are
        // only dropped from the cache.
        if (disposed) return;
        disposed = true;
        goldIcon = null;
        portraits.Clear(); pending.Clear(); callbacks.Clear();
        foreach (var image in frames.Values) image.Dispose();
        frames.Clear();
    }
}
