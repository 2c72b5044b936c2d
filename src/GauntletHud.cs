/*
 * Builds one screen overlay per client, lazily and under the arena root, and lets the active realm
 * fill it in each frame. Every LateUpdate clears the written flags for the bars, line, box and
 * side panel, calls the current realm's UpdateHud, and then shows only the elements written during
 * that call. An element the realm stops writing disappears the next frame. The prompt and the
 * realm title card run on their own unscaled-time timers, so they fade independently of realm
 * updates. Ensure needs CocoaArena.Root to exist, and Remove and OnDestroy clear the static
 * instance.
 */
using RoR2;
using UnityEngine;
using UnityEngine.UI;

namespace CocoaBoss;

/// <summary>Each client builds a small fixed overlay once and the active realm fills it in.</summary>
public class GauntletHud : MonoBehaviour
{
    /// <summary>
    /// Cleared by Remove and by OnDestroy. OnDestroy clears it only when it still points at this
    /// component.
    /// </summary>
    private static GauntletHud inst;
    public static GauntletHud Instance => inst;

    /// <summary>
    /// Fixes the size of the bar arrays. Bar ignores any slot outside 0 to 3.
    /// </summary>
    private const int BarCount = 4;
    private readonly Image[] barBg = new Image[BarCount];
    private readonly Image[] barFill = new Image[BarCount];
    private readonly Text[] barText = new Text[BarCount];
    /// <summary>
    /// These flags and lineSet, boxSet and sideSet are reset at the start of every LateUpdate and
    /// set only by calls made inside realm.UpdateHud. A write made anywhere else is cleared before
    /// visibility is applied.
    /// </summary>
    private readonly bool[] barSet = new bool[BarCount];
    private Text banner, line, box, side, prompt, cardSmall, cardTitle, cardSub, cardIntro;
    private Image boxBg, sideBg, cardBg;
    private bool lineSet, boxSet, sideSet;
    /// <summary>
    /// With cardStart at -100, since = t + 100, which is never below 5.5, so no title card shows
    /// until TitleCard runs.
    /// </summary>
    private float promptUntil, promptStart, cardStart = -100f;
    private Color promptColor = Color.white;
    /// <summary>
    /// Static, so the five-second warning throttle is shared by every instance.
    /// </summary>
    private static float nextErr;

    public static GauntletHud Ensure()
    {
        // Unity's bool conversion treats a destroyed component as false, so a destroyed HUD is
        // rebuilt here.
        if (inst) return inst;
        // Without an arena root no HUD is made and callers get null.
        if (!CocoaArena.Root) return null;
        GameObject go = new("CocoaGauntletHud");
        go.transform.SetParent(CocoaArena.Root, false);
        inst = go.AddComponent<GauntletHud>();
        inst.Build();
        return inst;
    }

    public static void Remove()
    {
        if (inst) Destroy(inst.gameObject);
        inst = null;
    }

    public void Bar(int slot, string label, float frac, Color color)
    {
        if (slot < 0 || slot >= BarCount) return;
        barSet[slot] = true;
        frac = Mathf.Clamp01(frac);
        barFill[slot].color = color;
        // anchorMin stays at zero, so the fill spans frac of the bar width. For example, frac 0.25
        // covers the left quarter, inset 2 units on each side.
        barFill[slot].rectTransform.anchorMax = new Vector2(frac, 1f);
        barText[slot].text = label;
    }

    /// <summary>
    /// These only store text and raise a flag. Visibility is applied afterwards in LateUpdate.
    /// </summary>
    public void Line(string text) { lineSet = true; line.text = text; }
    public void Box(string text) { boxSet = true; box.text = text; }
    public void Side(string text) { sideSet = true; side.text = text; }

    /// <summary>
    /// Replaces any running prompt and restarts its fade and scale pop. It needs no per-frame flag
    /// because it lasts until promptUntil.
    /// </summary>
    public void Prompt(string text, Color color, float seconds = 2.5f)
    {
        prompt.text = text;
        promptColor = color;
        promptStart = Time.unscaledTime;
        promptUntil = Time.unscaledTime + seconds;
    }

    public static void Say(string text, Color color, float seconds = 2.5f)
    {
        // Nothing is shown while Gauntlet.LocalRealm is negative. Otherwise the HUD may be created
        // on demand.
        if (Gauntlet.LocalRealm < 0) return;
        GauntletHud h = Ensure();
        if (h) h.Prompt(text, color, seconds);
    }

    public void TitleCard(Realm realm, int number, int total)
    {
        if (realm == null) return;
        cardStart = Time.unscaledTime;
        // Gives six hex digits without alpha, which is the form the rich-text color tag below
        // expects.
        string hex = ColorUtility.ToHtmlStringRGB(realm.Theme);
        cardSmall.text = $"REALM {number} / {total}";
        cardTitle.text = $"<color=#{hex}>{realm.Title.ToUpperInvariant()}</color>";
        cardSub.text = "a world inspired by " + realm.Inspiration;
        cardIntro.text = realm.Intro;
        // The banner text persists until ClearBanner, but LateUpdate shows it only while
        // Gauntlet.Current is non-null.
        banner.text = $"<color=#{hex}>REALM {number}/{total}</color>  {realm.Title}";
    }

    public void ClearBanner() { banner.text = ""; }

    private void Build()
    {
        Canvas canvas = gameObject.AddComponent<Canvas>();
        canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        // Draws above overlay canvases with a lower sorting order.
        canvas.sortingOrder = 150;
        CanvasScaler scaler = gameObject.AddComponent<CanvasScaler>();
        scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
        scaler.referenceResolution = new Vector2(1920f, 1080f);
        // Every size and position below is in units of the 1920 by 1080 reference, with width and
        // height weighted equally when scaling.
        scaler.matchWidthOrHeight = 0.5f;

        banner = MakeText("Banner", new Vector2(0.5f, 1f), new Vector2(0f, -118f), new Vector2(900f, 34f), 24, TextAnchor.MiddleCenter);
        line = MakeText("Line", new Vector2(0.5f, 1f), new Vector2(0f, -150f), new Vector2(1100f, 30f), 20, TextAnchor.MiddleCenter);

        // A stack of resource bars just under the banner
        for (int i = 0; i < BarCount; i++)
        {
            // Slot 0 sits at -188 and slot 3 at -278. The 30-unit spacing leaves 8 units between
            // the 22-unit bars.
            float y = -188f - i * 30f;
            barBg[i] = MakeImage("BarBg" + i, new Vector2(0.5f, 1f), new Vector2(0f, y), new Vector2(460f, 22f), new Color(0f, 0f, 0f, 0.55f));
            // The anchor, position and size passed here are overwritten just below, where the fill
            // is stretched inside its background.
            Image fill = MakeImage("BarFill" + i, new Vector2(0f, 0f), Vector2.zero, Vector2.zero, Color.white, barBg[i].transform);
            RectTransform frt = fill.rectTransform;
            frt.anchorMin = Vector2.zero;
            frt.anchorMax = new Vector2(0.5f, 1f);
            frt.offsetMin = new Vector2(2f, 2f);
            frt.offsetMax = new Vector2(-2f, -2f);
            frt.pivot = new Vector2(0f, 0.5f);
            barFill[i] = fill;
            // The label is a child of the bar background, so hiding the background hides the label
            // too.
            barText[i] = MakeText("BarText" + i, new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(460f, 22f), 16, TextAnchor.MiddleCenter, barBg[i].transform);
        }

        // Panel near the bottom of the screen
        boxBg = MakeImage("BoxBg", new Vector2(0.5f, 0f), new Vector2(0f, 250f), new Vector2(980f, 170f), new Color(0.04f, 0.03f, 0.08f, 0.78f));
        // Parenting to boxBg lets one SetActive on the background hide or show the text.
        box = MakeText("Box", new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(940f, 150f), 22, TextAnchor.MiddleCenter, boxBg.transform);

        // Side panel on the right
        sideBg = MakeImage("SideBg", new Vector2(1f, 0.5f), new Vector2(-190f, 80f), new Vector2(340f, 360f), new Color(0.04f, 0.03f, 0.08f, 0.65f));
        side = MakeText("Side", new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(310f, 340f), 18, TextAnchor.UpperLeft, sideBg.transform);

        // The big center prompt
        prompt = MakeText("Prompt", new Vector2(0.5f, 0.5f), new Vector2(0f, 170f), new Vector2(1600f, 120f), 54, TextAnchor.MiddleCenter);

        // A title card for a realm
        cardBg = MakeImage("CardBg", new Vector2(0.5f, 0.5f), new Vector2(0f, 60f), new Vector2(1920f, 300f), new Color(0f, 0f, 0f, 0.55f));
        // All four card texts sit under cardBg, so the card toggles as one object.
        cardSmall = MakeText("CardSmall", new Vector2(0.5f, 0.5f), new Vector2(0f, 110f), new Vector2(1600f, 40f), 28, TextAnchor.MiddleCenter, cardBg.transform);
        cardTitle = MakeText("CardTitle", new Vector2(0.5f, 0.5f), new Vector2(0f, 45f), new Vector2(1800f, 90f), 76, TextAnchor.MiddleCenter, cardBg.transform);
        cardSub = MakeText("CardSub", new Vector2(0.5f, 0.5f), new Vector2(0f, -15f), new Vector2(1600f, 36f), 24, TextAnchor.MiddleCenter, cardBg.transform);
        cardIntro = MakeText("CardIntro", new Vector2(0.5f, 0.5f), new Vector2(0f, -80f), new Vector2(1500f, 80f), 26, TextAnchor.MiddleCenter, cardBg.transform);
        cardSub.fontStyle = FontStyle.Italic;
        // Starts hidden, and LateUpdate decides visibility from cardStart after that.
        cardBg.gameObject.SetActive(false);
    }

    private Text MakeText(string name, Vector2 anchor, Vector2 pos, Vector2 size, int fontSize, TextAnchor align, Transform parent = null)
    {
        GameObject go = new(name);
        // Defaults to the HUD root when no parent is given.
        go.transform.SetParent(parent ? parent : transform, false);
        Text t = go.AddComponent<Text>();
        t.font = Fx.Font;
        t.fontSize = fontSize;
        t.alignment = align;
        t.supportRichText = true;
        t.color = Color.white;
        t.horizontalOverflow = HorizontalWrapMode.Wrap;
        // Lines wrap at the rect's width, and extra lines spill past its height instead of being
        // cut off.
        t.verticalOverflow = VerticalWrapMode.Overflow;
        // Keeps the overlay from intercepting UI pointer raycasts.
        t.raycastTarget = false;
        RectTransform rt = t.rectTransform;
        // Equal anchors make sizeDelta an absolute size and anchoredPosition an offset from that
        // single anchor point.
        rt.anchorMin = rt.anchorMax = anchor;
        rt.pivot = new Vector2(0.5f, 0.5f);
        rt.anchoredPosition = pos;
        rt.sizeDelta = size;
        Outline o = go.AddComponent<Outline>();
        o.effectColor = new Color(0f, 0f, 0f, 0.85f);
        o.effectDistance = new Vector2(1.5f, -1.5f);
        return t;
    }

    private Image MakeImage(string name, Vector2 anchor, Vector2 pos, Vector2 size, Color c, Transform parent = null)
    {
        GameObject go = new(name);
        go.transform.SetParent(parent ? parent : transform, false);
        Image img = go.AddComponent<Image>();
        img.color = c;
        img.raycastTarget = false;
        RectTransform rt = img.rectTransform;
        rt.anchorMin = rt.anchorMax = anchor;
        rt.pivot = new Vector2(0.5f, 0.5f);
        rt.anchoredPosition = pos;
        rt.sizeDelta = size;
        return img;
    }

    private void LateUpdate()
    {
        for (int i = 0; i < BarCount; i++) barSet[i] = false;
        lineSet = boxSet = sideSet = false;

        Realm realm = Gauntlet.Current;
        GauntletNet net = GauntletNet.Instance;
        // Realm drawing runs only once the synced state names the same realm, so the HUD is not
        // built from another realm's values.
        if (realm != null && net && net.realm == realm.Index)
        {
            CharacterBody body = null;
            // Any failure leaves body null, so UpdateHud must accept a null body.
            try { body = LocalUserManager.GetFirstLocalUser()?.cachedBody; } catch { }
            try { realm.UpdateHud(this, net, body); }
            catch (System.Exception e)
            {
                // Logs at most one warning every 5 seconds of game time, even if UpdateHud throws
                // every frame.
                if (Time.time >= nextErr) { nextErr = Time.time + 5f; Log.Warning("Realm HUD failed: " + e.Message); }
            }
        }

        for (int i = 0; i < BarCount; i++) barBg[i].gameObject.SetActive(barSet[i]);
        line.gameObject.SetActive(lineSet);
        boxBg.gameObject.SetActive(boxSet);
        sideBg.gameObject.SetActive(sideSet);
        // The banner depends only on a current realm, not on the network check above.
        banner.gameObject.SetActive(realm != null);

        float t = Time.unscaledTime;
        bool promptOn = t < promptUntil;
        prompt.gameObject.SetActive(promptOn);
        if (promptOn)
        {
            // The alpha fades in over the first 0.15 s and out over the last 0.5 s. For a 2.5 s
            // prompt it is 0.5 at 0.075 s after start, and 0.5 again at 0.25 s before the end.
            float a = Mathf.Clamp01((promptUntil - t) / 0.5f) * Mathf.Clamp01((t - promptStart) / 0.15f);
            prompt.color = new Color(promptColor.r, promptColor.g, promptColor.b, a);
            // Scale pops from 1.25 down to 1 over the first 0.25 s. At 0.1 s it is 1 + 0.25 × 0.6
            // = 1.15.
            prompt.rectTransform.localScale = Vector3.one * (1f + 0.25f * Mathf.Clamp01(1f - (t - promptStart) / 0.25f));
        }

        float since = t - cardStart;
        // The card is shown for 5.5 seconds of unscaled time after TitleCard.
        bool cardOn = since >= 0f && since < 5.5f;
        cardBg.gameObject.SetActive(cardOn);
        if (cardOn)
        {
            // Fades in over 0.4 s and out over the final 0.8 s. At since = 5.1, a = 1 × 0.4 / 0.8
            // = 0.5.
            float a = Mathf.Clamp01(since / 0.4f) * Mathf.Clamp01((5.5f - since) / 0.8f);
            foreach (Text x in new[] { cardSmall, cardTitle, cardSub, cardIntro })
            {
                // Color is a struct, so it is copied, changed and assigned back.
                Color col = x.color; col.a = a; x.color = col;
            }
            cardBg.color = new Color(0f, 0f, 0f, 0.55f * a);
            // The title shrinks from 1.06 to 1 over the first half second.
            cardTitle.rectTransform.localScale = Vector3.one * (1f + 0.06f * Mathf.Clamp01(1f - since / 0.5f));
        }
    }

    private void OnDestroy()
    {
        if (inst == this) inst = null;
    }
}
