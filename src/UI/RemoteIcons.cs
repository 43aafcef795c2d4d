namespace LCF.UI;

using System.Collections;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;

/// <summary>
/// Downloads the rank and badge pictures the server hands out and puts
/// them on every rank and badge icon that is on screen.
///
/// /api/ranks lists the ranks, each with the address of its picture:
///
///   { "ranks": [ { "id": "...", "png": "...", "top": ... } ],
///     "hidden_rating": { "id": "...", "png": "..." } }
///
/// and /api/badges lists the badges, each with its picture:
///
///   { "badges": [ { "id": ..., "image": "/api/badges/…/image?v=…",
///                   "name": "...", "description": "..." } ] }
///
/// Each rank and each badge is held ONCE, and <c>UiKit.SetRank</c>/
/// <c>SetWorn</c> hand every caller the same sprite.
///
/// Called from the UI's Update; after each run the next one is due 30
/// seconds later, so a changed picture shows up without a restart. Badge
/// pictures are only downloaded once something asks for them.
/// </summary>
public static class RemoteIcons
{
    static readonly Dictionary<string, Sprite> _ranks
        = new Dictionary<string, Sprite>();
    // Where each one last came from. The id alone is not enough: a new
    // picture comes at a new address under the same id.
    static readonly Dictionary<string, string> _rankPng
        = new Dictionary<string, string>();

    static readonly Dictionary<long, string> _badgePng
        = new Dictionary<long, string>();
    static readonly Dictionary<long, Sprite> _badges
        = new Dictionary<long, Sprite>();
    static readonly HashSet<long> _badgeLoading = new HashSet<long>();
    static readonly Dictionary<long, (string Name, string Description)> _badgeInfo
        = new Dictionary<long, (string, string)>();
    static readonly Dictionary<string, double> _rankTop
        = new Dictionary<string, double>();
    static readonly Dictionary<long, Coroutine> _badgeCoroutines
        = new Dictionary<long, Coroutine>();
    static bool _loading;
    static float _nextRefresh;
    static Ui? _owner;
    static Coroutine? _load;

    public static (string Name, string Description)? BadgeInfo(long id)
    {
        // Null for a badge the last list did not contain.
        if (!_badgeInfo.TryGetValue(id, out var badge)) return null;
        return badge;
    }

    public static double? RankTop(string? id)
    {
        // Null for a null id or for a rank that never came with a "top".
        if (id == null || !_rankTop.TryGetValue(id, out var top)) return null;
        return top;
    }

    /// <summary>
    /// The site: the WebSocket address, minus its path, with its scheme
    /// turned into http(s).
    /// </summary>
    public static string SiteUrl
    {
        get
        {
            string ws = Plugin.ServerUrl?.Value ?? "wss://server.example/ws";
            try
            {
                System.Uri u = new System.Uri(ws);
                return (u.Scheme == "wss" ? "https" : "http")
                    + "://" + u.Authority;
            }
            catch { return "https://server.example"; }
        }
    }

    /// <summary>The rank's picture, or null if it has none (yet).</summary>
    public static Sprite? Rank(string? id)
        => id != null && _ranks.TryGetValue(id, out Sprite? sp) ? sp : null;

    /// <summary>
    /// The badge's picture, or null both while it is still being
    /// downloaded and when the server has no picture for it.
    /// </summary>
    public static Sprite? Badge(long id)
    {
        // A cached sprite is returned before anything else, so a badge whose picture has arrived
        // never starts another fetch.
        if (_badges.TryGetValue(id, out Sprite? sp)) return sp;
        // With no UI to run coroutines on, nothing is started and null comes back; a later call
        // tries again.
        if (Core.I?.Ui != null && _badgePng.TryGetValue(id, out string? png))
        {
            Bind(Core.I.Ui);
            // One fetch per badge at a time: the coroutine only starts when
            // nothing is loading it yet, and the id stays in _badgeLoading
            // until it finishes.
            if (_badgeLoading.Add(id))
                _badgeCoroutines[id] = _owner!.StartCoroutine(LoadBadge(id, png!));
        }
        return null;
    }

    /// <summary>
    /// Called from the UI's Update. Cheap while the pictures are fresh.
    /// </summary>
    public static void Tick()
    {
        // Refreshes only while the connection is ready; nothing is fetched while disconnected.
        if (Core.I?.Net?.Ready == true
            && Time.realtimeSinceStartup >= _nextRefresh) Refresh();
    }

    static void Bind(Ui owner)
    {
        if (_owner == owner) return;
        Stop(_owner);
        _owner = owner;
    }

    public static void Stop(Ui? owner)
    {
        // A call from a UI that is not the current owner changes nothing.
        if (_owner != owner) return;
        // Stop everything still running on the old owner, so no count
        // is left behind for a coroutine that will never finish.
        if (_owner != null)
        {
            if (_load != null) _owner.StopCoroutine(_load);
            foreach (var c in new List<Coroutine>(_badgeCoroutines.Values))
                _owner.StopCoroutine(c);
        }
        _load = null;
        _badgeCoroutines.Clear();
        _badgeLoading.Clear();
        _loading = false;
        // Zero makes the first Tick after a new owner refresh right away.
        _nextRefresh = 0;
        _owner = null;
    }

    /// <summary>
    /// Fetch the lists, then any rank picture not downloaded yet.
    /// </summary>
    public static void Refresh()
    {
        if (Core.I?.Ui == null) return;
        Bind(Core.I.Ui);
        // Bind comes before this check: on a new owner it stops the old load and clears _loading,
        // so a refresh can start on the new one.
        if (_loading) return;
        _loading = true;
        // The next run is timed from when this one starts, and _loading keeps two runs from
        // overlapping.
        _nextRefresh = Time.realtimeSinceStartup + 30f;
        _load = _owner!.StartCoroutine(Load());
    }

    internal static IEnumerator GetJson(string path, System.Action<JObject> done)
    {
        using UnityWebRequest req = UnityWebRequest.Get(SiteUrl + path);
        req.timeout = 10;
        yield return req.SendWebRequest();
        if (req.result != UnityWebRequest.Result.Success)
        {
            Plugin.Log.LogWarning($"LCF icons: {path}: {req.error}");
            yield break;
        }
        // done runs only on a successful response with valid JSON. Otherwise the caller's variable
        // stays null.
        try { done(JObject.Parse(req.downloadHandler.text)); }
        catch (System.Exception ex)
        {
            Plugin.Log.LogWarning($"LCF icons: {path}: {ex.Message}");
        }
    }

    static IEnumerator Load()
    {
        try
        {
            JObject? ranks = null;
            yield return GetJson("/api/ranks", j => ranks = j);

            // One entry per rank, and one for the hidden tier.
            if (ranks?["ranks"] is JArray rankList)
                foreach (JToken p in rankList)
                {
                    string? id = (string?)p["id"];
                    if (id == null) continue;
                    // A rank without "top" keeps whatever value it had before.
                    double? top = (double?)p["top"];
                    if (top != null) _rankTop[id] = top.Value;
                    // Ranks are downloaded one after another, not in parallel.
                    yield return LoadRank(p);
                }
            if (ranks?["hidden_rating"] is JObject hidden)
                yield return LoadRank(hidden);

            JObject? badges = null;
            yield return GetJson("/api/badges", j => badges = j);

            if (badges?["badges"] is JArray list)
            {
                var wanted = new Dictionary<long, string>();
                // Cleared only once a new list has arrived; a failed fetch keeps the old names.
                _badgeInfo.Clear();
                foreach (JToken b in list)
                {
                    string? png = (string?)b["image"];
                    var id = (long?)b["id"];
                    // Name and description are kept for every badge, also
                    // for those without a picture.
                    if (id != null)
                        _badgeInfo[id.Value] = ((string?)b["name"]
                            ?? "?", (string?)b["description"] ?? "");
                    if (id != null && png != null)
                        // /image.png is the same picture as PNG, at the
                        // 128px size the icons need.
                        wanted[id.Value] = png.Replace("/image?", "/image.png?size=128&");
                }

                // Changed or gone: forget the address and retire the sprite.
                // An unchanged address means the sprite in _badges is still
                // the right one, so it is kept.
                var retired = new List<Sprite>();
                // Walks a copy because entries are removed from _badgePng inside the loop.
                foreach (long id in new List<long>(_badgePng.Keys))
                {
                    if (wanted.TryGetValue(id, out string? png) && png == _badgePng[id])
                        continue;
                    // Forgetting the address also makes a download still running for this id throw
                    // its result away, because LoadBadge checks the address.
                    _badgePng.Remove(id);
                    if (_badges.TryGetValue(id, out Sprite? sp))
                    {
                        _badges.Remove(id);
                        retired.Add(sp);
                    }
                }

                // The new list is committed and applied BEFORE the retired
                // sprites are destroyed, so nothing on screen still shows one.
                foreach (var kv in wanted) _badgePng[kv.Key] = kv.Value;
                Apply();
                foreach (var sp in retired) DestroySprite(sp);
            }
            // Hand the current pictures out again, also when the badge list
            // could not be fetched.
            Apply();
        }
        finally
        {
            // Also runs on an exception, so one bad run does not leave _loading set and block
            // every later refresh.
            _loading = false;
            _load = null;
        }
    }

    static IEnumerator LoadRank(JToken rank)
    {
        string? id = (string?)rank["id"];
        string? png = (string?)rank["png"];
        if (id == null || png == null) yield break;

        // Example: "/r/a.png" becomes "/r/a.png?size=256", and "/r/a.png?v=2" becomes
        // "/r/a.png?v=2&size=256".
        string path = png + (png.Contains("?") ? "&" : "?") + "size=256";
        // The picture's address changes when the picture does, so it
        // stands in for its age.
        string version = SiteUrl + path;
        // Skips only when the address is unchanged and a sprite is held, so a rank whose earlier
        // download failed is tried again.
        if (_rankPng.TryGetValue(id, out string? had)
            && had == version && _ranks.ContainsKey(id)) yield break;

        Sprite? sprite = null;
        yield return GetSprite(path, s => sprite = s);
        // On failure neither _ranks nor _rankPng changes, so the next refresh retries.
        if (sprite == null) yield break;   // keep the old one, if there was one
        // Handed over before the old one is destroyed, so nothing reads a
        // sprite that is already gone.
        _ranks.TryGetValue(id, out Sprite? old);
        _ranks[id] = sprite;
        _rankPng[id] = version;
        Apply();
        DestroySprite(old);
    }

    /// <summary>
    /// Give a picture's memory back: the sprite and the texture behind it.
    /// </summary>
    static void DestroySprite(Sprite? sprite)
    {
        if (sprite == null) return;
        // Read before the sprite is destroyed, so the texture can still be reached.
        Texture2D tex = sprite.texture;
        Object.Destroy(sprite);
        if (tex != null) Object.Destroy(tex);
    }

    /// <summary>
    /// The finally drops the id from both sets however the fetch ends. A failed download stores no
    /// sprite, so the next Badge call starts a fresh fetch.
    /// </summary>
    static IEnumerator LoadBadge(long id, string path)
    {
        Sprite? sprite = null;
        try
        {
            yield return GetSprite(path, s => sprite = s);
            if (sprite == null) yield break;
            // Keep it only if the badge still wants this address; a picture
            // that changed while downloading is thrown away.
            if (_badgePng.TryGetValue(id, out string? now) && now == path)
                _badges[id] = sprite;
            else DestroySprite(sprite);
        }
        finally
        {
            _badgeLoading.Remove(id);
            _badgeCoroutines.Remove(id);
        }
        // Runs after the finally, so the id is no longer marked as loading when the icons are
        // updated.
        if (sprite != null) Apply();   // the ones already on screen, too
    }

    /// <summary>
    /// Hands the current pictures to every rank and badge icon there is
    /// right now, inactive ones included.
    /// </summary>
    static void Apply()
    {
        // The true argument includes inactive icons, so they already hold the current picture when
        // shown.
        foreach (var tag in Object.FindObjectsOfType<RankBadgeTag>(true))
            if (tag != null) UiKit.SetRank(tag.GetComponent<Image>(), tag.Rank);
        foreach (var tag in Object.FindObjectsOfType<WornBadgeTag>(true))
            if (tag != null) UiKit.SetWorn(tag.GetComponent<Image>(), tag.Id, tag.Rank);
    }

    static IEnumerator GetSprite(string path, System.Action<Sprite?> done)
    {
        using UnityWebRequest req = UnityWebRequest.Get(SiteUrl + path);
        req.timeout = 10;
        yield return req.SendWebRequest();
        if (req.result != UnityWebRequest.Result.Success)
        {
            Plugin.Log.LogWarning($"LCF icons: {path}: {req.error}");
            yield break;
        }
        // LoadImage replaces the 2x2 size. Mipmaps are on so trilinear filtering has levels to
        // use.
        var texture = new Texture2D(2, 2, TextureFormat.RGBA32, true) { name = "LCF " + path };
        // On a decode failure done is never called, so the caller sees null.
        if (!ImageConversion.LoadImage(texture, req.downloadHandler.data))
        {
            Object.Destroy(texture);
            yield break;
        }
        texture.filterMode = FilterMode.Trilinear;
        texture.wrapMode = TextureWrapMode.Clamp;
        texture.anisoLevel = 4;
        // Sprite and texture are freed only through DestroySprite.
        Object.DontDestroyOnLoad(texture);
        var sprite = Sprite.Create(texture,
            new Rect(0, 0, texture.width, texture.height), new Vector2(0.5f, 0.5f),
            100f);
        Object.DontDestroyOnLoad(sprite);
        done(sprite);
    }
}

/// <summary>
/// Marks an icon a picture can take over: a rank for
/// <see cref="UiKit.SetRank"/>, a badge for <see cref="UiKit.SetWorn"/>.
/// Only here so the fetches can find the icons that are on screen already.
/// </summary>
public class RankBadgeTag : MonoBehaviour { public string? Rank; public string? Detail; }
public class WornBadgeTag : MonoBehaviour { public long? Id; public string? Rank; public float Alpha = 1f; }
