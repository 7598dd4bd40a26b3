/*
 * Spawns short-lived LineRenderer effects: a straight slash and an expanding ring. Each call
 * creates its own GameObject sharing one lazily made material, adds a private component that
 * animates colour and width every frame, and schedules destruction shortly after the 0.3-second
 * fade that follows the duration.
 */
using JujutsuValheim.UI;
using UnityEngine;

namespace JujutsuValheim.VFX;

/// <summary>스쿠나(Ryomen Sukuna) 스킬 시전 시각 효과 — 베기선·분할원.
/// LineRenderer(Sprites/Default 셰이더)로 절제된 것만 만든다.</summary>
public static class SukunaFx
{
    private static Material _mat;
    /// <summary>
    /// Recreated if the cached material has been destroyed.
    /// </summary>
    private static Material Mat => _mat ? _mat : (_mat = new Material(Shader.Find("Sprites/Default")));

    /// <summary>단일 베기선: 시전 순간 한 줄(빨간 잔광, <paramref name="world"/>=true면 흰빛)이 솟아올라 서서히 페이드.</summary>
    public static void Line(Vector3 a, Vector3 b, float width, float duration, bool world)
    {
        var go = new GameObject("JJK_SukunaLine");
        var lr = go.AddComponent<LineRenderer>();
        lr.useWorldSpace = true;
        lr.positionCount = 2;
        lr.SetPosition(0, a);
        lr.SetPosition(1, b);
        lr.material = Mat;
        lr.numCapVertices = 2;
        var fade = go.AddComponent<Fader>();
        // The given colour is used only while the line builds; the fade phase switches to white.
        fade.Init(lr, width, duration, world ? new Color(1f, .9f, .9f) : new Color(1f, .1f, .12f));
        Object.Destroy(go, duration + .5f);
    }

    /// <summary>분할원: 지면 위에 원둘레를 그려 퍼져 나가게 하고 페이드.</summary>
    public static void Circle(Vector3 pos, float radius, float duration)
    {
        var go = new GameObject("JJK_SukunaCircle") { transform = { position = pos } };
        var lr = go.AddComponent<LineRenderer>();
        // Local space, so the ring points set in CircleGrow are offsets around pos.
        lr.useWorldSpace = false;
        lr.loop = true;
        lr.positionCount = 40;
        lr.material = Mat;
        lr.widthMultiplier = .18f;
        var grow = go.AddComponent<CircleGrow>();
        grow.Init(lr, radius, duration);
        Object.Destroy(go, duration + .4f);
    }

    private class Fader : MonoBehaviour
    {
        private LineRenderer _lr;
        private float _w, _d, _t;
        private Color _c;

        public void Init(LineRenderer lr, float w, float d, Color c)
        {
            _lr = lr; _w = w; _d = d; _c = c;
            // Ticking once here gives the first rendered frame the animated colour and width
            // instead of LineRenderer defaults.
            Tick();
        }

        private void Update() { _t += Time.deltaTime; Tick(); }

        private void Tick()
        {
            if (!_lr) return;
            float k = Mathf.Clamp01(_t / _d);
            if (_t < _d)                       // 올라옴(피어오름): 알파·굵기 증가
            {
                // With duration 1 and width 2: at 0.5 s alpha is 0.525 and width is 2 × 0.15 =
                // 0.3; after 1 s the fade begins.
                float a = Mathf.Lerp(.15f, .9f, k);
                _lr.endColor = _lr.startColor = new Color(_c.r, _c.g, _c.b, a);
                _lr.widthMultiplier = _w * Mathf.Lerp(.05f, .25f, k);
            }
            else                               // 페이드아웃
            {
                // Fades over 0.3 s: 0.15 s into the fade, alpha and the width factor are both 0.5.
                float a = Mathf.Clamp01(1f - (_t - _d) / .3f);
                _lr.endColor = _lr.startColor = new Color(1f, 1f, 1f, a);
                _lr.widthMultiplier = _w * a;
            }
        }
    }

    private class CircleGrow : MonoBehaviour
    {
        private LineRenderer _lr;
        private float _r, _d, _t;

        public void Init(LineRenderer lr, float r, float d) { _lr = lr; _r = r; _d = d; Tick(); }

        private void Update() { _t += Time.deltaTime; Tick(); }

        private void Tick()
        {
            if (!_lr) return;
            float k = Mathf.Clamp01(_t / _d);
            // Radius grows from 15% to full over the duration, then stays full while fading.
            float r = _r * Mathf.Lerp(.15f, 1f, k);
            for (int i = 0; i < _lr.positionCount; i++)
            {
                // Forty points, 9 degrees apart; with loop set, the last joins the first. Points
                // sit 0.15 above pos.
                float ang = i / (float)_lr.positionCount * Mathf.PI * 2f;
                _lr.SetPosition(i, new Vector3(Mathf.Cos(ang) * r, .15f, Mathf.Sin(ang) * r));
            }
            float a = _t < _d ? Mathf.Lerp(.25f, .95f, k) : Mathf.Clamp01(1f - (_t - _d) / .3f);
            _lr.endColor = _lr.startColor = new Color(.7f, .02f, .06f, a);
        }
    }
}
