/*
 * Adds a Mahoraga boss: a console command that edits its config values, a prefab built by cloning
 * the Player prefab into a plain Humanoid, a behaviour component, and a damage hook. MahoragaBoss
 * runs its AI only on the network owner: it chases the nearest player and teleports back when too
 * far or stuck. It also swings or slams with a telegraph circle, and a timed queue applies the
 * damage when the wind-up ends. Incoming hits pass through a Harmony prefix on
 * Character.RPC_Damage into OnHit, which caps each hit and scales it by a per-type adaptation
 * level. That level decays in Update on every client.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
using JujutsuValheim.Core;
using JujutsuValheim.Fingers;
using JujutsuValheim.Networking;
using JujutsuValheim.UI;
using JujutsuValheim.VFX;

namespace JujutsuValheim.Sukuna
{
    /// <summary>Debug console command: tune Mahoraga at runtime, no recompile.</summary>
    public class MahoCommand : ConsoleCommand
    {
        public override string Name => "jjk_maho";
        public override string Help =>
            "Jujutsu Valheim: tune Mahoraga, jjk_maho headyaw|headpitch|headroll N (live), jjk_maho yaw N (body, needs respawn)";

        internal static void ShowValues()
        {
            Console.instance?.Print(string.Format("[JJK] Mahoraga headyaw={0} headpitch={1} headroll={2} yaw={3}",
                SukunaConfig.MahoHeadYaw.Value, SukunaConfig.MahoHeadPitch.Value,
                SukunaConfig.MahoHeadRoll.Value, SukunaConfig.MahoYaw.Value));
        }
        public override void Run(string[] args)
        {
            void Show()
            {
                Console.instance?.Print(string.Format("[JJK] Mahoraga headyaw={0} headpitch={1} headroll={2} yaw={3}",
                    SukunaConfig.MahoHeadYaw.Value, SukunaConfig.MahoHeadPitch.Value,
                    SukunaConfig.MahoHeadRoll.Value, SukunaConfig.MahoYaw.Value));
            }
            // A missing or unparsable value only prints the current settings. Parsing uses the
            // invariant culture, so "1.5" is read the same on any locale.
            if (args == null || args.Length < 2 ||
                !float.TryParse(args[1], System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out float v)) { Show(); return; }
            switch (args[0])
            {
                case "headyaw": SukunaConfig.MahoHeadYaw.Value = v; break;
                case "headpitch": SukunaConfig.MahoHeadPitch.Value = v; break;
                case "headroll": SukunaConfig.MahoHeadRoll.Value = v; break;
                case "yaw": SukunaConfig.MahoYaw.Value = v; break;   // body: next Mahoraga
                // Any value above 0.5 counts as on, so "1" selects the model's own animations and
                // "0" the vanilla retarget.
                case "anim":
                    // jjk_maho anim 1 = own model (new mesh + adapted clips)
                    // jjk_maho anim 0 = vanilla animations (new mesh + old retarget)
                    SukunaConfig.MahoOwnAnim.Value = v > 0.5f;
                    Console.instance?.Print("[JJK] Mahoraga animations: " + (v > 0.5f ? "model (own)" : "vanilla retarget")
                        + " - applies to the next Mahoraga");
                    break;
                // Unknown keys change nothing and only print the current values.
                default: Show(); return;
            }
            Show();
        }
    }

    /// <summary>Registers the Mahoraga boss prefab, cloned from the Player prefab.</summary>
    public static class MahoragaNpc
    {
        public const string PrefabName = "JJK_Mahoraga";

        public static void Init()
        {
            // Create unsubscribes itself on its first call, so the prefab is built once.
            PrefabManager.OnVanillaPrefabsAvailable += Create;
        }

        private static void Create()
        {
            PrefabManager.OnVanillaPrefabsAvailable -= Create;
            GameObject player = PrefabManager.Cache.GetPrefab<GameObject>("Player");
            if (!player) { Log.Warn("Mahoraga: Player prefab not found"); return; }
            try
            {
                GameObject go = PrefabManager.Instance.CreateClonedPrefab(PrefabName, player);
                // strip player-specific components
                foreach (Component c in go.GetComponents<Component>())
                {
                    // A null component yields an empty name and is kept; components are matched by
                    // type name.
                    string n = c ? c.GetType().Name : "";
                    if (n == "PlayerController" || n == "Talker" || n == "Skills")
                        UnityEngine.Object.DestroyImmediate(c);
                }
                // copy Player settings into Humanoid
                Player pl = go.GetComponent<Player>();
                var saved = new Dictionary<FieldInfo, object>();
                // Snapshots every writable instance field visible through Humanoid's type, read
                // from the Player instance. Static, readonly and const fields are skipped because
                // SetValue cannot or need not restore them.
                foreach (FieldInfo f in typeof(Humanoid).GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.FlattenHierarchy))
                {
                    if (f.IsStatic || f.IsInitOnly || f.IsLiteral) continue;
                    saved[f] = f.GetValue(pl);
                }
                // The values were read above, because the Player instance no longer exists after
                // this line.
                UnityEngine.Object.DestroyImmediate(pl);
                Humanoid hum = go.AddComponent<Humanoid>();
                foreach (KeyValuePair<FieldInfo, object> kv in saved)
                {
                    // Each field is set on its own, so one field that rejects its value does not
                    // stop the rest from being copied.
                    try { kv.Key.SetValue(hum, kv.Value); } catch { }
                }
                hum.m_name = L.T("魔虛羅");
                hum.m_health = SukunaConfig.MahoHealth.Value;
                hum.m_faction = Character.Faction.Boss;
                hum.m_boss = true;

                ZNetView nv = go.GetComponent<ZNetView>();
                // Turns off the network view's persistent and distant flags for every spawned
                // copy.
                if (nv) { nv.m_persistent = false; nv.m_distant = false; }

                go.AddComponent<BossModel>().Label = "Mahoraga";
                go.AddComponent<MahoragaBoss>();
                PrefabManager.Instance.AddPrefab(go);
                Log.Info("Mahoraga prefab registered (fields copied: " + saved.Count + ")");
            }
            catch (Exception e) { Log.Warn("Mahoraga prefab creation failed: " + e); }
        }
    }

    /// <summary>
    /// Mahoraga boss behavior: model attacks with telegraphs, leash back to the nearest player,
    /// per-hit damage cap and adaptation to the damage type it is hit with most.
    /// </summary>
    public class MahoragaBoss : MonoBehaviour
    {
        // unified visual scale (gameplay numbers unchanged): 1.35 -> 2.4
        public const float BodyScale = 2.4f;
        /// <summary>
        /// _born is the spawn time and drives the intro, rise-up and Strength. _baseRun and
        /// _baseSpeed are captured once so the speed scaling never compounds. _busyUntil and the
        /// two cooldowns gate the attacks.
        /// </summary>
        private Humanoid _hum; ZNetView _nv;
        private float _born, _enrage, _baseRun, _baseSpeed, _busyUntil, _cdSlam, _cdSwing;
        private float _nextHide;
        private bool _tried, _deadSaid;
        private GameObject _vis;
        /// <summary>
        /// -9 puts the swing pose window (wind + 0.75 = 1.35 s) in the past at spawn, so LateUpdate
        /// starts in the idle pose.
        /// </summary>
        private float _atkT0 = -9f, _atkWind = 0.6f;
        // leash / anti-stuck
        private Rigidbody _body;
        /// <summary>
        /// Chase sampling: _stuckSample is the next sample time, _stuckHold the accumulated stuck
        /// seconds, _leashAt the earliest next leash teleport.
        /// </summary>
        private float _stuckSample, _stuckHold, _leashAt;
        private Vector3 _stuckPos;
        // dynamic adaptation: damage per type decays back to normal
        private readonly float[] _adapt = new float[SukunaBoss.TypeCount];
        private int _lastType = -1;
        /// <summary>
        /// Pairs of due time and action, run by RunQueue on the owner once Time.time reaches the
        /// due time.
        /// </summary>
        private readonly List<KeyValuePair<float, Action>> _queue = new List<KeyValuePair<float, Action>>();

        private void OnEnable() { Live<MahoragaBoss>.Add(this); }
        private void OnDisable() { Live<MahoragaBoss>.Remove(this); }

        private bool Owner => _nv && _nv.IsValid() && _nv.IsOwner();
        public bool Dead => !_hum || _hum.IsDead();
        public float HpFrac => _hum ? Mathf.Clamp01(_hum.GetHealth() / Mathf.Max(1f, _hum.GetMaxHealth())) : 0f;
        /// <summary>
        /// Grows linearly from 1 with time since spawn plus enrage, capped at 2.5. For example,
        /// with DuelSeconds 120, MahoTimeGain 1 and no enrage, 60 s after spawn gives 1 + 60/120 =
        /// 1.5. The divisor never drops below 30 s.
        /// </summary>
        public float Strength => Mathf.Min(2.5f, 1f + (Time.time - _born) / Mathf.Max(30f, SukunaConfig.DuelSeconds.Value)
                                                  * SukunaConfig.MahoTimeGain.Value + _enrage);

        /// <summary>Enrage from events: Blind phase, Domain pressure.</summary>
        public void AddEnrage(float v) { _enrage = Mathf.Min(1.5f, _enrage + v); }

        public string StatusText()
        {
            string adapt = "";
            // Adaptation is shown only for the last dominant damage type, and only above 25 %.
            if (_lastType >= 0 && _adapt[_lastType] > 0.25f)
                adapt = L.F(" 適應{0}{1}%", SukunaBoss.TypeNameOf(_lastType), Mathf.RoundToInt(_adapt[_lastType] * 100f));
            return L.F("魔虛羅 {0}%　強化 ×{1:0.0}{2}", Mathf.RoundToInt(HpFrac * 100f), Strength, adapt);
        }

        private void Awake()
        {
            _born = Time.time;
            _hum = GetComponent<Humanoid>();
            _body = GetComponent<Rigidbody>();
            _nv = GetComponent<ZNetView>();
        }

        private void Start()
        {
            // Build runs after 0.6 s; Update also calls it after 0.8 s if it has not run yet, and
            // _tried keeps it to one attempt.
            Invoke(nameof(Build), 0.6f);
            OverheadBar.Attach(gameObject, L.T("魔虛羅"), new Color(1f, 0.78f, 0.28f), 5.4f,
                () => { return HpFrac; }, () => { return string.Format("×{0:0.0}", Strength); },
                () => { return !Dead; });
            // Only a local player within 160 m sees the spawn callout.
            Player nearby = Player.m_localPlayer;
            if (nearby && Vector3.Distance(nearby.transform.position, transform.position) < 160f)
                JJKHud.Callout(L.T("魔虛羅"), new Color(1f, 0.78f, 0.28f), 2.4f);
        }

        /// <summary>Fallback static Mahoraga model when no rigged model is active. Visual only.</summary>
        private void Build()
        {
            if (_tried) return;
            _tried = true;
            BossModel bm = GetComponent<BossModel>();
            if (bm && bm.Ok) { Log.Info("Mahoraga: rigged model active"); return; }
            // fallback: static mesh
            try
            {
                // With no graphics device there is nothing to render, so no mesh is built.
                if (SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null) return;
                GameObject proto = MahoragaVisual.Proto();
                if (!proto) { Log.Info("Mahoraga: no model, using vanilla look"); return; }
                _vis = UnityEngine.Object.Instantiate(proto);
                _vis.SetActive(true);
                _vis.transform.SetParent(transform, false);
                // Scales the prototype to the boss model's target height; for example, a target of
                // 6 and a prototype height of 3 give a scale of 2.
                float s = BossModel.TargetHeight / Mathf.Max(0.01f, MahoragaVisual.ProtoHeight);
                _vis.transform.localScale = Vector3.one * s;
                _vis.transform.localPosition = Vector3.zero;
                _vis.transform.localRotation = Quaternion.identity;
                // Children take the boss's layer so the mesh is treated like the rest of the body.
                foreach (Transform t in _vis.GetComponentsInChildren<Transform>(true))
                    t.gameObject.layer = gameObject.layer;
                // pale metal tint
                foreach (Renderer r in _vis.GetComponentsInChildren<Renderer>())
                    foreach (Material m in r.materials)
                        if (m.HasProperty("_Color")) m.SetColor("_Color", new Color(0.62f, 0.58f, 0.62f));
                HideVanilla();
                Log.Info("Mahoraga model built");
            }
            catch (Exception e) { Log.Warn("Mahoraga model failed: " + e.Message); }
        }

        private void HideVanilla()
        {
            // Disables every renderer that is not part of the fallback mesh, except particle,
            // trail and line renderers, so effects stay visible. Update repeats this every 0.5 s,
            // which hides renderers that become enabled later.
            foreach (Renderer r in GetComponentsInChildren<Renderer>(true))
                if (!_vis || !r.transform.IsChildOf(_vis.transform))
                    if (!(r is ParticleSystemRenderer) && !(r is TrailRenderer) && !(r is LineRenderer))
                        r.enabled = false;
        }

        private void After(float delay, Action a) { _queue.Add(new KeyValuePair<float, Action>(Time.time + delay, a)); }

        private void RunQueue()
        {
            // Walks backwards so RemoveAt does not skip entries. Actions queued during the pass
            // are appended past the index and wait for a later frame. Each action is removed
            // before it runs, so one that throws is not retried.
            for (int i = _queue.Count - 1; i >= 0; i--)
            {
                if (Time.time < _queue[i].Key) continue;
                Action a = _queue[i].Value;
                _queue.RemoveAt(i);
                try { a(); } catch (Exception e) { Log.Warn("Mahoraga action failed: " + e.Message); }
            }
        }

        private Player NearestPlayer(out float dist)
        {
            Player best = null; dist = float.MaxValue;
            // Players beyond 140 m are ignored; with none in range it returns null and dist stays
            // float.MaxValue.
            foreach (Player p in Player.GetAllPlayers())
            {
                if (!p || p.IsDead()) continue;
                float d = Vector3.Distance(p.transform.position, transform.position);
                if (d < dist && d < 140f) { dist = d; best = p; }
            }
            return best;
        }

        private void Update()
        {
            if (!_hum || !_nv || !_nv.IsValid()) return;
            if (_hum.IsDead())
            {
                // The banner is shown once per death, and only to a local player within 160 m.
                if (!_deadSaid)
                {
                    _deadSaid = true;
                    Player p = Player.m_localPlayer;
                    if (p && Vector3.Distance(p.transform.position, transform.position) < 160f)
                        JJKHud.Banner(L.T("魔虛羅"), L.T("被祓除了"), new Color(1f, 0.78f, 0.28f), 3f);
                }
                return;
            }
            // Backup call to Build in case the delayed Invoke did not run.
            if (!_tried && Time.time - _born > 0.8f) Build();
            if (_vis && Time.time > _nextHide) { _nextHide = Time.time + 0.5f; HideVanilla(); }
            // adaptation decays to zero: repeated abuse of one element stops paying off
            for (int i = 0; i < _adapt.Length; i++) _adapt[i] = Mathf.Max(0f, _adapt[i] - Time.deltaTime * 0.004f);
            // Everything below drives movement and attacks and runs only on the network owner.
            if (!Owner) return;
            RunQueue();
            // Movement speed grows a quarter as fast as Strength: at strength 2, mv = 1.25 and
            // both speeds are 125 % of their base.
            if (_baseRun <= 0f) { _baseRun = _hum.m_runSpeed; _baseSpeed = _hum.m_speed; }
            float st = Strength;
            float mv = 1f + 0.25f * (st - 1f);
            _hum.m_runSpeed = _baseRun * mv;
            _hum.m_speed = _baseSpeed * mv;

            Player target = NearestPlayer(out float dist);

            // rise out of the ground for the first seconds (model comes up from below)
            BossModel bm = GetComponent<BossModel>();
            // Sinks the model 2.2 m below ground at spawn and eases it up to 0 over 1.8 s.
            if (bm) bm.SinkY = Mathf.Lerp(2.2f, 0f,
                Mathf.SmoothStep(0f, 1f, (Time.time - _born) / 1.8f));
            // intro: standing still, facing the player
            if (Time.time < _born + 2f)
            {
                _hum.SetMoveDir(Vector3.zero);
                if (target)
                {
                    Vector3 f = target.transform.position - transform.position; f.y = 0f;
                    if (f.sqrMagnitude > 0.01f) _hum.SetLookDir(f.normalized, 0f);
                }
                return;
            }

            if (target == null)
            {
                _hum.SetMoveDir(Vector3.zero);
                return;
            }
            Vector3 toT = target.transform.position - transform.position; toT.y = 0f;
            if (toT.sqrMagnitude > 0.01f)
            {
                _hum.SetLookDir(toT.normalized, 0f);
                // big body: turn visibly faster so the attacks stay aimed at the player
                transform.rotation = Quaternion.Slerp(transform.rotation,
                    Quaternion.LookRotation(toT.normalized), 1f - Mathf.Exp(-10f * Time.deltaTime));
            }
            // leash: recall near the player only when really far
            if (dist > 70f && Time.time > _leashAt)
            {
                _leashAt = Time.time + 3f;
                Vector3 back = CityArena.Clear(target.transform.position - toT.normalized * 12f);
                if (_body) { _body.position = back; _body.linearVelocity = Vector3.zero; }
                transform.position = back;
                Log.Info("Mahoraga: too far from player, teleported near");
                return;
            }
            // While an attack plays out the boss stands still and picks no new action.
            if (Time.time < _busyUntil) { _hum.SetMoveDir(Vector3.zero); return; }
            // Slam takes priority inside its 2.5–7 m band; otherwise a swing fires within 4.5 m
            // once its cooldown ends.
            if (Time.time > _cdSlam && dist > 2.5f && dist < 7f) { Slam(target, st); return; }
            if (Time.time > _cdSwing && dist < 4.5f) { Swing(st); return; }
            // chase
            if (dist > 2.6f)
            {
                _hum.SetMoveDir(toT.normalized); _hum.SetRun(true);
                // stuck? (building/cliff between them) -> recall near the player
                if (CityArena.Built && dist > 8f)
                {
                    // Samples every 0.5 s. Moving less than 0.4 m (0.16 squared) adds 0.5 to the
                    // stuck time, and any real movement resets it. Three stuck samples in a row
                    // (1.5 s) reach the 1.3 threshold and teleport the boss 6 m from the player.
                    if (Time.time > _stuckSample)
                    {
                        _stuckSample = Time.time + 0.5f;
                        _stuckHold = (transform.position - _stuckPos).sqrMagnitude < 0.16f ? _stuckHold + 0.5f : 0f;
                        _stuckPos = transform.position;
                    }
                    if (_stuckHold >= 1.3f)
                    {
                        _stuckHold = 0f;
                        Vector3 back = CityArena.Clear(target.transform.position - toT.normalized * 6f);
                        if (_body) { _body.position = back; _body.linearVelocity = Vector3.zero; }
                        transform.position = back;
                        return;
                    }
                }
            }
            else _hum.SetMoveDir(Vector3.zero);
        }

        private void Swing(float st)
        {
            Log.Info("Mahoraga swing x" + Strength.ToString("0.0"));
            // Higher strength shortens the wind-up and cooldown: strength 1 gives a 0.65 s wind-up
            // and a 1.2 s cooldown, strength 2.5 gives about 0.41 s and 0.48 s.
            float wind = 0.65f / Mathf.Sqrt(st);
            _cdSwing = Time.time + 1.2f / st;
            _busyUntil = Time.time + wind + 0.55f;
            _hum.SetMoveDir(Vector3.zero);
            _atkT0 = Time.time; _atkWind = wind; // visual swing, timed to the hit
            TryAnimate();
            Vector3 pos = transform.position + transform.forward * 2.5f;
            TechniqueNetwork.BroadcastVfx(VfxKind.TeleCircle, pos, 3.2f, wind);
            // The impact point is recomputed from the boss's pose when the wind-up ends, and
            // distance is measured on the ground plane. Rolling players take no damage.
            After(wind, () =>
            {
                Vector3 p = transform.position + transform.forward * 2.5f;
                TechniqueNetwork.BroadcastVfx(VfxKind.MahoSlam, p, 4f, 0.6f);
                foreach (Player t in Player.GetAllPlayers())
                {
                    if (!t || t.IsDead()) continue;
                    if (Vector3.Distance(Flat(t.transform.position), Flat(p)) < 3.6f && !SukunaBoss.Rolling(t))
                        Hurt(t, SukunaConfig.MahoMelee.Value);
                }
            });
        }

        private void Slam(Player t, float st)
        {
            Log.Info("Mahoraga slam x" + Strength.ToString("0.0"));
            // Strength 1 gives a 1.3 s wind-up and a 12 s cooldown. The target point is fixed at
            // the player's position when the slam starts, so a player can leave the 5 m circle
            // before it lands.
            float wind = 1.3f / Mathf.Sqrt(st);
            _cdSlam = Time.time + 12f / st;
            _busyUntil = Time.time + wind + 0.8f;
            _hum.SetMoveDir(Vector3.zero);
            _atkT0 = Time.time; _atkWind = wind; // visual windup, timed to the landing
            TryAnimate();
            Vector3 pos = t.transform.position; pos.y = GroundUtil.Height(pos) + 0.3f;
            TechniqueNetwork.BroadcastVfx(VfxKind.TeleCircle, pos, 5f, wind);
            After(wind, () =>
            {
                TechniqueNetwork.BroadcastVfx(VfxKind.MahoSlam, pos, 5f, 0.8f, true);
                foreach (Player p in Player.GetAllPlayers())
                {
                    if (!p || p.IsDead()) continue;
                    if (Vector3.Distance(Flat(p.transform.position), Flat(pos)) < 5f && !SukunaBoss.Rolling(p))
                        Hurt(p, SukunaConfig.MahoSlamPct.Value);
                }
            });
        }

        private static Vector3 Flat(Vector3 v) { v.y = 0f; return v; }

        private void TryAnimate()
        {
            BossModel bm = GetComponent<BossModel>();
            // A working rigged model plays its own attack clip; otherwise the Humanoid's vanilla
            // attack is tried, and its errors are ignored.
            if (bm && bm.Ok) { bm.PlayClip("ATTACK"); return; } // model's own swing, one path
            try { _hum.StartAttack(null, false); } catch { } // vanilla retargeted swing
        }

        /// <summary>Model-native pose by name.</summary>
        private void Pose(string n, float hold)
        {
            BossModel bm = GetComponent<BossModel>();
            if (bm) bm.PlayPose(n, hold);
        }

        private void Hurt(Player p, float frac)
        {
            if (!p || p.IsDead()) return;
            // damage scales with current strength so Mahoraga stays a threat
            float dmg = (1f + 0.35f * (Strength - 1f)) * FingerWorld.DiffDmg;
            float maxHp = p.GetMaxHealth();
            float cap = maxHp * SukunaConfig.PlayerHitCap.Value;   // no one-shots, by design
            float total = Mathf.Min(frac * dmg * maxHp, cap);
            // raise the raw hit by the body armor so the damage after armor stays close to total
            float armor = 0f;
            try { armor = p.GetBodyArmor(); } catch { }
            // Armor of 1 or less passes total through. Otherwise, with armor 20, a total of 10
            // becomes 2√200 ≈ 28.3 and a total of 30 becomes 50.
            float rawDamage = armor <= 1f ? total : (total <= armor ? 2f * Mathf.Sqrt(armor * total) : total + armor);
            HitData hd = new HitData();
            hd.m_damage.m_blunt = rawDamage;
            hd.m_point = p.GetCenterPoint();
            hd.m_dir = (p.transform.position - transform.position).normalized;
            hd.m_pushForce = 30f;
            // No stagger, a push of 30, and the hit can be blocked.
            hd.m_staggerMultiplier = 0f;
            hd.m_blockable = true;
            hd.SetAttacker(_hum);
            Npc.BossKeepDurability.Mark(p);
            p.Damage(hd);
            TechniqueNetwork.BroadcastVfx(VfxKind.Hit, p.transform.position + Vector3.up, 1f, 0f);
        }
        /// <summary>Called by the damage patch with the incoming hit.</summary>
        public void OnHit(HitData hit)
        {
            // Hits of about zero damage neither change the hit nor feed adaptation.
            float inDmg = hit.GetTotalDamage();
            if (inDmg <= 0.01f) return;
            // per-hit cap + dynamic adaptation: repeating one element makes it weaker
            float maxHp = _hum.GetMaxHealth();
            float cap = maxHp * SukunaConfig.MahoHitCap.Value;
            // For example, 10000 max health and a MahoHitCap of 0.05 give a cap of 500, so an 800
            // hit is scaled by 0.625.
            if (inDmg > cap) { HitScale.Scale(hit, cap / inDmg); inDmg = cap; }
            float[] dmgs = {
                hit.m_damage.m_damage, hit.m_damage.m_blunt, hit.m_damage.m_slash,
                hit.m_damage.m_pierce, hit.m_damage.m_chop, hit.m_damage.m_pickaxe,
                hit.m_damage.m_fire, hit.m_damage.m_frost, hit.m_damage.m_lightning,
                hit.m_damage.m_poison, hit.m_damage.m_spirit };
            int dom = 0;
            // The dominant type is the largest damage component; on a tie the earlier entry wins.
            // The cap scales all components equally, so the cap does not change which one
            // dominates.
            for (int i = 1; i < dmgs.Length; i++) if (dmgs[i] > dmgs[dom]) dom = i;
            // Full adaptation cuts the hit to 40 %: adapt 0.5 gives 0.7 and adapt 1 gives 0.4.
            HitScale.Scale(hit, Mathf.Clamp(1f - 0.6f * _adapt[dom], 0.4f, 1f));
            // The capped damage, measured before adaptation, raises the level. For example, 500
            // damage against 10000 max health with a MahoAdapt of 0.2 adds 0.25.
            _adapt[dom] = Mathf.Clamp01(_adapt[dom] + inDmg / Mathf.Max(1f, maxHp * SukunaConfig.MahoAdapt.Value));
            _lastType = dom;
        }

        private void LateUpdate()
        {
            // Reapplies BodyScale every frame the scale differs from it.
            if ((transform.localScale - Vector3.one * BodyScale).sqrMagnitude > 0.0001f)
                transform.localScale = Vector3.one * BodyScale;
            if (!_vis) return;
            // walk bob: the static mesh slides unless we animate it
            float t = Time.time;
            Vector3 bob = Vector3.zero;
            Quaternion tilt = Quaternion.identity;
            // Moving faster than 1 m/s gives a stepping bob and side roll; otherwise a slow
            // breathing bob.
            if (_hum && _hum.GetVelocity().sqrMagnitude > 1f)
            {
                bob.y = Mathf.Abs(Mathf.Sin(t * 5f)) * 0.1f;
                tilt = Quaternion.Euler(3f, 0f, Mathf.Sin(t * 5f) * 3f);
            }
            else
                bob.y = Mathf.Sin(t * 1.5f) * 0.03f;
            // visual swing synced to the hit (wind-up -> snap -> release)
            float age = t - _atkT0;
            // The pose runs for wind + 0.75 s. It coils to -14° during the wind-up, snaps to 34°
            // over 0.22 s with a quadratic ease-in that lands on the damage tick, then recovers to
            // 0 over 0.53 s.
            if (age >= 0f && age < _atkWind + 0.75f)
            {
                float pitch;
                if (age < _atkWind)
                    pitch = -14f * Mathf.SmoothStep(0f, 1f, age / _atkWind);               // coil
                else if (age < _atkWind + 0.22f)
                {
                    float u = (age - _atkWind) / 0.22f; float e = u * u;
                    pitch = Mathf.Lerp(-14f, 34f, e);                                      // fast down-snap
                }
                else
                    pitch = Mathf.Lerp(34f, 0f, Mathf.SmoothStep(0f, 1f, (age - _atkWind - 0.22f) / 0.53f)); // recover
                tilt = Quaternion.Euler(pitch, 0f, 0f);
            }
            _vis.transform.localPosition = bob;
            _vis.transform.localRotation = tilt;
        }
        /// <summary>
        /// The fallback mesh is destroyed along with the boss.
        /// </summary>
        private void OnDestroy() { if (_vis) Destroy(_vis); }
        /// <summary>Remove all live Mahoragas (console boss kill), claiming ownership where needed.</summary>
        public static void DismissAll()
        {
            foreach (MahoragaBoss b in Live<MahoragaBoss>.Snapshot())
            {
                if (!b) continue;
                ZNetView nv = b.GetComponent<ZNetView>();
                if (!nv || !nv.IsValid()) continue;
                // Ownership is claimed first because ZNetScene.Destroy is meant for the owner.
                if (!nv.IsOwner()) nv.ClaimOwnership();      // only the owner may Destroy
                if (ZNetScene.instance) ZNetScene.instance.Destroy(b.gameObject);
            }
        }
        /// <summary>The live Mahoraga (locally known by Live registry), or null.</summary>
        public static MahoragaBoss Alive()
        {
            foreach (MahoragaBoss b in Live<MahoragaBoss>.Snapshot())
                if (b && !b.Dead) return b;
            return null;
        }
    }

    /// <summary>Incoming damage on Mahoraga: apply its hit cap and adaptation.</summary>
    [HarmonyPatch(typeof(Character), "RPC_Damage")]
    internal static class MahoragaDamagePatch
    {
        /// <summary>
        /// As a Harmony prefix this runs before the game's RPC_Damage, so OnHit's scaling of the
        /// HitData changes the damage that is applied.
        /// </summary>
        private static void Prefix(Character __instance, HitData hit)
        {
            if (!__instance || hit == null) return;
            MahoragaBoss m = __instance.GetComponent<MahoragaBoss>();
            if (m) m.OnHit(hit);
        }
    }
}
