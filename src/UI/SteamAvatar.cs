using System.Collections;
using System.Collections.Generic;
using System.Threading.Tasks;
using Steamworks;
using UnityEngine;
using UnityEngine.UI;

namespace LCF.UI;

// Fetches and caches Steam profile pictures. Textures are kept in memory only.
public static class SteamAvatar
{
    /// <summary>
    /// Keyed by numeric Steam id. A null texture under a key counts as a miss, and nothing ever
    /// evicts entries.
    /// </summary>
    static readonly Dictionary<ulong, Texture2D> _cache = new();
    /// <summary>
    /// Ids with a fetch in flight. A second request for the same id waits on this set instead of
    /// starting another fetch.
    /// </summary>
    static readonly HashSet<ulong> _loading = new();

    public static RawImage Create(Transform parent, float size)
    {
        var go = new GameObject("Avatar", typeof(RectTransform));
        go.transform.SetParent(parent, false);
        var img = go.AddComponent<RawImage>();
        img.raycastTarget = false;
        img.color = new Color(0.12f, 0f, 0f, 1f);
        ((RectTransform)go.transform).sizeDelta = new Vector2(size, size);
        UiKit.Frame((RectTransform)go.transform, UiKit.WindowEdge, 2);
        return img;
    }

    // Binds a profile picture to a row. Rows are recycled, so the image is tagged with its
    // owner and the coroutine verifies that tag before applying the texture.
    public static void Set(RawImage img, string steamId)
    {
        if (img == null) return;
        // An unparsable id or zero shows the placeholder colour and starts no load.
        if (!ulong.TryParse(steamId, out var id) || id == 0) { Clear(img); return; }

        // The tag is written before the cache check so a coroutine still running for this row's
        // previous owner sees a mismatch and leaves the image alone.
        img.name = "Avatar:" + id;
        if (_cache.TryGetValue(id, out var tex) && tex != null) { Apply(img, tex); return; }

        Clear(img);
        if (Core.I != null) Core.I.StartCoroutine(Load(id, img));
    }

    static void Clear(RawImage img)
    {
        img.texture = null;
        img.color = new Color(0.12f, 0f, 0f, 1f);
    }

    static void Apply(RawImage img, Texture2D tex)
    {
        img.texture = tex;
        img.color = Color.white;
    }

    static IEnumerator Load(ulong id, RawImage img)
    {
        if (_loading.Contains(id))
        {
            // Waiters give up after 15 real seconds and then apply only what the owning load
            // managed to cache.
            var until = Time.realtimeSinceStartup + 15f;
            while (_loading.Contains(id) && Time.realtimeSinceStartup < until) yield return null;
        }
        else
        {
            _loading.Add(id);
            Task<Steamworks.Data.Image?> fetch = null;
            // Without a valid Steam client, fetch stays null and nothing is cached, so a later Set
            // tries again.
            try { if (SteamClient.IsValid) fetch = SteamFriends.GetLargeAvatarAsync(id); }
            catch (System.Exception ex) { Plugin.Log.LogWarning($"Avatar request failed for {id}: {ex.Message}"); }

            if (fetch != null)
            {
                var until = Time.realtimeSinceStartup + 15f;
                while (!fetch.IsCompleted && Time.realtimeSinceStartup < until) yield return null;

                if (fetch.IsCompleted && !fetch.IsFaulted && !fetch.IsCanceled && fetch.Result.HasValue)
                {
                    try { _cache[id] = ToTexture(fetch.Result.Value); }
                    catch (System.Exception ex) { Plugin.Log.LogWarning($"Avatar decode failed for {id}: {ex.Message}"); }
                }
            }
            // Reached on success, failure and timeout alike, so a failed id can be requested
            // again.
            _loading.Remove(id);
        }

        // The row may have been destroyed or rebound to another id while this was waiting.
        if (img == null || img.name != "Avatar:" + id) yield break;
        if (_cache.TryGetValue(id, out var tex) && tex != null) Apply(img, tex);
    }

    // Steam delivers RGBA with the origin at the top-left. Unity textures are bottom-up, so
    // the rows are mirrored once here rather than on every draw.
    static Texture2D ToTexture(Steamworks.Data.Image image)
    {
        int w = (int)image.Width, h = (int)image.Height;
        var src = image.Data;
        var dst = new byte[src.Length];
        // Four bytes per pixel. A 64-pixel-wide image has 256-byte rows, and with h = 64, source
        // row 0 lands in row 63.
        int rowBytes = w * 4;
        for (int y = 0; y < h; y++)
            System.Buffer.BlockCopy(src, y * rowBytes, dst, (h - 1 - y) * rowBytes, rowBytes);

        var tex = new Texture2D(w, h, TextureFormat.RGBA32, false);
        tex.LoadRawTextureData(dst);
        // Passing true frees the CPU-side copy of the pixels. The texture can no longer be read
        // back after this.
        tex.Apply(false, true);
        tex.filterMode = FilterMode.Bilinear;
        // Keeps the cached texture out of the hierarchy and from being unloaded along with scene
        // assets.
        tex.hideFlags = HideFlags.HideAndDontSave;
        return tex;
    }
}
