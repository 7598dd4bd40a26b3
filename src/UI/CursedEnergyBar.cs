using JujutsuValheim.CursedEnergy;
using JujutsuValheim.Configuration;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;

namespace JujutsuValheim.UI;

/// <summary>
/// Blue bar that docks beside the player's health bar: a thin frame with inset fill and bright top edge.
/// Built under `CustomGUIFront` so it stays clean on every camera and GUIManager handles UI scaling.
/// </summary>
public class CursedEnergyBar : MonoBehaviour
{
    private RectTransform _root;
    private RectTransform _fill;
    private Text _text;
    private Image _fillImg;
    private float _shown;

    public static void Init()
    {
        GUIManager.OnCustomGUIAvailable += () =>
        {
            // A headless server has no screen, so no bar is built.
            if (GUIManager.IsHeadless()) return;
            var go = new GameObject("JJK_CursedEnergyBar", typeof(RectTransform));
            go.transform.SetParent(GUIManager.CustomGUIFront.transform, false);
            var bar = go.AddComponent<CursedEnergyBar>();
            bar.Build();
            Core.Log.Info("Cursed energy bar created");
        };
    }

    private void Build()
    {
        _root = transform as RectTransform;
        // Anchors at the bottom-left with a left-middle pivot, so the world position set each
        // frame marks the bar's left edge.
        _root.anchorMin = _root.anchorMax = Vector2.zero;
        _root.pivot = new Vector2(0f, 0.5f);

        // outer frame
        var border = MakeImage("Border", _root, new Color(0.42f, 0.33f, 0.18f, 0.95f));
        Stretch(border, 0f);

        // background
        var bg = MakeImage("Bg", _root, new Color(0.06f, 0.06f, 0.08f, 0.85f));
        Stretch(bg, 2f);

        // fill (its right anchor is moved each frame to show the current amount)
        _fill = MakeImage("Fill", bg, new Color(0.28f, 0.52f, 0.95f, 1f));
        _fill.anchorMin = Vector2.zero;
        _fill.anchorMax = Vector2.one;
        _fill.offsetMin = Vector2.zero;
        _fill.offsetMax = Vector2.zero;
        _fillImg = _fill.GetComponent<Image>();

        // top highlight, grafted onto the fill so it tracks the inner edge
        var shine = MakeImage("Shine", _fill, new Color(1f, 1f, 1f, 0.22f));
        shine.anchorMin = new Vector2(0f, 0.55f);
        shine.anchorMax = Vector2.one;
        shine.offsetMin = shine.offsetMax = Vector2.zero;

        // value text, centred on the bar
        var go = GUIManager.Instance.CreateText(
            text: "100", parent: _root,
            anchorMin: new Vector2(0.5f, 0.5f), anchorMax: new Vector2(0.5f, 0.5f),
            position: Vector2.zero,
            font: GUIManager.Instance.AveriaSerifBold, fontSize: 12,
            color: Color.white, outline: true, outlineColor: Color.black,
            width: 200f, height: 20f, addContentSizeFitter: false);
        _text = go.GetComponent<Text>();
        _text.alignment = TextAnchor.MiddleCenter;
    }

    private static RectTransform MakeImage(string n, Transform parent, Color c)
    {
        var go = new GameObject(n, typeof(RectTransform), typeof(Image));
        go.transform.SetParent(parent, false);
        go.GetComponent<Image>().color = c;
        return go.transform as RectTransform;
    }

    private static void Stretch(RectTransform r, float inset)
    {
        r.anchorMin = Vector2.zero;
        r.anchorMax = Vector2.one;
        r.offsetMin = new Vector2(inset, inset);
        r.offsetMax = new Vector2(-inset, -inset);
    }

    private void LateUpdate()
    {
        var player = Player.m_localPlayer;
        var hud = Hud.instance;
        bool show = JJKConfig.ShowCEBar.Value && player && hud && hud.m_rootObject
                    && hud.m_rootObject.activeInHierarchy && hud.m_healthPanel;
        // Toggling the children rather than this object keeps LateUpdate running, so the bar can
        // reappear when the HUD returns.
        foreach (Transform child in transform) child.gameObject.SetActive(show);
        if (!show) return;

        var ce = CursedEnergy.CursedEnergy.For(player);
        if (!ce) return;

        // offsets are scaled by the bar's world scale so they track the HUD at any resolution.
        float scale = _root.lossyScale.x > 0f ? _root.lossyScale.x : 1f;
        // Size is reapplied every frame so changes to the config take effect without a rebuild.
        _root.sizeDelta = new Vector2(JJKConfig.CEBarWidth.Value, JJKConfig.CEBarHeight.Value);

        // midpoint between the health panel's third and fourth world corners (top-right, bottom-right)
        hud.m_healthPanel.GetWorldCorners(_corners);
        var under = (_corners[2] + _corners[3]) * 0.5f;
        _root.position = new Vector3(under.x + JJKConfig.CEBarOffsetX.Value * scale,
                                     under.y + JJKConfig.CEBarOffsetY.Value * scale, 0f);

        // Ratio is clamped to 0..1 so overfull or negative energy never pushes the fill past its
        // frame; a zero or negative max shows an empty bar instead of dividing by zero.
        float pct = ce.Max > 0f ? Mathf.Clamp01(ce.Current / ce.Max) : 0f;
        // Eases toward the target using unscaled time, so the fill still moves while the game is
        // paused. At 60 fps each frame closes about a sixth of the gap.
        _shown = Mathf.Lerp(_shown, pct, Time.unscaledDeltaTime * 10f);
        _fill.anchorMax = new Vector2(_shown, 1f);

        // shade to violet as the pool nears empty
        _fillImg.color = Color.Lerp(new Color(0.62f, 0.22f, 0.72f), new Color(0.28f, 0.52f, 0.95f), Mathf.Clamp01((pct - 0.1f) / 0.3f));
        // The current value is floored, so 99.7 reads as 99 and the bar never shows full early.
        _text.text = $"{Mathf.FloorToInt(ce.Current)} / {ce.Max:0}";
    }

    /// <summary>
    /// Reused buffer so reading the corners allocates nothing per frame.
    /// </summary>
    private readonly Vector3[] _corners = new Vector3[4];
}
