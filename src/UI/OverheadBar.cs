/*
 * Draws a health bar with a label over its GameObject on one shared screen-space overlay canvas,
 * created on first use and kept across scene loads. Attach configures the component, Build creates
 * its UI on the first visible frame, and LateUpdate projects the point above the target to screen
 * each frame and refreshes fill and text from the callbacks. Because the bar lives under the
 * shared canvas, OnDestroy has to remove it.
 */
using UnityEngine;
using UnityEngine.UI;

namespace JujutsuValheim.UI;

/// <summary>대상의 머리 위에 HP바(+이름)를 띄운다. 월드 스페이스 캔버스 대신
/// 매 프레임 WorldToScreenPoint로 스크린 공간 오버레이 캔버스에 배치한다.</summary>
public class OverheadBar : MonoBehaviour
{
    public string Title = "";
    public Color FillColor = Color.red;
    public float Height = 3f;

    public System.Func<float> Hp01;
    public System.Func<string> Extra;
    /// <summary>거짓을 반환하면 바를 숨김.</summary>
    public System.Func<bool> Alive;

    private static Canvas _cv;
    private RectTransform _rt;
    private Image _fill;
    private Text _label;
    private bool _built;

    public static OverheadBar Attach(GameObject go, string title, Color fill, float height, System.Func<float> hp01, System.Func<string> extra = null, System.Func<bool> alive = null)
    {
        // Reuses an existing component so repeated Attach calls update a single bar.
        var ob = go.GetComponent<OverheadBar>() ?? go.AddComponent<OverheadBar>();
        ob.Title = title; ob.FillColor = fill; ob.Height = height; ob.Hp01 = hp01; ob.Extra = extra; ob.Alive = alive;
        if (ob._fill) ob._fill.color = fill;
        return ob;
    }

    private static Canvas Cv()
    {
        if (_cv) return _cv;
        var go = new GameObject("JJK_OverheadBars");
        Object.DontDestroyOnLoad(go);
        _cv = go.AddComponent<Canvas>();
        _cv.renderMode = RenderMode.ScreenSpaceOverlay;
        _cv.sortingOrder = 60;
        return _cv;
    }

    private void Build()
    {
        _built = true;
        _rt = JJKHud.Rect("Bar_" + Title, Cv().transform, Vector2.zero, new Vector2(190, 30));
        var back = JJKHud.Img("Back", _rt, new Color(0, 0, 0, .65f), raycast: false);
        back.rectTransform.sizeDelta = new Vector2(190, 12);
        // Relies on Img having created the background as the first child of _rt; the fill is then
        // placed inside it.
        var inner = _rt.GetChild(0) as RectTransform;   // Img가 만든 자식 Rect(배경)
        inner.anchorMin = inner.anchorMax = new Vector2(.5f, 0);
        inner.pivot = new Vector2(.5f, 0); inner.anchoredPosition = Vector2.zero;
        _fill = JJKHud.Img("Fill", inner, FillColor, raycast: true);
        JJKHud.Stretch(_fill.rectTransform, 2f);
        _fill.rectTransform.pivot = new Vector2(0f, .5f);
        _label = JJKHud.Label("Name", _rt, 18, TextAnchor.LowerCenter, Color.white);
        var lr = _label.rectTransform;
        lr.anchorMin = new Vector2(0, 0); lr.anchorMax = new Vector2(1, 1);
        lr.offsetMin = new Vector2(0, 14); lr.offsetMax = Vector2.zero;
    }

    private void LateUpdate()
    {
        var cam = Camera.main;
        var pl = Player.m_localPlayer;
        // Shown only with a camera, a local player, an Hp01 callback, Alive unset or true, and the
        // target within 140 units.
        bool visible = cam && pl && Hp01 != null && (Alive == null || Alive())
            && Vector3.Distance(pl.transform.position, transform.position) < 140f;

        var sp = cam ? cam.WorldToScreenPoint(transform.position + Vector3.up * Height) : default;
        // A z at or below zero means the point is behind the camera, where the projection would
        // land on a mirrored spot.
        if (!visible || sp.z <= 0f)
        {
            if (_rt) _rt.gameObject.SetActive(false);
            return;
        }
        if (!_built) Build();
        _rt.gameObject.SetActive(true);
        _rt.anchoredPosition = new Vector2(sp.x, sp.y);

        // Example: Hp01 returning 0.456 sets the fill's right anchor to 0.456 and the text to 46%;
        // values outside 0 to 1 are clamped first.
        float v = Mathf.Clamp01(Hp01());
        _fill.rectTransform.anchorMax = new Vector2(v, 1f);
        _fill.rectTransform.anchorMin = new Vector2(0, 0);
        _label.text = Title + (Extra != null ? " " + Extra() : "") + string.Format(" {0}%", Mathf.RoundToInt(v * 100));
    }

    private void OnDestroy()
    {
        if (_rt) Object.Destroy(_rt.gameObject);
    }
}
