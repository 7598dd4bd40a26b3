/*
 * Builds styled uGUI panels and buttons from layered child images plus two procedurally generated
 * textures. Each texture is made on first use and cached in a static field, so every panel shares
 * the same two instances. Panel and Button only add children to the given RectTransform; uGUI
 * draws later siblings on top, so the order of creation is the layering order.
 */
using UnityEngine;
using UnityEngine.UI;

namespace JujutsuValheim.UI;

/// <summary>JJK 굳은 핏빛·먹빛·구겨진 종이·붓글씨 미감의 uGUI 패널/버튼 스타일.</summary>
public static class JjkStyle
{
    public static readonly Color Crimson = new(0.62f, 0.05f, 0.07f, 1f);
    public static readonly Color Ink = new(0.03f, 0.02f, 0.025f, 0.96f);
    public static readonly Color Paper = new(0.93f, 0.88f, 0.80f);

    // ── 구겨진 종이 조각 (주름 패턴의 노이즈 + 가장자리로 갈수록 핏빛) ──
    private static Texture2D _bg;

    /// <summary>
    /// Each pixel blends near-black ink toward dark red by squared distance from the centre plus a
    /// Perlin grain term. Example: at the middle of the right edge, edge is 1, so the blend is at
    /// least 0.8.
    /// </summary>
    private static Texture2D BgTex()
    {
        if (_bg) return _bg;
        const int n = 256;
        _bg = new Texture2D(n, n, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp };
        for (int y = 0; y < n; y++)
        for (int x = 0; x < n; x++)
        {
            float nx = x / (n - 1f), ny = y / (n - 1f);
            float edge = Mathf.Clamp01(Mathf.Max(Mathf.Abs(nx - .5f), Mathf.Abs(ny - .5f)) * 2f);
            edge *= edge;
            float grain = Mathf.PerlinNoise(nx * 5f + 3f, ny * 5f + 7f) * .6f + Mathf.PerlinNoise(nx * 13f, ny * 13f) * .4f;
            // Only grain above 0.6 adds red, up to 0.35 more, at half strength on the top row (row
            // 0 is the bottom of a Unity texture).
            var col = Color.Lerp(new(.035f, .025f, .030f), new(.22f, .02f, .04f), edge * .8f + Mathf.Clamp01((grain - .6f) * 2.2f) * .35f * (1f - ny * .5f));
            _bg.SetPixel(x, y, new Color(col.r, col.g, col.b, .97f));
        }
        // Apply uploads the SetPixel writes; without it the texture would not show them.
        _bg.Apply();
        return _bg;
    }

    private static Texture2D _brush;

    /// <summary>갈필 끝이 흩어지는 먹 획 마스크. 가운데 굵고 양 끝이 잘게 갈라짐(Perlin 기반).</summary>
    private static Texture2D BrushTex()
    {
        if (_brush) return _brush;
        const int w = 256, h = 16;
        _brush = new Texture2D(w, h, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp };
        for (int y = 0; y < h; y++)
        for (int x = 0; x < w; x++)
        {
            // ny is 0 on the middle row and 1 on the top and bottom rows.
            float nx = x / (float)(w - 1), ny = Mathf.Abs(y / (float)(h - 1) - .5f) * 2f;
            // Half-thickness follows a sine from 0.25 at the ends to 1 in the middle, wobbled by
            // noise; rows with ny below it turn opaque, and the factor 6 sharpens the edge.
            float xMask = Mathf.Clamp01((Mathf.Lerp(.25f, 1f, Mathf.Sin(nx * Mathf.PI)) * (.8f + .2f * Mathf.PerlinNoise(nx * 20f, 1f)) - ny) * 6f);
            // High-frequency noise removes up to half the alpha, leaving dry-brush streaks.
            float a = xMask * Mathf.Clamp01(1f - Mathf.PerlinNoise(nx * 40f, y * .3f) * .5f);
            _brush.SetPixel(x, y, new Color(1f, 1f, 1f, a));
        }
        _brush.Apply();
        return _brush;
    }

    /// <summary>패널 외곽(핏빛 경계선 + 먹·적 종이 배경) + 양쪽 부적 장식 + 제목 아래 핏빛 붓획.
    /// 배경 RawImage를 반환.</summary>
    public static Graphic Panel(RectTransform panel, float titleY = -84f)
    {
        // Added first, so everything created after it draws on top.
        JJKHud.Img("Border", panel, Crimson, raycast: true);   // 핏빛 외곽선

        var bg = new GameObject("Bg", typeof(RectTransform), typeof(RawImage));
        bg.transform.SetParent(panel, false);
        var bgImage = bg.GetComponent<RawImage>();
        bgImage.texture = BgTex(); bgImage.raycastTarget = true;
        JJKHud.Stretch(bgImage.rectTransform, 2f);

        // Runs once per side: each strip anchors to its top corner, 30 units inward and 14 down.
        foreach (bool left in new[] { true, false })   // 종이 부적 장식 + 세로 한자
        {
            var tf = JJKHud.Rect(left ? "TalismanL" : "TalismanR", panel, new Vector2(left ? 0f : 1f, 1f), new Vector2(34f, 190f));
            tf.pivot = new Vector2(.5f, 1f); tf.anchoredPosition = new Vector2(left ? 30f : -30f, -14f);
            JJKHud.Img("Paper", tf, new Color(.72f, .07f, .08f, .95f), raycast: true);
            var k = JJKHud.Label("Kanji", tf, 26, TextAnchor.UpperCenter, new Color(.08f, .02f, .02f));
            JJKHud.Stretch(k.rectTransform, 2f);
            k.text = "呪\n\n封\n\n印"; k.fontStyle = FontStyle.Bold;
        }

        var brush = new GameObject("TitleBrush", typeof(RectTransform), typeof(RawImage));
        brush.transform.SetParent(panel, false);
        var b = brush.GetComponent<RawImage>();
        // Not a raycast target, so the stroke does not block clicks.
        b.texture = BrushTex(); b.color = Crimson; b.raycastTarget = false;
        var br = b.rectTransform;
        br.anchorMin = br.anchorMax = new Vector2(.5f, 1f); br.pivot = new Vector2(.5f, .5f);
        br.sizeDelta = new Vector2(520f, 14f); br.anchoredPosition = new Vector2(0, titleY);
        return bgImage;
    }

    /// <summary>어두운 패널 안의 버튼 + 왼쪽 가장자리 핏빛 악센트.</summary>
    public static Image Button(RectTransform bt)
    {
        JJKHud.Img("Border", bt, new Color(.42f, .05f, .06f), raycast: true);
        var fill = JJKHud.Img("Fill", bt, new Color(.06f, .03f, .035f), raycast: true);
        JJKHud.Inset(fill, 1.5f);
        fill.raycastTarget = true;
        // The accent strip is 6 by 38, centred vertically on the left edge and 10 units in.
        var acc = JJKHud.Rect("Accent", bt, new Vector2(0f, .5f), new Vector2(6f, 38f));
        acc.anchoredPosition = new Vector2(10f, 0f);
        JJKHud.Img("A", acc, Crimson, raycast: true);
        return fill;
    }

    public static void TitleColor(Text t) => t.color = Paper;
}
