/*
 * Holds arena deck and card-grid state. This covers a request-then-release gate, gold costs and
 * tiers from a unit's price, the allowed faction names, the eight-card cycle with a four-card
 * hand, the player's deck pick, eased grid scrolling, a cursor mesh whose UVs are screen
 * projections, and a second damage number turned toward the other side's camera. These types stand
 * alone, except that the pick uses the cycle's deck size and the Harmony patch attaches the damage
 * number. Callers drive them through Tick, Update or Refresh.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

/// <summary>
/// The gate opens in order. Request succeeds once, only while both sides are ready, and Release
/// counts only after a request. Tick then returns true and sets Countdown to 0 while both sides and
/// the assets are ready, and sets -1 otherwise.
/// </summary>
internal sealed class ArenaDeckPreparation
{
    internal bool Requested { get; private set; }
    internal bool Released { get; private set; }
    internal float Countdown { get; private set; } = -1f;

    internal bool Request(bool bothReady)
    {
        if (!bothReady || Requested)
        {
            return false;
        }
        Requested = true;
        return true;
    }

    internal void Release()
    {
        if (Requested)
        {
            Released = true;
        }
    }

    internal bool Tick(bool bothReady, bool assetsReady, float dt)
    {
        if (!bothReady || !assetsReady || !Released)
        {
            Countdown = -1f;
            return false;
        }
        Countdown = 0f;
        return true;
    }

    internal void Reset()
    {
        Requested = Released = false;
        Countdown = -1f;
    }
}

internal static class ArenaGoldRules
{
    internal const double Maximum = 10.0;
    internal const double Starting = 5.0;
    internal const double SecondsPerGold = 2.8;

    /// <summary>
    /// The price is read in hundredths and clamped to 1..10: 350 gives 3.5, 50 gives 1, and 2500
    /// gives 10.
    /// </summary>
    internal static double Cost(uint tabsPrice)
    {
        return System.Math.Max(1.0, System.Math.Min(Maximum, tabsPrice / 100.0));
    }

    internal static string Format(double value)
    {
        // Prints at most two decimals, drops trailing zeros and uses a dot in every culture: 2.0
        // prints "2", 1.234 prints "1.23".
        return value.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
    }

    internal static int RarityTier(double cost)
    {
        // Costs outside 1..10 throw. The tiers break at 2, 4, 6 and 8, so 2.0 is tier 0, 2.01 is
        // tier 1 and 10 is tier 4.
        if (double.IsNaN(cost) || double.IsInfinity(cost) || cost < 1.0 || cost > Maximum)
        {
            throw new System.ArgumentOutOfRangeException("cost");
        }
        return cost <= 2.0 ? 0 : cost <= 4.0 ? 1 : cost <= 6.0 ? 2 : cost <= 8.0 ? 3 : 4;
    }

    internal static ArenaCardFactions Faction(string name)
    {
        // A null name matches none of the three and gives None. Otherwise surrounding spaces and
        // letter case are ignored.
        name = name?.Trim();
        return string.Equals(name, "DECK SET", System.StringComparison.OrdinalIgnoreCase)
            ? ArenaCardFactions.Units
            : string.Equals(name, "Arena Buildings", System.StringComparison.OrdinalIgnoreCase)
                ? ArenaCardFactions.Buildings
                : string.Equals(name, "Spells", System.StringComparison.OrdinalIgnoreCase)
                    ? ArenaCardFactions.Spells : ArenaCardFactions.None;
    }

    internal static bool AllowedFaction(string name)
    {
        return Faction(name) != ArenaCardFactions.None;
    }

    internal static bool RoyaleName(string name)
    {
        return name != null && name.TrimStart().StartsWith(
            "R.", System.StringComparison.OrdinalIgnoreCase);
    }
}

/// <summary>
/// Deck indices run 0..7. The first four sit in Hand and the other four wait in draw order, so the
/// queue always holds four and Next is the card the next play draws.
/// </summary>
internal sealed class ArenaDeckCycle
{
    internal const int DeckSize = 8;
    internal const int HandSize = 4;
    internal readonly int[] Hand = new int[HandSize];
    private readonly Queue<int> waiting = new Queue<int>();

    internal int Next { get { return waiting.Peek(); } }

    internal ArenaDeckCycle() { Reset(null); }

    internal void Reset(System.Random random)
    {
        Deal(random, null);
    }

    internal void Deal(System.Random random, System.Func<int, bool> keepOut)
    {
        int[] order = Enumerable.Range(0, DeckSize).ToArray();
        // Reshuffling is tried only if at least five cards are allowed, enough for the hand plus
        // the next draw. Without a Random, Shuffle changes nothing, so the loop runs once.
        bool avoid = keepOut != null && order.Count(card => !keepOut(card)) >= HandSize + 1;
        do { Shuffle(order, random); }
        while (avoid && random != null && order.Take(HandSize + 1).Any(keepOut));
        // When the first five slots still hold a kept-out card, allowed cards move ahead of
        // kept-out ones, each group keeping its order. With no Random and card 0 kept out, the
        // hand is 1,2,3,4 and Next is 5.
        if (keepOut != null && order.Take(HandSize + 1).Any(keepOut))
        {
            order = order.Where(card => !keepOut(card)).Concat(order.Where(keepOut)).ToArray();
        }
        System.Array.Copy(order, Hand, HandSize);
        waiting.Clear();
        foreach (int card in order.Skip(HandSize)) { waiting.Enqueue(card); }
    }

    private static void Shuffle(int[] order, System.Random random)
    {
        if (random != null)
        {
            for (int i = order.Length - 1; i > 0; i--)
            {
                int j = random.Next(i + 1), value = order[i];
                order[i] = order[j];
                order[j] = value;
            }
        }
    }

    internal void Play(int slot)
    {
        if (slot < 0 || slot >= HandSize) throw new System.ArgumentOutOfRangeException("slot");
        // The card is enqueued before the dequeue, so the played card goes to the back: hand
        // 0,1,2,3 with queue 4,5,6,7 after Play(1) gives hand 0,4,2,3 and queue 5,6,7,1.
        waiting.Enqueue(Hand[slot]);
        Hand[slot] = waiting.Dequeue();
    }
}

internal sealed class ArenaDeckSelection
{
    internal bool Confirmed;
    internal readonly List<int> Cards = new List<int>();

    internal bool Complete { get { return Cards.Count == ArenaDeckCycle.DeckSize; } }

    /// <summary>
    /// A chosen card is removed even when the deck is full. A new card is added only while fewer
    /// than eight are chosen, and nothing changes once Confirmed is set.
    /// </summary>
    internal bool Toggle(int card, int catalogueCount)
    {
        if (Confirmed || card < 0 || card >= catalogueCount)
        {
            return false;
        }
        if (Cards.Remove(card))
        {
            return true;
        }
        if (Complete)
        {
            return false;
        }
        Cards.Add(card);
        return true;
    }

    /// <summary>
    /// Accepts only exactly eight distinct indices inside the catalogue. On success it replaces the
    /// pick and clears Confirmed; on failure the pick is untouched.
    /// </summary>
    internal bool Restore(IEnumerable<int> cards, int catalogueCount)
    {
        int[] distinct = cards == null ? null : cards.ToArray();
        if (distinct == null || distinct.Length != ArenaDeckCycle.DeckSize ||
            distinct.Distinct().Count() != distinct.Length ||
            distinct.Any(i => i < 0 || i >= catalogueCount))
        {
            return false;
        }
        Cards.Clear();
        Cards.AddRange(distinct);
        Confirmed = false;
        return true;
    }
}

/// <summary>
/// Scrolls a grid of six cards per 212-unit row. Move and Reveal set Target, Tick eases Position
/// toward it, and SetPosition jumps both; every value stays within 0..Maximum.
/// </summary>
internal sealed class ArenaDeckScroll
{
    internal const float RowHeight = 212f;
    private float viewport;

    internal float Position { get; private set; }
    internal float Target { get; private set; }
    internal float Maximum { get; private set; }

    internal void Configure(int count, float viewHeight)
    {
        viewport = System.Math.Max(1f, viewHeight);
        // (count + 5) / 6 rounds the row count up: 13 cards make 3 rows and 626 units of content,
        // so a 400 viewport gives Maximum 226. The current values are then clamped to the new
        // range.
        Maximum = System.Math.Max(0f, (count + 5) / 6 * RowHeight - 10f - viewport);
        Position = Clamp(Position);
        Target = Clamp(Target);
    }

    internal void Reset()
    {
        Position = Target = 0f;
    }

    internal void Move(float delta)
    {
        if (!float.IsNaN(delta) && !float.IsInfinity(delta))
        {
            Target = Clamp(Target + delta);
        }
    }

    internal void SetPosition(float value)
    {
        if (float.IsNaN(value) || float.IsInfinity(value))
        {
            return;
        }
        Position = Target = Clamp(value);
    }

    internal void Reveal(int index)
    {
        // A card spans 192 units from its row top. Target moves only if the card lies outside the
        // view less a 5-unit margin. Index 13 is in row 2, with top 429 and bottom 621; at
        // viewport 400 and Target 0, Target becomes 226.
        float top = 5f + index / 6 * RowHeight, bottom = top + 192f;
        if (top < Target + 5f) Target = Clamp(top - 5f);
        else if (bottom > Target + viewport - 5f) Target = Clamp(bottom - viewport + 5f);
    }

    internal void Tick(float dt)
    {
        if (dt <= 0f || float.IsNaN(dt) || float.IsInfinity(dt))
        {
            return;
        }
        // Each tick covers 1 - e^(-16 dt) of the remaining gap, about 23% at dt = 1/60, so the
        // speed does not depend on frame rate. The last 0.05 snaps to Target.
        Position = Clamp(Position + (Target - Position) * (1f - (float)System.Math.Exp(-16f * dt)));
        if (System.Math.Abs(Target - Position) < 0.05f) { Position = Target; }
    }

    private float Clamp(float value)
    {
        return System.Math.Max(0f, System.Math.Min(Maximum, value));
    }
}

internal sealed class ArenaCursorCutout : System.IDisposable
{
    internal const float CoreFraction = 0.5531915f;

    private readonly Vector3[] source;
    private readonly List<Vector2> projected;
    internal readonly Mesh Mesh;
    private Matrix4x4 lastMatrix;
    private Rect lastViewport;
    private int lastWidth, lastHeight;
    private bool built;

    internal ArenaCursorCutout(Mesh original)
    {
        source = original.vertices;
        projected = new List<Vector2>(source.Length);
        Mesh = Object.Instantiate(original);
        Mesh.name = "Arena cached cursor projection - " + original.name;
        // The copy keeps the original submeshes and appends a duplicate of each one, so submesh i
        // + n draws the same triangles as submesh i, where n is the original count.
        Mesh.subMeshCount = original.subMeshCount * 2;
        for (int i = 0; i < original.subMeshCount; i++)
        {
            Mesh.SetTriangles(original.GetTriangles(i), i + original.subMeshCount, false);
        }
    }

    // Reproject the vertices only when the camera, transform or screen changed.
    internal void Update(Camera camera, Transform transform)
    {
        Matrix4x4 matrix = camera.projectionMatrix * camera.worldToCameraMatrix *
            transform.localToWorldMatrix;
        Rect viewport = camera.pixelRect;
        if (built && matrix == lastMatrix && lastHeight == Screen.height &&
            lastWidth == Screen.width && viewport.x == lastViewport.x &&
            viewport.y == lastViewport.y && viewport.width == lastViewport.width &&
            viewport.height == lastViewport.height)
        {
            return;
        }
        built = true; lastMatrix = matrix; lastHeight = Screen.height; lastWidth = Screen.width;
        lastViewport = viewport;
        projected.Clear();
        foreach (Vector3 vertex in source)
        {
            Vector4 clip = matrix * new Vector4(vertex.x, vertex.y, vertex.z, 1f);
            // Keeps w at least 1e-5 from zero, with its sign, so vertices on the camera plane give
            // large but finite values.
            float w = Mathf.Abs(clip.w) < 1e-5f ? (clip.w < 0f ? -1e-5f : 1e-5f) : clip.w;
            // Clip space is mapped into the camera's pixel rect, then both axes are divided by the
            // screen height, so the UVs keep the aspect ratio.
            projected.Add(new Vector2(viewport.x + (clip.x / w + 1f) * viewport.width * 0.5f,
                viewport.y + (clip.y / w + 1f) * viewport.height * 0.5f) / Screen.height);
        }
        Mesh.SetUVs(0, projected);
    }

    // Core's material transform: centre the UV origin on the cursor.
    internal static void MaskTransform(Vector2 cursor, out Vector2 scale, out Vector2 offset)
    {
        // The core size is 52 at 1080 pixels high, scaled with the screen and clamped to 32..90.
        // At 1080 the capacity is 104 / CoreFraction = 188 and the scale is about 5.74. Under
        // Unity's uv * scale + offset, a UV from Update becomes (pixel - cursor) / 188 + 0.5.
        float core = 52f * Screen.height / 1080f;
        float cursorCapacity = 2f * Mathf.Clamp(core, 32f, 90f) / CoreFraction;
        scale = Vector2.one * (Screen.height / cursorCapacity);
        offset = Vector2.one * 0.5f - cursor / cursorCapacity;
    }

    public void Dispose()
    {
        if (Mesh) Object.Destroy(Mesh);
    }
}

/// <summary>
/// The high execution order places its LateUpdate after scripts with a lower order, so the
/// rotations set here are not overwritten by them.
/// </summary>
[DefaultExecutionOrder(10000)]
internal sealed class ArenaDamageNumberFacing : MonoBehaviour
{
    private ArenaSession session;
    private TMPro.TextMeshPro source, other;
    private readonly Dictionary<Transform, int> originalLayers =
        new Dictionary<Transform, int>();

    internal static void Attach(Behaviour indicator)
    {
        ArenaSession session = ArenaSession.Current;
        // Requires an active session with cameras for both sides. An indicator that already has
        // this component is only refreshed.
        if (!MelneRen.Selected || !session || !session.CameraForSide(0) ||
            !session.CameraForSide(1))
        {
            return;
        }
        TMPro.TextMeshPro source = indicator.GetComponent<TMPro.TextMeshPro>();
        if (!source)
        {
            return;
        }
        ArenaDamageNumberFacing existing = indicator.GetComponent<ArenaDamageNumberFacing>();
        if (existing)
        {
            existing.Refresh();
            return;
        }

        GameObject numberCopy = Object.Instantiate(indicator.gameObject,
            indicator.transform.parent, false);
        numberCopy.name = "Arena blue damage number";
        // The copy only shows the number to the second camera, without its indicator behaviour.
        Behaviour action = numberCopy.GetComponent(indicator.GetType()) as Behaviour;
        if (action)
        {
            action.enabled = false;
            Destroy(action);
        }
        TMPro.TextMeshPro other = numberCopy.GetComponent<TMPro.TextMeshPro>();
        // A copy without text is discarded. SetActive(false) hides it at once, because Destroy
        // only takes effect at the end of the frame.
        if (!other)
        {
            numberCopy.SetActive(false);
            Destroy(numberCopy);
            return;
        }

        existing = indicator.gameObject.AddComponent<ArenaDamageNumberFacing>();
        existing.session = session;
        existing.source = source;
        existing.other = other;
        foreach (Transform child in indicator.GetComponentsInChildren<Transform>(true))
        {
            existing.originalLayers[child] = child.gameObject.layer;
            // The original hierarchy goes on layer 30 and the copy on 31. The old layers are
            // recorded first so Release can restore them.
            child.gameObject.layer = 30;
        }
        foreach (Transform child in numberCopy.GetComponentsInChildren<Transform>(true))
        {
            child.gameObject.layer = 31;
        }
        existing.Refresh();
    }

    private void LateUpdate()
    {
        Refresh();
    }

    internal void Refresh()
    {
        // Tears everything down once the mod is deselected, the session changes, the source text
        // is gone or either camera is missing.
        if (!MelneRen.Selected || !session || ArenaSession.Current != session ||
            !source || !session.CameraForSide(0) || !session.CameraForSide(1))
        {
            Release();
            enabled = false;
            Destroy(this);
            return;
        }
        Transform sourceCopyTransform = source.transform;
        Quaternion leftRotation = session.CameraForSide(0).transform.rotation;
        if (!sourceCopyTransform.rotation.Equals(leftRotation))
        {
            sourceCopyTransform.rotation = leftRotation;
        }

        if (!other)
        {
            return;
        }
        Transform copyTransform = other.transform;
        Transform reference = sourceCopyTransform.parent;
        if (copyTransform.parent != reference)
        {
            copyTransform.SetParent(reference, false);
        }
        Vector3 position = sourceCopyTransform.position;
        Quaternion rightRotation = session.CameraForSide(1).transform.rotation;
        if (!copyTransform.position.Equals(position) || !copyTransform.rotation.Equals(rightRotation))
        {
            copyTransform.SetPositionAndRotation(position, rightRotation);
        }
        Vector3 scale = sourceCopyTransform.localScale;
        if (!copyTransform.localScale.Equals(scale))
        {
            copyTransform.localScale = scale;
        }
        if (other.font != source.font) other.font = source.font;
        if (other.fontSharedMaterial != source.fontSharedMaterial)
            other.fontSharedMaterial = source.fontSharedMaterial;
        if (other.fontSize != source.fontSize) other.fontSize = source.fontSize;
        if (other.text != source.text) other.text = source.text;
        if (other.color != source.color) other.color = source.color;
        if (other.enabled != source.enabled) other.enabled = source.enabled;
        // The copy tracks whether the source is actually active in the hierarchy, so hiding any
        // parent of the source hides the copy too.
        if (other.gameObject.activeSelf != source.gameObject.activeInHierarchy)
            other.gameObject.SetActive(source.gameObject.activeInHierarchy);
    }

    private void OnDisable()
    {
        // The copy is hidden while this component is disabled. The next Refresh shows it again if
        // the source is active.
        if (other) other.gameObject.SetActive(false);
    }

    private void OnDestroy()
    {
        Release();
    }

    private void Release()
    {
        // The recorded layers are restored and the dictionary is cleared, so the second call made
        // through OnDestroy does nothing.
        if (other)
        {
            other.gameObject.SetActive(false);
            Destroy(other.gameObject);
            other = null;
        }
        foreach (KeyValuePair<Transform, int> entry in originalLayers)
        {
            if (entry.Key) entry.Key.gameObject.layer = entry.Value;
        }
        originalLayers.Clear();
    }
}

[HarmonyPatch]
internal static class ArenaDamageNumberInitPatch
{
    /// <summary>
    /// The indicator type is found by name. If it or its Init(float, Team) overload is missing,
    /// Prepare returns false and Harmony skips the patch.
    /// </summary>
    private static System.Reflection.MethodBase FindTarget()
    {
        System.Type type = AccessTools.TypeByName("DamageIndicator.DIBehaviour");
        return type == null ? null : AccessTools.Method(type, "Init",
            new[] { typeof(float), typeof(Landfall.TABS.Team) });
    }

    [HarmonyPrepare]
    private static bool Prepare() { return FindTarget() != null; }

    [HarmonyTargetMethod]
    private static System.Reflection.MethodBase TargetMethod() { return FindTarget(); }

    [HarmonyPostfix]
    private static void Postfix(Behaviour __instance)
    {
        ArenaDamageNumberFacing.Attach(__instance);
    }
}
