/*
 * Draws a ring with eight spokes above the object while the network int sk_duelwheel is positive,
 * and tears it down when the value is zero or below. After the first display, each change of the
 * value turns the spokes 45°, eased at 360° per second, and higher values make the halo slightly
 * larger, wider and paler. The lines are placed in world space every frame, facing the camera.
 */
using HarmonyLib;
using Jotunn.Managers;
using JujutsuValheim.Core;
using UnityEngine;
using Object = UnityEngine.Object;

namespace JujutsuValheim.Sukuna
{
    public class WheelHalo : MonoBehaviour
    {
        private readonly LineRenderer[] _spokes = new LineRenderer[8];
        private ZNetView _nv;
        private GameObject _root;
        private LineRenderer _ring;
        private Material _mat;
        private float _angle;
        private float _target;
        /// <summary>
        /// −1 means nothing is shown, so the first value displayed doesn't rotate the spokes.
        /// </summary>
        private int _shown = -1;
        private void Awake() { _nv = GetComponent<ZNetView>(); }

        private LineRenderer Line(string n, int pts, bool loop, Material m)
        {
            var go = new GameObject(n);
            go.transform.SetParent(_root.transform, false);
            var lr = go.AddComponent<LineRenderer>();
            lr.useWorldSpace = true;
            lr.positionCount = pts;
            lr.loop = loop;
            lr.numCapVertices = 2;
            if (m) lr.material = m;
            return lr;
        }

        private void Update()
        {
            if (GUIManager.IsHeadless()) return;
            var zdo = _nv && _nv.IsValid() ? _nv.GetZDO() : null;
            int n = zdo != null ? zdo.GetInt("sk_duelwheel", 0) : 0;
            if (n <= 0)
            {
                if (_root) Object.Destroy(_root);
                _root = null;
                _shown = -1;
                return;
            }
            if (!_root)
            {
                _root = new GameObject("JJK_WheelHalo");
                var sh = Shader.Find("Sprites/Default");
                // The material is reused across rebuilds and destroyed only in OnDestroy. Without
                // the shader, the lines get no material.
                var mat = _mat ? _mat : (_mat = sh ? new Material(sh) : null);
                _ring = Line("ring", 64, true, mat);
                for (int i = 0; i < 8; i++) _spokes[i] = Line("spoke" + i, 2, false, mat);
            }
            if (n != _shown)
            {
                if (_shown >= 0) _target += 45f;
                _shown = n;
            }
            // A 45° step finishes in 0.125 s at 360° per second.
            _angle = Mathf.MoveTowards(_angle, _target, 360f * Time.deltaTime);

            var center = transform.position + Vector3.up * (2.6f * transform.lossyScale.y + 0.6f);
            var cam = Camera.main;
            var toCam = (cam ? cam.transform.position - center : Vector3.back).normalized;
            // Shrinking the vertical part of the camera direction keeps the halo nearly upright
            // while it still faces the viewer.
            toCam.y *= 0.3f; toCam.Normalize();
            var right = Vector3.Cross(Vector3.up, toCam).normalized;
            var up = Vector3.Cross(toCam, right);
            // t runs from 0 at n = 1 to 1 at n = 6; n = 3 gives t = 0.4, radius 0.96 and ring
            // width 0.09.
            float t = Mathf.Clamp01((n - 1) / 5f);
            float radius = 0.9f + 0.15f * t;
            var col = Color.Lerp(new Color(1f, 0.78f, 0.3f, 0.7f), new Color(1f, 0.95f, 0.7f, 1f), t);

            _ring.startColor = _ring.endColor = col;
            _ring.widthMultiplier = 0.07f + 0.05f * t;
            for (int i = 0; i < 64; i++)
            {
                float a = i / 64f * Mathf.PI * 2f;
                _ring.SetPosition(i, center + (right * Mathf.Cos(a) + up * Mathf.Sin(a)) * radius);
            }
            for (int i = 0; i < 8; i++)
            {
                float a = (_angle + i * 45f) * Mathf.Deg2Rad;
                var d = right * Mathf.Cos(a) + up * Mathf.Sin(a);
                var s = _spokes[i];
                s.startColor = s.endColor = col;
                s.widthMultiplier = 0.05f + 0.04f * t;
                // Spokes run from 20% to 130% of the radius, so they cross the ring and reach past
                // it.
                s.SetPosition(0, center + d * radius * 0.2f);
                s.SetPosition(1, center + d * radius * 1.3f);
            }
        }

        private void OnDestroy() { if (_root) Object.Destroy(_root); if (_mat) Object.Destroy(_mat); }
    }
}
