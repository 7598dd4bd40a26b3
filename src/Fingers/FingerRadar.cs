/*
 * Fades a red screen-edge overlay in and out according to the local player's horizontal distance
 * to the nearest finger that has not been picked up. Update rescans FingerWorld.Positions and the
 * picked flags once per second. Every frame it turns that distance into a pulsing target opacity
 * and eases the overlay toward it. The overlay canvas is only created the first time the target
 * opacity becomes visible.
 */
using UnityEngine;
using UnityEngine.UI;

namespace JujutsuValheim.Fingers
{
    /// <summary>
    /// Cursed-energy detection: warns you when a cursed finger is close.
    /// A red vignette around the screen whose strength and pulse speed follow your distance to the nearest
    /// un-picked finger. Purely visual.
    /// </summary>
    public class FingerRadar : MonoBehaviour
    {
        private RawImage _img;
        /// <summary>
        /// _dist is the cached distance to the nearest finger, and 9999 means none in range. _alpha
        /// is the overlay's current opacity, and _next is the time of the next rescan.
        /// </summary>
        private float _dist = 9999f, _alpha, _next;

        private void Build()
        {
            var go = new GameObject("JJK_FingerRadar");
            // The canvas survives scene loads, so it is built only once unless it is destroyed.
            DontDestroyOnLoad(go);
            var c = go.AddComponent<Canvas>();
            c.renderMode = RenderMode.ScreenSpaceOverlay;
            c.sortingOrder = 40;
            _img = new GameObject("v").AddComponent<RawImage>();
            _img.transform.SetParent(go.transform, false);
            _img.raycastTarget = false;
            var rt = _img.rectTransform;
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.offsetMin = rt.offsetMax = Vector2.zero;
            // radial vignette texture, generated once
            var tex = new Texture2D(128, 128, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp };
            for (int y = 0; y < 128; y++)
                for (int x = 0; x < 128; x++)
                {
                    // u and v map pixel coordinates to the range -1..1. The square term and the
                    // round term blend the vignette's shape. For example, the centre gives r = 0
                    // and alpha 0, the edge midpoint (1,0) gives r = 0.6 + 0.4 = 1 and alpha 1,
                    // and (0.5,0) gives r = 0.5, which is still clear.
                    float u = x / 127f * 2f - 1f, v = y / 127f * 2f - 1f;
                    float edge = Mathf.Max(Mathf.Abs(u), Mathf.Abs(v)) * 0.6f;
                    float r = edge + new Vector2(u, v).magnitude * 0.4f;
                    tex.SetPixel(x, y, new Color(0.75f, 0.02f, 0.05f, Mathf.Clamp01((r - 0.55f) / 0.45f)));
                }
            tex.Apply();
            _img.texture = tex;
            _img.color = new Color(1f, 1f, 1f, 0f);
        }

        private void Update()
        {
            var p = Player.m_localPlayer;
            if (Time.time >= _next)
            {
                // Scanning every finger happens once a second, while the fade below still updates
                // every frame.
                _next = Time.time + 1f;
                _dist = 9999f;
                if (p && WorldGenerator.instance != null)
                {
                    var pos = FingerWorld.Positions;
                    for (int i = 0; i < pos.Count; i++)
                        if (!FingerWorld.Picked(i))
                        {
                            // Height is ignored, so a finger straight below the player counts as
                            // distance zero.
                            float d = new Vector2(pos[i].x - p.transform.position.x, pos[i].z - p.transform.position.z).magnitude;
                            if (d < _dist) _dist = d;
                        }
                }
            }
            // Opacity only starts within 250 units and rises linearly. At 100 units prox is 0.6,
            // which gives a pulse rate of lerp(1.5, 7, 0.6) = 4.8 rad/s and a peak target of 0.6 ×
            // 0.55 = 0.33.
            float prox = _dist < 250f && p && !p.IsDead() ? 1f - _dist / 250f : 0f;
            float pulse = 0.55f + 0.45f * Mathf.Sin(Time.time * Mathf.Lerp(1.5f, 7f, prox));
            float target = prox * 0.55f * pulse;
            // The overlay is built lazily, so a player who never comes near a finger never gets
            // the canvas.
            if (target > 0.001f && !_img) Build();
            if (!_img) return;
            // Opacity changes by at most 1.5 per second, which smooths both the pulse and sudden
            // jumps when the distance is rescanned.
            _alpha = Mathf.MoveTowards(_alpha, target, Time.deltaTime * 1.5f);
            _img.color = new Color(1f, 1f, 1f, _alpha);
        }
    }
}
