/*
 * Defines the tool groups the dock offers, each a key with one or more parts that pair an Item
 * predicate with a count, and resolves those predicates against the game's Item assets. Find
 * searches the Terminal's buyable items first, then LoadedItems, which walks allItemsList, every
 * loaded Item asset and the items on network prefabs, yielding each Item once. Icons prefers PNGs
 * embedded in the assembly, cached per name, and falls back to the icons of items matched by each
 * part. ToolLayout builds one dock slot per part in Defs order.
 */
using System; using System.Collections.Generic; using System.Linq; using System.Reflection; using UnityEngine; using LCF.Net;
namespace LCF.Game {
    public static class ToolCatalog {
        /// <summary>
        /// Count is shown by CountLabel and becomes the Count of the matching dock slot.
        /// </summary>
        public readonly struct Part { public readonly Func<Item,bool> Match; public readonly int Count; public Part(Func<Item,bool> m,int c){Match=m;Count=c;} }
        /// <summary>
        /// The order of keys and of parts within a key sets slot order, and each part's position
        /// becomes its slot's PartIndex; for example, flash part 0 is the Pro-flashlight.
        /// </summary>
        public static readonly (string key, Part[] parts)[] Defs = {
            ("shovel", new[]{ new Part(i=>Has<Shovel>(i)&&!i.isScrap, 5) }),
            ("jetpack",new[]{ new Part(i=>Has<JetpackItem>(i), 1) }),
            ("flash",  new[]{ new Part(IsProFlashlight, 3), new Part(IsFlashlight, 3) }),
            ("keys",   new[]{ new Part(i=>Has<KeyItem>(i), 5), new Part(i=>Has<LockPicker>(i), 2) }),
            ("beltbag",new[]{ new Part(i=>Compat.HasComponent(i,"BeltBagItem"), 5) }),
            ("stungrenade",new[]{ new Part(i=>Has<StunGrenadeItem>(i)&&!i.isScrap, 5) }),
            ("weedkiller",new[]{ new Part(IsWeedKiller,5) }),
            ("tzp",new[]{ new Part(i=>Has<TetraChemicalItem>(i),5) }),
            ("ladder",new[]{ new Part(i=>Has<ExtensionLadderItem>(i),5) }),
            ("boombox",new[]{ new Part(i=>Compat.HasComponent(i,"BoomboxItem"),3) }),
            ("spray_paint",new[]{ new Part(i=>IsSprayPaint(i,false),5) }),
        };
        /// <summary>
        /// Weed killer and spray paint share the SprayPaintItem component and differ only by
        /// isWeedKillerSprayBottle.
        /// </summary>
        private static bool IsWeedKiller(Item i) => IsSprayPaint(i, true);
        private static bool IsSprayPaint(Item i, bool weedKiller) {
            // The component type is looked up by name; if it cannot be resolved, nothing matches.
            var type = Compat.TypeOf("SprayPaintItem"); if (type == null || i?.spawnPrefab == null) return false;
            var comp = i.spawnPrefab.GetComponent(type); return comp != null && Compat.Get(comp, "isWeedKillerSprayBottle", false) == weedKiller;
        }
        /// <summary>
        /// Both flashlights carry FlashlightItem, so the item name, compared case-insensitively,
        /// tells them apart.
        /// </summary>
        private static bool IsProFlashlight(Item i)=>Has<FlashlightItem>(i)&&string.Equals(i.itemName,"Pro-flashlight",StringComparison.OrdinalIgnoreCase);
        private static bool IsFlashlight(Item i)=>Has<FlashlightItem>(i)&&string.Equals(i.itemName,"Flashlight",StringComparison.OrdinalIgnoreCase);
        private static bool Has<T>(Item i) where T : Component => i!=null && i.spawnPrefab!=null && i.spawnPrefab.GetComponent<T>()!=null;
        /// <summary>
        /// For an unknown key, FirstOrDefault returns the default tuple, so the result is null.
        /// </summary>
        public static Part[] PartsOf(string key) => Defs.FirstOrDefault(d=>d.key==key).parts;
        /// <summary>
        /// "cruiser" has no Defs entry and is labelled x1. For example, "keys" gives "x5 + x2", and
        /// an unknown key gives an empty string.
        /// </summary>
        public static string CountLabel(string key) { if(key=="cruiser") return "x1"; var p=PartsOf(key); return p==null?"":string.Join(" + ", p.Select(x=>"x"+x.Count)); }
        private static IEnumerable<Item> LoadedItems() {
            var seen = new HashSet<Item>();
            // The seen set makes sure an Item found in several sources is yielded only once.
            foreach (var i in StartOfRound.Instance != null && StartOfRound.Instance.allItemsList != null ? (IEnumerable<Item>)StartOfRound.Instance.allItemsList.itemsList : Array.Empty<Item>()) if (i!=null && seen.Add(i)) yield return i;
            foreach (var i in Resources.FindObjectsOfTypeAll<Item>()) if (i!=null && seen.Add(i)) yield return i;
            var prefabs=Unity.Netcode.NetworkManager.Singleton?.NetworkConfig?.Prefabs?.Prefabs;
            // Network prefabs without a GrabbableObject, or with no itemProperties, are skipped.
            if(prefabs==null) yield break; foreach (var p in prefabs) { var item=p?.Prefab!=null?p.Prefab.GetComponent<GrabbableObject>()?.itemProperties:null; if(item!=null && seen.Add(item)) yield return item; }
        }
        /// <summary>
        /// Store items from the Terminal win; LoadedItems is searched only when there is no
        /// Terminal or none of its items match.
        /// </summary>
        public static Item Find(Func<Item,bool> match)
            => (UnityEngine.Object.FindObjectOfType<Terminal>()?.buyableItemsList is Item[] a ? a.FirstOrDefault(i=>i!=null&&match(i)) : null)
               ?? LoadedItems().FirstOrDefault(match);
        private static readonly Dictionary<string,string[]> ImageNames = new() {
            { "shovel", new[]{"shovel"} }, { "jetpack", new[]{"jetpack"} }, { "flash", new[]{"proflashlight","flashlight"} },
            { "keys", new[]{"key","lockpicker"} }, { "beltbag", new[]{"beltbag"} }, { "stungrenade", new[]{"stungrenade"} },
            { "weedkiller", new[]{"weedkiller"} }, { "tzp", new[]{"tzp"} }, { "ladder", new[]{"ladder"} }, { "boombox", new[]{"boombox"} },
            { "spray_paint", new[]{"spraypaint"} },
        };
        /// <summary>
        /// Stores null for missing or undecodable images too, so each name is attempted only once.
        /// </summary>
        private static readonly Dictionary<string, Sprite> Embedded = new();
        private static Sprite EmbeddedSprite(string name) {
            if (Embedded.TryGetValue(name, out var cached)) return cached;
            Sprite sprite = null;
            try {
                using var stream = typeof(ToolCatalog).Assembly.GetManifestResourceStream("LCF.tools." + name + ".png");
                if (stream != null) {
                    // Reads until the buffer is full, stopping early if Read returns no more
                    // bytes.
                    var data = new byte[(int)stream.Length]; int read = 0;
                    while (read < data.Length) { int n = stream.Read(data, read, data.Length - read); if (n <= 0) break; read += n; }
                    // The 2x2 size is only a starting point; LoadImage resizes the texture to the
                    // PNG's dimensions.
                    var tex = new Texture2D(2,2,TextureFormat.RGBA32,true) { name = "LCF tool "+name };
                    if (ImageConversion.LoadImage(tex,data)) {
                        tex.filterMode=FilterMode.Trilinear; tex.wrapMode=TextureWrapMode.Clamp; tex.anisoLevel=4;
                        // Both the texture and the sprite survive scene loads, so the cache stays
                        // valid.
                        UnityEngine.Object.DontDestroyOnLoad(tex);
                        sprite=Sprite.Create(tex,new Rect(0,0,tex.width,tex.height),new Vector2(0.5f,0.5f),100f); UnityEngine.Object.DontDestroyOnLoad(sprite);
                    }
                }
            } catch (Exception ex) { Plugin.Log.LogWarning("Tool icon '"+name+"' failed to load: "+ex.Message); }
            Embedded[name]=sprite; return sprite;
        }
        /// <summary>Every icon that represents this tool in the dock: artwork distributed with the mod first, the current game's own item icons only as the fallback.</summary>
        public static List<Sprite> Icons(string key)
        {
            // A null key becomes "", which has no artwork entry and falls through to the game
            // icons.
            if (ImageNames.TryGetValue(key ?? "", out var names))
            {
                // Names with no embedded image are dropped; flash with only proflashlight.png
                // yields one sprite.
                var art = names.Select(EmbeddedSprite).Where(s => s != null).ToList();
                if (art.Count > 0) return art;
            }
            return GameIcons(key);
        }
        private static List<Sprite> GameIcons(string key) { var s=new List<Sprite>(); var p=PartsOf(key); if(p==null) return s;
            // Each part has its own try block, so one failing lookup does not lose the others.
            // Parts with no item or no icon add nothing, so the list can be shorter than the parts
            // array.
            foreach(var part in p) try { var item=Find(part.Match); if(item!=null && item.itemIcon!=null) s.Add(item.itemIcon); } catch(Exception e){Plugin.Log.LogWarning("Icon lookup for '"+key+"' failed: "+e.Message);}
            return s; }
    }
}
