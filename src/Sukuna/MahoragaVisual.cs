/*
 * While the character's ZDO int "sk_maho" is 1 and its Humanoid lives, a statue is kept 14 m
 * behind the character, built from a hidden prototype that is loaded once from mahoraga.glb. The
 * statue rises out of the ground and sinks back, each over 2.5 s. A camera-facing ring of light
 * and eight spokes above its head change spin speed, width, colour and brightness with the ZDO
 * float "sk_wheel". Once the flag is off and the statue has fully sunk, the statue and every
 * material made for it are destroyed, so the next time the flag goes on a new statue is built.
 * Nothing runs on a headless instance.
 */
using System;
using System.Collections.Generic;
using Jotunn.Managers;
using JujutsuValheim.Core;
using UnityEngine;

namespace JujutsuValheim.Sukuna
{
    // 召喚魔虛羅時，在角色背後升起的石像，頭上有面向鏡頭的發光圓環，
    // 外圈繞著幾根旋轉的發光短桿；輪子轉得越快，短桿轉得越快、圓環越亮。
    public class MahoragaVisual : MonoBehaviour
    {
        /// <summary>
        /// The prototype's height in model units before scaling; it stays 0 until Proto succeeds.
        /// </summary>
        internal static float ProtoHeight => _height;
        private static GameObject _proto;
        /// <summary>
        /// Set on the first call, so a failed or missing load is never retried and later calls
        /// return null at once.
        /// </summary>
        private static bool _tried;
        private static float _height;
        private readonly List<LineRenderer> _spokes = new List<LineRenderer>();
        private readonly List<Material> _mats = new List<Material>(); // made for the statue, destroyed with it

        internal static GameObject Proto()
        {
            if (_tried) return _proto;
            _tried = true;
            try
            {
                string path = LocalAssets.Path("mahoraga.glb");
                if (!System.IO.File.Exists(path)) return null;
                // The model's bounds come back as r.Min and r.Max, and the extent between them
                // sizes and centres the prototype.
                GltfLoader.Result r = GltfLoader.BuildStatic(path, 14000, 0);
                Vector3 size = r.Max - r.Min;   // 模型本來的尺寸（公尺）
                // A model with almost no height is rejected, so once _proto exists _height is at
                // least 0.0001.
                if (size.y < 0.0001f) return null;
                GameObject g = new GameObject("JJK_MahoragaProto");
                // The prototype stays inactive and survives scene loads; it is a template, and
                // copies are activated in Build.
                g.SetActive(false); UnityEngine.Object.DontDestroyOnLoad(g);
                r.Root.transform.SetParent(g.transform, false);
                Vector3 ctr = (r.Min + r.Max) * 0.5f;
                // Puts the bottom centre of the bounds at the origin; e.g. Min (-1, 0.5, -2) and
                // Max (3, 10.5, 2) give ctr (1, 5.5, 0) and an offset of (-1, -0.5, 0).
                r.Root.transform.localPosition = new Vector3(-ctr.x, -r.Min.y, -ctr.z);
                _proto = g; _height = size.y;
                Log.Info("Mahoraga proto ready: " + size);
            }
            catch (Exception e) { Log.Warn("Mahoraga proto failed: " + e.Message); }
            return _proto;
        }

        /// <summary>
        /// _spin is in degrees, _rise goes from 0 (buried) to 1 (fully up), and _flash goes from 0
        /// to 1.
        /// </summary>
        GameObject _statue; LineRenderer _ring; float _spin, _rise, _scale;
        ZNetView _nv; Humanoid _hum; float _flash;

        private void Awake() { _nv = GetComponent<ZNetView>(); _hum = GetComponent<Humanoid>(); }
        private bool On
        {
            get
            {
                var z = _nv && _nv.IsValid() ? _nv.GetZDO() : null;
                return z != null && z.GetInt("sk_maho", 0) == 1 && _hum && !_hum.IsDead();
            }
        }

        private void Update()
        {
            if (GUIManager.IsHeadless()) return;
            bool on = On;
            // If Proto gives null, Build leaves _statue unset; it is tried again every frame,
            // which is cheap because the null is cached.
            if (on && !_statue) Build();   // 魔虛羅出現時才現身
            if (!_statue) return;
            _rise = Mathf.MoveTowards(_rise, on ? 1f : 0f, Time.deltaTime / 2.5f);
            // The statue is removed only after it has fully sunk, not as soon as the flag clears.
            if (!on && _rise <= 0f) { Clear(); return; }

            Vector3 f = transform.forward; f.y = 0f;
            // Falls back to world forward when the character faces almost straight up or down.
            f = f.sqrMagnitude < 0.01f ? Vector3.forward : f.normalized;
            Vector3 pos = transform.position - f * 14f;
            pos.y = ZoneSystem.instance ? GroundUtil.Height(pos) : pos.y;
            // Because _scale makes the scaled height 11, at _rise 0 the sink is 11.55 (fully
            // buried), at _rise 0.5 it is 5.775, and at 1 it is 0.
            float sink = _height * _scale * 1.05f * (1f - Mathf.SmoothStep(0, 1f, _rise));
            // A further 1.2 m down, with a bob of ±0.5 m.
            _statue.transform.position = pos - Vector3.up * (sink + 1.2f - Mathf.Sin(Time.time * 0.8f) * 0.5f);
            _statue.transform.rotation = Quaternion.LookRotation(f, Vector3.up) * Quaternion.Euler(-4f, 0f, 0f);

            ZDO z = _nv.GetZDO();
            float wheel = z != null ? z.GetFloat("sk_wheel", 0f) : 0f;
            // Spin speed grows with the square of wheel: 25°/s at 0, 123.75°/s at 0.5 and 420°/s
            // at 1. Lerp clamps, so values above 1 stay at 420.
            _spin += Time.deltaTime * Mathf.Lerp(25f, 420f, wheel * wheel);   // 輪子正在轉

            // 巨大發光圓環，浮在石像頭頂並始終面向鏡頭。
            Camera cam = Camera.main;
            // 2.4 m above the top of the statue, i.e. 13.4 m above the ground point when the
            // statue is fully up, and lowered along with the sink.
            Vector3 ringC = pos + Vector3.up * (_height * _scale + 2.4f) - Vector3.up * sink;
            Vector3 toP = cam ? (cam.transform.position - ringC).normalized : Vector3.back;
            Vector3 ringR = Vector3.Cross(Vector3.up, toP).normalized;
            // ringR is horizontal and ringU is perpendicular to both it and the camera direction,
            // so the ring's plane faces the camera.
            Vector3 ringU = Vector3.Cross(toP, ringR);
            // At full turn the white flash is complete after 0.25 s, and it fades over about 0.33
            // s once the wheel drops.
            if (wheel >= 0.999f) _flash = Mathf.Min(1f, _flash + Time.deltaTime * 4f);   // 滿轉瞬間亮白
            else _flash = Mathf.Max(0f, _flash - Time.deltaTime * 3f);
            // The alpha goes from 0.35 to 0.95 with wheel and is scaled by _rise, so the ring
            // fades while the statue sinks.
            Color rc = Color.Lerp(new Color(1f, 0.75f, 0.25f, Mathf.Lerp(0.35f, 0.95f, wheel) * _rise), Color.white, _flash);
            float R = 3.4f;
            _ring.startColor = _ring.endColor = rc;
            _ring.widthMultiplier = Mathf.Lerp(0.18f, 0.45f, wheel);
            for (int i = 0; i < _ring.positionCount; i++)
            {
                float a = (float)i / _ring.positionCount * Mathf.PI * 2f;
                _ring.SetPosition(i, ringC + (ringR * Mathf.Cos(a) + ringU * Mathf.Sin(a)) * R);
            }
            for (int i = 0; i < _spokes.Count; i++)   // 繞著圓環轉的發光短桿
            {
                // The spokes are spaced 45° apart, and _spin turns all of them together.
                float a = (_spin + i * 360f / _spokes.Count) * Mathf.Deg2Rad;
                Vector3 dir = ringR * Mathf.Cos(a) + ringU * Mathf.Sin(a);
                LineRenderer sp = _spokes[i]; sp.startColor = sp.endColor = rc;
                sp.widthMultiplier = Mathf.Lerp(0.14f, 0.32f, wheel);
                // Each spoke runs from 0.85 m to 4.25 m out, so it crosses the ring at 3.4 m.
                sp.SetPosition(0, ringC + dir * R * 0.25f);
                sp.SetPosition(1, ringC + dir * R * 1.25f);
            }
        }

        void Build()
        {
            GameObject proto = Proto();
            if (!proto) return;
            _statue = UnityEngine.Object.Instantiate(proto);
            _statue.SetActive(true);
            // Renderer.materials gives per-renderer copies; each copy is kept in _mats so that
            // Clear destroys it.
            foreach (var rd in _statue.GetComponentsInChildren<Renderer>())
                foreach (var m in rd.materials)
                { _mats.Add(m); if (m.HasProperty("_Color")) m.SetColor("_Color", new Color(0.34f, 0.3f, 0.36f)); }   // 石像色
            var lg = new GameObject("glow"); lg.transform.SetParent(_statue.transform, false);
            // Five local units, which the statue's scale turns into 5 × _scale in the world.
            lg.transform.localPosition = Vector3.up * 5f;
            var lt = lg.AddComponent<Light>(); lt.type = LightType.Point; lt.color = new Color(1f, 0.45f, 0.2f);
            lt.range = 40f; lt.intensity = 2.2f;
            // For example, a model 2.2 units tall gets a scale of 5.
            _scale = 11f / Mathf.Max(0.01f, _height);   // 約十一公尺高的聖像
            _statue.transform.localScale = Vector3.one * _scale;
            // Starts buried, so the statue emerges.
            _rise = 0f;

            Shader spriteShader = Shader.Find("Sprites/Default");
            _ring = NewLine("ring", spriteShader, 64, true);
            for (int i = 0; i < 8; i++) _spokes.Add(NewLine("spoke" + i, spriteShader, 2, false));
        }

        private LineRenderer NewLine(string n, Shader sh, int pts, bool loop)
        {
            var g = new GameObject("JJK_Maho_" + n);
            // As a child of the statue, the line is destroyed with it; its points are in world
            // space, so the statue's transform does not move them.
            g.transform.SetParent(_statue.transform, false);
            var lr = g.AddComponent<LineRenderer>();
            lr.useWorldSpace = true; lr.positionCount = pts; lr.loop = loop;
            lr.numCapVertices = 2;
            // If the shader is not found, the line keeps its default material and nothing is
            // tracked.
            if (sh) _mats.Add(lr.material = new Material(sh));
            return lr;
        }

        void Clear()
        {
            if (_statue) Destroy(_statue);
            // The spoke and ring lines are children of the statue, so destroying it removes them;
            // the lists are cleared so the next Build does not keep stale entries.
            foreach (var m in _mats) if (m) Destroy(m);
            _statue = null; _spokes.Clear(); _ring = null; _mats.Clear();
        }
        private void OnDestroy() { Clear(); }
    }
}
