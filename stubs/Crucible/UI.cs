// Stand-in for the Crucible UI kit, written from its callers: HUD pieces (meter, panel, canvas
// text, occupancy) as plain objects that keep what they are given. Nothing is drawn.
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace ZalraRia.Cyribex.Crucible.UI
{
    [BepInPlugin("com.cyribex.crucible.ui", "Crucible UI", "0.3.20")]
    public sealed class CrucibleUiPlugin : BaseUnityPlugin
    {
        public static bool Active { get; private set; }
        private void Awake() => Active = true;
        private void OnDestroy() => Active = false;
    }

    public static class KitWindows
    {
        /// <summary>True while a Crucible window covers the HUD.</summary>
        public static bool HudBlocked { get; set; }
    }

    public readonly struct KitColor
    {
        public KitColor(float r, float g, float b, float a = 1f) { R = r; G = g; B = b; A = a; }
        public float R { get; }
        public float G { get; }
        public float B { get; }
        public float A { get; }
    }

    public static class KitPalette
    {
        public static KitColor SheetInset { get; } = new KitColor(0.12f, 0.11f, 0.1f);
        public static KitColor SheetLabel { get; } = new KitColor(0.96f, 0.89f, 0.74f);
    }

    public static class KitUnity
    {
        public static Color Colour(KitColor colour) => new Color(colour.R, colour.G, colour.B, colour.A);
    }

    public static class RoundedFill
    {
        private static Sprite sprite;
        /// <summary>A blank placeholder for the kit's rounded fill art.</summary>
        public static Sprite Sprite => sprite != null ? sprite : sprite = Sprite.Create(new Texture2D(1, 1, TextureFormat.RGBA32, false) { name = "RoundedFill" }, new Rect(0, 0, 1, 1), new Vector2(0.5f, 0.5f), 1f);
    }

    public static class KitCanvas
    {
        private static RectTransform front;
        private static TMP_FontAsset font;

        public static TMP_FontAsset Font => font != null ? font : font = new TMP_FontAsset { name = "KitFont" };

        /// <summary>The front canvas, holding the notice stack.</summary>
        public static Transform Front
        {
            get
            {
                if (front != null) return front;
                front = (RectTransform)new GameObject("Crucible_Front", typeof(RectTransform), typeof(Canvas)).transform;
                front.sizeDelta = new Vector2(Screen.width, Screen.height);
                var stack = new GameObject("Crucible_NoticeStack", typeof(RectTransform));
                stack.transform.SetParent(front, false);
                stack.SetActive(false);
                return front;
            }
        }

        public static TMP_Text Text(RectTransform parent, string name, string text, float size, Color colour, TextAlignmentOptions alignment, bool wrap)
        {
            var node = new GameObject(name, typeof(RectTransform), typeof(TextMeshProUGUI));
            node.transform.SetParent(parent, false);
            TMP_Text label = node.GetComponent<TextMeshProUGUI>();
            label.text = text;
            label.fontSize = size;
            label.color = colour;
            label.alignment = alignment;
            return label;
        }

        /// <summary>Sizes the label to its parent.</summary>
        public static void Fit(TMP_Text text)
        {
            if (text.transform.parent is RectTransform parent) ((RectTransform)text.transform).sizeDelta = parent.sizeDelta;
        }
    }

    public sealed class KitMeter : IDisposable
    {
        private KitMeter(RectTransform root, TMP_Text label)
        {
            Root = root;
            Label = label;
        }

        public RectTransform Root { get; }
        public TMP_Text Label { get; }
        public float Fraction { get; private set; }
        public string Tooltip { get; private set; }

        public static KitMeter Create(RectTransform parent, string name, Vector2 position, Vector2 size)
        {
            var node = new GameObject(name, typeof(RectTransform), typeof(Image));
            var root = (RectTransform)node.transform;
            root.SetParent(parent, false);
            root.anchoredPosition = position;
            root.sizeDelta = size;
            var fill = new GameObject("Fill", typeof(RectTransform), typeof(Image));
            fill.transform.SetParent(root, false);
            fill.GetComponent<Image>().fillAmount = 0f;
            return new KitMeter(root, KitCanvas.Text(root, "Label", "", 14f, Color.white, TextAlignmentOptions.Center, false));
        }

        public void Set(float value, float maximum, string label, string tooltip)
        {
            Fraction = maximum > 0f ? Mathf.Clamp01(value / maximum) : 0f;
            if (Root != null && Root.Find("Fill") is Transform fill) fill.GetComponent<Image>().fillAmount = Fraction;
            if (Label != null) Label.text = label ?? "";
            Tooltip = tooltip;
        }

        public void Dispose()
        {
            if (Root != null) UnityEngine.Object.Destroy(Root.gameObject);
        }
    }

    public static class KitPanel
    {
        public static Image Background(RectTransform root) => root != null ? root.GetComponent<Image>() : null;
    }

    /// <summary>An invisible HUD box that tells other mods where this one draws.</summary>
    public sealed class KitHudPanel : IDisposable
    {
        private static readonly List<KitHudPanel> panels = new List<KitHudPanel>();

        private KitHudPanel(RectTransform root, string product, string id)
        {
            Root = root;
            Product = product;
            Id = id;
        }

        public RectTransform Root { get; }
        public string Product { get; }
        public string Id { get; }
        public bool Shown { get; private set; }
        public Vector2 Position { get; private set; }
        internal static IEnumerable<KitHudPanel> Live => panels.Where(p => p.Root != null).ToList();

        public static KitHudPanel Create(RectTransform parent, string name, Vector2 size, Vector2 position, string product, string id)
        {
            var node = new GameObject(name, typeof(RectTransform), typeof(CanvasGroup), typeof(Image));
            var root = (RectTransform)node.transform;
            root.SetParent(parent, false);
            root.sizeDelta = size;
            var panel = new KitHudPanel(root, product, id);
            panel.SetPosition(position);
            panels.Add(panel);
            return panel;
        }

        /// <summary>Places the panel's top-left corner in its parent.</summary>
        public void SetPosition(Vector2 topLeft)
        {
            Position = topLeft;
            if (Root != null) Root.anchoredPosition = new Vector2(topLeft.x, -topLeft.y);
        }

        public void Update(bool shown, bool catchesInput, float opacity, float lifetime)
        {
            Shown = shown;
            if (Root != null) Root.gameObject.SetActive(shown);
        }

        public void Dispose()
        {
            panels.Remove(this);
            if (Root != null) UnityEngine.Object.Destroy(Root.gameObject);
        }
    }

    public static class KitHudOccupancy
    {
        /// <summary>A box of the rect in the root's space (top-left origin, y down): shown, left, top, width, height.</summary>
        public static Tuple<bool, float, float, float, float> Measure(RectTransform root, RectTransform rect)
        {
            var hidden = Tuple.Create(false, 0f, 0f, 0f, 0f);
            if (root == null || rect == null || !rect.gameObject.activeInHierarchy) return hidden;
            float left = 0f, top = 0f;
            Transform at = rect;
            while (at != null && at != root)
            {
                if (at is RectTransform step) { left += step.anchoredPosition.x; top -= step.anchoredPosition.y; }
                at = at.parent;
            }
            // A rect on another canvas is measured in screen space, where both canvases start.
            Vector2 size = rect.sizeDelta;
            return size.x > 0f && size.y > 0f ? Tuple.Create(true, left, top, size.x, size.y) : hidden;
        }

        /// <summary>The lowest bottom edge of other products' HUD boxes over the span, or -1 when none.</summary>
        public static float Lowest(CapabilityRegistry capabilities, string product, float left, float right)
        {
            float lowest = -1f;
            void Take(bool shown, float x, float y, float width, float height)
            {
                if (shown && width > 0f && height > 0f && x < right && x + width > left && y + height > lowest) lowest = y + height;
            }

            if (capabilities != null)
                foreach (Capability capability in capabilities.Providers("cyribex.hud.occupied", Contracts.HudOccupiedContract.ContractVersion))
                {
                    if (capability.Product == product || !(capability.Provider is Func<Tuple<bool, float, float, float, float>> provider)) continue;
                    Tuple<bool, float, float, float, float> box = provider();
                    if (box != null) Take(box.Item1, box.Item2, box.Item3, box.Item4, box.Item5);
                }
            foreach (KitHudPanel panel in KitHudPanel.Live)
                if (panel.Product != product && panel.Shown)
                    Take(true, panel.Position.x, panel.Position.y, panel.Root.sizeDelta.x, panel.Root.sizeDelta.y);
            return lowest;
        }
    }
}

namespace ZalraRia.Cyribex.Contracts
{
    public static class HudOccupiedContract
    {
        public static readonly Version ContractVersion = new Version(1, 0);
    }

    /// <summary>A weather event as another mod reports it.</summary>
    public readonly struct WeatherEventState
    {
        public WeatherEventState(bool running, bool localAffected)
        {
            Running = running;
            LocalAffected = localAffected;
        }

        public bool Running { get; }
        public bool LocalAffected { get; }
    }

    /// <summary>
    /// The weather events contract: a provider returns (layout, running 0 or 1, seconds left,
    /// event id, local weather affected, revision).
    /// </summary>
    public static class WeatherEventsContract
    {
        public static readonly Version ContractVersion = new Version(1, 0);

        public static bool TryRead(Func<Tuple<int, int, float, int, bool, int>> provider, out WeatherEventState state)
        {
            state = default;
            if (provider == null) return false;
            Tuple<int, int, float, int, bool, int> value;
            try { value = provider(); }
            catch (Exception) { return false; }
            if (value == null || value.Item1 != ContractVersion.Major || value.Item2 < 0 || value.Item2 > 1) return false;
            state = new WeatherEventState(value.Item2 == 1, value.Item5);
            return true;
        }
    }
}
