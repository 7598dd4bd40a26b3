/*
 * Keeps flame-style particle effects on a boss model's two hand bones and switches them on and off
 * with a caller-supplied predicate. Attach sets the tint, predicate and style. Update checks the
 * BossModel's hand bones about once a second and rebuilds the effects whenever either bone
 * changes. It picks one of three builders: textured sheet fists, a flipbook flame with a black
 * under-layer, or a stripped copy of the vanilla torch flame that falls back to a procedural
 * flame. Every later frame only toggles emission or active state, and OnDestroy removes whatever
 * was built.
 */
using System;
using Jotunn.Managers;
using Jotunn.Utils;
using JujutsuValheim.Core;
using JujutsuValheim.Sukuna;
using UnityEngine;

namespace JujutsuValheim.VFX
{
    public class HandAura : MonoBehaviour
    {
        /// <summary>
        /// Visibility predicate, checked every frame; when null the effects stay on.
        /// </summary>
        public Func<bool> On;
        /// <summary>
        /// Tint used by every builder; the flame builders scale it up (2.2x, 1.8x) so it reads
        /// brighter than the raw value.
        /// </summary>
        public Color Main = new Color(0.05f, 0.12f, 0.45f); // dominant tone
        /// <summary>
        /// Bones the current effects were built on, compared against fresh lookups to spot a model
        /// or bone change.
        /// </summary>
        private Transform _l, _r;
        /// <summary>
        /// Time.time of the next bone lookup; it starts at 0, so the first Update looks up the
        /// bones at once.
        /// </summary>
        private float _next;
        /// <summary>
        /// Last visibility applied to the effects, so the toggle runs only on a change.
        /// </summary>
        private bool _shown;
        /// <summary>
        /// Vanilla torch flame instances for the left and right hand; null when another style is
        /// used or the vanilla copy failed.
        /// </summary>
        private GameObject _vl, _vr;
        /// <summary>
        /// Chosen at Attach and read only when the effects are rebuilt.
        /// </summary>
        public bool BlueFists;

        public static void Attach(GameObject go, Color main, Func<bool> on, bool blueFists = false)
        {
            // Reuses an existing component, so calling Attach again updates its settings instead
            // of stacking a second aura.
            var a = go.GetComponent<HandAura>() ?? go.AddComponent<HandAura>();
            a.Main = main; a.On = on; a.BlueFists = blueFists;
        }

        // Co-opt the vanilla Torch effect: strip logic and mesh components, keep the particle flame
        // and its lights, tint them, parent to the bone.
        private GameObject VanillaFlame(Transform hand)
        {
            try
            {
                // Returns null when the Torch effect can't be found, and Update then falls back to
                // Make for that hand.
                var src = VanillaFx.Get(new[] { "Torch" });
                if (src == null) return null;
                var holder = new GameObject("JJK_FlameHolder");
                // The copy is made under an inactive holder, so it stays inactive while its logic
                // components are stripped.
                holder.SetActive(false);
                var inst = UnityEngine.Object.Instantiate(src, holder.transform);
                // strip every game-logic/mesh component, keep particles and lights
                foreach (var c in inst.GetComponentsInChildren<Component>(true))
                    if (c != null && !(c is Transform) && !(c is ParticleSystem) && !(c is ParticleSystemRenderer) && !(c is Light)
                        && (c is MonoBehaviour || c is Collider || c is Rigidbody || c is MeshRenderer || c is MeshFilter || c is SkinnedMeshRenderer))
                        UnityEngine.Object.DestroyImmediate(c);
                // With no particle system left there is nothing to show; destroying the holder
                // also destroys the copy under it.
                var ps = inst.GetComponentsInChildren<ParticleSystem>(true);
                if (ps.Length == 0) { UnityEngine.Object.Destroy(holder); return null; }
                // Reparented before the holder is destroyed, so the copy survives that Destroy.
                inst.transform.SetParent(hand, false);
                inst.transform.localRotation = Quaternion.identity;
                // normalize world size regardless of the bone's scale
                var scale = Mathf.Max(1e-4f, hand.lossyScale.x);   // parent's real world scale
                // Divides out the bone's world scale so the flame comes out at about 0.6 world
                // units: a bone scale of 0.01 gives localScale 60. The 1e-4 floor avoids dividing
                // by zero.
                inst.transform.localScale = Vector3.one * (0.6f / scale);
                // The torch prefab may keep some children switched off; all of them are activated
                // so every particle system can play.
                foreach (Transform t in inst.GetComponentsInChildren<Transform>(true)) t.gameObject.SetActive(true);
                // Shifts the whole copy so its first particle system sits on the hand, whatever
                // offset the prefab's emitter had.
                inst.transform.position += hand.position - ps[0].transform.position;
                foreach (var p in ps)
                {
                    var m = p.main;
                    // With the default Main of (0.05, 0.12, 0.45) the RGB start colour becomes
                    // (0.11, 0.264, 0.99).
                    m.startColor = new ParticleSystem.MinMaxGradient(Main * 2.2f);
                    m.simulationSpace = ParticleSystemSimulationSpace.World; // trail, don't translate with the hand
                    m.scalingMode = ParticleSystemScalingMode.Hierarchy;     // bone already carries world scale
                    m.playOnAwake = true;
                }
                // tint the torch's own lights and shrink them
                foreach (var lt in inst.GetComponentsInChildren<Light>(true))
                { lt.color = Main; lt.intensity *= 0.5f; lt.range *= 0.5f; }
                inst.SetActive(true);
                UnityEngine.Object.Destroy(holder);
                // Play(true) also starts child systems.
                foreach (var p in ps) p.Play(true);
                Log.Info($"Hand flame: {ps.Length} vanilla particle systems on {hand.name} (bone scale {scale:0.###})");
                return inst;
            }
            catch (Exception e) { Log.Warn("Hand vanilla flame failed: " + e.Message); return null; }
        }

        /// <summary>
        /// Sheet-animated sprite that stays on the hand. Returns null when FlipVfx has no material
        /// for the sheet; the null slot is then skipped by every loop over _ps.
        /// </summary>
        private ParticleSystem SheetFist(Transform hand, string sheet, float size, float rate)
        {
            var mat = FlipVfx.SheetMaterial(sheet, true, out int nx, out int ny);
            if (mat == null) return null;
            var go = new GameObject("JJK_Fist_" + sheet);
            go.transform.SetParent(hand, false);
            var ps = go.AddComponent<ParticleSystem>();
            // A freshly added system is stopped and cleared before main settings such as duration
            // are changed, and Play at the end restarts it.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var m = ps.main;
            m.loop = true; m.duration = 2f;
            m.startLifetime = new ParticleSystem.MinMaxCurve(0.5f, 0.7f);
            m.startSpeed = 0f;
            m.startSize = new ParticleSystem.MinMaxCurve(size * 0.85f, size * 1.1f);
            m.startRotation = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f);
            m.maxParticles = 12;
            // Local space with zero speed and no shape, so every sprite spawns at the bone and
            // moves with it.
            m.simulationSpace = ParticleSystemSimulationSpace.Local;
            m.scalingMode = ParticleSystemScalingMode.Shape;
            // At 6 per second with 0.5–0.7 s lifetimes, about 3–4 sprites are alive at once, well
            // under the cap of 12.
            var em = ps.emission; em.rateOverTime = rate;
            var sh = ps.shape; sh.enabled = false;
            var tsa = ps.textureSheetAnimation;
            tsa.enabled = true; tsa.numTilesX = nx; tsa.numTilesY = ny;
            tsa.animation = ParticleSystemAnimationType.WholeSheet;
            // Each particle plays the whole sheet exactly once over its lifetime.
            tsa.frameOverTime = new ParticleSystem.MinMaxCurve(1f,
                AnimationCurve.Linear(0f, 0f, 1f, 1f));
            var col = ps.colorOverLifetime; col.enabled = true;
            var g = new Gradient();
            g.SetKeys(new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.2f), new GradientAlphaKey(0f, 1f) });
            col.color = new ParticleSystem.MinMaxGradient(g);
            go.GetComponent<ParticleSystemRenderer>().material = mat;
            ps.Play();
            return ps;
        }

        /// <summary>
        /// Flipbook flame on the SukunaFlameFx material, which is read as a 4x4 sheet. It is built
        /// twice per hand: a tinted layer, and a larger, sparser black layer for contrast.
        /// </summary>
        private ParticleSystem FlipFlame(Transform hand, bool dark)
        {
            var go = new GameObject(dark ? "JJK_HandFireDark" : "JJK_HandFire");
            go.transform.SetParent(hand, false);
            var ps = go.AddComponent<ParticleSystem>();
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var m = ps.main;
            m.loop = true; m.duration = 2f;
            m.startLifetime = new ParticleSystem.MinMaxCurve(0.45f, 0.7f);
            m.startSpeed = new ParticleSystem.MinMaxCurve(0.3f, 0.8f);
            m.startSize = new ParticleSystem.MinMaxCurve(dark ? 0.34f : 0.26f, dark ? 0.5f : 0.38f);
            m.startRotation = new ParticleSystem.MinMaxCurve(-0.2f, 0.2f);
            m.startColor = dark ? new Color(0f, 0f, 0f, 0.85f)
                                : new Color(Main.r * 1.8f, Main.g * 1.8f, Main.b * 1.8f, 0.95f);
            m.maxParticles = 40;
            // World space with a negative gravity modifier, so flames drift upward and trail
            // behind a moving hand.
            m.simulationSpace = ParticleSystemSimulationSpace.World;
            m.scalingMode = ParticleSystemScalingMode.Shape;
            m.gravityModifier = -0.3f;
            var em = ps.emission; em.rateOverTime = dark ? 10f : 14f;
            var sh = ps.shape;
            sh.enabled = true;
            sh.shapeType = ParticleSystemShapeType.Sphere;
            sh.radius = 0.06f;
            var tsa = ps.textureSheetAnimation;
            tsa.enabled = true; tsa.numTilesX = 4; tsa.numTilesY = 4;
            tsa.animation = ParticleSystemAnimationType.WholeSheet;
            tsa.frameOverTime = new ParticleSystem.MinMaxCurve(1f,
                AnimationCurve.Linear(0f, 0f, 1f, 1f));
            var col = ps.colorOverLifetime; col.enabled = true;
            var g = new Gradient();
            g.SetKeys(new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.2f), new GradientAlphaKey(0f, 1f) });
            col.color = new ParticleSystem.MinMaxGradient(g);
            var pr = go.GetComponent<ParticleSystemRenderer>();
            pr.material = SukunaFlameFx.Mat;
            pr.sortingFudge = dark ? 2f : 0f; // black layer sorted apart from the colored flame
            ps.Play();
            return ps;
        }

        /// <summary>
        /// Procedural fallback used when the vanilla torch copy can't be made. Update calls it only
        /// with dark false.
        /// </summary>
        private ParticleSystem Make(Transform hand, bool dark)
        {
            var c = dark ? new Color(0f, 0f, 0f, 1f) : Main;
            var ps = JJKVfx.MakePS(hand, dark ? "JJK_HandFlameDark" : "JJK_HandFlame", true, dark ? 0.55f : 0.3f, dark ? 0.08f : 0.08f, c, 80, dark ? 12f : 40f, false);
            var m = ps.main;
            m.startSpeed = new ParticleSystem.MinMaxCurve(1.2f, 2.6f);
            m.gravityModifier = -0.6f;
            m.startSize = new ParticleSystem.MinMaxCurve(dark ? 0.05f : 0.05f, dark ? 0.1f : 0.11f);
            m.startSpeed = new ParticleSystem.MinMaxCurve(0.8f, 1.7f);
            var sh = ps.shape; sh.enabled = true; sh.shapeType = ParticleSystemShapeType.Cone;
            sh.angle = 18f; sh.radius = 0.08f; sh.rotation = new Vector3(-90f, 0f, 0f); sh.alignToDirection = false; // flame goes UP off the palm
            var vel = ps.velocityOverLifetime; vel.enabled = true; vel.space = ParticleSystemSimulationSpace.World;
            vel.y = new ParticleSystem.MinMaxCurve(1f, 2f); // flame rises off the palm on its own
            vel.x = vel.z = new ParticleSystem.MinMaxCurve(0f, 0f); // every axis in the same mode as y
            var size = ps.sizeOverLifetime; size.enabled = true;
            // Size grows from 0.6 to full at 30% of the lifetime, then shrinks to 0.05, so each
            // streak tapers out.
            size.size = new ParticleSystem.MinMaxCurve(1f, new AnimationCurve(new Keyframe(0f,.6f), new Keyframe(.3f,1f), new Keyframe(1f,.05f)));
            var n = ps.noise; n.enabled = true; n.strength = 0.6f; n.frequency = 3f;
            var pr = ps.GetComponent<ParticleSystemRenderer>();
            // Stretched billboards lengthen along the velocity to give streaky tongues of flame.
            pr.renderMode = ParticleSystemRenderMode.Stretch; pr.velocityScale = 0.12f; pr.lengthScale = 2.2f;
            // fade from the flame tone to black over the lifetime
            JJKVfx.FadeCurve(ps, dark ? Color.black : Color.Lerp(Main, Color.white, 0.15f), Color.black, 0.15f);
            ps.Play();
            return ps;
        }

        /// <summary>
        /// Slots 0–1 belong to the left hand and 2–3 to the right; the second slot of each hand
        /// holds the portal sheet or the black flame layer, and is null in the vanilla fallback.
        /// </summary>
        private ParticleSystem[] _ps = new ParticleSystem[4];
        void Update()
        {
            // Read every frame, even between the once-a-second bone lookups.
            bool on = On == null || On();
            if (Time.time >= _next)
            {
                _next = Time.time + 1f;
                var bm = GetComponent<BossModel>();
                var l = bm ? bm.HandBone(false) : null;
                var r = bm ? bm.HandBone(true) : null;
                // Rebuilds only when both bones are found and at least one differs from the cached
                // pair; when the BossModel or a bone is missing, the lookup is simply retried a
                // second later.
                if (l != null && r != null && (l != _l || r != _r))
                {
                    // Clears the previous set first so a rebuild never leaves duplicates on the
                    // old bones.
                    foreach (var p in _ps) if (p) UnityEngine.Object.Destroy(p.gameObject);
                    if (_vl) UnityEngine.Object.Destroy(_vl);
                    if (_vr) UnityEngine.Object.Destroy(_vr);
                    _l = l; _r = r;
                    bool useFlip = SukunaFlameFx.Mat != null;
                    if (BlueFists) { _ps[0]=SheetFist(l,"blue",0.55f,6f); _ps[1]=SheetFist(l,"portal",0.8f,3f);
                                     // _shown is set to true because new systems start emitting.
                                     // The early return skips the toggle this frame, so a false On
                                     // switches them off on the next frame.
                                     _ps[2]=SheetFist(r,"blue",0.55f,6f); _ps[3]=SheetFist(r,"portal",0.8f,3f); _shown=true; return; }
                    else if (useFlip) { _ps[0]=FlipFlame(l,false); _ps[1]=FlipFlame(l,true); _ps[2]=FlipFlame(r,false); _ps[3]=FlipFlame(r,true); _shown=true; return; }
                    else { _vl = VanillaFlame(l); _vr = VanillaFlame(r);
                           // A hand gets a procedural flame only when its vanilla copy came back
                           // null.
                           _ps[0] = _vl ? null : Make(l,false); _ps[2] = _vr ? null : Make(r,false);
                           _ps[1] = null; _ps[3] = null; _shown = true; }
                }
            }
            // Syncs only after bones have been found and only on a change. Particle effects stop
            // emitting and let live particles finish, while vanilla copies are switched off at
            // once.
            if (_l && on != _shown)
            {
                _shown = on;
                foreach (var p in _ps) if (p) { var em = p.emission; em.enabled = on; }
                if (_vl) _vl.SetActive(on);
                if (_vr) _vr.SetActive(on);
            }
        }

        /// <summary>
        /// The effects are parented to the bones, not to this object, so they are destroyed
        /// explicitly here.
        /// </summary>
        void OnDestroy()
        {
            foreach (var p in _ps) if (p) UnityEngine.Object.Destroy(p.gameObject);
            if (_vl) UnityEngine.Object.Destroy(_vl);
            if (_vr) UnityEngine.Object.Destroy(_vr);
        }
    }
}
