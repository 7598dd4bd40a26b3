/*
 * Runs a networked Valheim boss fight. The peer that owns the ZNetView drives the AI from Update,
 * and every peer draws the boss bar and plays callouts and voice lines sent by RPC and shared ZDO
 * values. Techniques set cooldowns and busy windows and schedule their delayed effects through a
 * time-keyed action queue, and during a duel with the rival that queue is sped up. Damage dealt
 * goes through Hurt, which scales, caps and armor-adjusts each hit. Damage taken is reshaped in
 * OnHit by a per-hit cap, the rival's health floor and, once Mahoraga mode is on, per-type
 * adaptation. A fight can idle out into a full reset, and death drops rewards scaled by finger
 * strength and by a grade built from player deaths and fight time.
 */
using System;
using System.Collections.Generic;
using JujutsuValheim.Configuration;
using JujutsuValheim.Core;
using JujutsuValheim.Fingers;
using JujutsuValheim.Networking;
using JujutsuValheim.UI;
using JujutsuValheim.VFX;
using UnityEngine;

namespace JujutsuValheim.Sukuna
{
    public class SukunaBoss : MonoBehaviour
    {
        /// <summary>
        /// LateUpdate enforces this uniform scale every frame, so anything else that changes the
        /// scale is undone before rendering.
        /// </summary>
        public const float BodyScale = 1.32f;
        private Humanoid _hum;
        private Rigidbody _body;
        private ZNetView _nv;
        /// <summary>
        /// All are Time.time stamps. _busyUntil blocks movement and new choices, _nextDecision
        /// spaces choices apart, and _nextRoll sets when _skillOk is re-rolled.
        /// </summary>
        private float _fightAt, _busyUntil, _nextDecision, _nextRoll;
        /// <summary>
        /// These are captured once, on the first FightTick while _baseRun is still 0. Rage then
        /// multiplies the original speeds instead of compounding, and EndFight restores them.
        /// </summary>
        private float _baseRun, _baseSpeed;
        /// <summary>
        /// Each is the time at which that technique may run again. Zero means it is ready now,
        /// which is why EndFight zeroes them all.
        /// </summary>
        private float _cdShadow, _cdDismantle, _cdFire, _cdWorld;
        /// <summary>
        /// _deadSaid limits the death banner and line to one run per peer. _idle means the fight
        /// has ended and the boss is waiting for a player to return near home.
        /// </summary>
        private bool _skillOk, _started, _deadSaid, _idle;
        /// <summary>
        /// Records when Awake ran. It delays the boss bar by 4 s and decides which copy survives in
        /// DedupeSukuna.
        /// </summary>
        private float _awakeT;
        /// <summary>
        /// Seconds spent in a fight with no living player in range. FightTick ends the fight once
        /// this passes 30.
        /// </summary>
        private float _noTarget;
        /// <summary>
        /// Set from the spawn position in Start and from RelocateToArena. EndFight teleports back
        /// here, and IdleTick measures its wake-up radius from here.
        /// </summary>
        private Vector3 _home;
        /// <summary>
        /// Sets the player search range outside the city arena. Scaled by 1.1 (77 m) it is the
        /// dead-player check, and by 0.45 (31.5 m) it is the idle wake radius.
        /// </summary>
        private const float ArenaRadius = 70f;
        /// <summary>
        /// Pending actions as (due time, action). They run only from RunQueue inside FightTick.
        /// EndFight clears them, and so does leaving monster mode, so cancelled techniques deal no
        /// late damage.
        /// </summary>
        private readonly List<KeyValuePair<float, Action>> _queue = new List<KeyValuePair<float, Action>>();
        /// <summary>
        /// Last Time.time each player was seen rolling, written by TrackDodges and read by Dodged.
        /// Entries are only ever overwritten.
        /// </summary>
        private readonly Dictionary<Player, float> _lastDodge = new Dictionary<Player, float>();
        /// <summary>
        /// Earliest time Speak may send another line. Callers that must be heard set it to 0 first.
        /// </summary>
        private float _nextSay;
        /// <summary>
        /// The reflected InDodge lookup is cached once for all instances. _inDodgeTried stops a
        /// repeated lookup even when the method was not found.
        /// </summary>
        private static System.Reflection.MethodInfo _inDodge;
        private static bool _inDodgeTried;

        /// <summary>
        /// The phase seen on the previous PhaseTransitions call. Only a rise above it requests the
        /// domain or Reverse.
        /// </summary>
        private int _lastPhase;
        /// <summary>
        /// The _want flags are set by PhaseTransitions and consumed in FightTick. The _done flags
        /// keep the phase-driven domain and Reverse to one use each until EndFight clears them.
        /// </summary>
        private bool _wantDomain, _wantReverse, _domainDone, _reverseDone;
        /// <summary>
        /// Counts the solo-fight domains added at 60% and 30% health, so it stays between 0 and 2.
        /// </summary>
        private int _soloDomains;
        /// <summary>
        /// Cooldown deadlines for Nue and Blood. These techniques are only chosen from phase 1 on.
        /// </summary>
        private float _cdNue, _cdBlood;

        /// <summary>
        /// Must equal the length of TypeNames and of the value array built in DominantType. Index i
        /// in all three refers to the same damage component, from m_damage to m_spirit.
        /// </summary>
        public const int TypeCount = 11;
        private static readonly string[] TypeNames = new string[]
            { "普通", "鈍擊", "斬擊", "穿刺", "伐木", "採礦", "火焰", "冰霜", "雷擊", "毒", "咒力" };
        /// <summary>
        /// Adaptation per damage type, from 0 to 1. OnHit raises it, WheelTick decays it, and
        /// WheelReset cuts it to 35%.
        /// </summary>
        private readonly float[] _adapt = new float[TypeCount];
        /// <summary>
        /// Per-type callout latch. It is set when adaptation first reaches 0.5 and cleared once
        /// adaptation falls below 0.3, so the callout can repeat after decay.
        /// </summary>
        private readonly bool[] _announced = new bool[TypeCount];
        private bool _mahoOn;
        /// <summary>
        /// Latched true once WheelProgress reaches 1. In phase 2 it is the only gate for the World
        /// Cut, which clears it through WheelReset.
        /// </summary>
        private bool _wheelReady;
        /// <summary>
        /// Passive wheel build from 0 to 1. It rises at WheelPassive per second while Mahoraga mode
        /// is on.
        /// </summary>
        private float _passive;
        /// <summary>
        /// Throttles: the ZDO wheel sync runs every 0.25 s and the OnHit log every 1.5 s.
        /// </summary>
        private float _nextSync, _nextHitLog;
        private float _nextGojoTxt;
        private string _gojoTxt = "";
        private float _cdCleave;
        /// <summary>
        /// True while the previous FightTick was spent in MonsterMode. The first tick back clears
        /// the queue and pauses 1.2 s before normal decisions resume.
        /// </summary>
        private bool _wasMonsterMode;
        /// <summary>
        /// MonsterMode strikes at most every 0.35 s, and its flash effect plays at most every 0.8
        /// s.
        /// </summary>
        private float _nextStrike, _nextFlash;
        /// <summary>
        /// The speed last given to the animators, starting at 1. SetAnimSpeed returns early when
        /// asked for the same value.
        /// </summary>
        private float _animSet = 1f;
        /// <summary>
        /// _assist is the helper spawned or adopted by SummonGojo when all fingers are in.
        /// _duelRival is refreshed each FightTick as the first fighting GojoBoss within 120 m, or
        /// null.
        /// </summary>
        private JujutsuValheim.Npc.GojoBoss _assist;
        private JujutsuValheim.Npc.GojoBoss _duelRival;
        private bool _duel;
        /// <summary>
        /// Animators are gathered on the first real speed change and reused after that.
        /// </summary>
        private Animator[] _anims;
        /// <summary>
        /// Running total of damage the rival got through GojoBudget. It is reset when strength is
        /// applied and when the fight ends.
        /// </summary>
        private float _gojoDealt;
        /// <summary>
        /// Time at which the rival is finished off, 15 s after the finishing World Cut. Zero means
        /// no finisher is pending.
        /// </summary>
        private float _finisherAt;
        /// <summary>
        /// Independent throttles for duel effects: hit flashes, clashes, rifts and beam exchanges.
        /// </summary>
        private float _nextHitFx, _nextClash, _nextRift, _nextBeams;
        /// <summary>
        /// The Mahoraga this boss spawned or adopted. OnHit prefers it when passing on enrage from
        /// player hits.
        /// </summary>
        private MahoragaBoss _maho;
        /// <summary>
        /// Keeps the GojoBudget limit log to one entry per 3 s.
        /// </summary>
        private float _nextLimitLog;
        /// <summary>
        /// Set by OnDied. It also hides the generic death banner in Update, because OnDied shows
        /// its own grade banner.
        /// </summary>
        private bool _rewarded;

        /// <summary>
        /// Registration in Live&lt;SukunaBoss&gt; is how DedupeSukuna finds other copies of this
        /// boss.
        /// </summary>
        private void OnEnable() { Live<SukunaBoss>.Add(this); }
        private void OnDisable() { Live<SukunaBoss>.Remove(this); }

        /// <summary>
        /// Only the owning peer runs the AI, deals damage and writes ZDO values. Other peers only
        /// read the ZDO for the bar and react to RPCs.
        /// </summary>
        private bool Owner { get { return _nv && _nv.IsValid() && _nv.IsOwner(); } }

        /// <summary>
        /// Returns health as a fraction from 0 to 1, and 1 when there is no Humanoid. Max health is
        /// floored at 1 before dividing, so a zero max cannot divide by zero. Example: 2500 / 10000
        /// gives 0.25.
        /// </summary>
        private float HpFrac { get {
            if (!_hum) return 1f;
            return Mathf.Clamp01(_hum.GetHealth() / Mathf.Max(1f, _hum.GetMaxHealth()));
        } }
        /// <summary>
        /// Phase 0, 1 or 2 from the two config thresholds, using strict greater-than. Example with
        /// thresholds of 0.66 and 0.33: HpFrac 0.5 gives phase 1, and exactly 0.33 already gives
        /// phase 2.
        /// </summary>
        private int Phase { get {
            if (HpFrac > SukunaConfig.Phase2At.Value) return 0;
            if (HpFrac > SukunaConfig.Phase3At.Value) return 1;
            return 2;
        } }
        /// <summary>
        /// Rage is 1 normally, 1.3 in phase 2, and doubled during a duel, so at most 2.6. Cooldowns
        /// and the decision interval are divided by it, and move speeds are multiplied by it.
        /// </summary>
        private float Rage { get { return (Phase >= 2 ? 1.3f : 1f) * DuelMul; } }

        private void Awake()
        {
            // Stamped in Awake rather than Start, so it is set before any other copy can compare
            // it in DedupeSukuna.
            _awakeT = Time.time;
            _hum = GetComponent<Humanoid>();
            _body = GetComponent<Rigidbody>();
            _nv = GetComponent<ZNetView>();
            // Both RPCs are registered only when the ZNetView already has a ZDO. Without one, Call
            // and Speak have no handler on this instance.
            if (_nv && _nv.GetZDO() != null)
            {
                _nv.Register<string>("JJK_SukunaCall", RPC_Call);
                _nv.Register<string, string, float>("JJK_SukunaSay", RPC_Say);
            }
        }

        private void Start()
        {
            // Gives a 4 s countdown before fighting. Update keeps pushing it forward until
            // PlayersReady passes.
            _fightAt = Time.time + 4f;
            _home = transform.position;
            Invoke("ApplyLook", 0.4f);
            // The hand aura is tied to the Fighting property, so it follows idle, start and death
            // states without extra calls.
            HandAura.Attach(gameObject, new Color(0.45f, 0.02f, 0.04f), () => Fighting, false);
            if (!GetComponent<WheelHalo>()) gameObject.AddComponent<WheelHalo>();
        }

        /// <summary>
        /// Does nothing when BossModel reports an active custom model. Otherwise only the owner
        /// sets equipment and colours on VisEquipment, while every peer schedules TintWhite twice.
        /// Exceptions are logged and the look is left partly applied.
        /// </summary>
        private void ApplyLook()
        {
            try
            {
                if (BossModel.Active(gameObject))
                {
                    Log.Info("Sukuna look: custom model active, skipping vanilla look");
                    return;
                }
                VisEquipment v = GetComponentInChildren<VisEquipment>(true);
                if (!v) return;
                if (Owner)
                {
                    // Sets model 1 and then model 0, the same step-away-then-back pattern that
                    // Force uses for item slots.
                    v.SetModel(1);
                    v.SetModel(0);
                    v.SetSkinColor(new Vector3(0.9f, 0.78f, 0.7f));
                    v.SetHairColor(new Vector3(1f, 0.55f, 0.65f));
                    Force(v.SetHairItem, H(JujutsuValheim.Npc.GojoLook.HairItem));
                    Force(v.SetBeardItem, 0);
                    Force(v.SetHelmetItem, 0);
                    Force(v.SetChestItem, H("JJK_GojoCoat"));
                    Force(v.SetLegItem, H("JJK_GojoPants"));
                    v.SetShoulderItem(1, 0, 1);
                    v.SetShoulderItem(0, 0, 1);
                }
                Invoke("TintWhite", 0.6f);
                Invoke("TintWhite", 2f);
                Log.Info("Sukuna look applied");
            }
            catch (Exception e) { Log.Warn("Sukuna look failed: " + e.Message); }
        }

        private void TintWhite()
        {
            // Every mesh or skinned-mesh renderer that has _Color is tinted near-white, except
            // those named body or whose names contain hair, beard, particle or breath. Unity's
            // materials property returns per-renderer instances, so shared materials are not
            // changed.
            foreach (Renderer r in GetComponentsInChildren<Renderer>(true))
            {
                string n = r.name.ToLowerInvariant();
                if (n == "body" || n.Contains("hair") || n.Contains("beard") || n.Contains("particle") || n.Contains("breath")) continue;
                if (!(r is SkinnedMeshRenderer) && !(r is MeshRenderer)) continue;
                foreach (Material m in r.materials)
                    if (m.HasProperty("_Color")) m.SetColor("_Color", new Color(0.97f, 0.97f, 0.97f));
            }
        }

        /// <summary>
        /// Always passes a different value first and then the wanted one: hash 0 sends 1 then 0,
        /// and hash 1 sends 2 then 1. The final call never repeats the setter's previous value.
        /// </summary>
        private static void Force(Action<int> set, int hash)
        {
            set(hash == 1 ? 2 : 1);
            set(hash);
        }

        private static int H(string name)
        {
            // Null or empty names give 0; other names give their GetStableHashCode.
            return string.IsNullOrEmpty(name) ? 0 : name.GetStableHashCode();
        }

        private void LateUpdate()
        {
            // Compares squared distance to the target scale with a small tolerance, so the
            // transform is written only when it has drifted.
            if ((transform.localScale - Vector3.one * BodyScale).sqrMagnitude > 0.0001f)
                transform.localScale = Vector3.one * BodyScale;
        }

        // --- comms ---
        private void Call(string text)
        {
            // Sent to everybody, including this peer. Each receiver then checks its own distance
            // in RPC_Call.
            if (_nv && _nv.IsValid()) _nv.InvokeRPC(ZNetView.Everybody, "JJK_SukunaCall", text);
        }
        private void RPC_Call(long sender, string text)
        {
            // Shown only to a local player within 140 m of the boss.
            Player me = Player.m_localPlayer;
            if (me && Vector3.Distance(me.transform.position, transform.position) < 140f)
                JJKHud.Callout(text, new Color(1f, 0.15f, 0.15f), 1.8f);
        }
        private void Speak(string category, float prob = 1f)
        {
            // Returns early when the netview is invalid, during the shared speech cooldown, or
            // when the random roll exceeds prob. Example: prob 0.25 speaks about one call in four.
            if (!_nv || !_nv.IsValid() || Time.time < _nextSay || UnityEngine.Random.value > prob) return;
            JujutsuValheim.Npc.BossLine l = JujutsuValheim.Npc.BossLines.Pick("sukuna_" + category);
            if (l == null) return;
            // The cooldown is set before sending, at 14 s or 25 s while duelling. Lines chosen
            // right after will be dropped unless the caller resets _nextSay.
            _nextSay = Time.time + (_duel ? 25f : 14f);
            // The line is picked once on the sending peer, so every receiver gets the same clip,
            // text and volume.
            _nv.InvokeRPC(ZNetView.Everybody, "JJK_SukunaSay", l.clip, l.text, l.vol);
        }
        private void RPC_Say(long sender, string clip, string text, float vol)
        {
            Player me = Player.m_localPlayer;
            // Receivers farther than 175 m ignore the line entirely.
            if (!me || Vector3.Distance(me.transform.position, transform.position) > 175f) return;
            JujutsuValheim.Audio.CombatMusic.DuckFor(3f);
            if (!string.IsNullOrEmpty(clip)) JujutsuValheim.VFX.AudioBank.PlayGlobal(clip, vol);
            if (!string.IsNullOrEmpty(text))
                JujutsuValheim.UI.JJKHud.Subtitle(L.T("宿儺"), text, Mathf.Max(2.5f, text.Length * 0.22f));
        }

        private void Update()
        {
            // Every later step needs the Humanoid and a live netview, so nothing runs without
            // them.
            if (!_hum || !_nv || !_nv.IsValid()) return;

            // Death handling runs on every peer, not just the owner. It returns before the bar or
            // any AI, so a dead boss stays silent after its one line.
            if (_hum.IsDead())
            {
                if (!_deadSaid)
                {
                    _deadSaid = true;
                    Player me = Player.m_localPlayer;
                    if (me && Vector3.Distance(me.transform.position, transform.position) < ArenaRadius)
                    {
                        // Shown only while OnDied has not run on this peer, because OnDied shows
                        // its own grade banner.
                        if (!_rewarded) JJKHud.Banner(L.T("宿儺"), L.T("倒下了"), new Color(1f, 0.3f, 0.3f), 3f);
                        JujutsuValheim.Npc.BossLine l = JujutsuValheim.Npc.BossLines.Pick("sukuna_death");
                        if (l != null)
                        {
                            if (!string.IsNullOrEmpty(l.clip)) JujutsuValheim.VFX.AudioBank.PlayGlobal(l.clip, l.vol);
                            if (!string.IsNullOrEmpty(l.text))
                                JJKHud.Subtitle(L.T("宿儺"), l.text, Mathf.Max(2.5f, l.text.Length * 0.22f));
                        }
                    }
                }
                return;
            }

            // Runs on every peer. The remaining steps are owner-only.
            ShowBar();
            if (!Owner) return;

            // Dodge tracking and duplicate removal run even while idle, so a second copy is
            // removed whether or not a fight is on.
            TrackDodges();
            DedupeSukuna();
            if (_idle) { IdleTick(); return; }

            // Before the first start, _fightAt is pushed 4 s ahead each frame. The countdown
            // therefore only starts once a player is in range and not teleporting.
            if (!_started && !PlayersReady())
            {
                _fightAt = Time.time + 4f;
                FaceNearest();
                return;
            }

            // A change to the finger debug override mid-fight re-applies strength. ApplyStrength
            // also refills health to the new maximum.
            if (_started && FingerWorld.DebugOverride != _appliedOverride) ApplyStrength();

            if (Time.time < _fightAt)
            {
                // The first frame of the countdown sets _started and applies strength. With all
                // fingers collected this moves _fightAt to 10 s and queues Mahoraga, and the
                // opening callout is sent.
                if (!_started)
                {
                    _started = true;
                    ApplyStrength();
                    Call(L.T("兩面宿儺"));
                    Speak("open", 1f);
                }
                // Until _fightAt the boss only turns toward players and lets the assist run the
                // opening.
                FaceNearest();
                OpeningTick();
                return;
            }

            FightTick();
        }

        private bool PlayersReady()
        {
            // Ready means some living player is in range and not teleporting. An exception from
            // IsTeleporting counts as not teleporting.
            Player p = Nearest(out float d);
            if (!p) return false;
            try { if (p.IsTeleporting()) return false; } catch { }
            return true;
        }

        private Player Nearest(out float dist)
        {
            // Returns null with dist at float.MaxValue when no living player is close enough.
            Player best = null; dist = float.MaxValue;
            foreach (Player p in Player.GetAllPlayers())
            {
                if (!p || p.IsDead()) continue;
                float d = Vector3.Distance(p.transform.position, transform.position);
                // The range is 800 m while the boss stands inside the city arena, and ArenaRadius
                // (70 m) elsewhere.
                if (d < dist && d < (CityArena.Contains(transform.position) ? 800f : ArenaRadius)) { dist = d; best = p; }
            }
            return best;
        }

        private void FaceNearest()
        {
            Player p = Nearest(out float _);
            if (!p) return;
            Vector3 look = p.transform.position - transform.position; look.y = 0f;
            // Only yaw is used, and a player standing on top of the boss leaves the look direction
            // unchanged.
            if (look.sqrMagnitude > 0.01f) _hum.SetLookDir(look.normalized, 0f);
        }

        /// <summary>
        /// The delay is divided by DuelMul, so in a duel 1.5 s becomes 0.75 s. Nested After calls
        /// count from the moment the outer action runs.
        /// </summary>
        private void After(float delay, Action a) { _queue.Add(new KeyValuePair<float, Action>(Time.time + delay / DuelMul, a)); }
        private void RunQueue()
        {
            // Walks backwards so RemoveAt does not skip entries. Actions queued from inside an
            // action land at higher indices, so they wait at least until the next frame even with
            // zero delay.
            for (int i = _queue.Count - 1; i >= 0; i--)
                if (Time.time >= _queue[i].Key)
                {
                    Action a = _queue[i].Value;
                    // Each action is removed before it runs, so one that throws is logged once and
                    // not retried.
                    _queue.RemoveAt(i);
                    try { a(); } catch (Exception e) { Log.Warn("Sukuna action failed: " + e.Message); }
                }
        }

        private void Teleport(Vector3 pos)
        {
            // The target first passes through CityArena.Clear. The Rigidbody position and velocity
            // are set along with the transform, so physics does not carry the old momentum.
            pos = CityArena.Clear(pos);
            if (_body) { _body.position = pos; _body.linearVelocity = Vector3.zero; }
            transform.position = pos;
        }

        private void FightTick()
        {
            // Set by ApplyStrength when all fingers are collected. It is handled on the first tick
            // after the countdown, with 1.8 s of busy time for the summon.
            if (_mahoPending)
            {
                _mahoPending = false;
                Call(L.T("布瑠部由良由良"));
                Pose("shadow", 1.2f);
                _busyUntil = Time.time + 1.8f;
                SummonMahoraga();
            }

            _duelRival = RivalGojo();
            // Duel state is rebuilt every tick from whether a fighting rival is within 120 m, and
            // DuelDirector reacts to the change.
            _duel = _duelRival != null;
            DuelDirector();
            // In a duel, busy time runs off at DuelMul speed, so a 2.6 s window ends after 1.3 s.
            if (DuelMul > 1f && _busyUntil > Time.time) _busyUntil -= Time.deltaTime * (DuelMul - 1f);
            SetAnimSpeed(DuelMul);
            RunQueue();

            if (_baseRun <= 0f) { _baseRun = _hum.m_runSpeed; _baseSpeed = _hum.m_speed; }
            // Example: base run 7 in phase 2 gives 7 × 1.25 × 1.3 ≈ 11.4. Walk speed gets Rage
            // without the 1.25.
            _hum.m_runSpeed = _baseRun * 1.25f * Rage;
            _hum.m_speed = _baseSpeed * Rage;

            Player near = Nearest(out float pd);
            Character foe = NearestFoe(out float md);
            // No living player in range while one lies dead within 77 m counts as a failed attempt
            // and resets the fight.
            if (near == null && AnyDeadInside())
            {
                AttemptDeaths++;
                EndFight();
                return;
            }
            if (near == null)
            {
                // Ends the fight after 30 s without a player in range. The counter resets whenever
                // a player is found.
                _noTarget += Time.deltaTime;
                if (_noTarget > 30f) { EndFight(); return; }
            }
            else _noTarget = 0f;
            if (near == null && _duelRival == null && foe == null) { _hum.SetMoveDir(Vector3.zero); return; }
            // Target priority: the rival first, then a nearby monster when there is no player or
            // it is closer, otherwise the nearest player.
            Character target = _duelRival ? _duelRival.GetComponent<Character>() : (foe != null && (near == null || md < pd) ? foe : near);

            // Monster mode replaces all technique logic while a monster is the chosen target.
            if (!_duelRival && foe != null && target == foe)
            {
                _wasMonsterMode = true;
                MonsterMode(foe);
                return;
            }
            // The first tick after monster mode drops queued monster strikes and stands still for
            // 1.2 s before the next choice.
            if (_wasMonsterMode)
            {
                _wasMonsterMode = false;
                _queue.Clear();
                _busyUntil = Time.time + 1.2f;
                _hum.SetMoveDir(Vector3.zero);
                return;
            }

            // hd is the horizontal distance used by every range check below.
            Vector3 flat = target.transform.position - transform.position; flat.y = 0f;
            float hd = flat.magnitude;
            if (flat.sqrMagnitude > 0.01f) _hum.SetLookDir(flat.normalized, 0f);

            // Phase changes and the wheel are updated even while busy, so their requests are ready
            // as soon as the busy window ends.
            PhaseTransitions();
            WheelTick();

            if (Time.time < _busyUntil) { _hum.SetMoveDir(Vector3.zero); return; }

            // Reverse is checked before the domain. Each clears its own request when used, and the
            // domain waits until the target is within 60 m.
            if (_wantReverse)
            {
                _wantReverse = false;
                DoReverse();
                return;
            }
            if (_wantDomain && hd < 60f)
            {
                _wantDomain = false;
                DoDomain(target);
                return;
            }

            // Between decisions the boss only moves, without re-checking skills.
            if (Time.time < _nextDecision)
            {
                Move(flat, hd);
                return;
            }
            // Decisions come every 0.15 / Rage seconds: 0.15 s normally, about 0.115 s in phase 2,
            // and about 0.058 s in phase 2 while duelling.
            _nextDecision = Time.time + 0.15f / Rage;

            if (Time.time >= _nextRoll)
            {
                _nextRoll = Time.time + 0.8f;
                // Chance of a skill rises from 0.4 at full health to 0.75 at zero. Example: HpFrac
                // 0.5 gives 0.575. One roll holds for all decisions during the next 0.8 s.
                _skillOk = UnityEngine.Random.value < Mathf.Lerp(0.4f, 0.75f, 1f - HpFrac);
            }

            bool ok = _skillOk;
            // && binds tighter than ||. The World Cut therefore needs either phase 1 and its
            // cooldown, or phase 2 and a ready wheel, which ignores the cooldown. It is never
            // chosen in phase 0.
            if (ok && (Phase == 1 && Time.time > _cdWorld || Phase >= 2 && _wheelReady) && hd < 55f)
            {
                DoWorldCut(target);
                return;
            }
            // From here on, order sets priority: the first technique whose cooldown and distance
            // band fit is used.
            if (ok && Phase >= 1 && Time.time > _cdBlood && hd > 4f && hd < 45f)
            {
                DoBlood(target);
                return;
            }
            if (ok && Phase >= 1 && Time.time > _cdNue && hd < 60f)
            {
                DoNue(target);
                return;
            }
            if (ok && Time.time > _cdCleave && hd > 3f && hd < 14f)
            {
                DoCleave(target);
                return;
            }
            if (ok && Time.time > _cdDismantle && hd < 30f) { DoDismantle(target); return; }
            if (ok && Time.time > _cdFire && hd > 8f && hd < 50f) { DoFire(target); return; }
            if (ok && Time.time > _cdShadow && hd > 5f) { DoShadow(target); return; }
            // Close combat needs no skill roll. Within 2.8 m the combo is used whenever no skill
            // was chosen.
            if (hd < 2.8f) { DoCombo(target); return; }
            Move(flat, hd);
        }

        private void Move(Vector3 flat, float hd)
        {
            // Runs toward the target until within 2 m, then stands.
            if (hd > 2f) { _hum.SetMoveDir(flat.normalized); _hum.SetRun(true); }
            else _hum.SetMoveDir(Vector3.zero);
        }

        private void TryAnimate()
        {
            // Starts the Humanoid attack animation with no item. Exceptions are swallowed because
            // only the animation is wanted.
            try { _hum.StartAttack(null, false); } catch { }
        }

        private void Pose(string name, float hold)
        {
            BossModel m = GetComponent<BossModel>();
            // The hold time is shortened by DuelMul. Without a BossModel this does nothing.
            if (m) m.PlayPose(name, hold / DuelMul);
        }

        // damage cap: no one-shots
        private void Hurt(Character t, float frac, bool blockable = true)
        {
            // frac is a share of the target's max health, scaled by DmgScale, and each hit is
            // capped at PlayerHitCap of that max. Example: frac 0.2 with DmgScale 0.5 is 0.1, so a
            // 200 HP player takes 20, under a 0.35 cap of 70.
            if (!t || t.IsDead()) return;
            frac *= DmgScale;
            JujutsuValheim.Npc.GojoBoss gb = t.GetComponent<JujutsuValheim.Npc.GojoBoss>();
            // Against the rival, its public max HP and RivalScale are used, and PaceOnGojo then
            // limits the hit to the duel's pacing. Clash effects and a knock roll happen even when
            // no damage remains.
            float cap = gb ? gb.PublicMaxHp : t.GetMaxHealth();
            float dmg = Mathf.Min(frac * cap * (gb ? SukunaConfig.RivalScale.Value : 1f), cap * SukunaConfig.PlayerHitCap.Value);
            if (gb)
            {
                dmg = PaceOnGojo(gb, dmg);
                DuelHitFx(t.GetCenterPoint());
                Knock(t);
                if (dmg <= 0.01f) return;
            }
            // Valheim armor math: flat armor stops small hits, keeps feeling on big ones
            float armor = 0f;
            try { if (t is Player pl) armor = pl.GetBodyArmor(); } catch { }
            // With armor at or below 1, dmg passes unchanged. Otherwise the sent value grows with
            // armor. Example with armor 45: dmg 20 becomes 2·√(45·20) = 60, and dmg 80 becomes
            // 125.
            float eff = armor <= 1f ? dmg : (dmg <= armor ? 2f * Mathf.Sqrt(armor * dmg) : dmg + armor);
            HitData h = new HitData();
            h.m_damage.m_slash = eff;
            h.m_point = t.GetCenterPoint();
            h.m_dir = (t.transform.position - transform.position).normalized;
            h.m_pushForce = 20f;
            // Zero stagger, so the boss's hits never stagger.
            h.m_staggerMultiplier = 0f;
            // unblockable techniques stay unblockable (matches the HUD warning);
            // physical blows keep shield/parry interaction
            h.m_blockable = blockable;
            h.SetAttacker(_hum);
            // Players are marked through BossKeepDurability just before the damage is applied.
            if (t is Player bossPlayer) JujutsuValheim.Npc.BossKeepDurability.Mark(bossPlayer);
            t.Damage(h);
        }

        private static Vector3 Flat(Vector3 v) { v.y = 0f; return v; }

        /// <summary>
        /// Horizontal distance from p to segment ab, with u clamped to the segment's ends. A
        /// near-zero segment measures to a. Example: p at (0,5), a at (−10,0), b at (10,0) gives u
        /// 0.5 and distance 5.
        /// </summary>
        private static float DistToSegment(Vector3 p, Vector3 a, Vector3 b)
        {
            p = Flat(p); a = Flat(a); b = Flat(b);
            Vector3 d = b - a;
            float len2 = d.sqrMagnitude;
            float u = len2 < 0.001f ? 0f : Mathf.Clamp01(Vector3.Dot(p - a, d) / len2);
            return Vector3.Distance(p, a + d * u);
        }

        // --- dodge awareness (rolls or just having rolled recently) ---
        internal static bool Rolling(Player p)
        {
            // The method is looked up once for all instances and includes non-public members.
            if (!_inDodgeTried)
            {
                _inDodgeTried = true;
                _inDodge = typeof(Player).GetMethod("InDodge", System.Reflection.BindingFlags.Public |
                    System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
            }
            // A missing method, a failed invoke or a non-rolling player all give false.
            try { if (_inDodge != null && (bool)_inDodge.Invoke(p, null)) return true; } catch { }
            return false;
        }
        private void TrackDodges()
        {
            // Runs on every owner frame, so short rolls between technique checks are still
            // recorded.
            foreach (Player p in Player.GetAllPlayers())
                if (p && Rolling(p)) _lastDodge[p] = Time.time;
        }
        // dodged = still rolling, or recently rolled (rolls are short)
        private bool Dodged(Character c)
        {
            // Only players can dodge. Other characters, the rival included, always count as not
            // dodged.
            Player p = c as Player;
            if (p == null) return false;
            // The grace window after a roll shrinks with health, from 0.55 s at full to 0.12 s at
            // zero. Example: HpFrac 0.2 gives about 0.21 s.
            float recent = Mathf.Lerp(0.12f, 0.55f, HpFrac);
            return Rolling(p) || (_lastDodge.TryGetValue(p, out float t) && Time.time - t < recent);
        }

        private void SlashLine(Vector3 a, Vector3 b, float halfWidth, float dmg, bool blockable)
        {
            // The line effect is broadcast first. Each living victim within halfWidth of the
            // segment is then hurt once.
            TechniqueNetwork.BroadcastVfx(blockable ? VfxKind.SlashBlockable : VfxKind.SlashUnblockable, a, 1f, 1f, false, default(ZDOID), b);
            // slashes hit players and the rival alike
            foreach (Character t in Victims())
                if (t && !t.IsDead() && DistToSegment(t.transform.position, a, b) < halfWidth)
                {
                    Hurt(t, dmg, blockable);
                    TechniqueNetwork.BroadcastVfx(VfxKind.Sfx, t.transform.position + Vector3.up, 1f, 0f);
                }
        }

        private static Vector3 Ground(Vector3 p)
        {
            // Snaps y to ground height when ZoneSystem exists and otherwise keeps y, then lifts
            // 0.3 m so effects sit above the ground.
            p.y = ZoneSystem.instance ? GroundUtil.Height(p) : p.y;
            p.y += 0.3f;
            return p;
        }

        private void DoCombo(Character t)
        {
            // Four punches land at 0.25, 0.55, 0.85 and 1.15 s, with damage 0.08 s after each,
            // alternating right and left. A duel halves all of these.
            _busyUntil = Time.time + 1.4f;
            _hum.SetMoveDir(Vector3.zero);
            Speak("taunt", 0.25f);
            for (int i = 0; i < 4; i++)
            {
                // Copies the loop variable so each lambda keeps its own index for choosing the
                // pose.
                int k = i;
                After(0.25f + 0.3f * i, () =>
                {
                    Pose(k % 2 == 0 ? "punchR" : "punchL", 0f);
                    TryAnimate();
                    // The range and facing check happens when the punch lands, so a target that
                    // stepped away is missed.
                    After(0.08f, () => Melee(t, SukunaConfig.Melee.Value));
                });
            }
        }

        private void Melee(Character t, float dmg)
        {
            if (!t || t.IsDead()) return;
            Vector3 to = t.transform.position - transform.position; to.y = 0f;
            // Needs 3.4 m or less and a dot product of at least 0.2 with the boss's facing, about
            // 78° either side of forward.
            if (to.magnitude > 3.4f || Vector3.Dot(to.normalized, transform.forward) < 0.2f) return;
            Hurt(t, dmg);
            TechniqueNetwork.BroadcastVfx(VfxKind.Sfx, t.transform.position + Vector3.up, 0f, 0f);
        }

        // --- red skills ---
        private void DoShadow(Character t)
        {
            // Cooldown 13 / Rage. The landing spot is fixed at the target's position at cast time,
            // so moving away during the 1.5 s telegraph avoids the hit.
            _cdShadow = Time.time + 13f / Rage;
            _busyUntil = Time.time + 2.6f;
            _hum.SetMoveDir(Vector3.zero);
            Call(L.T("影遁"));
            Speak("shadow", 0.5f);
            Pose("shadow", 1.5f);
            Vector3 spot = Ground(t.transform.position);
            TechniqueNetwork.BroadcastVfx(VfxKind.TeleCircle, spot, 3f, 1.5f);
            TechniqueNetwork.BroadcastVfx(VfxKind.Shadow, spot, 3f, 1.8f);
            After(1.5f, () =>
            {
                Teleport(spot + Vector3.up * 0.2f);
                TechniqueNetwork.BroadcastVfx(VfxKind.BlackFlash, spot + Vector3.up, 1.2f, 0.4f, true);
                TechniqueNetwork.BroadcastVfx(VfxKind.Dust, spot, 3f, 1.2f);
                TryAnimate();
                // Hits every victim within 3 m of the landing spot, measured flat.
                foreach (Character c in Victims())
                    if (c && !c.IsDead() && Vector3.Distance(Flat(c.transform.position), Flat(spot)) < 3f)
                        Hurt(c, SukunaConfig.Shadow.Value);
            });
        }

        private void DoDismantle(Character t)
        {
            // Cooldown 10 / Rage, and the slash centre is the target's position at cast.
            _cdDismantle = Time.time + 10f / Rage;
            _busyUntil = Time.time + 2.2f;
            _hum.SetMoveDir(Vector3.zero);
            Call(L.T("解"));
            Speak("dismantle", 0.6f);
            TryAnimate();
            Pose("dismantle", 1f);
            Vector3 centre = t.transform.position;
            for (int i = 0; i < 5; i++)
            {
                // Angles only cover 0 to π, which still covers every orientation of a line that
                // extends both ways from its middle.
                float ang = UnityEngine.Random.value * Mathf.PI;
                Vector3 dir = new Vector3(Mathf.Cos(ang), 0f, Mathf.Sin(ang));
                Vector2 off = UnityEngine.Random.insideUnitCircle * 4f;
                Vector3 mid = Ground(centre + new Vector3(off.x, 0f, off.y));
                // Each slash is 20 m long, centred within 4 m of the target. They land at 1.0,
                // 1.18, 1.36, 1.54 and 1.72 s, are blockable and are 0.9 m wide.
                Vector3 a = mid - dir * 10f, b = mid + dir * 10f;
                float delay = 1f + 0.18f * i;
                TechniqueNetwork.BroadcastVfx(VfxKind.TeleLine, a, 0.5f, delay, false, default(ZDOID), b);
                After(delay, () => SlashLine(a, b, 0.45f, SukunaConfig.Dismantle.Value, true));
            }
        }

        private void DoFire(Character t)
        {
            // Cooldown 15 / Rage. The hand point and aim are fixed at cast, with the aim 1 m above
            // the target's feet.
            _cdFire = Time.time + 15f / Rage;
            _busyUntil = Time.time + 2.6f;
            _hum.SetMoveDir(Vector3.zero);
            Call(L.T("開"));
            Speak("fire", 0.6f);
            Pose("fire", 1.4f);
            Vector3 hand = transform.position + Vector3.up * 2.4f + transform.forward * 1f;
            TechniqueNetwork.BroadcastVfx(VfxKind.BlackSpark, hand, 1.4f, 1.4f);
            Vector3 aim = t.transform.position + Vector3.up * 1f;
            After(1.4f, () =>
            {
                TryAnimate();
                // Flight time is distance / 38 with a 0.4 s minimum. Example: 30 m gives about
                // 0.79 s.
                float flight = Mathf.Max(0.4f, Vector3.Distance(hand, aim) / 38f);
                TechniqueNetwork.BroadcastVfx(VfxKind.FireOrb, hand, 1.2f, flight, false, default(ZDOID), aim);
                After(flight, () =>
                {
                    TechniqueNetwork.BroadcastVfx(VfxKind.FireBurst, aim, 5f, 0.8f, true);
                    foreach (Character c in Victims())
                    {
                        // The blast radius of 5 m is measured from each victim's chest height (+1
                        // m) to the aim point.
                        if (!c || c.IsDead() || Vector3.Distance(c.transform.position + Vector3.up, aim) > 5f) continue;
                        Hurt(c, SukunaConfig.Fire.Value);
                        // The burn is a separate fire hit of FireBurn × the victim's max health.
                        // It does not go through Hurt, so DmgScale, the hit cap and the armor step
                        // do not apply to it.
                        HitData burn = new HitData();
                        burn.m_damage.m_fire = SukunaConfig.FireBurn.Value * c.GetMaxHealth();
                        burn.SetAttacker(_hum);
                        burn.m_point = c.GetCenterPoint();
                        c.Damage(burn);
                    }
                });
            });
        }

        private void DoWorldCut(Character t)
        {
            // in the last phase the cut spends the Wheel
            if (Phase >= 2) WheelReset();
            // Cooldown 32 / Rage. Busy time covers the 3.2 s wind-up plus 4.5 s, and is restarted
            // at 4.5 s from the strike.
            _cdWorld = Time.time + 32f / Rage;
            _busyUntil = Time.time + 3.2f + 4.5f;
            _hum.SetMoveDir(Vector3.zero);
            Call(L.T("世界を断つ斬撃"));
            // Clears the speech cooldown so the World Cut line always plays.
            _nextSay = 0f;
            Speak("world", 1f);
            Pose("world", 3.2f);
            JujutsuValheim.Audio.CombatMusic.SukunaFor(8f);

            Vector3 tp = t.transform.position;
            Vector3 to = tp - transform.position; to.y = 0f;
            // Falls back to the boss's facing when the target stands on top of it.
            Vector3 back = to.sqrMagnitude > 0.01f ? to.normalized : transform.forward;
            Vector3 perp = Vector3.Cross(Vector3.up, back);
            // Half the time the line is perpendicular to the boss-target direction, and otherwise
            // it is diagonal at 45° between perpendicular and that direction.
            Vector3 dir = UnityEngine.Random.value < 0.5f ? perp : (perp + back).normalized;
            // The telegraph line is 160 m long and centred on the target's position at cast.
            Vector3 a = Ground(tp) - dir * 80f;
            Vector3 b = Ground(tp) + dir * 80f;
            TechniqueNetwork.BroadcastVfx(VfxKind.TeleLineWorld, a, 1.6f, 3.2f, true, t ? t.GetZDOID() : default(ZDOID), b);
            After(3.2f, () =>
            {
                TryAnimate();
                // the slash goes where the target is now
                Vector3 tp2 = t ? t.transform.position : tp;
                // The strike keeps the telegraph's direction and moves its centre to the target's
                // position now. If the target is gone, the cast position is used.
                Vector3 a2 = Ground(tp2) - dir * 80f;
                Vector3 b2 = Ground(tp2) + dir * 80f;
                TechniqueNetwork.BroadcastVfx(VfxKind.Beam, a2, 1f, 1f, false, default(ZDOID), b2);
                // only those who did not roll take the hit
                After(0.12f, () =>
                {
                    // Victims within 7 m of the line are hurt 0.12 s after the beam unless Dodged
                    // says they rolled. The hit is unblockable.
                    foreach (Character c in Victims())
                        if (c && !c.IsDead() && DistToSegment(c.transform.position, a2, b2) < 7f && !Dodged(c))
                        {
                            Hurt(c, SukunaConfig.World.Value, false);
                            TechniqueNetwork.BroadcastVfx(VfxKind.Sfx, c.transform.position + Vector3.up, 1f, 0f);
                        }
                });
                // simultaneous kill: every non-boss, non-player creature in the arena
                WorldKill();
                // Restarts busy time from the strike, because the wind-up may have been shortened
                // by the duel.
                _busyUntil = Time.time + 4.5f;
                _hum.SetMoveDir(Vector3.zero);
            });
        }

        // Mass kill: ownership is claimed per character before damage,
        // so remote creatures can be removed too.
        private void WorldKill()
        {
            // Marks every non-player, non-boss, untamed creature outside the Players faction
            // within 100 m of the boss. Remote ones are claimed first, and 0.3 s later their drops
            // are cleared and they take a 1e9 hit with PvP ignored. Only the owner runs this.
            if (!Owner) return;
            Vector3 origin = transform.position;
            List<Character> targets = new List<Character>();
            // Iterates over a copy of the character list.
            foreach (Character c in new List<Character>(Character.GetAllCharacters()))
            {
                if (!c || c == _hum || c is Player || c.IsDead()) continue;
                if (c.IsBoss() || c.IsTamed() || c.GetFaction() == Character.Faction.Players) continue;
                if (c.GetComponent<JujutsuValheim.Npc.GojoBoss>() || c.GetComponent<SukunaBoss>()) continue;
                if (Vector3.Distance(c.transform.position, origin) > 100f) continue;
                ZNetView cnv = c.GetComponent<ZNetView>();
                if (cnv && cnv.IsValid() && !cnv.IsOwner()) cnv.ClaimOwnership();
                targets.Add(c);
            }
            Log.Info($"Sukuna world cut: {targets.Count} creatures marked");
            // deferred so the client VFX arrives first
            After(0.3f, () =>
            {
                foreach (Character c in targets)
                {
                    if (!c || c.IsDead()) continue;
                    try
                    {
                        CharacterDrop cd = c.GetComponent<CharacterDrop>();
                        // Clearing m_drops and disabling CharacterDrop is meant to stop loot. Any
                        // exception here is ignored and the kill hit still follows.
                        if (cd) { cd.m_drops.Clear(); cd.enabled = false; }
                    }
                    catch { }
                    HitData h = new HitData();
                    h.m_damage.m_damage = 1e9f;
                    h.m_point = c.GetCenterPoint();
                    h.m_dir = Vector3.up;
                    h.m_ignorePVP = true;
                    h.SetAttacker(_hum);
                    c.Damage(h);
                }
            });
        }

        // --- admin testing ---
        public string Debug(string cmd)
        {
            // Admin commands claim ownership first, so the commands act on this peer. Health
            // presets land just under 30% and 60%. The pose_ commands strip the 5-character prefix
            // and hold 8 s of busy time. Unknown commands return a short status.
            if (!_nv || !_nv.IsValid()) return "no netview";
            if (!_nv.IsOwner()) _nv.ClaimOwnership();
            Player p = Player.m_localPlayer;
            switch (cmd)
            {
                case "kill":
                    HitData h = new HitData();
                    h.m_damage.m_damage = 1e9f;
                    h.SetAttacker(p);
                    _hum.Damage(h);
                    return "killed";
                case "hp30":
                    _hum.SetHealth(_hum.GetMaxHealth() * 0.29f);
                    return "hp 29%";
                case "hp60":
                    _hum.SetHealth(_hum.GetMaxHealth() * 0.59f);
                    return "hp 59%";
                case "shadow": DoShadow(p); return "shadow";
                case "dismantle": DoDismantle(p); return "dismantle";
                case "fire": DoFire(p); return "fire";
                case "world": DoWorldCut(p); return "world";
                case "domain":
                // Setting _domainDone first stops a rise in phase from queuing another phase
                // domain after this test.
                case "domainfx": { _domainDone = true; DoDomain(p); return "domain (real: showcase then " + SukunaConfig.DomainHits.Value + " fixed hits)"; }
                case "nue": DoNue(p); return "nue";
                case "blood": DoBlood(p); return "blood piercing";
                case "reverse": DoReverse(); return "reverse technique (+maho)";
                case "maho": SetMaho(true); return "mahoraga on";
                case "wheel": _passive = 1f; return "wheel full";
                case "cleave": DoCleave(p); return "cleave";
                case "status": return string.Format("hp={0:0}/{1:0} phase={2} maho={3} wheel={4:0.00} ready={5}",
                    _hum.GetHealth(), _hum.GetMaxHealth(), Phase, _mahoOn, WheelProgress, _wheelReady);
                case "pose_fire":
                case "pose_shadow":
                case "pose_punchR":
                case "pose_punchL":
                case "pose_dismantle":
                case "pose_world":
                    _busyUntil = Time.time + 8f;
                    _hum.SetMoveDir(Vector3.zero);
                    Pose(cmd.Substring(5), 6f);
                    return "pose " + cmd.Substring(5) + " (hold 6s, then strike)";
                default:
                    return string.Format("hp={0:0}/{1:0} phase={2}", _hum.GetHealth(), _hum.GetMaxHealth(), Phase);
            }
        }

        // --- Mahoraga mode ---
        public static string TypeNameOf(int i)
        {
            // Indices outside 0 to TypeCount−1 give an empty string.
            return (i >= 0 && i < TypeNames.Length) ? L.T(TypeNames[i]) : "";
        }

        public bool MahoOn { get { return _mahoOn; } }

        /// <summary>
        /// Returns the index of the largest damage component and sums every component into amount.
        /// Ties keep the lower index. Example: blunt 30 with fire 40 returns 6.
        /// </summary>
        private static int DominantType(HitData.DamageTypes d, out float amount)
        {
            float[] v = { d.m_damage, d.m_blunt, d.m_slash, d.m_pierce, d.m_chop, d.m_pickaxe,
                          d.m_fire, d.m_frost, d.m_lightning, d.m_poison, d.m_spirit };
            int best = 0; amount = 0f;
            for (int i = 0; i < v.Length; i++) { amount += v[i]; if (v[i] > v[best]) best = i; }
            return best;
        }

        public void OnHit(HitData hit)
        {
            // Works on the hit in place, so the caller sees the reduced damage. Hits of 0.01 or
            // less are ignored.
            float dmg0 = hit.GetTotalDamage();
            if (dmg0 <= 0.01f) return;
            // A hit counts as the rival's when its attacker carries a GojoBoss.
            bool gojoHit = hit.GetAttacker() != null && hit.GetAttacker().GetComponent<JujutsuValheim.Npc.GojoBoss>() != null;
            float hitCap = _hum.GetMaxHealth() * SukunaConfig.BossHitCap.Value * (gojoHit ? 0.5f : 1f);
            if (Time.time >= _nextHitLog)
            {
                _nextHitLog = Time.time + 1.5f;
                Log.Info($"Sukuna hit: from={(hit.GetAttacker() ? hit.GetAttacker().name : "?")} total={dmg0:0.#} cap={hitCap:0.#} hp={_hum.GetHealth():0}/{_hum.GetMaxHealth():0}");
            }
            // Any single hit is first cut down to BossHitCap of max health, halved when the
            // attacker is the rival. Example: max 10000 with a cap of 0.05 gives 500, or 250 from
            // the rival. The 1e9 kill hit of jjk_sukuna kill is not capped.
            if (dmg0 > hitCap && hit.m_damage.m_damage < 1e8f) { HitScale.Scale(hit, hitCap / dmg0); dmg0 = hitCap; }
            // During a duel, hits with no attacker are treated as the rival's too, so they also
            // pass through GojoBudget.
            if (gojoHit || (_duel && hit.GetAttacker() == null))
            {
                // the rival can't one-shot him either
                float frac = GojoBudget(dmg0);
                // Rescales the hit to what GojoBudget allowed. Example: 500 in and 200 allowed
                // scales by 0.4. A zero hit scales by 0.
                HitScale.Scale(hit, dmg0 > 0.01f ? frac / dmg0 : 0f);
                dmg0 = frac;
                // duel hits flash a clash effect and may knock him back
                DuelHitFx((hit.m_point != Vector3.zero) ? hit.m_point : transform.position + Vector3.up);
                Knock(_hum);
            }
            else if (hit.GetAttacker() is Player && hit.m_damage.m_damage < 1e8f)
            {
                // Player hits feed enrage to this boss's Mahoraga or any living one. Example: 300
                // damage on 10000 max with a gain of 2 adds 0.06. The debug kill hit is excluded.
                MahoragaBoss mb = (_maho && !_maho.Dead) ? _maho : MahoragaBoss.Alive();
                if (mb) mb.AddEnrage(dmg0 / Mathf.Max(1f, _hum.GetMaxHealth()) * SukunaConfig.MahoEnrageGain.Value);
            }
            // Adaptation applies only in Mahoraga mode, after all other caps.
            if (!_mahoOn) return;
            int dom = DominantType(hit.m_damage, out _);
            // The kept share falls with adaptation to the hit's main type: 1 at 0, 0.575 at 0.5,
            // and a floor of 0.15 at full.
            float keepFrac = 1f - 0.85f * _adapt[dom];
            HitScale.Scale(hit, Mathf.Clamp(keepFrac, 0.15f, 1f));
            // Adaptation grows from the damage before this reduction. Example: max 10000 with
            // AdaptPerHp 0.2 means 2000 damage of one type fills it from 0.
            _adapt[dom] = Mathf.Clamp01(_adapt[dom] + dmg0 / Mathf.Max(1f, _hum.GetMaxHealth() * SukunaConfig.AdaptPerHp.Value));
            if (_adapt[dom] >= 0.5f && !_announced[dom])
            {
                _announced[dom] = true;
                Call(L.F("魔虛羅\u3000正在適應「{0}」", L.T(TypeNames[dom])));
            }
        }

        /// <summary>
        /// The wheel shows the highest of the passive build and every type's adaptation.
        /// </summary>
        private float WheelProgress
        {
            get { float w = _passive; for (int i = 0; i < TypeCount; i++) if (_adapt[i] > w) w = _adapt[i]; return w; }
        }

        // the Wheel's brain: continuous passive build + slow decay, every peer syncs via ZDO
        private void WheelTick()
        {
            // Only runs in Mahoraga mode. Each type decays 0.006 per second, so a full 1 drains in
            // about 167 s.
            if (!_mahoOn) return;
            float dt = Time.deltaTime;
            _passive = Mathf.Min(1f, _passive + dt * SukunaConfig.WheelPassive.Value);
            for (int i = 0; i < TypeCount; i++)
            {
                _adapt[i] = Mathf.Max(0f, _adapt[i] - dt * 0.006f);
                if (_adapt[i] < 0.3f) _announced[i] = false;
            }
            // Ready is latched. Decay afterwards does not clear it; only WheelReset does.
            if (!_wheelReady && WheelProgress >= 1f)
            {
                _wheelReady = true;
                Call(L.T("魔虛羅\u3000適應完成"));
            }
            if (Time.time >= _nextSync)
            {
                // Every 0.25 s the owner publishes progress and the most-adapted type for the bar
                // on all peers. A type below 0.02 is published as empty.
                _nextSync = Time.time + 0.25f;
                ZDO z = _nv.GetZDO();
                if (z != null)
                {
                    z.Set("sk_wheel", WheelProgress);
                    z.Set("sk_maho", 1);
                    int best = 0; float bv = -1f;
                    for (int i = 0; i < TypeCount; i++) if (_adapt[i] > bv) { bv = _adapt[i]; best = i; }
                    z.Set("sk_type", bv > 0.02f ? TypeNames[best] : "");
                }
            }
        }

        private void WheelReset()
        {
            // Keeps 35% of each adaptation, so 0.8 becomes 0.28. Passive build and the ready latch
            // restart from zero.
            _wheelReady = false;
            _passive = 0f;
            for (int i = 0; i < TypeCount; i++) { _adapt[i] *= 0.35f; _announced[i] = false; }
        }

        /// <summary>
        /// Mirrors the mode into the ZDO. Turning it off also zeroes the published wheel so peers
        /// hide the bar fill.
        /// </summary>
        private void SetMaho(bool on)
        {
            _mahoOn = on;
            ZDO z = _nv ? _nv.GetZDO() : null;
            if (z != null)
            {
                z.Set("sk_maho", on ? 1 : 0);
                if (!on) z.Set("sk_wheel", 0f);
            }
        }

        // --- phase changes queue the domain and Reverse; solo fights add domains at 60% and 30% ---
        private void PhaseTransitions()
        {
            // Phase rises request the domain from phase 1 and Reverse from phase 2, each only
            // once. Solo fights also add up to two domains at 60% and 30% health, whatever the
            // phase state.
            int now = Phase;
            if (now > _lastPhase)
            {
                if (now >= 1 && !_domainDone) _wantDomain = true;
                if (now >= 2 && !_reverseDone) _wantReverse = true;
            }
            if (!_duel && !_wantDomain)
            {
                if ((_soloDomains == 0 && HpFrac < 0.60f) || (_soloDomains == 1 && HpFrac < 0.30f))
                {
                    _soloDomains++;
                    _wantDomain = true;
                }
            }
            _lastPhase = now;
        }

        private void DoDomain(Character t)
        {
            // Marks the phase domain as used, so a later phase rise does not request it again.
            _domainDone = true;
            float dur = JJKConfig.DomainDuration.Value;
            // Busy time spans the whole domain plus 1.5 s, so no other technique overlaps it.
            _busyUntil = Time.time + dur + 1.5f;
            _hum.SetMoveDir(Vector3.zero);
            Call(L.T("領域展開\u3000伏魔御廚子"));
            _nextSay = 0f;
            Speak("domain", 1f);
            Pose("domain", dur);
            // the domain opens facing away from the target when there is one
            Vector3 away = t ? transform.position - t.transform.position : -transform.forward;
            away.y = 0f;
            // Falls back to the boss's rear when there is no target or it stands on top of the
            // boss.
            away = away.sqrMagnitude < 0.01f ? -transform.forward : away.normalized;
            float r = JJKConfig.DomainRadius.Value;
            TechniqueNetwork.BroadcastVfx(VfxKind.DomainRed, transform.position, r, dur, true, default(ZDOID), transform.position + away * 32f);
            // Hits begin after a showcase of 40% of the duration, clamped to 3–6 s, and spread
            // across the rest. Example: duration 10 and 4 hits give 4.65, 5.95, 7.25 and 8.55 s. A
            // duel halves these.
            float showcase = Mathf.Clamp(dur * 0.4f, 3f, 6f);
            int n = Mathf.Max(1, SukunaConfig.DomainHits.Value);
            float span = Mathf.Max(1f, dur - showcase - 0.8f);
            for (int i = 0; i < n; i++)
                After(showcase + span * (i + 0.5f) / n, DomainHit);
            After(dur - 0.8f, () => { _nextSay = 0f; Speak("domain_end", 1f); });
        }

        private void DomainHit()
        {
            // Uses 1.6 × DomainRadius around where the boss stands at each hit, measured flat. The
            // hits are unblockable.
            float r = JJKConfig.DomainRadius.Value * 1.6f;
            foreach (Character c in Victims())
            {
                if (!c || c.IsDead()) continue;
                if (Vector3.Distance(Flat(c.transform.position), Flat(transform.position)) >= r) continue;
                Hurt(c, SukunaConfig.DomainHit.Value, false);
                TechniqueNetwork.BroadcastVfx(VfxKind.Sfx, c.transform.position + Vector3.up, 1f, 0f);
            }
        }

        private void DoReverse()
        {
            // Marks Reverse as used for this fight. Busy time is 3.8 s.
            _reverseDone = true;
            _busyUntil = Time.time + 3.8f;
            _hum.SetMoveDir(Vector3.zero);
            Call(L.T("反轉術式"));
            TechniqueNetwork.BroadcastVfx(VfxKind.Heal, transform.position + Vector3.up * 1.2f, 0f, 1f);
            // The heal is ReverseHeal × max health, split into six parts at 0.5 s steps from 0.5
            // to 3.0 s. Example: 0.3 × 10000 gives six heals of 500. Parts that land after death
            // are skipped.
            float heal = _hum.GetMaxHealth() * SukunaConfig.ReverseHeal.Value;
            // healed in six stages
            float each = heal / 6f;
            for (int i = 0; i < 6; i++)
                After(0.5f + 0.5f * i, () => { if (_hum && !_hum.IsDead()) _hum.Heal(each, true); });
            // Mahoraga mode turns on 1 s in, starting the wheel.
            After(1f, () => SetMaho(true));
        }

        // Nue: two waves of lightning strikes around the target
        private void DoNue(Character t)
        {
            // Cooldown 17 / Rage. Every strike spot is picked at cast around the target's position
            // then: three within 7 m, then three within 9 m at 1.5 s.
            _cdNue = Time.time + 17f / Rage;
            _busyUntil = Time.time + 3.6f;
            _hum.SetMoveDir(Vector3.zero);
            Call(L.T("嵌合暗翳庭\u3000鵺"));
            Pose("fire", 1f);
            for (int k = 0; k < 2; k++)
            {
                float delay = k * 1.5f;
                for (int i = 0; i < 3; i++)
                {
                    Vector2 off = UnityEngine.Random.insideUnitCircle * (k == 0 ? 7f : 9f);
                    Vector3 centre = t ? t.transform.position : transform.position;
                    Vector3 spot = Ground(centre + new Vector3(off.x, 0f, off.y));
                    // Each spot is telegraphed first and strikes 1.1 s later. A victim inside
                    // overlapping 4 m circles is hit once per circle, unblockably.
                    After(delay + 0.1f * i, () => TechniqueNetwork.BroadcastVfx(VfxKind.TeleCircle, spot, 4f, 1f));
                    After(delay + 1.1f + 0.1f * i, () =>
                    {
                        TechniqueNetwork.BroadcastVfx(VfxKind.Thunder, spot, 4f, 0.6f);
                        foreach (Character c in Victims())
                            if (c && !c.IsDead() && Vector3.Distance(Flat(c.transform.position), Flat(spot)) < 4f)
                                Hurt(c, SukunaConfig.Nue.Value, false);
                    });
                }
            }
        }

        // Blood Manipulation: a piercing beam toward the target
        private void DoBlood(Character t)
        {
            // Cooldown 11 / Rage, with the aim taken at cast.
            _cdBlood = Time.time + 11f / Rage;
            _busyUntil = Time.time + 2.4f;
            _hum.SetMoveDir(Vector3.zero);
            Call(L.T("穿血"));
            Pose("dismantle", 0.8f);
            Vector3 src = transform.position + Vector3.up * 1.6f;
            Vector3 aim = t.transform.position + Vector3.up * 1f;
            // The vertical part is cut to 30% before normalizing, so the 60 m beam stays close to
            // level.
            Vector3 dir = (aim - src); dir.y *= 0.3f; dir.Normalize();
            const float range = 60f;
            Vector3 end = src + dir * range;
            TechniqueNetwork.BroadcastVfx(VfxKind.TeleLine, src, 0.6f, 1f, false, default(ZDOID), end);
            TechniqueNetwork.BroadcastVfx(VfxKind.BlackSpark, src + dir * 1.2f, 2f);
            After(1f, () =>
            {
                TryAnimate();
                TechniqueNetwork.BroadcastVfx(VfxKind.BloodBeam, src, 1f, 0.5f, false, default(ZDOID), end);
                foreach (Character c in Victims())
                    if (c && !c.IsDead() && DistToSegment(c.transform.position + Vector3.up * 0.9f, src, end) < 1.6f)
                    {
                        Hurt(c, SukunaConfig.Blood.Value);
                        TechniqueNetwork.BroadcastVfx(VfxKind.Sfx, c.transform.position + Vector3.up, 1f, 0f);
                    }
            });
        }

        // --- boss bar ---
        private void ShowBar()
        {
            // Runs on every peer. It hides during the first 4 s after Awake and beyond 105 m from
            // the local player, or 1200 m when that player is in the city arena.
            Player me = Player.m_localPlayer;
            if (!me || _hum.IsDead() || Time.time - _awakeT < 4f) return;
            if (Vector3.Distance(me.transform.position, transform.position) > (CityArena.Contains(me.transform.position) ? 1200f : 105f)) return;
            // idled-out: the fight is off until players come back
            ZDO idleCheck = _nv.GetZDO();
            if (idleCheck != null && idleCheck.GetInt("sk_idle", 0) == 1) return;
            // Mahoraga state, wheel and type are read from the ZDO the owner writes, so non-owners
            // show the same bar.
            bool maho = _nv.GetZDO() != null && _nv.GetZDO().GetInt("sk_maho", 0) == 1;
            float wheel = _nv.GetZDO() != null ? _nv.GetZDO().GetFloat("sk_wheel", 0f) : 0f;
            string type = _nv.GetZDO() != null ? _nv.GetZDO().GetString("sk_type", "") : "";
            string ph = Phase >= 2 ? L.T("第三階段") : (Phase == 1 ? L.T("第二階段") : L.T("第一階段"));
            string status = maho
                ? L.F("{0}\u3000魔虛羅適應{1} {2}%", ph, string.IsNullOrEmpty(type) ? "" : L.F("「{0}」", L.T(type)), Mathf.RoundToInt(wheel * 100f))
                : ph;
            JJKHud.ShowBoss(
                $"{BarName()}\u3000{Mathf.CeilToInt(_hum.GetHealth()):N0} / {Mathf.CeilToInt(_hum.GetMaxHealth()):N0}",
                HpFrac, maho ? wheel : 0f, status);
            // Combat music and the dark sky are refreshed each frame while the bar shows, so they
            // fade once it stops.
            JujutsuValheim.Audio.CombatMusic.SukunaFor(4f);
            // darken the sky around the fight
            JujutsuValheim.VFX.HellSky.Begin(transform.position, CityArena.Contains(transform.position) ? 1200f : 220f, 3f);
        }

        // a player died inside the arena
        private bool AnyDeadInside()
        {
            // Uses 1.1 × ArenaRadius (77 m), slightly wider than the live-player range.
            foreach (Player p in Player.GetAllPlayers())
                if (p && p.IsDead() && Vector3.Distance(p.transform.position, transform.position) < ArenaRadius * 1.1f)
                    return true;
            return false;
        }

        private void EndFight()
        {
            // Resets to a fresh, idle boss: queued actions, duel and assist, Mahoraga, speeds,
            // health, phase flags, cooldowns and wheel. It then returns home and marks idle in the
            // ZDO for every peer's bar.
            _queue.Clear();
            _busyUntil = 0f;
            _noTarget = 0f;
            _idle = true;
            DismissGojo();
            _duel = false; _duelRival = null;
            SetAnimSpeed(1f);
            {
                ZDO dz = _nv.GetZDO();
                if (dz != null) dz.Set("sk_duelwheel", 0);
            }
            _gojoDealt = 0f;
            _duelStart = -1f;
            _finisherCut = false;
            _duelDomains = 0;
            MahoragaBoss.DismissAll();
            if (_baseRun > 0f) { _hum.m_runSpeed = _baseRun; _hum.m_speed = _baseSpeed; }
            // Health returns to the current max. ApplyStrength sets a new max on the next start.
            _hum.SetHealth(_hum.GetMaxHealth());
            _lastPhase = 0;
            _wantDomain = _wantReverse = _domainDone = _reverseDone = false;
            _soloDomains = 0;
            _cdNue = _cdBlood = _cdCleave = _cdShadow = _cdDismantle = _cdFire = _cdWorld = 0f;
            WheelReset();
            SetMaho(false);
            Teleport(_home);
            _hum.SetMoveDir(Vector3.zero);
            ZDO z = _nv.GetZDO();
            if (z != null) z.Set("sk_idle", 1);
            _nextSay = 0f;
            Speak("domain_end", 1f);
            Call(L.T("戰鬥結束"));
        }

        // while idle inside the arena: no damage, no bar, stand by for players
        private void IdleTick()
        {
            // Stands still. A living player within 31.5 m of home, measured flat, wakes the boss
            // with a new 4 s countdown. Clearing _started makes strength apply again on that
            // start.
            _hum.SetMoveDir(Vector3.zero);
            foreach (Player p in Player.GetAllPlayers())
                if (p && !p.IsDead() && Vector3.Distance(Flat(p.transform.position), Flat(_home)) < ArenaRadius * 0.45f)
                {
                    _idle = false;
                    _started = false;
                    _fightAt = Time.time + 4f;
                    ZDO z = _nv.GetZDO();
                    if (z != null) z.Set("sk_idle", 0);
                    return;
                }
        }

        private void DoCleave(Character t)
        {
            // Cooldown 9 / Rage. The boss teleports to 1.6 m from the target on its own side and
            // faces it. If the two overlap, it lands behind the target's facing.
            _cdCleave = Time.time + 9f / Rage;
            _busyUntil = Time.time + 2.4f;
            _hum.SetMoveDir(Vector3.zero);
            Call(L.T("捌"));
            Speak("cleave", 0.7f);
            Pose("cleave", 0.75f);
            Vector3 tp = t.transform.position;
            Vector3 away = transform.position - tp;
            away.y = 0f;
            Vector3 dir = away.sqrMagnitude < 0.01f ? -t.transform.forward : away.normalized;
            Vector3 spot = tp + dir * 1.6f;
            // Uses solid ground height at the spot when ZoneSystem exists, and the target's height
            // otherwise.
            spot.y = ZoneSystem.instance ? GroundUtil.Solid(spot) + 0.1f : tp.y;
            TechniqueNetwork.BroadcastVfx(VfxKind.Shadow, transform.position, 2.5f, 0.6f);
            Teleport(spot);
            _hum.SetLookDir((tp - spot).normalized, 0f);
            TechniqueNetwork.BroadcastVfx(VfxKind.BlackFlash, spot + Vector3.up * 1.4f + transform.forward * 0.8f, 1.2f, 0.75f);
            After(0.75f, () =>
            {
                TryAnimate();
                // no skill range: anything close when the strike lands gets cut
                bool connected = false;
                // Anything within 3.2 m of where the boss stands when it lands is hit unblockably,
                // unless it dodged. A miss still shows the cleave effect in front.
                foreach (Character c in Victims())
                    if (c && !c.IsDead() && Vector3.Distance(Flat(c.transform.position), Flat(transform.position)) < 3.2f && !Dodged(c))
                    {
                        Hurt(c, SukunaConfig.Cleave.Value, false);
                        connected = true;
                        TechniqueNetwork.BroadcastVfx(VfxKind.Cleave, c.transform.position + Vector3.up * 1.1f, 1f, 0.5f);
                    }
                if (!connected)
                    TechniqueNetwork.BroadcastVfx(VfxKind.Cleave, transform.position + transform.forward * 1.6f + Vector3.up * 1.1f, 0f, 0.5f);
            });
        }

        // ---------------- duel with the rival ----------------
        private float DuelMul { get { return _duel ? 2f : 1f; } }
        /// <summary>
        /// True while a fighting rival is within 120 m, as refreshed by FightTick.
        /// </summary>
        public bool Dueling { get { return _duel; } }

        /// <summary>
        /// −1 means no duel running. DuelDirector stamps it on the first duel tick.
        /// </summary>
        private float _duelStart = -1f;
        /// <summary>
        /// Seconds since the duel began, or 0 when none is running.
        /// </summary>
        private float DuelElapsed { get { return _duelStart < 0f ? 0f : Time.time - _duelStart; } }

        private void SetAnimSpeed(float s)
        {
            // Returns early on no change, so animators are not written every frame.
            if (Mathf.Approximately(_animSet, s)) return;
            _animSet = s;
            if (_anims == null) _anims = GetComponentsInChildren<Animator>(true);
            foreach (Animator a in _anims)
                if (a) a.speed = s;
        }

        // the rival's damage on the boss is limited to a health floor that lowers
        // as the duel goes on
        private float GojoBudget(float total)
        {
            // The rival may only push health down to a floor that falls linearly over max(30,
            // DuelSeconds). Example: max 10000 with GojoMaxFrac 0.5 gives a floor of 7500 halfway,
            // so at 8000 HP a 1000 hit is cut to 500.
            float max = _hum.GetMaxHealth();
            float t = Mathf.Clamp01(DuelElapsed / Mathf.Max(30f, SukunaConfig.DuelSeconds.Value));
            float floorHp = max * (1f - SukunaConfig.GojoMaxFrac.Value * t);
            float canDeal = Mathf.Max(0f, _hum.GetHealth() - floorHp);
            float dealt = Mathf.Min(total, canDeal);
            _gojoDealt += dealt;
            if (dealt < total - 0.01f && Time.time >= _nextLimitLog)
            {
                _nextLimitLog = Time.time + 3f;
                Log.Info($"Sukuna: duel hit limited {total:0} -> {dealt:0} (hp {_hum.GetHealth():0}, floor {floorHp:0}, t={DuelElapsed:0}s)");
            }
            return dealt;
        }

        private float PaceOnGojo(JujutsuValheim.Npc.GojoBoss gb, float fin)
        {
            // The boss may only bring the rival down to 99% of its max, spread evenly over the
            // duel. Example: max 5000 halfway allows 2475 total, so after 2000 dealt a 600 hit
            // passes 475.
            float duration = Mathf.Max(30f, SukunaConfig.DuelSeconds.Value);
            float elapsed = DuelElapsed;
            // once the World Cutting Slash is incoming the boss may finish him
            if (_finisherCut) return fin * 50f;
            float max = gb.PublicMaxHp;
            float dealt = max - gb.PublicHp;
            return Mathf.Clamp(max * 0.99f * Mathf.Clamp01(elapsed / duration) - dealt, 0f, fin);
        }

        private void DuelDirector()
        {
            // When a running duel ends, _gojoDown lowers DmgScale to 75% for the rest of the
            // fight, and the duel wheel display is cleared.
            if (!_duel)
            {
                if (_duelStart >= 0f)
                {
                    _duelStart = -1f;
                    _gojoDown = true;
                    Call("宿儺\u3000負傷");
                    Log.Info("Gojo fell: Sukuna weakened");
                    ZDO dz = _nv.GetZDO();
                    if (dz != null) dz.Set("sk_duelwheel", 0);
                }
                return;
            }
            if (_duelStart < 0f)
            {
                _duelStart = Time.time;
                _nextClash = Time.time + 2f;
                _nextBeams = Time.time + 6f;
                _nextRift = Time.time + 12f;
                _finisherAt = 0f;
                Log.Info("Sukuna: duel with Gojo begins");
            }
            // Turn runs 0 to 5 across the duel. Example: 75 s of 180 gives 2. It is stored as turn
            // + 1, so 0 in the ZDO means no duel.
            int turn = Mathf.Min(5, Mathf.FloorToInt(DuelElapsed / Mathf.Max(30f, SukunaConfig.DuelSeconds.Value) * 5f));
            ZDO z = _nv.GetZDO();
            if (z != null && z.GetInt("sk_duelwheel", 0) != turn + 1)
            {
                z.Set("sk_duelwheel", turn + 1);
                if (turn > 0)
                    Call(L.F("魔虛羅\u3000法輪轉動 {0}/5", turn) + (turn >= 5 ? L.T("\u3000適應「無下限」") : ""));
            }
            Vector3 me = transform.position;
            Vector3 rival = _duelRival.transform.position;
            Vector3 mid = (me + rival) * 0.5f;
            if (Time.time >= _nextClash)
            {
                // Clashes repeat every 6–10 s, beams every 9–16 s and rifts every 45–60 s.
                _nextClash = Time.time + UnityEngine.Random.Range(6f, 10f);
                TechniqueNetwork.BroadcastVfx(VfxKind.DuelClash, mid, UnityEngine.Random.value < 0.3f ? 2f : 1.2f, 1f);
            }
            if (Time.time >= _nextBeams)
            {
                _nextBeams = Time.time + UnityEngine.Random.Range(9f, 16f);
                TechniqueNetwork.BroadcastVfx(VfxKind.DuelBeams, rival + Vector3.up * 0.5f, 1f, 1f, false, default(ZDOID), me + Vector3.up * 0.5f);
            }
            if (Time.time >= _nextRift)
            {
                _nextRift = Time.time + UnityEngine.Random.Range(45f, 60f);
                TechniqueNetwork.BroadcastVfx(VfxKind.DuelRift, mid, 28f, 4f, true);
            }
            int domains = Mathf.Max(0, SukunaConfig.DuelDomains.Value);
            // Duel domains are spaced evenly before DuelSeconds and only start when the boss is
            // not busy. Example: 2 domains over 180 s come at 60 and 120 s. The rival opens its
            // own domain at the same time.
            if (_duelDomains < domains && DuelElapsed >= SukunaConfig.DuelSeconds.Value * (_duelDomains + 1f) / (domains + 1f) && Time.time >= _busyUntil)
            {
                _duelDomains++;
                Log.Info($"Sukuna duel domain clash #{_duelDomains}");
                Character rivalChar = _duelRival.GetComponent<Character>();
                _domainDone = true;
                DoDomain(rivalChar);
                _duelRival.DuelDomain();
            }
            // After DuelSeconds, the first free moment fires a World Cut at the rival, which lifts
            // PaceOnGojo's limit. A forced kill follows 15 s later.
            if (DuelElapsed >= SukunaConfig.DuelSeconds.Value && Time.time >= _busyUntil)
            {
                if (!_finisherCut)
                {
                    _finisherCut = true;
                    _finisherAt = Time.time + 15f;
                    Log.Info("Sukuna: World Cutting Slash to finish Gojo");
                    DoWorldCut(_duelRival.GetComponent<Character>());
                    return;
                }
                if (_finisherAt > 0f && Time.time >= _finisherAt)
                {
                    _finisherAt = 0f;
                    try { _duelRival.Debug("kill"); }
                    catch (Exception e) { Log.Warn("finisher failed: " + e.Message); }
                }
            }
        }

        // reaching out: fling a victim with a strong force (its own timer, not the skill rate limit)
        private float _nextKnock;
        private void Knock(Character victim)
        {
            // Only in a duel, with a 40% chance and 3.5 s between knocks. Only a victim whose
            // ZNetView this peer owns can be launched.
            if (!_duel || !victim || Time.time < _nextKnock || UnityEngine.Random.value > 0.4f) return;
            Rigidbody rbv = victim.GetComponent<Rigidbody>();
            ZNetView nvv = victim.GetComponent<ZNetView>();
            if (!rbv || !nvv || !nvv.IsOwner()) return;
            _nextKnock = Time.time + 3.5f;
            // The boss itself is flung away from the rival, and anyone else away from the boss.
            Vector3 anchor = (victim == _hum)
                ? (_duelRival ? _duelRival.transform.position : transform.position - transform.forward)
                : transform.position;
            Vector3 away = victim.transform.position - anchor; away.y = 0f;
            // A victim on top of its anchor is flung in a random flat direction.
            if (away.sqrMagnitude < 0.01f) away = UnityEngine.Random.onUnitSphere;
            away.y = 0f; away.Normalize();
            // Launch velocity is 26 horizontally plus 16 upward, with a smash effect 1.1 s later
            // if the victim still exists.
            KnockFly.Launch(victim.gameObject, away * 26f + Vector3.up * 16f);
            TechniqueNetwork.BroadcastVfx(VfxKind.DuelClash, victim.transform.position + Vector3.up, 1.8f);
            After(1.1f, () =>
            {
                if (victim) TechniqueNetwork.BroadcastVfx(VfxKind.DuelSmash, victim.transform.position, 1.6f, 1f, true);
            });
        }

        private void DuelHitFx(Vector3 pos)
        {
            // Shows at most one clash flash every 2.5 s.
            if (Time.time < _nextHitFx) return;
            _nextHitFx = Time.time + 2.5f;
            TechniqueNetwork.BroadcastVfx(VfxKind.DuelClash, pos, 0.8f);
        }

        private void SummonMahoraga()
        {
            // An existing living Mahoraga is reused instead of spawning a second one.
            if (_maho && !_maho.Dead) return;
            MahoragaBoss alive = MahoragaBoss.Alive();
            if (alive) { _maho = alive; return; }
            GameObject prefab = ZNetScene.instance ? ZNetScene.instance.GetPrefab("JJK_Mahoraga") : null;
            if (!prefab) { Log.Warn("Mahoraga prefab missing"); return; }
            Player near = Nearest(out float _);
            Vector3 toP = near ? Flat(near.transform.position - transform.position) : transform.forward;
            if (toP.sqrMagnitude < 0.01f) toP = transform.forward;
            // Spawns 9 m from the nearest player on the boss's side, facing the boss. With no
            // player it spawns 17 m ahead of the boss.
            Vector3 spot = (near ? near.transform.position : transform.position + toP.normalized * 26f)
                           - toP.normalized * 9f;
            spot = CityArena.Clear(spot);
            spot.y = GroundUtil.Solid(spot) + 0.3f;
            GameObject mgo = Instantiate(prefab, spot, Quaternion.LookRotation(-toP.normalized));
            _maho = mgo.GetComponent<MahoragaBoss>();
            // health from config, overriding the prefab
            Humanoid mh = mgo.GetComponent<Humanoid>();
            if (mh)
            {
                // Health comes from MahoHealth × DiffHp, replacing the prefab value.
                float hpMah = SukunaConfig.MahoHealth.Value * FingerWorld.DiffHp;
                mh.SetMaxHealth(hpMah);
                mh.SetHealth(hpMah);
            }
            TechniqueNetwork.BroadcastVfx(VfxKind.Shadow, spot, 4.5f, 2.2f);
            TechniqueNetwork.BroadcastVfx(VfxKind.TeleCircle, spot, 4.5f, 1.8f);
            Call(L.T("魔虛羅\u3000出現"));
        }

        private float _nextDedupe;
        private void DedupeSukuna()
        {
            // Runs once per second, owner-only and while alive.
            if (Time.time < _nextDedupe) return;
            _nextDedupe = Time.time + 1f;
            if (!Owner || _hum.IsDead()) return;
            uint myId = _nv.GetZDO() != null ? _nv.GetZDO().m_uid.ID : 0;
            foreach (SukunaBoss other in Live<SukunaBoss>.Snapshot())
            {
                if (!other || other == this || other._hum == null || other._hum.IsDead() || !other._nv || !other._nv.IsValid()) continue;
                ZDO z = other._nv.GetZDO();
                uint otherId = z != null ? z.m_uid.ID : 0;
                // the copy awake longest wins (lower ZDO id on a tie), so restored and
                // freshly-spawned copies can't both survive (they'd fight each other)
                bool otherWins = other._awakeT < _awakeT - 0.01f || (Mathf.Abs(other._awakeT - _awakeT) <= 0.01f && otherId < myId);
                // Only the losing copy acts: it dismisses its own assist and destroys itself. The
                // winner needs no call.
                if (otherWins)
                {
                    Log.Warn("Duplicate Sukuna removed");
                    if (_assist) _assist.Dismiss();
                    if (ZNetScene.instance) ZNetScene.instance.Destroy(gameObject);
                    return;
                }
            }
        }

        // Worlds saved before the city arena existed.
        public void RelocateToArena()
        {
            // Does nothing until the arena is built. Near arena height it also skips when
            // fighting, started or already within 5 m of the spawn.
            if (!_hum || _hum.IsDead() || !_nv || !_nv.IsValid() || !CityArena.Built) return;
            Vector3 dest = CityArena.SukunaSpawn;
            if (Mathf.Abs(transform.position.y - CityArena.ArenaY) < 100f)
            {
                if (Fighting || _started || new Vector2(transform.position.x - dest.x, transform.position.z - dest.z).magnitude < 5f) return;
            }
            // Ownership is requested and the call returns. The move happens on a later call, once
            // this peer owns the object.
            if (!_nv.IsOwner()) { _nv.ClaimOwnership(); return; }
            if (_body) { _body.position = dest; _body.linearVelocity = Vector3.zero; }
            transform.position = dest;
            _home = dest;
            _started = false;
            _fightAt = Time.time + 4f;
            _idle = false;
            Log.Info($"Sukuna relocated to city arena {dest}");
        }

        /// <summary>
        /// True only after the countdown of a started, non-idle fight, while alive.
        /// </summary>
        public bool Fighting { get { return !_idle && _started && Time.time >= _fightAt && _hum && !_hum.IsDead(); } }

        private JujutsuValheim.Npc.GojoBoss RivalGojo()
        {
            // Returns the first fighting GojoBoss within 120 m from the registry snapshot, or
            // null.
            foreach (JujutsuValheim.Npc.GojoBoss gb in Live<JujutsuValheim.Npc.GojoBoss>.Snapshot())
                if (gb && gb.Fighting && Vector3.Distance(gb.transform.position, transform.position) < 120f) return gb;
            return null;
        }

        private List<Character> Victims()
        {
            // All living players with no distance limit, plus the rival if there is one. Each
            // technique applies its own range.
            List<Character> list = new List<Character>();
            foreach (Player p in Player.GetAllPlayers())
                if (p && !p.IsDead()) list.Add(p);
            JujutsuValheim.Npc.GojoBoss rival = RivalGojo();
            if (rival) list.Add(rival.GetComponent<Character>());
            return list;
        }

        private Character NearestFoe(out float dist)
        {
            Character best = null; dist = float.MaxValue;
            foreach (Character c in Character.GetAllCharacters())
            {
                // Characters that Targeting counts as a monster foe or a player ally are
                // candidates.
                if (!JujutsuValheim.Core.Targeting.IsMonsterFoe(c) &&
                    !JujutsuValheim.Core.Targeting.IsPlayerAlly(c)) continue;
                float d = Vector3.Distance(c.transform.position, transform.position);
                // only the monster standing right next to him
                if (d < 15f && d < dist) { dist = d; best = c; }
            }
            return best;
        }

        private void MonsterMode(Character target)
        {
            // Every 0.35 s the boss snaps 2 m in front of the target on its own side, faces it and
            // hits for MonsterPct of its max health, at least 1. This hit skips Hurt's scaling and
            // caps.
            _hum.SetMoveDir(Vector3.zero);
            if (Time.time < _nextStrike) return;
            _nextStrike = Time.time + 0.35f;
            Vector3 away = transform.position - target.transform.position;
            away.y = 0f;
            if (away.sqrMagnitude < 0.01f) away = -target.transform.forward;
            Vector3 snap = target.transform.position + away.normalized * 2f;
            snap.y = target.transform.position.y;
            Teleport(snap);
            Vector3 face = target.transform.position - snap; face.y = 0f;
            if (face.sqrMagnitude > 0.01f) transform.rotation = Quaternion.LookRotation(face.normalized);
            TryAnimate();
            Pose("punchR", 0f);
            HitData h = new HitData();
            h.m_damage.m_damage = Mathf.Max(1f, target.GetMaxHealth() * SukunaConfig.MonsterPct.Value);
            h.m_point = target.GetCenterPoint();
            h.m_dir = (target.transform.position - transform.position).normalized;
            h.m_staggerMultiplier = 0f;
            h.SetAttacker(_hum);
            target.Damage(h);
            if (Time.time >= _nextFlash)
            {
                _nextFlash = Time.time + 0.8f;
                TechniqueNetwork.BroadcastVfx(VfxKind.BlackFlash, target.GetCenterPoint(), 0f, 0.5f);
            }
        }

        private void SummonGojo()
        {
            // Reuses an existing assist before spawning a new one.
            if (_assist) return;
            foreach (JujutsuValheim.Npc.GojoBoss g in Live<JujutsuValheim.Npc.GojoBoss>.Snapshot())
                if (g && g.IsAssist) { _assist = g; return; }
            GameObject prefab = ZNetScene.instance ? ZNetScene.instance.GetPrefab("JJK_GojoAssist") : null;
            if (!prefab) { Log.Warn("Gojo assist prefab missing"); return; }
            Player p = Nearest(out float _);
            Vector3 away = p ? Flat(transform.position - p.transform.position) : -transform.forward;
            if (away.sqrMagnitude < 0.01f) away = -transform.forward;
            away.Normalize();
            // Spawns 4 m to the side of the nearest player, or 30 m in front of the boss with no
            // player, facing the boss.
            Vector3 spot = (p ? p.transform.position + Vector3.Cross(Vector3.up, away) * 4f
                              : transform.position - away * 30f);
            spot = CityArena.Clear(spot);
            spot.y = GroundUtil.Solid(spot) + 0.2f;
            GameObject go = Instantiate(prefab, spot, Quaternion.LookRotation(transform.position - spot));
            _assist = go.GetComponent<JujutsuValheim.Npc.GojoBoss>();
            Call(L.T("五條悟\u3000助戰"));
            // Re-arms the opening, so the new assist fires at the boss again.
            _openingDone = false;
        }

        // the assist leaves with the fight
        private void DismissGojo()
        {
            // The reference is dropped and every assist is dismissed through GojoBoss.
            _assist = null;
            JujutsuValheim.Npc.GojoBoss.DismissAssists();
        }

        private bool _openingDone;
        private bool _mahoPending;
        private bool _finisherCut;
        /// <summary>
        /// Example: _dmgScale 0.7 after the rival falls gives 0.525.
        /// </summary>
        private float DmgScale { get { return _dmgScale * (_gojoDown ? 0.75f : 1f); } }

        private bool _gojoDown;
        private float _hpScale = 1f, _dmgScale = 1f;
        /// <summary>
        /// −1 never matches a real override, so the first strength application always records it.
        /// </summary>
        private int _appliedOverride = -1;
        /// <summary>
        /// Stamped by ApplyStrength, so fight time counts from the last start or restart.
        /// </summary>
        private float _fightBegin;
        // player deaths across attempts; reset when he dies
        public static int AttemptDeaths;
        // reward multiplier by deaths and fight length
        private float RewardTier(out string name)
        {
            // S (×1.5) needs no deaths and under 14 minutes. A (×1.25) needs at most two deaths
            // and under 20 minutes. Anything else is B (×1). AttemptDeaths is static and shared
            // across instances.
            float minutes = (Time.time - _fightBegin) / 60f;
            if (AttemptDeaths == 0 && minutes < 14f) { name = "S"; return 1.5f; }
            if (AttemptDeaths <= 2 && minutes < 20f) { name = "A"; return 1.25f; }
            name = "B"; return 1f;
        }

        private int _duelDomains;

        private void ApplyStrength()
        {
            // Resets duel state and clears the idle mark. Health and damage scale with finger
            // strength: strength 0.5 gives hp × 0.65 and damage × 0.7 before difficulty
            // multipliers.
            _appliedOverride = FingerWorld.DebugOverride;
            _gojoDealt = 0f;
            _duelStart = -1f;
            _finisherCut = false;
            _duelDomains = 0;
            ZDO z = _nv ? _nv.GetZDO() : null;
            if (z != null) z.Set("sk_idle", 0);
            float strength = FingerWorld.Strength;
            _hpScale = Mathf.Lerp(0.3f, 1f, strength) * FingerWorld.DiffHp;
            _dmgScale = Mathf.Lerp(0.4f, 1f, strength) * FingerWorld.DiffDmg;
            _gojoDown = false;
            _fightBegin = Time.time;
            float hp = SukunaConfig.Health.Value * _hpScale;
            try
            {
                // Health is refilled to the new max. Exceptions are ignored and the old health
                // kept.
                _hum.SetMaxHealth(hp);
                _hum.SetHealth(hp);
            }
            catch { }
            // With all fingers collected, the assist spawns, Mahoraga is queued for the first
            // fight tick and the countdown grows to 10 s for the opening.
            if (FingerWorld.Collected >= FingerWorld.Total)
            {
                SummonGojo();
                _mahoPending = true;
                _fightAt = Time.time + 10f;
            }
            Log.Info($"Sukuna strength: fingers={FingerWorld.Collected}/20 hp={hp:0} dmg x{_dmgScale:0.00}");
        }

        public string BarName()
        {
            float strength = FingerWorld.Strength;
            // The finger count and strength percent are appended only while fingers are missing.
            string extra = FingerWorld.Collected >= FingerWorld.Total ? "" :
                L.F("（{0}/{1} 根手指・強度 {2}%）", FingerWorld.Collected, FingerWorld.Total, Mathf.RoundToInt(strength * 100f));
            return L.T("兩面宿儺") + extra;
        }

        public void OnDied()
        {
            // This runs only once per instance, so rewards cannot be dropped twice. It shows its
            // own banner, so Update then skips its death banner (the death line still plays).
            if (_rewarded) return;
            _rewarded = true;
            DismissGojo();
            MahoragaBoss.DismissAll();
            SukunaSpawner.NoRespawnUntil = Time.time + 40f;
            JujutsuValheim.Fingers.ItadoriGuide.SpawnNear(transform.position);
            // Strength is multiplied by the grade tier. Mathf.Lerp clamps its factor to 0–1, so an
            // S grade at strength 0.8 (1.2) already gives the full amounts.
            float strength = FingerWorld.Strength;
            bool full = FingerWorld.Collected >= FingerWorld.Total;
            Vector3 pos = transform.position + Vector3.up * 1.2f;
            if (_nv && _nv.IsValid())
                _nv.InvokeRPC(ZNetView.Everybody, "JJK_SukunaSay", "", L.T("意外地讓我盡興了一番啊。"), 1f);
            float tier = RewardTier(out string grade);
            strength *= tier;
            JJKHud.Banner(L.T("戰鬥評價\u3000") + grade,
                L.F("用時 {0:0.0} 分鐘\u3000倒下 {1} 次", (Time.time - _fightBegin) / 60f, AttemptDeaths),
                new Color(1f, 0.85f, 0.4f), 4f);
            AttemptDeaths = 0;
            Drop("Coins", Mathf.RoundToInt(Mathf.Lerp(300f, 5000f, strength)), pos);
            Drop("MeadHealthMajor", Mathf.RoundToInt(Mathf.Lerp(2f, 10f, strength)), pos);
            Drop("MeadStaminaLingering", Mathf.RoundToInt(Mathf.Lerp(2f, 10f, strength)), pos);
            Drop("MeadEitrLingering", Mathf.RoundToInt(Mathf.Lerp(1f, 6f, strength)), pos);
            // Flametal needs a graded strength of at least 0.5. Example: strength 0.4 with an S
            // grade (0.6) qualifies.
            if (strength >= 0.5f)
                Drop("Flametal", Mathf.RoundToInt(Mathf.Lerp(0f, 30f, strength)), pos);
            if (full)
            {
                Drop("JJK_SukunaBlade", 1, pos);
                Drop("JJK_SukunaRobe", 1, pos);
                Drop("JJK_SukunaLegs", 1, pos);
            }
            // Sets a global key that includes the current day number.
            if (ZoneSystem.instance != null)
                ZoneSystem.instance.SetGlobalKey("jjk_sk_dead_" + (EnvMan.instance ? EnvMan.instance.GetDay() : 0).ToString());
            Log.Info($"Sukuna died: rewards dropped (strength {strength:0.00}, full={full})");
        }

        private static void Drop(string prefabName, int amount, Vector3 pos)
        {
            // Splits the amount into stacks of the item's max stack size, each at max quality and
            // scattered within 0.8 m. Example: 5000 with a max stack of 999 gives five stacks of
            // 999 and one of 5.
            if (amount <= 0) return;
            GameObject prefab = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(prefabName) : null;
            ItemDrop drop = prefab ? prefab.GetComponent<ItemDrop>() : null;
            if (!drop)
            {
                Log.Warn("Sukuna reward missing item: " + prefabName);
                return;
            }
            int maxStack = Mathf.Max(1, drop.m_itemData.m_shared.m_maxStackSize);
            int left = amount;
            while (left > 0)
            {
                int n = Mathf.Min(left, maxStack);
                ItemDrop.ItemData item = drop.m_itemData.Clone();
                item.m_dropPrefab = prefab;
                item.m_stack = n;
                item.m_quality = Mathf.Max(1, drop.m_itemData.m_shared.m_maxQuality);
                ItemDrop.DropItem(item, n, pos + UnityEngine.Random.insideUnitSphere * 0.8f, Quaternion.identity);
                left -= n;
            }
        }

        // fight opening: the assist fires Purple at him
        private void OpeningTick()
        {
            // Until the opening fires, the assist keeps facing the boss. It fires 2.5 s before
            // _fightAt, so with all fingers that is 7.5 s after the start, and only once per
            // assist.
            if (_assist && !_openingDone) _assist.FaceTo(transform.position);
            if (_openingDone || !_assist || Time.time < _fightAt - 2.5f) return;
            _openingDone = true;
            _assist.JoinRival();
            _assist.OpeningPurple(_hum);
            Log.Info("Sukuna fight opening: Gojo fires Purple");
        }
    }
}
