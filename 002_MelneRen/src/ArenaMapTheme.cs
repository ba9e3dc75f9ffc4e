/*
 * Describes one map skin: its asset folder and OBJ file, the names of marker groups inside the
 * OBJ, sounds and textures, glow colours keyed by object name, and lamp, sky, ambient, moon and
 * fog settings. Fields carry defaults, and each preset overrides only what differs. The three
 * presets are gathered in All, which ArenaMapSkins walks in order when loading.
 */
using System.Collections.Generic;
using UnityEngine;

internal sealed class ArenaMapTheme {
    /// <summary>
    /// ArenaMapSkins.IndexOf matches Id, Folder is joined under the asset directory's Maps folder,
    /// Obj names the file loaded from it, and ArenaMapSkins.Title and Note return Title and Note.
    /// </summary>
    internal string Id, Name, Title, Note, Folder, Obj;
    internal string PopMarkers;      // marker meshes baked into the OBJ
    /// <summary>
    /// LightMarkers, PadMarkers and FrogModel may stay null; ArenaMapSkins.Load then passes empty
    /// lists and no frog model.
    /// </summary>
    internal string LightMarkers;
    internal string Prefix;
    internal string Liquid;
    internal string FlowTexture, FallTexture;
    internal string PopSound, SpurtSound, AmbientSound, FallSound;
    internal bool TileGlow = true;
    internal bool Swamp;
    internal float FlowScale = 1f, FallScale = 1f, ChurnFps = 8f;
    internal bool PopBubble = true, PopRing = true;
    internal string PadMarkers;
    internal string FrogModel;
    /// <summary>
    /// Night defaults to true, so ArenaMapSkins.Show applies ArenaNightLighting for such themes and
    /// calls Restore for the rest.
    /// </summary>
    internal bool Night = true, Pops = true, SiteLights = true, Blossom;
    internal int LiquidQueueShift;
    internal bool NativeWater;
    internal float AmbientVolume = 0.18f;
    internal float LampRange = 11f, LampIntensity = 2.6f, GreenLampRange = 10f, GreenLampIntensity = 2.2f;
    /// <summary>
    /// Presets fill this with collection-initializer syntax, which adds to this default dictionary.
    /// A repeated key would throw while the static fields initialize, failing the whole type.
    /// </summary>
    internal Dictionary<string, Color> Glows = new Dictionary<string, Color>();
    internal Color WarmLight = new Color(1f, .72f, .4f);
    internal Color GreenLight = new Color(.45f, 1f, .3f);
    internal Color Seam, Drop, Bubble, Ring, SiteLight;
    internal int SiteLightDivisor = 14;
    internal float SiteRange = 10f, SpurtRange = 13f;
    internal float SiteIntensity = 1.9f, SpurtIntensity = 2.6f;
    internal Color Sky, AmbientSky, AmbientEquator, AmbientGround, Moon;
    internal float MoonScale = .38f, FogStart = 95f, FogEnd = 260f;

    /// <summary>
    /// Lava names only pop markers, so it gets no marker lights, pads or frog, and it keeps every
    /// default flag such as Night, Pops and TileGlow.
    /// </summary>
    internal static readonly ArenaMapTheme Lava = new ArenaMapTheme {
        Id = "lava",
        Name = "Molten Kingdom",
        Title = "MOLTEN KINGDOM",
        Note = "Rivers of lava under a night sky",
        Folder = "Lava",
        Obj = "MelneRen_Lava.obj",
        PopMarkers = "LAVA_PopSites",
        Prefix = "LV_",
        Liquid = "Lava",
        FlowTexture = "LavaFlow.png",
        FallTexture = "LavaFall.png",
        PopSound = "lava_pop_",
        SpurtSound = "lava_spurt_",
        AmbientSound = "lava_ambient_loop",
        FallSound = "lavafall_loop",
        Glows = {
            { "LV_LavaCrack", new Color(1f, .42f, .08f) },
            { "LV_LavaRim", new Color(1f, .7f, .21f) },
            { "LV_LavaGlow", new Color(1f, .35f, .07f) }
        },
        Seam = new Color(1f, .78f, .3f),
        Drop = new Color(1f, .76f, .25f),
        Bubble = new Color(1f, .55f, .13f),
        Ring = new Color(1f, .7f, .21f),
        SiteLight = new Color(1f, .45f, .16f),
        Sky = new Color(.045f, .03f, .075f),
        AmbientSky = new Color(.2f, .18f, .3f),
        AmbientEquator = new Color(.22f, .13f, .15f),
        AmbientGround = new Color(.2f, .08f, .04f),
        Moon = new Color(.62f, .68f, 1f)
    };

    /// <summary>
    /// Haunted is the only preset with all three marker groups and a frog model. It turns off tile
    /// glow and both pop effects and sets FlowScale to 0.
    /// </summary>
    internal static readonly ArenaMapTheme Haunted = new ArenaMapTheme {
        Id = "haunted",
        Name = "Haunted Hollow",
        Title = "HAUNTED HOLLOW",
        Note = "Toxic slime in a haunted graveyard",
        Folder = "Haunted",
        Obj = "MelneRen_Haunted.obj",
        PopMarkers = "HAUNT_PopSites",
        LightMarkers = "HAUNT_Lights",
        PadMarkers = "HAUNT_Pads",
        FrogModel = "HAUNT_FrogModel",
        TileGlow = false,
        Swamp = true,
        FlowScale = 0f,
        FallScale = .5f,
        ChurnFps = 3f,
        PopBubble = false,
        PopRing = false,
        Prefix = "HH_",
        Liquid = "Slime",
        FlowTexture = "SlimeFlow.png",
        FallTexture = "SlimeFlow.png",
        PopSound = "slime_pop_",
        SpurtSound = "slime_spurt_",
        AmbientSound = "slime_ambient_loop",
        FallSound = "slimefall_loop",
        Glows = {
            { "HH_SlimeRim", new Color(.72f, 1f, .36f) },
            { "HH_SlimeGlow", new Color(.44f, .88f, .17f) },
            { "HH_WindowGlow", new Color(1f, .78f, .35f) },
            { "HH_LanternGlow", new Color(1f, .83f, .44f) },
            { "HH_EyeGlow", new Color(.55f, 1f, .24f) },
            { "HH_MushGlow", new Color(.9f, .64f, 1f) },
            { "HH_CandleGlow", new Color(1f, .65f, .25f) },
            { "HH_CryptGlow", new Color(.49f, 1f, .29f) }
        },
        Seam = new Color(.62f, 1f, .3f),
        Drop = new Color(.8f, 1f, .44f),
        Bubble = new Color(.56f, .94f, .24f),
        Ring = new Color(.72f, 1f, .36f),
        SiteLight = new Color(.45f, 1f, .3f),
        SiteLightDivisor = 10,
        SiteRange = 9f,
        SpurtRange = 12f,
        SiteIntensity = 1.4f,
        SpurtIntensity = 2f,
        Sky = new Color(.03f, .05f, .07f),
        AmbientSky = new Color(.17f, .21f, .29f),
        AmbientEquator = new Color(.13f, .2f, .15f),
        AmbientGround = new Color(.06f, .13f, .06f),
        Moon = new Color(.62f, .74f, 1f),
        MoonScale = .42f,
        FogStart = 80f,
        FogEnd = 240f
    };

    /// <summary>
    /// Sakura is the one day theme: Night false makes Show restore lighting, Pops, SiteLights and
    /// TileGlow are off, and Blossom and NativeWater are on.
    /// </summary>
    internal static readonly ArenaMapTheme Sakura = new ArenaMapTheme {
        Id = "sakura",
        Name = "Sakura Springs",
        Title = "SAKURA SPRINGS",
        Note = "Cherry blossoms on a floating isle",
        Folder = "Sakura",
        Obj = "MelneRen_Sakura.obj",
        PopMarkers = "SAKURA_FallSites",
        Prefix = "SK_",
        Liquid = "Water",
        FlowTexture = "WaterFlow.png",
        FallTexture = "WaterFall.png",
        PopSound = "",
        SpurtSound = "",
        AmbientSound = "water_stream_loop",
        FallSound = "waterfall_loop",
        Glows = {
            { "SK_LanternGlow", new Color(1f, .86f, .52f) },
            { "SK_ShrineGlow", new Color(1f, .8f, .46f) },
            { "SK_Foam", new Color(.92f, .98f, 1f) }
        },
        Seam = new Color(1f, 1f, 1f),
        Drop = new Color(.85f, .95f, 1f),
        Bubble = new Color(.6f, .85f, .95f),
        Ring = new Color(.8f, .95f, 1f),
        SiteLight = new Color(1f, 1f, 1f),
        TileGlow = false,
        Night = false,
        Pops = false,
        SiteLights = false,
        Blossom = true,
        LiquidQueueShift = 100,
        NativeWater = true,
        FlowScale = 0f,
        FallScale = 2.6f,
        ChurnFps = 3f,
        AmbientVolume = .26f
    };

    /// <summary>
    /// The order sets map indices: when all three load, lava is 1, haunted 2 and sakura 3, and a
    /// theme that fails to load shifts the later ones down.
    /// </summary>
    internal static readonly ArenaMapTheme[] All = { Lava, Haunted, Sakura };
}
