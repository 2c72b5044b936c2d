/*
 * Builds a fullscreen overlay where the player picks an item loadout before a fight, then hands
 * the chosen counts to a caller-supplied callback. Open creates one GameObject, and Build filters
 * and sorts the item catalog, reloads the saved selection from config and lays out the canvas, the
 * grid of slots and the button row. Each slot carries an ItemPickerSlot that sends clicks and
 * hovers back to Add and Hover, which edit the shared picked dictionary under the Max cap and
 * refresh the badges. StartFight and Close both save the selection to config and clear the static
 * open handle before the object is destroyed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using R2API;
using RoR2;
using RoR2.EntitlementManagement;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace CocoaBoss
{
    /// <summary>
    /// Quick-fight setup: a fullscreen window with a grid of every item in the game that the player
    /// can use. Click an item to add one, right-click (or shift+click) to remove one, and the bottom
    /// row has Random / Clear / Cancel / Start. The selection is saved to the config, so the same
    /// loadout shows up every time.
    /// </summary>
    public class ItemPicker : MonoBehaviour
    {
        /// <summary>
        /// The one picker currently shown. Open refuses to build a second while this is set, and
        /// Close clears it. Unity's overloaded bool test also treats a destroyed instance as
        /// absent.
        /// </summary>
        private static ItemPicker open;

        private Action<Dictionary<ItemIndex, int>> onStart;
        /// <summary>
        /// Item index to count. Add removes an entry when it drops to zero, and LoadSaved and
        /// RandomFill only store positive counts, so every stored value is above zero.
        /// </summary>
        private readonly Dictionary<ItemIndex, int> picked = new Dictionary<ItemIndex, int>();
        /// <summary>
        /// Filled by Slot. Refresh reaches each slot's background through the label's parent, so a
        /// label must stay a direct child of its slot.
        /// </summary>
        private readonly Dictionary<ItemIndex, Text> countLabels = new Dictionary<ItemIndex, Text>();
        private readonly List<ItemDef> items = new List<ItemDef>();
        private Text counter;
        private Text info;
        private Font font;

        /// <summary>
        /// Never below 1, so a config value of 0 or -5 still allows one item.
        /// </summary>
        private int Max => Mathf.Max(1, ModConfig.QuickFightMaxItems.Value);
        /// <summary>
        /// Recomputed from the dictionary on every read, so it cannot drift from picked.
        /// </summary>
        private int Total => picked.Values.Sum();

        /// <summary>
        /// Sort order for the grid. A tier missing from this list gets 99 in Build's comparer and
        /// goes last. NoTier items are already filtered out in Build.
        /// </summary>
        private static readonly ItemTier[] TierOrder =
        {
            ItemTier.Tier1, ItemTier.Tier2, ItemTier.Tier3, ItemTier.VoidTier1,
            ItemTier.VoidTier2, ItemTier.VoidTier3, ItemTier.Lunar, ItemTier.NoTier,
        };

        /// <summary>Autotest hook: fill the fight with random items and press Start.</summary>
        internal static bool TestPickAndStart()
        {
            // Returns false when no picker is open, so the caller can try again later.
            if (!open)
            {
                return false;
            }
            open.RandomFill();
            // The log line is built before StartFight, because StartFight closes the picker.
            Log.Info($"[autotest] item picker: {open.items.Count} items listed " +
                     $"({open.items.Count(d => (bool)IconOf(d))} with icons), {open.Total} picked");
            open.StartFight();
            return true;
        }

        public static void Open(Action<Dictionary<ItemIndex, int>> onStart)
        {
            // A second call while a picker is open is ignored, and its callback is never invoked.
            if (open)
            {
                return;
            }
            var go = new GameObject("CocoaItemPicker");
            open = go.AddComponent<ItemPicker>();
            open.onStart = onStart;
            try
            {
                open.Build();
            }
            catch (Exception e)
            {
                // If Build throws, the half-built object is removed and the callback still runs
                // with an empty selection, so the caller can go on with no items.
                Log.Error($"Item picker failed: {e}");
                Destroy(go);
                open = null;
                onStart?.Invoke(new Dictionary<ItemIndex, int>());
            }
        }

        private void Build()
        {
            font = Resources.GetBuiltinResource<Font>("Arial.ttf");
            if (!font)
            {
                // Falls back to any loaded font if the built-in one is missing.
                font = Resources.FindObjectsOfTypeAll<Font>().FirstOrDefault();
            }

            foreach (var def in ItemCatalog.allItemDefs)
            {
                // Only visible, tiered, named items that Usable accepts are listed. This list
                // decides both the grid and which saved entries LoadSaved accepts.
                if (def && !def.hidden && def.tier != ItemTier.NoTier && Usable(def) && !string.IsNullOrEmpty(def.nameToken))
                {
                    items.Add(def);
                }
            }
            items.Sort((a, b) =>
            {
                int ta = Array.IndexOf(TierOrder, a.tier), tb = Array.IndexOf(TierOrder, b.tier);
                if (ta < 0) { ta = 99; }
                if (tb < 0) { tb = 99; }
                if (ta != tb) { return ta.CompareTo(tb); }
                // Items sort first by tier position and then by localized name, ignoring case.
                return string.Compare(Language.GetString(a.nameToken), Language.GetString(b.nameToken), StringComparison.OrdinalIgnoreCase);
            });

            // Must run after items is filled, because LoadSaved drops entries that are not in it.
            LoadSaved();

            var canvas = gameObject.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // A high sorting order draws this overlay above overlay canvases that have a lower
            // order.
            canvas.sortingOrder = 5000;
            var scaler = gameObject.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920f, 1080f);
            scaler.matchWidthOrHeight = 0.5f;
            gameObject.AddComponent<GraphicRaycaster>();

            var root = Panel("Backdrop", transform, new Color(0.02f, 0.02f, 0.05f, 0.94f));
            Stretch(root.rectTransform, 0f, 0f, 0f, 0f);

            var title = Label("Title", root.transform, "FIGHT COCOA", 44, TextAnchor.UpperCenter, new Color(1f, 0.85f, 0.45f));
            Place(title.rectTransform, new Vector2(0f, 1f), new Vector2(1f, 1f), new Vector2(0f, -70f), new Vector2(0f, -14f));

            var subtitle = Label("Subtitle", root.transform,
                "Monsoon  •  timer at HAHAHAHA  •  click an item to add it, right-click (or Shift+click) to remove it",
                20, TextAnchor.UpperCenter, new Color(0.8f, 0.8f, 0.85f));
            Place(subtitle.rectTransform, new Vector2(0f, 1f), new Vector2(1f, 1f), new Vector2(0f, -102f), new Vector2(0f, -72f));

            counter = Label("Counter", root.transform, "", 28, TextAnchor.UpperCenter, Color.white);
            Place(counter.rectTransform, new Vector2(0f, 1f), new Vector2(1f, 1f), new Vector2(0f, -142f), new Vector2(0f, -104f));

            // ---- the grid
            var gridGo = new GameObject("Grid", typeof(RectTransform));
            var grid = gridGo.GetComponent<RectTransform>();
            grid.SetParent(root.transform, false);
            // At the 1920x1080 reference size, these insets leave a 1800x780 box, which matches
            // areaW and areaH below.
            Place(grid, new Vector2(0f, 0f), new Vector2(1f, 1f), new Vector2(60f, 150f), new Vector2(-60f, -150f));

            // pick the largest cell size that still fits every item in the box
            float areaW = 1800f, areaH = 780f, spacing = 6f, cell = 24f;
            // The loop tries cell sizes from 84 down to 24 in steps of 2 and keeps the first one
            // whose rows fit. With 200 items, size 74 gives 22 per row, 10 rows and 800 px, which
            // is too tall. Size 72 gives 23 per row (floor 1806/78), 9 rows and 702 px, so 72 is
            // chosen. If nothing fits, cell stays 24.
            for (float size = 84f; size >= 24f; size -= 2f)
            {
                int perRow = Mathf.Max(1, Mathf.FloorToInt((areaW + spacing) / (size + spacing)));
                int rows = Mathf.CeilToInt((float)items.Count / perRow);
                if (rows * (size + spacing) <= areaH)
                {
                    cell = size;
                    break;
                }
            }
            var layout = gridGo.AddComponent<GridLayoutGroup>();
            layout.cellSize = new Vector2(cell, cell);
            layout.spacing = new Vector2(spacing, spacing);
            layout.childAlignment = TextAnchor.UpperCenter;
            // Flexible lets the column count follow the grid's width, matching the per-row
            // estimate above.
            layout.constraint = GridLayoutGroup.Constraint.Flexible;

            foreach (var def in items)
            {
                Slot(grid, def, cell);
            }

            // ---- info line + buttons
            info = Label("Info", root.transform, "", 20, TextAnchor.MiddleCenter, new Color(0.85f, 0.88f, 0.95f));
            Place(info.rectTransform, new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(60f, 92f), new Vector2(-60f, 142f));

            var buttons = new GameObject("Buttons", typeof(RectTransform));
            var row = buttons.GetComponent<RectTransform>();
            row.SetParent(root.transform, false);
            // The button row is a 1120 px strip, centred along the bottom edge.
            Place(row, new Vector2(0.5f, 0f), new Vector2(0.5f, 0f), new Vector2(-560f, 22f), new Vector2(560f, 82f));
            var hl = buttons.AddComponent<HorizontalLayoutGroup>();
            hl.spacing = 20f;
            // Forced expansion with controlled sizes makes the four buttons share the row width
            // equally.
            hl.childForceExpandWidth = true;
            hl.childForceExpandHeight = true;
            hl.childControlWidth = true;
            hl.childControlHeight = true;

            MakeButton(row, "Random", new Color(0.25f, 0.3f, 0.45f), RandomFill);
            MakeButton(row, "Clear", new Color(0.3f, 0.3f, 0.32f), () => { picked.Clear(); RefreshAll(); });
            MakeButton(row, "Cancel", new Color(0.45f, 0.18f, 0.18f), Close);
            MakeButton(row, "START FIGHT", new Color(0.75f, 0.55f, 0.15f), StartFight);

            // Draws the badges and counter for the selection LoadSaved restored.
            RefreshAll();
        }

        /// <summary>Items from an expansion that no local user owns are left out of the menu.</summary>
        private static bool Usable(ItemDef def)
        {
            // An item with no expansion, or an expansion without an entitlement, is always usable.
            var req = def.requiredExpansion;
            if (!req || !req.requiredEntitlement)
            {
                return true;
            }
            try
            {
                var tracker = EntitlementManager.localUserEntitlementTracker;
                // The entitlement check is looked up by reflection. If the tracker or method is
                // missing, or the call throws, the item is shown.
                var method = tracker?.GetType().GetMethod("AnyUserHasEntitlement");
                if (method != null)
                {
                    return (bool)method.Invoke(tracker, new object[] { req.requiredEntitlement });
                }
            }
            catch
            {
                // Can't tell - show it rather than hide everything.
            }
            return true;
        }

        private void Slot(RectTransform parent, ItemDef def, float size)
        {
            // This grey is used when the tier's colour can't be looked up.
            var tierColor = new Color(0.6f, 0.6f, 0.6f);
            try
            {
                var tierDef = ItemTierCatalog.GetItemTierDef(def.tier);
                if (tierDef)
                {
                    tierColor = ColorCatalog.GetColor(tierDef.colorIndex);
                }
            }
            catch
            {
                // Catalog not ready; the default grey is fine.
            }

            // The background uses the tier colour at 55% brightness and alpha 0.55. Refresh later
            // switches the alpha between 1 and 0.55 to show whether the item is picked.
            var slot = Panel("Item_" + def.name, parent, new Color(tierColor.r * 0.55f, tierColor.g * 0.55f, tierColor.b * 0.55f, 0.55f));

            // icon
            var iconRaw = new GameObject("Icon", typeof(RectTransform)).AddComponent<Image>();
            iconRaw.transform.SetParent(slot.transform, false);
            iconRaw.sprite = IconOf(def);
            iconRaw.preserveAspect = true;
            // The icon and the labels ignore raycasts, so clicks land on the slot background,
            // which carries the ItemPickerSlot.
            iconRaw.raycastTarget = false;
            Stretch(iconRaw.rectTransform, 3f, 3f, 3f, 3f);
            if (!iconRaw.sprite)
            {
                iconRaw.enabled = false;
                // no icon - show the name instead of a blank box
                var abbreviation = Label("Name", slot.transform, Strip(Language.GetString(def.nameToken)), Mathf.RoundToInt(Mathf.Clamp(size * 0.2f, 9f, 14f)), TextAnchor.MiddleCenter, Color.white);
                abbreviation.raycastTarget = false;
                Stretch(abbreviation.rectTransform, 2f, 2f, 2f, 2f);
            }

            // count badge
            var count = Label("Count", slot.transform, "", Mathf.RoundToInt(Mathf.Clamp(size * 0.3f, 12f, 22f)), TextAnchor.LowerRight, Color.white);
            count.raycastTarget = false;
            var countShadow = count.gameObject.AddComponent<Outline>();
            countShadow.effectColor = Color.black;
            countShadow.effectDistance = new Vector2(1.5f, -1.5f);
            Stretch(count.rectTransform, 2f, 2f, 4f, 2f);
            countLabels[def.itemIndex] = count;

            var slotComponent = slot.gameObject.AddComponent<ItemPickerSlot>();
            slotComponent.picker = this;
            slotComponent.def = def;
        }

        /// <summary>
        /// Increases are refused once Total reaches Max, and the counter flashes instead. Decreases
        /// are always accepted and floor at zero. For example, a count of 1 with delta -1 removes
        /// the entry. Removing an item that isn't picked leaves the dictionary unchanged but still
        /// plays the click sound.
        /// </summary>
        public void Add(ItemDef def, int delta)
        {
            picked.TryGetValue(def.itemIndex, out int current);
            if (delta > 0 && Total >= Max)
            {
                Flash();
                return;
            }
            current = Mathf.Max(0, current + delta);
            if (current == 0)
            {
                picked.Remove(def.itemIndex);
            }
            else
            {
                picked[def.itemIndex] = current;
            }
            Refresh(def.itemIndex);
            UpdateCounter();
            Util.PlaySound(delta > 0 ? "Play_UI_item_pickup" : "Play_UI_menuClick",
                RoR2Application.instance ? RoR2Application.instance.gameObject : null);
        }

        public void Hover(ItemDef def)
        {
            if (!info)
            {
                return;
            }
            // A null def clears the info line, which is what OnPointerExit relies on. Rich-text
            // tags are stripped from both the name and the pickup text.
            info.text = def ? $"<b>{Strip(Language.GetString(def.nameToken))}</b>   —   {Strip(Language.GetString(def.pickupToken))}" : "";
        }

        /// <summary>
        /// Draws Max times with replacement, so one item can get several copies. Lunar items are
        /// skipped unless they are the only ones listed. With no items at all, the loop never runs.
        /// </summary>
        private void RandomFill()
        {
            picked.Clear();
            var pool = items.Where(d => d.tier != ItemTier.Lunar).ToList();
            if (pool.Count == 0)
            {
                pool = items;
            }
            for (int i = 0; i < Max && pool.Count > 0; i++)
            {
                var def = pool[UnityEngine.Random.Range(0, pool.Count)];
                picked.TryGetValue(def.itemIndex, out int current);
                picked[def.itemIndex] = current + 1;
            }
            RefreshAll();
        }

        private void StartFight()
        {
            Save();
            // The selection is copied and the callback is captured before Close, so the caller
            // gets a dictionary that is independent of the destroyed picker.
            var chosen = new Dictionary<ItemIndex, int>(picked);
            var cb = onStart;
            Close();
            cb?.Invoke(chosen);
        }

        private void Close()
        {
            Save();
            // Cleared before Destroy so that a later Open can build a new picker.
            open = null;
            Destroy(gameObject);
        }

        private void Update()
        {
            // Escape works the same as Cancel. It closes the picker and keeps the saved selection.
            if (Input.GetKeyDown(KeyCode.Escape))
            {
                Close();
            }
            if (!counter)
            {
                return;
            }
            // The red counter while the flash is going.
            if (flashUntil > Time.unscaledTime)
            {
                counter.color = Color.Lerp(Color.white, new Color(1f, 0.3f, 0.3f), Mathf.PingPong(Time.unscaledTime * 8f, 1f));
            }
            else
            {
                counter.color = Color.white;
            }
        }

        private float flashUntil;

        private void Flash()
        {
            // Calling this again during a flash restarts the 0.6 s window.
            flashUntil = Time.unscaledTime + 0.6f;
        }

        private void UpdateCounter()
        {
            if (counter)
            {
                counter.text = $"Items: {Total} / {Max}";
            }
        }

        private void Refresh(ItemIndex idx)
        {
            if (!countLabels.TryGetValue(idx, out var label) || !label)
            {
                return;
            }
            picked.TryGetValue(idx, out int count);
            // The badge shows "x3" for three copies and nothing for zero.
            label.text = count > 0 ? "x" + count : "";
            // Dim the slot when it's not in the pile.
            var bg = label.transform.parent ? label.transform.parent.GetComponent<Image>() : null;
            if (bg)
            {
                var c = bg.color;
                // The 0.55 alpha for an unpicked slot matches the alpha Slot starts with.
                c.a = count > 0 ? 1f : 0.55f;
                bg.color = c;
            }
        }

        private void RefreshAll()
        {
            // Loops over every listed item rather than only the picked ones, so slots that were
            // cleared also get their badge and dimming reset.
            foreach (var def in items)
            {
                Refresh(def.itemIndex);
            }
            UpdateCounter();
        }

        // ---- saved selection

        private void LoadSaved()
        {
            // The config string is "name:count" pairs separated by commas. Malformed pairs,
            // non-positive counts, and names that are unknown or not listed are skipped.
            picked.Clear();
            string saved = ModConfig.QuickFightItems.Value;
            if (string.IsNullOrEmpty(saved))
            {
                return;
            }
            int total = 0;
            foreach (var part in saved.Split(','))
            {
                var kv = part.Split(':');
                if (kv.Length != 2 || !int.TryParse(kv[1], out int count) || count <= 0)
                {
                    continue;
                }
                var idx = ItemCatalog.FindItemIndex(kv[0].Trim());
                if (idx == ItemIndex.None || !items.Any(d => d.itemIndex == idx))
                {
                    continue; // mod removed, or can't be taken
                }
                // Counts are trimmed to the space left under Max. With Max 5 and "A:3,B:4", A gets
                // 3 and B gets 2. The next entry finds no room left, and the loop stops.
                count = Mathf.Min(count, Max - total);
                if (count <= 0)
                {
                    break;
                }
                picked[idx] = count;
                total += count;
            }
        }

        private void Save()
        {
            try
            {
                // Writes the same format LoadSaved reads, keyed by each item's internal name. An
                // item whose def can't be found is dropped, and a failure is only logged.
                ModConfig.QuickFightItems.Value = string.Join(",", picked
                    .Where(kv => kv.Value > 0)
                    .Select(kv => { var def = ItemCatalog.GetItemDef(kv.Key); return def ? $"{def.name}:{kv.Value}" : null; })
                    .Where(x => x != null));
            }
            catch (Exception e)
            {
                Log.Warning("Couldn't save the item selection: " + e.Message);
            }
        }

        private static Sprite IconOf(ItemDef def)
        {
            // The icon sources are tried in order: the serialized sprite, a GetIcon method found
            // by reflection, the addressable sprite reference, and then the pickup catalog. Null
            // means the slot shows the item's name instead.
            if (def.pickupIconSprite)
            {
                return def.pickupIconSprite;
            }
            // When the serialized pickupIconSprite is null, try the runtime paths before giving up.
            try
            {
                var getIcon = typeof(ItemDef).GetMethod("GetIcon", Type.EmptyTypes);
                if (getIcon != null && typeof(Sprite).IsAssignableFrom(getIcon.ReturnType))
                {
                    var s = getIcon.Invoke(def, null) as Sprite;
                    if (s != null && s)
                    {
                        return s;
                    }
                }
            }
            catch
            {
                // Not there on this build - fine.
            }
            try
            {
                var serializedField = typeof(ItemDef).GetField("pickupIconSpriteReference");
                if (serializedField?.GetValue(def) is AssetReference reference && reference.RuntimeKeyIsValid())
                {
                    // WaitForCompletion blocks until the sprite has loaded, so this can stall the
                    // frame during Build.
                    return Addressables.LoadAssetAsync<Sprite>(reference.RuntimeKey).WaitForCompletion();
                }
            }
            catch
            {
                // Can't resolve it - the name tile takes over.
            }
            try
            {
                var pickup = PickupCatalog.GetPickupDef(PickupCatalog.FindPickupIndex(def.itemIndex));
                if (pickup != null && pickup.iconSprite)
                {
                    return pickup.iconSprite;
                }
            }
            catch
            {
                // ignored
            }
            return null;
        }

        private static string Strip(string s)
        {
            // Removes every angle-bracket tag, so "<b>Fast</b>" becomes "Fast". Null or empty
            // input gives an empty string.
            return string.IsNullOrEmpty(s) ? "" : Regex.Replace(s, "<[^>]+>", "");
        }

        // ---- UI bits

        private Image Panel(string name, Transform parent, Color c)
        {
            var go = new GameObject(name, typeof(RectTransform));
            // Passing false keeps local coordinates, so anchors and offsets set afterwards are
            // relative to the parent.
            go.transform.SetParent(parent, false);
            var img = go.AddComponent<Image>();
            img.color = c;
            return img;
        }

        private Text Label(string name, Transform parent, string text, int size, TextAnchor anchor, Color color)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            var t = go.AddComponent<Text>();
            t.font = font;
            t.fontSize = size;
            t.alignment = anchor;
            t.color = color;
            t.text = text;
            t.supportRichText = true;
            // Text wraps across the width and may spill past the bottom of its rect rather than
            // being cut off.
            t.horizontalOverflow = HorizontalWrapMode.Wrap;
            t.verticalOverflow = VerticalWrapMode.Overflow;
            return t;
        }

        private void MakeButton(Transform parent, string text, Color c, UnityEngine.Events.UnityAction action)
        {
            var button = Panel("Button_" + text, parent, c);
            var btn = button.gameObject.AddComponent<Button>();
            var colors = btn.colors;
            // Button tints multiply the graphic's colour, so a value above 1 brightens the panel
            // on hover.
            colors.highlightedColor = new Color(1.25f, 1.25f, 1.25f);
            colors.pressedColor = new Color(0.8f, 0.8f, 0.8f);
            btn.colors = colors;
            // Targets the panel image, so the tints apply to the button's own colour.
            btn.targetGraphic = button;
            btn.onClick.AddListener(action);
            var label = Label("Text", button.transform, text, 26, TextAnchor.MiddleCenter, Color.white);
            label.raycastTarget = false;
            Stretch(label.rectTransform, 0f, 0f, 0f, 0f);
        }

        /// <summary>
        /// Fills the parent with the given insets. The right and top insets are passed as positive
        /// values and negated here. For example, Stretch(r, 2, 2, 4, 2) stops 4 px short of the
        /// right edge.
        /// </summary>
        private static void Stretch(RectTransform r, float l, float b, float rt, float t)
        {
            r.anchorMin = Vector2.zero;
            r.anchorMax = Vector2.one;
            r.offsetMin = new Vector2(l, b);
            r.offsetMax = new Vector2(-rt, -t);
        }

        /// <summary>
        /// Sets anchors and offsets exactly as passed, with no sign changes.
        /// </summary>
        private static void Place(RectTransform r, Vector2 aMin, Vector2 aMax, Vector2 oMin, Vector2 oMax)
        {
            r.anchorMin = aMin;
            r.anchorMax = aMax;
            r.offsetMin = oMin;
            r.offsetMax = oMax;
        }
    }

    /// <summary>
    /// Sits on each slot's background image, which receives the pointer events, and forwards them
    /// to its picker.
    /// </summary>
    public class ItemPickerSlot : MonoBehaviour, IPointerClickHandler, IPointerEnterHandler, IPointerExitHandler
    {
        public ItemPicker picker;
        public ItemDef def;

        public void OnPointerClick(PointerEventData e)
        {
            if (!picker || !def)
            {
                return;
            }
            // A right click, or any click with either Shift key held, removes one copy. Any other
            // click adds one.
            bool remove = e.button == PointerEventData.InputButton.Right || Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);
            picker.Add(def, remove ? -1 : 1);
        }

        public void OnPointerEnter(PointerEventData e)
        {
            if (picker)
            {
                picker.Hover(def);
            }
        }

        public void OnPointerExit(PointerEventData e)
        {
            // Leaving a slot clears the info line.
            if (picker)
            {
                picker.Hover(null);
            }
        }
    }
}
