/*
 * Runs a networked arena boss whose fight state lives in the ZDO, so every client reads the same
 * state, HP, shield, home and timers. The ZNetView owner drives everything: Update sends it
 * through OwnerTick, which walks Idle → Prepare → Fight → Dying → Idle. Other peers only draw the
 * HUD and ring, and claim ownership if the owner is gone. Incoming hits, starts and holds come in
 * as RPCs and are ignored unless they land on the owner during the right state. Attacks are timed
 * through a local queue of delayed actions that RunQueue drains each fight tick. The number of
 * vanilla bosses beaten scales HP, damage, shield charges and which skills are allowed.
 */
using System;
using System.Collections.Generic;
using System.Text;
using JujutsuValheim.Configuration;
using JujutsuValheim.Core;
using JujutsuValheim.Gojo;
using JujutsuValheim.Networking;
using JujutsuValheim.UI;
using JujutsuValheim.Sukuna;
using JujutsuValheim.VFX;
using UnityEngine;

namespace JujutsuValheim.Npc
{
    /// <summary>
    /// "The Strongest" arena boss. A Humanoid driven by an owner-side state machine with
    /// ZDO-synced state, HP, shield and home position.
    /// Gojo's kit: blink, BLUE, RED, BLACK FLASH, hollow PURPLE, the VOID domain, a once-per-fight
    /// reverse-technique heal and an Infinity shield that absorbs whole hits.
    /// </summary>
    public class GojoBoss : MonoBehaviour
    {
        /// <summary>Raw damage of the boss's current attack.</summary>
        public static float MaxHit;
        /// <summary>Set while <see cref="PctHit"/> deals its strike, so damage patches can recognise it.</summary>
        public static bool PercentPass;
        /// <summary>
        /// Last time a boss action took effect; set when the boss leaves monster mode. Starts at
        /// -99 so any "recent hit" window reads as expired.
        /// </summary>
        public static float LastBossHitTime = -99f;

        /// <summary>
        /// ZDO field keys shared by all peers. Timestamps (KT0, KInvuln, KExhaust) are stored as
        /// milliseconds in a long and read back against Now.
        /// </summary>
        private static readonly int KState = "jjk_state".GetStableHashCode();
        private static readonly int KHp = "jjk_hp".GetStableHashCode();
        private static readonly int KMax = "jjk_maxhp".GetStableHashCode();
        private static readonly int KShield = "jjk_shield".GetStableHashCode();
        private static readonly int KT0 = "jjk_t0".GetStableHashCode();
        private static readonly int KHome = "jjk_home".GetStableHashCode();
        private static readonly int KPhase = "jjk_phase".GetStableHashCode();
        private static readonly int KWeak = "jjk_weak".GetStableHashCode();
        private static readonly int KInvuln = "jjk_invuln".GetStableHashCode();
        private static readonly int KExhaust = "jjk_exhaust".GetStableHashCode();
        private static readonly int KDropped = "jjk_dropped".GetStableHashCode();

        /// <summary>One weak-world key per vanilla boss you beat; each makes Gojo weaker next time.</summary>
        public static readonly string[] WeakKeys =
        {
            "defeated_eikthyr", "defeated_gdking", "defeated_bonemass", "defeated_dragon",
            "defeated_goblinking", "defeated_queen", "defeated_fader",
        };
        /// <summary>
        /// Listed in the same order as WeakKeys, one entry per key; both arrays hold seven entries.
        /// </summary>
        public static readonly string[] WeakNames =
        {
            "艾克敘爾", "古樹長老", "骨魔", "莫德", "亞戈斯", "蟲后", "法德",
        };
        /// <summary>Global key set on defeat.</summary>
        public const string BeatenKey = "jjk_gojo_beaten";
        /// <summary>
        /// Length of the reverse-technique heal in seconds. The invulnerability window, the
        /// levitation and the Ascend effect all use this value.
        /// </summary>
        private const float ReverseSeconds = 5f;
        /// <summary>
        /// Enforced in LateUpdate every frame, so other code that rescales the body is undone.
        /// </summary>
        public const float BodyScale = 1.26f;
        public const float DuelSpeed = 2f;
        /// <summary>
        /// `&amp;&amp;` binds tighter than `||`, so this is true when the world key is set, or when
        /// the local player carries the blindfold item, even without a ZoneSystem.
        /// </summary>
        public static bool Beaten =>
            ZoneSystem.instance && ZoneSystem.instance.GetGlobalKey(BeatenKey)
            || HasBlindfold();
        /// <summary>
        /// Scans the local player's inventory by drop-prefab name. It returns false when no local
        /// player exists, such as on a dedicated server.
        /// </summary>
        private static bool HasBlindfold()
        {
            var p = Player.m_localPlayer;
            if (!p) return false;
            foreach (var it in p.GetInventory().GetAllItems())
                if (it.m_dropPrefab && it.m_dropPrefab.name == "JJK_SixEyesBlindfold") return true;
            return false;
        }
        /// <summary>
        /// Counts how many WeakKeys are set as global keys, from 0 to 7. A key that throws is
        /// skipped instead of aborting the count, and the result is 0 without a ZoneSystem.
        /// </summary>
        public static int DefeatedCount()
        {
            int n = 0;
            if (ZoneSystem.instance)
                foreach (var k in WeakKeys) try { if (ZoneSystem.instance.GetGlobalKey(k)) n++; } catch { }
            return n;
        }
        /// <summary>
        /// Per-instance runtime state. Only the owner's copy of these fields drives the fight;
        /// values on other peers are not kept in step.
        /// </summary>
        private ZNetView _nv;
        private Humanoid _hum;
        private Rigidbody _body;
        private LineRenderer _ring;
        /// <summary>
        /// _busyUntil blocks new decisions while an action plays out, and _staggerUntil freezes
        /// movement. _noTarget and _unreachable are accumulated seconds, not timestamps.
        /// </summary>
        private float _busyUntil, _nextDecision, _noTarget, _unreachable, _staggerUntil;
        /// <summary>
        /// Seconds since the last landed melee hit. It feeds the sprint factor and is reset in
        /// MeleeHit.
        /// </summary>
        private float _chase;
        private float _baseRun, _baseSpeed;
        /// <summary>
        /// Absolute Time.time values before which each skill may not be chosen again.
        /// </summary>
        private float _cdBlink, _cdBlue, _cdRed, _cdBlackFlash, _cdPurple, _cdDomain;
        private bool _healed;
        /// <summary>
        /// _skillOk is re-rolled every 0.8 s against SkillChance. It gates every optional skill
        /// until the next roll.
        /// </summary>
        private float _nextRoll; private bool _skillOk;
        private bool _saidMid;
        private float _nextSayAt;
        private float _nextVoice;
        private float _ctlImmuneUntil;   // crowd-control immunity after a full stagger
        private int _lastPhase;
        /// <summary>
        /// Local mirror of the heal's invulnerability, checked by RPC_Hit and RPC_Hold. The ZDO
        /// copy (KInvuln) serves the HUD on the other peers.
        /// </summary>
        private float _invulnUntil;
        private float _healAt;
        private float _holdUntil;
        /// <summary>
        /// Position the body is pinned to while a hold lasts. It is captured only when a new hold
        /// starts, not when one is extended.
        /// </summary>
        private Vector3 _holdPos;
        /// <summary>
        /// Start point of the heal levitation; FightTick lifts the body from here.
        /// </summary>
        private Vector3 _levBase;
        private float _nextOwnerCheck;
        private float _warnT;
        private bool _wonSaid;
        /// <summary>
        /// Throttle timestamps: aura drain every 0.5 s, monster-mode strike every 0.3 s,
        /// black-flash effect every 1.2 s.
        /// </summary>
        private float _nextDrain;
        private float _nextStrike;
        private float _nextFlash;
        /// <summary>
        /// Set while fighting a monster, so the first tick back on a player or rival can pause
        /// instead of attacking at once.
        /// </summary>
        private bool _wasMonsterMode;
        /// <summary>
        /// Static, so the bone list is logged once per process, not once per boss.
        /// </summary>
        private static bool _bonesLogged;
        /// <summary>
        /// Set by JoinRival. An assist copy is destroyed instead of reset, and never drops gear or
        /// sets the beaten key.
        /// </summary>
        private bool _assist;
        private SukunaBoss _duelRival;
        private float _assistLost;
        private Animator[] _anims;

        /// <summary>
        /// Starts at an invalid value so the first Update always calls OnStateChanged, applying
        /// faction and ring for whatever state the ZDO already holds.
        /// </summary>
        private BossState _seen = (BossState)(-1);
        private readonly List<GameObject> _pieces = new List<GameObject>();
        /// <summary>
        /// Local resource spent by skills and regenerated in FightTick. When it falls to 0.5 or
        /// below, exhaustion starts. It is not synced, so a new owner starts from its own copy.
        /// </summary>
        private float _ce = 100f;
        /// <summary>
        /// Pending (due time, action) pairs from After. SetState, staggers, holds and heals clear
        /// it, which cancels any attack still in flight.
        /// </summary>
        private readonly List<KeyValuePair<float, Action>> _queue = new List<KeyValuePair<float, Action>>();
        private float _lastShieldHit = -9f;
        private float _lastCount = -1f;
        /// <summary>
        /// Next allowed reflect time per character instance ID.
        /// </summary>
        private readonly Dictionary<int, float> _reflectAt = new Dictionary<int, float>();
        /// <summary>
        /// Only the renderers and colliders that SplitVisual turned off, so RestoreVisual
        /// re-enables exactly those.
        /// </summary>
        private readonly List<Renderer> _hidden = new List<Renderer>();
        private readonly List<Collider> _disabled = new List<Collider>();
        /// <summary>
        /// Last speed given to the animators; SetAnimSpeed skips the work when the value has not
        /// changed.
        /// </summary>
        private float _animSet = 1f;

        /// <summary>
        /// Registers in the live set that DismissAssists and the Sukuna duel search by snapshot.
        /// </summary>
        private void OnEnable() => Live<GojoBoss>.Add(this);
        private void OnDisable() => Live<GojoBoss>.Remove(this);

        /// <summary>
        /// Null until the net view is valid. Every ZDO-backed property below falls back to a
        /// default when this is null.
        /// </summary>
        private ZDO Z => _nv && _nv.IsValid() ? _nv.GetZDO() : null;
        public BossState State => Z != null ? (BossState)Z.GetInt(KState, (int)BossState.Idle) : BossState.Idle;
        public bool Fighting => State == BossState.Fight;
        public bool Engaged => State == BossState.Prepare || State == BossState.Fight;
        /// <summary>
        /// A zero vector means "not yet recorded", so the current position is used until Start or
        /// the owner stores a home.
        /// </summary>
        public UnityEngine.Vector3 Home => Z != null && Z.GetVec3(KHome, Vector3.zero) != Vector3.zero ? Z.GetVec3(KHome, Vector3.zero) : transform.position;
        /// <summary>
        /// Network time when ZNet exists, so all peers measure Elapsed against the same clock.
        /// Otherwise local time.
        /// </summary>
        private static double Now => ZNet.instance ? ZNet.instance.GetTimeSeconds() : Time.timeAsDouble;
        /// <summary>
        /// Seconds since the last state change. SetState and Die stamp KT0 in milliseconds.
        /// </summary>
        private float Elapsed => Z != null ? (float)(Now - Z.GetLong(KT0, 0) / 1000.0) : 0;
        private float Hp => Z != null ? Z.GetFloat(KHp, 1f) : 1f;
        /// <summary>
        /// Floored at 1 so Hp / MaxHp never divides by zero.
        /// </summary>
        private float MaxHp => Z != null ? Mathf.Max(1f, Z.GetFloat(KMax, 1f)) : 1f;
        private float Shield => Z != null ? Z.GetFloat(KShield, 0f) : 0f;
        private bool Exhausted => Z != null && Now < Z.GetLong(KExhaust, 0) / 1000.0;
        /// <summary>
        /// Above 65% HP gives phase 0, above 30% gives phase 1, otherwise phase 2. For example,
        /// 500/1000 HP is phase 1 and 290/1000 is phase 2. Because the heal can raise HP, the phase
        /// can go back down.
        /// </summary>
        private int Phase => Hp / MaxHp > 0.65f ? 0 : (Hp / MaxHp > 0.3f ? 1 : 2);

        /// <summary>Offensive tempo rises in the final phase and during a duel.</summary>
        private float Rage => (Phase >= 2 ? 1.35f : 1f) * DuelMul;
        /// <summary>
        /// Cooldowns shrink as Rage grows. With a config scale of 1 in a phase-2 duel, 1 / 2.7
        /// gives about 0.37, so a 14 s blink cooldown becomes about 5.2 s.
        /// </summary>
        private float CdScale => BossConfig.CooldownScale.Value / Rage;

        /// <summary>Skill use chance: 25% → 70% as HP falls.</summary>
        private float SkillChance => Mathf.Min(0.7f,
            Mathf.Lerp(0.25f, 0.7f, 1f - Mathf.Clamp01(Hp / MaxHp)));

        /// <summary>
        /// True only while RivalSukuna finds a fighting Sukuna nearby; it speeds up the queue, the
        /// animations and the busy timers.
        /// </summary>
        private float DuelMul => _duelRival ? DuelSpeed : 1f;
        public float PublicHp => Hp;
        public float PublicMaxHp => MaxHp;
        /// <summary>
        /// Assist copies are recognised purely by their GameObject name prefix.
        /// </summary>
        public bool IsAssist => name.StartsWith("JJK_GojoAssist");

        /// <summary>
        /// RPC handlers are registered only when a ZDO already exists. Without one the boss stays
        /// inert, because every ZDO-backed property then returns its default.
        /// </summary>
        private void Awake()
        {
            _nv = GetComponent<ZNetView>();
            _hum = GetComponent<Humanoid>();
            _body = GetComponent<Rigidbody>();
            if (!_nv || _nv.GetZDO() == null) return;
            _nv.Register<float, Vector3, float>("JJK_BossHit", RPC_Hit);
            _nv.Register("JJK_BossStart", RPC_Start);
            _nv.Register<string>("JJK_BossMsg", RPC_Msg);
            _nv.Register<string, string, string, float>("JJK_BossSay", RPC_Say);
            _nv.Register<float>("JJK_BossHold", RPC_Hold);
        }

        /// <summary>
        /// Every peer attaches the hand aura, shown only during Fight. Only assists get an overhead
        /// bar, because the main boss uses the HUD boss bar.
        /// </summary>
        private void Start()
        {
            bool assist = IsAssist;
            HandAura.Attach(gameObject, new Color(0.04f, 0.10f, 0.5f), () => State == BossState.Fight, true);
            if (assist)
                OverheadBar.Attach(gameObject, L.T("五條悟"),
                    new Color(0.3f, 0.7f, 1f), 3.5f, () => Hp / MaxHp, null,
                    () => State == BossState.Fight);
            // Only the owner records home, and only once, so a boss that has already moved keeps
            // its original arena centre.
            if (Z != null && _nv.IsOwner() && Z.GetVec3(KHome, Vector3.zero) == Vector3.zero)
                Z.Set(KHome, transform.position);
        }

        /// <summary>
        /// Static entry point for starting the fight. RPC_Start acts only on the owner and only
        /// from Idle.
        /// </summary>
        public static void RequestStart(GojoBoss boss)
        {
            if (boss && boss._nv && boss._nv.IsValid()) boss._nv.InvokeRPC("JJK_BossStart");
        }

        /// <summary>
        /// Forwards damage, pushback and stagger to the boss's owner, where RPC_Hit applies them to
        /// the ZDO HP.
        /// </summary>
        public void SendHit(float damage, Vector3 push, float stagger)
        {
            if (_nv && _nv.IsValid()) _nv.InvokeRPC("JJK_BossHit", damage, push, stagger);
        }

        /// <summary>
        /// A repeated start request, or one sent while Prepare or Fight is running, is dropped by
        /// the state check.
        /// </summary>
        private void RPC_Start(long sender)
        {
            if (!_nv.IsOwner() || State != BossState.Idle) return;
            SetState(BossState.Prepare);
            _saidMid = false;
            Msg(L.T("五條悟進入戰鬥狀態！"));
            Say("prepare");
        }

        /// <summary>
        /// One shared voice window: the main boss can speak every 8 s, assists every 25 s. The
        /// window is consumed even when no line is found. A callout with no line is still sent,
        /// with empty clip and text.
        /// </summary>
        private void Say(string category, string callout = "")
        {
            if (Time.time < _nextSayAt) return;
            _nextSayAt = Time.time + (IsAssist ? 25f : 8f);   // assists speak rarely; one voice window
            var l = BossLines.Pick(category);
            if (l == null && string.IsNullOrEmpty(callout)) return;
            if (_nv && _nv.IsValid()) _nv.InvokeRPC(ZNetView.Everybody, "JJK_BossSay", l != null ? l.clip : "", l != null ? l.text : "", callout, l != null ? l.vol : 1f);
        }

        /// <summary>Rate-limited voice line without a callout.</summary>
        private void Voice(string category, float prob = 1f)
        {
            // Probability gate first, so a failed roll does not consume the 20 s cooldown.
            if (Time.time < _nextVoice || UnityEngine.Random.value > prob) return;
            var l = BossLines.Pick(category);
            if (l == null || !_nv || !_nv.IsValid()) return;
            _nextVoice = Time.time + 20f;
            // Volume is 84% of the line's volume but never below 0.84, so a 0.5 line plays at 0.84
            // and a 1.5 line at 1.26.
            _nv.InvokeRPC(ZNetView.Everybody, "JJK_BossSay", l.clip, l.text, "", Mathf.Max(0.84f, l.vol * 0.84f));
        }

        // Skill callout, plus a rate-limited voice line matching the technique.
        private void Call(string name, string sfx = "")
        {
            // The second argument is sent as the clip, so a technique's charge sound plays
            // alongside the callout text.
            if (_nv && _nv.IsValid()) _nv.InvokeRPC(ZNetView.Everybody, "JJK_BossSay", sfx, "", name, 1f);
            // The callout is the source text, so it is matched against the source fragments.
            Voice(name.Contains("蒼") ? "gojo_blue" : name.Contains("赫") ? "gojo_red"
                : name.Contains("茈") ? "gojo_purple" : name.Contains("無量空") ? "gojo_domain" : "gojo_taunt",
                  name.Contains("無量空") || name.Contains("茈") ? 1f : 0.6f);
        }

        /// <summary>One spoken line: clip (under the music), subtitle, and an in-world-big callout.</summary>
        private void RPC_Say(long sender, string clip, string text, string callout, float vol)
        {
            // Runs on every peer. Players farther than twice the arena radius from the boss's
            // current position hear and see nothing.
            var p = Player.m_localPlayer;
            if (!p || Vector3.Distance(p.transform.position, transform.position) > BossConfig.ArenaRadius.Value * 2f) return;
            Core.Log.Info("Boss say: clip=" + clip + " text=" + text + " callout=" + callout);
            JujutsuValheim.Audio.CombatMusic.DuckFor(!string.IsNullOrEmpty(clip) ? 3.2f : 1.8f);
            if (!string.IsNullOrEmpty(clip)) VFX.AudioBank.PlayGlobal(clip, vol);
            // The subtitle stays 0.22 s per character, at least 2.5 s. A 20-character line shows
            // for 4.4 s.
            if (!string.IsNullOrEmpty(text)) JJKHud.Subtitle(L.T("五條悟"), text, Mathf.Max(2.5f, text.Length * 0.22f));
            if (!string.IsNullOrEmpty(callout)) JJKHud.Callout(callout, new Color(1f, 0.3f, 0.25f), 1.6f);
        }

        private void RPC_Msg(long sender, string text)
        {
            // Unlike RPC_Say, this range check uses the arena home, not the boss's current
            // position.
            var p = Player.m_localPlayer;
            if (p && Vector3.Distance(p.transform.position, Home) < BossConfig.ArenaRadius.Value * 2f)
                JJKHud.Banner(L.T("五條悟"), text, new Color(1f, 0.35f, 0.3f), 2.2f);
        }

        private void Msg(string text)
        {
            // Assists never broadcast banners, so the main boss's messages are not duplicated.
            if (IsAssist) return;
            if (_nv && _nv.IsValid()) _nv.InvokeRPC(ZNetView.Everybody, "JJK_BossMsg", text);
        }

        // ---------------- incoming damage ----------------

        /// <summary>Infinity charges: one fewer from 3 beaten bosses, another from 6.</summary>
        private static int InfinityCharges(int weak) =>
            Mathf.Max(0, BossConfig.InfinityCharges.Value - (weak >= 3 ? 1 : 0) - (weak >= 6 ? 1 : 0));

        private int Weak => Z != null ? Z.GetInt(KWeak, 0) : 0;
        /// <summary>Each beaten boss softens Gojo's output.</summary>
        public float DamageScale => Mathf.Max(0.3f, 1f - BossConfig.WeakDamage.Value * Weak);

        private void RPC_Hit(long sender, float dmg, Vector3 push, float stagger)
        {
            // Hits are ignored off the owner, outside Fight, and during the heal's
            // invulnerability. That includes their pushback and stagger.
            if (!_nv.IsOwner() || State != BossState.Fight || Time.time < _invulnUntil) return;
            if (push.sqrMagnitude > 0.01f)
                try { _hum.ApplyPushback(push.normalized, Mathf.Min(push.magnitude * 0.5f, 60f)); } catch { }
            // A stagger of 50 or more interrupts the boss for 2 s, cancels queued attacks, and
            // then grants 12 s in which further staggers are ignored.
            if (stagger >= 50f && Time.time > _ctlImmuneUntil)   // crowd-control immunity between staggers
            {
                _staggerUntil = Time.time + 2f;
                _busyUntil = Mathf.Max(_busyUntil, Time.time + 2f);
                _ctlImmuneUntil = Time.time + 12f;
                _queue.Clear();
                _hum.SetMoveDir(Vector3.zero);
                TechniqueNetwork.BroadcastVfx(VfxKind.Fusion, transform.position + Vector3.up, 1.6f, 0.5f);
            }
            // Zero-damage hits can still push and stagger, but stop here before touching the
            // shield or HP.
            if (dmg <= 0f) return;
            float max = MaxHp;
            // Single-hit cap before shield/exhaust/HP.
            dmg = Mathf.Min(dmg, max * BossConfig.BossHitCap.Value);
            if (Exhausted) dmg *= 1f + BossConfig.ExhaustBonus.Value;
            float shield = Shield;
            // While any charge remains, the whole hit is absorbed. Hits under 3, or within 0.25 s
            // of the last consumed charge, are absorbed without spending one, so a
            // multi-projectile volley costs only a single charge.
            if (shield > 0.5f)
            {
                if (dmg >= 3f && Time.time - _lastShieldHit > 0.25f) // one shield per hit event, not per AoE volley
                {
                    _lastShieldHit = Time.time;
                    shield -= 1f; Z.Set(KShield, shield);
                    TechniqueNetwork.BroadcastVfx(VfxKind.Fusion, transform.position + Vector3.up, 1.5f, 0.35f);
                    // Breaking the last charge staggers the boss for 1.5 s.
                    if (shield <= 0.5f) { _staggerUntil = Time.time + 1.5f; _busyUntil = Mathf.Max(_busyUntil, Time.time + 1.5f); Msg(L.T("「無限」被打破了！")); }
                }
                return;
            }
            // HP is written to the ZDO before the heal check, so a lethal hit still shows its
            // damage until Heal lifts HP back to at least 1.
            float hp = Mathf.Max(0f, Hp - dmg);
            Z.Set(KHp, hp);
            if (!_healed)
            {
                // Until the single heal is used, crossing 30% or reaching 0 triggers the heal
                // instead of death. For example, MaxHp 1000 at 350 taking 100 lands at 25% and
                // heals. Once _healed is set, only HP 0 kills.
                if (hp <= 0f || hp / max <= 0.3f) { Heal(); return; }
            }
            if (hp <= 0f) { Die(); }
        }

        // ---------------- state machine ----------------

        private void SetState(BossState s)
        {
            // Writes state and timestamp together so Elapsed restarts from the change. Any queued
            // action and busy time from the previous state is dropped.
            if (Z == null) return;
            Z.Set(KState, (int)s);
            Z.Set(KT0, (long)(Now * 1000.0));
            _queue.Clear(); _busyUntil = 0f;
            if (s == BossState.Fight) BeginFight();
        }

        /// <summary>Per-encounter state, set once on Prepare->Fight.</summary>
        private void BeginFight()
        {
            // The main boss clears any assist copies left over before its own fight begins.
            if (!IsAssist) DismissAssists();
            // Counts living players inside the arena. At least 1 is counted, so solo and empty
            // starts scale the same.
            int p = 0;
            foreach (var pl in Player.GetAllPlayers())
                if (pl && !pl.IsDead() && Inside(pl.transform.position, 1f)) p++;
            p = Mathf.Max(1, p);
            int weak = DefeatedCount();
            Z.Set(KWeak, weak);
            // Group scaling: more players in the ring = a tankier Gojo, and every beaten
            // boss chips off his base HP (floored at 30% of base).
            float maxHp = BossConfig.Hp.Value * (1f + BossConfig.HpPerExtraPlayer.Value * (p - 1))
                          * Mathf.Max(0.3f, 1f - BossConfig.WeakHp.Value * weak);
            Z.Set(KMax, maxHp);
            Z.Set(KHp, maxHp);
            Z.Set(KShield, (float)InfinityCharges(weak));
            Z.Set(KExhaust, 0L);
            // Cleared so the Dying tick can drop gear once for this fight.
            Z.Set(KDropped, false);
            _lastPhase = 0;
            _wonSaid = false;
            _ce = 100f;
            _healed = weak >= 4;   // from four beaten bosses on, no reverse-technique heal
            _noTarget = 0f; _unreachable = 0f; _chase = 0f;
            // Openers are staggered so the boss does not fire every skill at once. Blue, black
            // flash, red and blink scale with CdScale; purple (20 s) and domain (25 s) do not.
            _cdBlink = Time.time + 10f * CdScale; _cdBlue = Time.time + 6f * CdScale; _cdRed = Time.time + 9f * CdScale;
            _cdBlackFlash = Time.time + 8f * CdScale; _cdPurple = Time.time + 20f; _cdDomain = Time.time + 25f;
        }

        /// <summary>Back to Idle at home with full HP; assist copies are removed instead.</summary>
        private void ResetToIdle()
        {
            if (Z == null) return;
            // Assist copies are removed from the network instead of returning home.
            if (_assist) { if (ZNetScene.instance) ZNetScene.instance.Destroy(gameObject); return; }
            // Base speeds are restored only if FightTick captured them, undoing its sprint and
            // rage multipliers.
            if (_baseRun > 0f) { _hum.m_runSpeed = _baseRun; _hum.m_speed = _baseSpeed; }
            _duelRival = null;
            SetAnimSpeed(1f); _chase = 0f; _queue.Clear(); _busyUntil = 0f;
            Z.Set(KState, (int)BossState.Idle);
            // Full HP with no shield. BeginFight sets the real max HP and charges again on the
            // next fight.
            Z.Set(KHp, MaxHp); Z.Set(KShield, 0f);
            Z.Set(KDropped, false);
            Teleport(Home);
        }

        private void Die()
        {
            if (Z == null) return;
            _duelRival = null;
            SetAnimSpeed(1f);
            // Stamping KT0 starts the Dying clock that OwnerTick compares against DropDelay and
            // RespawnDelay.
            Z.Set(KHp, 0f); Z.Set(KState, (int)BossState.Dying);
            Z.Set(KT0, (long)(Now * 1000.0)); Z.Set(KDropped, false);
            _queue.Clear();
            // The coroutine clears the voice window before its second line, so the follow-up is
            // not blocked by the 8 s gap the first line just set.
            Say("death", L.T("會贏哦♥")); StartCoroutine(SayLater("death2", 0.95f));
        }

        // ---------------- fight FSM (owner only) ----------------

        private System.Collections.IEnumerator SayLater(string category, float delay)
        { yield return new WaitForSeconds(delay); _nextSayAt = 0f; Say(category); } // a follow-up line of the same voice window

        private bool Invulnerable => Z != null && Now < Z.GetLong(KInvuln, 0) / 1000.0;

        /// <summary>Reverse cursed technique: once per fight, invulnerable and levitating until it completes.</summary>
        private void Heal()
        {
            // Marked first so a hit arriving during the heal cannot trigger a second one.
            _healed = true;
            _invulnUntil = Time.time + ReverseSeconds;
            _healAt = _invulnUntil;
            Z.Set(KInvuln, (long)((Now + ReverseSeconds) * 1000.0));
            // A lethal hit that led here left HP at 0; HP is raised to at least 1 so the boss is
            // not shown dead.
            Z.Set(KHp, Mathf.Max(1f, Hp));
            // The boss stays busy and staggered for 0.3 s past the heal's end, giving FinishHeal
            // time to run before any action.
            _busyUntil = _healAt + 0.3f;
            _staggerUntil = _busyUntil;
            _queue.Clear();
            _hum.SetMoveDir(Vector3.zero);
            Call("反轉術式");
            Say("heal");
            TechniqueNetwork.BroadcastVfx(VfxKind.Heal, transform.position, 3f, 1.4f, true);
            _levBase = transform.position;
            // Passes the boss's ZDOID so the ascend effect can follow this character on every
            // peer.
            TechniqueNetwork.BroadcastVfx(VfxKind.Ascend, transform.position, 3f, ReverseSeconds, true, _hum.GetZDOID());
        }

        private void FinishHeal()
        {
            _healAt = 0f;
            // Restores HP to at least 30% plus HealFraction of max. With HealFraction 0.4, HP
            // becomes 70%, or stays higher if it already was. The Infinity shield is refilled as
            // well.
            float max = MaxHp * (0.3f + BossConfig.HealFraction.Value);
            Z.Set(KHp, Mathf.Max(Hp, max));
            Z.Set(KShield, (float)InfinityCharges(Weak));
            TechniqueNetwork.BroadcastVfx(VfxKind.Heal, transform.position, 4.5f, 1.6f, true);
            Msg(L.T("反轉術式完成，戰鬥繼續！"));
        }

        /// <summary>Holds Gojo in place for the given seconds.</summary>
        public void Hold(float seconds)
        {
            // Forwarded to the owner. RPC_Hold ignores holds outside Fight and during the heal.
            if (_nv && _nv.IsValid()) _nv.InvokeRPC("JJK_BossHold", seconds);
        }

        private void RPC_Hold(long sender, float seconds)
        {
            if (!_nv.IsOwner() || State != BossState.Fight || Time.time < _invulnUntil) return;
            // A new hold captures the current position; extending a running hold keeps the
            // original pin point.
            if (Time.time >= _holdUntil) _holdPos = transform.position;
            // Overlapping holds keep the later end time; they do not add up.
            _holdUntil = Mathf.Max(_holdUntil, Time.time + seconds);
            _busyUntil = Mathf.Max(_busyUntil, _holdUntil);
            _queue.Clear();
        }

        private void LateUpdate()
        {
            // Resets the scale only when it has drifted, so the assignment is skipped on most
            // frames.
            if ((transform.localScale - Vector3.one * BodyScale).sqrMagnitude > 1e-4f) transform.localScale = Vector3.one * BodyScale;
        }

        private void Update()
        {
            if (Z == null) return;
            var st = State;
            // Runs on every peer, so visuals (faction, split body, ring) follow the synced state
            // wherever the boss is seen.
            if (st != _seen) OnStateChanged(_seen, st);
            _seen = st;
            ClientHud(st);
            // Only the owner runs the fight logic; everyone else only watches whether the owner is
            // still present.
            if (_nv.IsOwner()) { OwnerTick(st); return; }
            OwnerWatchdog();
        }

        /// <summary>
        /// Non-owner clients: if the boss has no owner or its owner has left, claim ownership
        /// so the fight keeps running.
        /// </summary>
        private void OwnerWatchdog()
        {
            // Checked at most once per second.
            if (Time.time < _nextOwnerCheck || !_nv || !_nv.IsValid()) return;
            _nextOwnerCheck = Time.time + 1f;
            if (!Player.m_localPlayer || !ZNet.instance) return;
            long owner = Z.GetOwner();
            // Ownership is claimed when there is no owner or, on the server (the only one that
            // knows every peer), the owner is another session with no known peer.
            if (owner == 0 || ZNet.instance.IsServer() && owner != ZDOMan.GetSessionID() && ZNet.instance.GetPeer(owner) == null)
            {
                _nv.ClaimOwnership();
                int vis = 0, all = 0;
                // Counts visible renderers for the log only.
                foreach (var r in GetComponentsInChildren<Renderer>(true)) { all++; if (r.enabled && r.gameObject.activeInHierarchy) vis++; }
                Core.Log.Info("Boss owner lost (owner=" + owner + "), claimed -> now " + Z.GetOwner()
                              + " (session " + ZDOMan.GetSessionID() + "); renderers on " + vis + "/" + all + ", pos " + transform.position);
            }
        }

        private void OnStateChanged(BossState from, BossState to)
        {
            // Only the Fight state uses the boss faction; otherwise the boss counts as player
            // faction.
            if (_hum) _hum.m_faction = to == BossState.Fight ? Character.Faction.Boss : Character.Faction.Players;
            // Entering Dying splits the body; leaving Dying, normally to Idle, restores it.
            if (to == BossState.Dying) SplitVisual();
            else if (from == BossState.Dying) RestoreVisual();
            if (to == BossState.Fight) BuildRing();
            else DestroyRing();
        }

        /// <summary>
        /// Runs on every peer each frame and drives the local countdown, boss bar, warnings and
        /// ring fade.
        /// </summary>
        private void ClientHud(BossState st)
        {
            var p = Player.m_localPlayer;
            if (!p) return;
            float d = Vector3.Distance(p.transform.position, Home);
            if (st == BossState.Prepare)
            {
                float left = BossConfig.PrepareSeconds.Value - Elapsed;
                if (d < BossConfig.ArenaRadius.Value * 2f && left > 0f)
                {
                    // The banner is shown only when the whole-second value changes. 4.3 s left
                    // shows "5", then nothing until it reaches 3.99.
                    float count = Mathf.Ceil(left);
                    if (!Mathf.Approximately(count, _lastCount)) { _lastCount = count; JJKHud.Banner(L.T("戰鬥開始"), $"{count:0}", new Color(1f, 0.35f, 0.3f), 1.1f); }
                }
            }
            else _lastCount = -1f;
            if (st == BossState.Fight)
            {
                bool inCity = Sukuna.CityArena.Contains(p.transform.position);
                // The boss bar appears within 1.5× the arena radius, or anywhere inside the city
                // arena.
                if (d < BossConfig.ArenaRadius.Value * 1.5f || inCity)
                {
                    string status = Invulnerable ? L.T("反轉術式（無敵）")
                        : Time.time < _holdUntil ? L.T("被無量空處困住") : Exhausted ? L.T("咒力耗盡") : Phase == 2 ? L.T("第三階段") : Phase == 1 ? L.T("第二階段") : L.T("第一階段");
                    // Shield fraction is measured against the current charge count, with a
                    // denominator of at least 1 so zero charges do not divide by zero.
                    if (!IsAssist) JJKHud.ShowBoss(L.T("五條悟"), Hp / MaxHp, Shield / Mathf.Max(1f, InfinityCharges(Weak)), status);
                    JujutsuValheim.Audio.CombatMusic.ForceFor(4f);
                    // Warns every 3 s past 88% of the radius. Past the full radius the toast
                    // changes text and uses the warning style.
                    if (!IsAssist && !inCity && d > BossConfig.ArenaRadius.Value * 0.88f && Time.time > _warnT)
                    {
                        _warnT = Time.time + 3f;
                        JJKHud.Toast(d > BossConfig.ArenaRadius.Value ? L.T("你已離開結界，五條悟不再追擊") : L.T("接近結界邊界"), d > BossConfig.ArenaRadius.Value ? ToastKind.Warn : default(ToastKind));
                    }
                }
            }
            if (_ring)
            {
                // Alpha ramps from 0.15 at 70% of the radius to 0.75 at the edge. With radius 30
                // and distance 25.5, (25.5 − 21) / 9 = 0.5 gives 0.45.
                Color rc = _ring.startColor; rc.a = Mathf.Lerp(0.15f, 0.75f, Mathf.Clamp01((d - BossConfig.ArenaRadius.Value * 0.7f) / (BossConfig.ArenaRadius.Value * 0.3f)));
                _ring.startColor = _ring.endColor = rc;
            }
        }

        private bool Inside(Vector3 pos, float margin = 1f)
        {
            // When both the position and home are inside the city arena, the whole city counts as
            // inside.
            if (Sukuna.CityArena.Contains(pos) && Sukuna.CityArena.Contains(Home)) return true;
            var home = Home;
            var off = pos - home; off.y = 0f;
            // Horizontal distance scaled by margin, plus a separate vertical limit, so a player
            // high above or below the ring is outside.
            return off.magnitude <= BossConfig.ArenaRadius.Value * margin && Mathf.Abs(pos.y - home.y) <= BossConfig.ArenaHeight.Value;
        }

        private void OwnerTick(BossState st)
        {
            switch (st)
            {
                case BossState.Prepare:
                    FaceNearest();
                    // A second prepare line is spoken once, at 55% of the countdown.
                    if (!_saidMid && Elapsed >= BossConfig.PrepareSeconds.Value * 0.55f) { _saidMid = true; Say("prepare"); }
                    if (Elapsed >= BossConfig.PrepareSeconds.Value) SetState(BossState.Fight);
                    break;
                case BossState.Fight:
                    FightTick();
                    break;
                case BossState.Dying:
                    // The KDropped flag lives in the ZDO, so a new owner taking over during Dying
                    // does not drop a second set.
                    if (Elapsed >= BossConfig.DropDelay.Value && !Z.GetBool(KDropped, false))
                    {
                        Z.Set(KDropped, true);
                        if (!_assist) { DropGear(); if (ZoneSystem.instance) ZoneSystem.instance.SetGlobalKey(BeatenKey); }
                    }
                    // After RespawnDelay the boss returns home as Idle, and an assist copy is
                    // destroyed instead.
                    if (Elapsed >= BossConfig.RespawnDelay.Value) ResetToIdle();
                    break;
            }
        }

        /// <summary>Nearest monster foe or player ally within 15 m.</summary>
        private Character NearestFoe(out float dist)
        {
            // Includes anything Targeting marks as a monster foe or a player ally within 15 m, not
            // only hostile monsters.
            Character best = null; dist = float.MaxValue;
            foreach (var c in Character.GetAllCharacters())
            {
                if (!Targeting.IsMonsterFoe(c) && !Targeting.IsPlayerAlly(c)) continue;
                float d = Vector3.Distance(c.transform.position, transform.position);
                if (d < 15f && d < dist) { dist = d; best = c; }
            }
            return best;
        }

        /// <summary>True when a player lies dead inside the arena.</summary>
        private bool AnyDeadInside()
        {
            // Any player lying dead inside the arena ends the fight in FightTick.
            foreach (var p in Player.GetAllPlayers()) if (p && p.IsDead() && Inside(p.transform.position, 1f)) return true;
            return false;
        }

        /// <summary>
        /// Only living players inside the arena can be targeted; dist stays at float.MaxValue when
        /// none qualifies.
        /// </summary>
        private Player Nearest(out float dist)
        {
            Player best = null; dist = float.MaxValue;
            foreach (var p in Player.GetAllPlayers())
                if (p && !p.IsDead() && Inside(p.transform.position, 1f))
                { float d = Vector3.Distance(p.transform.position, transform.position); if (d < dist) { dist = d; best = p; } }
            return best;
        }

        private void FaceNearest()
        {
            var p = Nearest(out _); if (!p) return;
            var d = p.transform.position - transform.position; d.y = 0;
            if (d.sqrMagnitude > 0.01f) _hum.SetLookDir(d.normalized, 0f);
        }

        /// <summary>
        /// Walks backwards so RemoveAt does not skip entries. Actions added during the pass land
        /// beyond the start index and run on a later tick. A failing action is logged and the rest
        /// still run.
        /// </summary>
        private void RunQueue()
        {
            for (int i = _queue.Count - 1; i >= 0; i--)
                if (Time.time >= _queue[i].Key)
                {
                    var a = _queue[i].Value; _queue.RemoveAt(i);
                    try { a(); } catch (Exception e) { Core.Log.Warn("Boss action failed: " + e.Message); }
                }
        }

        /// <summary>Queued boss actions run faster at duel speed.</summary>
        private void After(float delay, Action a) => _queue.Add(new KeyValuePair<float, Action>(Time.time + delay / DuelMul, a));

        /// <summary>
        /// Damage is a share of the target's max HP, at least 1, with no stagger. PercentPass is
        /// raised only for the duration of Damage and cleared in finally even if Damage throws.
        /// </summary>
        public void PctHit(Character c, float pct)
        {
            if (!c || c.IsDead()) return;
            var h = new HitData();
            h.m_damage = new HitData.DamageTypes { m_damage = Mathf.Max(1f, c.GetMaxHealth() * pct) };
            h.m_point = c.GetCenterPoint(); h.m_dir = (c.transform.position - transform.position).normalized;
            h.m_staggerMultiplier = 0f;
            h.SetAttacker(_hum);
            PercentPass = true;
            try { c.Damage(h); } finally { PercentPass = false; }
        }

        /// <summary>Strikes an attacker back for 4% of its max HP, at most once per 0.4 s per attacker.</summary>
        public void Reflect(Character attacker)
        {
            if (!attacker || attacker.IsDead()) return;
            int id = attacker.GetInstanceID();
            // A per-instance cooldown, so several characters hitting at once are each reflected.
            if (_reflectAt.TryGetValue(id, out float nextOk) && Time.time < nextOk) return;
            _reflectAt[id] = Time.time + 0.4f;
            PctHit(attacker, 0.04f);
        }

        /// <summary>Every 0.5 s, monster foes within 9 m lose 2% of their max HP.</summary>
        private void AuraDrain()
        {
            // 2% every 0.5 s is 4% of max HP per second for every monster foe within 9 m.
            if (Time.time < _nextDrain) return;
            _nextDrain = Time.time + 0.5f;
            foreach (var c in Character.GetAllCharacters())
                if (c && Targeting.IsMonsterFoe(c) && Vector3.Distance(c.transform.position, transform.position) < 9f)
                    PctHit(c, 0.02f);
        }

        /// <summary>Against a monster: blink beside it and strike repeatedly.</summary>
        private void MonsterMode(Character target)
        {
            // The boss never walks in this mode; it only blinks.
            _hum.SetMoveDir(Vector3.zero);
            if (Time.time < _nextStrike) return;
            _nextStrike = Time.time + 0.3f;
            // Picks the spot 2 m from the target on the boss's side. When the two overlap, it uses
            // the point behind the target instead.
            var away = transform.position - target.transform.position; away.y = 0f;
            if (away.sqrMagnitude < 0.01f) away = -target.transform.forward;
            var spot = target.transform.position + away.normalized * 2f;
            // The spot takes the target's height so the boss lands level with it.
            spot.y = target.transform.position.y;
            Teleport(spot);
            var look = target.transform.position - spot; look.y = 0f;
            if (look.sqrMagnitude > 0.01f) transform.rotation = Quaternion.LookRotation(look.normalized);
            if (Time.time >= _nextFlash)
            {
                _nextFlash = Time.time + 1.2f;
                TechniqueNetwork.BroadcastVfx(VfxKind.BlackFlash, spot + Vector3.up, 1f, 0.4f, true);
            }
            TryAnimate();
            // Swings every 0.3 s. MeleeHit still checks range and facing, which the teleport and
            // rotation above satisfy.
            MeleeHit(target, BossConfig.MeleeDamage.Value, false);
        }

        /// <summary>
        /// Per-frame owner logic for the Fight state. Each blocking condition returns early, so
        /// later steps run only when nothing higher has priority.
        /// </summary>
        private void FightTick()
        {
            AuraDrain();
            _duelRival = RivalSukuna();
            // In a duel, busy time drains at DuelMul times real time; at duel speed 2, a 1.2 s
            // wait ends after 0.6 s.
            if (DuelMul > 1f && _busyUntil > Time.time) _busyUntil -= Time.deltaTime * (DuelMul - 1f);
            SetAnimSpeed(DuelMul);
            AssistWatch();
            RunQueue();
            if (_healAt > 0f && Time.time >= _healAt) FinishHeal();
            if (Time.time < _invulnUntil)
            {
                _hum.SetMoveDir(Vector3.zero);
                // With a 5 s heal, rise stays 0 for the first 2 s, then climbs to 1 over the last
                // 3 s, lifting the body up to 8 m with smoothing.
                float rise = Mathf.Clamp01(1f - (_invulnUntil - Time.time) / 3f);
                if (_body)
                {
                    _body.linearVelocity = Vector3.zero;
                    _body.position = _levBase + Vector3.up * (8f * Mathf.SmoothStep(0f, 1f, rise));
                }
                return;
            }
            if (Time.time < _holdUntil)
            {
                _hum.SetMoveDir(Vector3.zero);
                // Pins the rigidbody to the captured position every frame, so pushes and physics
                // cannot move a held boss.
                if (_body) { _body.linearVelocity = Vector3.zero; _body.position = _holdPos; }
                return;
            }
            // Base speeds are captured on the first free tick so later multipliers always start
            // from the unmodified values.
            if (_baseRun <= 0f) { _baseRun = _hum.m_runSpeed; _baseSpeed = _hum.m_speed; }
            int phase = Phase;
            if (phase != _lastPhase)
            {
                _lastPhase = phase;
                // Reaching phase 1 or 2, or dropping back to phase 1 after the heal, refills the
                // Infinity shield to the full charge count.
                if (phase > 0 && InfinityCharges(Weak) > 0)
                {
                    Z.Set(KShield, (float)InfinityCharges(Weak));
                    Msg(L.T("「無限」重新展開"));
                }
            }
            // Sprint is 0 until 6 s without landing a hit and reaches 1 at 26 s. At 16 s it is
            // 0.5, giving run speed = base × 1.3 × Rage × 1.5.
            float sprint = Mathf.Clamp01((_chase - 6f) / 20f);
            _hum.m_runSpeed = _baseRun * 1.3f * Rage * (1f + sprint);
            _hum.m_speed = _baseSpeed * Rage * (1f + sprint * 0.6f);
            // Regenerates 14 per second, reduced by 8% per beaten boss (down to 20%) and up to
            // tripled by sprint, capped at 100.
            _ce = Mathf.Min(100f, _ce + 14f * Mathf.Max(0.2f, 1f - 0.08f * Weak) * (1f + 2f * sprint) * Time.deltaTime);
            _chase += Time.deltaTime;
            // Exhaustion is written to the ZDO so every peer's HUD shows it. The boss is idled for
            // its length, and _ce restarts at 25.
            if (_ce <= 0.5f && !Exhausted)
            {
                Z.Set(KExhaust, (long)((Now + BossConfig.ExhaustSeconds.Value) * 1000.0));
                _busyUntil = Mathf.Max(_busyUntil, Time.time + BossConfig.ExhaustSeconds.Value);
                _ce = 25f;
                Msg(L.T("咒力耗盡——現在是機會！"));
            }
            var player = Nearest(out float playerDist);
            var rival = _duelRival;
            // Assist copies ignore players and fight only the rival.
            if (IsAssist) player = null;
            if (!player)
            {
                // With no valid player, a rival keeps the fight going unless someone lies dead
                // inside. A dead player ends it at once; an empty arena ends it after 30 s.
                if (!rival || AnyDeadInside())
                {
                    if (AnyDeadInside())
                    {
                        if (_nv && _nv.IsValid()) _nv.InvokeRPC(ZNetView.Everybody, "JJK_BossSay", "", L.T("【沒錯 是五條悟贏了】"), "", 1f);
                        _wonSaid = false;
                        ResetToIdle();
                        Msg(L.T("戰鬥結束。"));
                        return;
                    }
                    _noTarget += Time.deltaTime;
                    if (_noTarget > 30f)
                    {
                        if (!_wonSaid && _nv && _nv.IsValid()) _nv.InvokeRPC(ZNetView.Everybody, "JJK_BossSay", "", L.T("【沒錯 是五條悟贏了】"), "", 1f);
                        ResetToIdle();
                        Msg(L.T("戰鬥結束。"));
                    }
                    return;
                }
            }
            _noTarget = 0f;
            Character target = rival ? rival.GetComponent<Character>() : player;
            var foe = NearestFoe(out float foeDist);
            // Without a rival, a monster closer than the nearest player takes priority.
            if (!rival && foe && foeDist < playerDist) target = foe;
            var to = target.transform.position - transform.position;
            var flat = to; flat.y = 0f;
            float hd = flat.magnitude;
            if (flat.sqrMagnitude > 0.01f) _hum.SetLookDir(flat.normalized, 0f);
            // Non-player targets outside a duel are handled by MonsterMode instead of the skill
            // list.
            if (!(target is Player) && !rival)
            {
                _wasMonsterMode = true;
                MonsterMode(target);
                return;
            }
            // The first tick back from monster mode drops pending strikes and pauses 1.2 s before
            // engaging the player.
            if (_wasMonsterMode)
            {
                _wasMonsterMode = false;
                _queue.Clear();
                _busyUntil = Time.time + 1.2f;
                LastBossHitTime = Time.time;
                _hum.SetMoveDir(Vector3.zero);
                return;
            }
            if (Time.time < _staggerUntil || Exhausted) { _hum.SetMoveDir(Vector3.zero); return; }
            if (Time.time < _busyUntil) { _hum.SetMoveDir(Vector3.zero); return; }
            // Ground height is floored at 30 when measuring how far the target stands above it.
            float ground = Mathf.Max(ZoneSystem.instance ? GroundUtil.Height(target.transform.position) : 0f, 30f);
            // The target counts as unreachable when it is over 5 m above ground, over 4 m away
            // vertically, or over 7 m away while the boss is barely moving. The counter decays at
            // twice the rate it builds.
            if (target.transform.position.y - ground > 5f || Mathf.Abs(to.y) > 4f
                || hd > 7f && _body && _body.linearVelocity.sqrMagnitude < 0.1f)
                _unreachable += Time.deltaTime;
            else
                _unreachable = Mathf.Max(0f, _unreachable - Time.deltaTime * 2f);
            // Escalation: 1.5 s stuck blinks, 4 s fires blue, 8 s opens the domain. Each resets
            // the counter only partway so the next tier can still follow.
            if (_unreachable > 1.5f && Time.time > _cdBlink) { _unreachable = 0.5f; DoBlink(target); return; }
            if (_unreachable > 4f && Time.time > _cdBlue && _ce >= 15f) { _unreachable = 2f; DoBlue(target); return; }
            if (_unreachable > 8f && Weak < 5 && Time.time > _cdDomain && _ce >= 60f) { _unreachable = 4f; DoDomain(); return; }
            if (Time.time < _nextDecision) { MoveToward(flat, hd); return; }
            // Decisions are made every 0.12 s, sooner under rage, with movement continuing between
            // them.
            _nextDecision = Time.time + 0.12f / Rage;
            if (Time.time >= _nextRoll)
            {
                _nextRoll = Time.time + 0.8f;
                _skillOk = UnityEngine.Random.value < SkillChance;
            }
            // Priority order, first match wins: domain, purple, black flash, red, blue. Blink is
            // not gated by the skill roll, and a close target with nothing else available gets the
            // combo.
            if (_skillOk && phase >= 2 && Weak < 5 && Time.time > _cdDomain && _ce >= 60f && hd < 25f && !VoidRunner.Running) { DoDomain(); return; }
            if (_skillOk && phase >= 2 && Time.time > _cdPurple && _ce >= 40f && hd > 6f && hd < 40f) { DoPurple(target); return; }
            if (_skillOk && phase >= 1 && Time.time > _cdBlackFlash && _ce >= 10f && hd < 2.8f) { DoBlackFlash(target); return; }
            if (_skillOk && phase >= 1 && Time.time > _cdRed && _ce >= 20f && hd > 6f && hd < 35f) { DoRed(target); return; }
            if (_skillOk && Time.time > _cdBlue && _ce >= 15f && hd > 8f && hd < 35f) { DoBlue(target); return; }
            if (Time.time > _cdBlink && _ce >= 5f && hd > 9f) { DoBlink(target); return; }
            if (hd < 2.4f) { DoCombo(target); return; }
            MoveToward(flat, hd);
        }

        /// <summary>
        /// Stops within 1.8 m so the boss does not push into the target.
        /// </summary>
        private void MoveToward(Vector3 flat, float hd)
        {
            if (hd > 1.8f) { _hum.SetMoveDir(flat.normalized); _hum.SetRun(true); return; }
            _hum.SetMoveDir(Vector3.zero);
        }

        private void Teleport(Vector3 pos)
        {
            // CityArena.Clear adjusts the position before it is applied. Both the rigidbody and
            // the transform are set so physics does not pull the body back.
            pos = Sukuna.CityArena.Clear(pos);
            if (_body) { _body.position = pos; _body.linearVelocity = Vector3.zero; }
            transform.position = pos;
        }

        private void DoBlink(Character target)
        {
            // Spends 5 _ce. The call from the unreachable path does not check _ce first, so this
            // can push it down toward exhaustion.
            _cdBlink = Time.time + 14f * CdScale;
            _ce -= 5f;
            var back = target.transform.forward; back.y = 0f;
            // Lands 2.2 m behind the target, opposite its facing, at a height of at least 30.2.
            var dest = target.transform.position - back.normalized * 2.2f;
            dest.y = Mathf.Max(target.transform.position.y, 30.2f);
            _busyUntil = Time.time + 0.7f;
            _hum.SetMoveDir(Vector3.zero);
            // The spark marks the landing spot 0.3 s before the jump, giving a visible tell.
            TechniqueNetwork.BroadcastVfx(VfxKind.BlackSpark, dest + Vector3.up * 1.1f, 1.2f, 0.3f);
            After(0.3f, () =>
            {
                TechniqueNetwork.BroadcastVfx(VfxKind.BlackFlash, transform.position + Vector3.up, 1f, 0.4f, true);
                Teleport(dest);
                TechniqueNetwork.BroadcastVfx(VfxKind.BlackFlash, dest + Vector3.up, 1f, 0.4f, true);
                // Timed to cover the swing queued 0.2 s later and the hit 0.1 s after that.
                _busyUntil = Time.time + 0.45f;
                After(0.2f, () =>
                {
                    TryAnimate();
                    After(0.1f, () => MeleeHit(target, BossConfig.MeleeDamage.Value, false));
                });
            });
        }

        private void DoCombo(Character target)
        {
            // Six swings every 0.25 s starting at 0.25 s; the last hit lands at 1.58 s, inside the
            // 1.7 s busy time. The combo spends no _ce and has no cooldown.
            _busyUntil = Time.time + 1.7f;
            _hum.SetMoveDir(Vector3.zero);
            for (int i = 0; i < 6; i++)
                After(0.25f + 0.25f * i, () =>
                {
                    TryAnimate();
                    After(0.08f, () => MeleeHit(target, BossConfig.MeleeDamage.Value, false));
                });
        }

        private void DoBlackFlash(Character target)
        {
            _cdBlackFlash = Time.time + 7f * CdScale;
            _ce -= 10f;
            _busyUntil = Time.time + 0.8f;
            _hum.SetMoveDir(Vector3.zero);
            Call("黑閃");
            TechniqueNetwork.BroadcastVfx(VfxKind.BlackSpark, transform.position + Vector3.up * 1.2f + transform.forward * 0.6f, 1.2f, 0.65f);
            JujutsuValheim.Audio.CombatMusic.ForceFor(6f);
            After(0.35f, () =>
            {
                TryAnimate();
                // Uses BlackFlashDamage and the stronger push; MeleeHit still needs the target in
                // range when it fires.
                After(0.08f, () => MeleeHit(target, BossConfig.BlackFlashDamage.Value, true));
            });
        }

        private void DoBlue(Character target)
        {
            _cdBlue = Time.time + 9f * CdScale;
            _ce -= 15f;
            _busyUntil = Time.time + 0.7f;
            _hum.SetMoveDir(Vector3.zero);
            // The static MaxHit is set just before the projectile so damage patches can read it.
            // Any boss instance overwrites it with its latest attack.
            MaxHit = BossConfig.BlueDamage.Value * DamageScale;
            // Size multiplier from damage: 50 blue damage × 0.8 scale = 40, and 40 / 25 = 1.6,
            // within the 0.5–4 clamp.
            float mult = Mathf.Clamp(MaxHit / 25f, 0.5f, 4f);
            Call("術式順轉「蒼」", "blue_charge");
            After(0.3f, () =>
            {
                TryAnimate();
                BlueProjectile.Launch(_hum, BlueTechnique.HandPoint(_hum), target.transform.position + Vector3.up * 1f, false, mult);
            });
        }

        private void DoRed(Character target)
        {
            _cdRed = Time.time + 8f * CdScale;
            _ce -= 20f;
            _busyUntil = Time.time + 0.7f;
            _hum.SetMoveDir(Vector3.zero);
            MaxHit = BossConfig.RedDamage.Value * DamageScale;
            // Same scaling as blue against 60, so 90 red damage at full scale gives 1.5.
            float mult = Mathf.Clamp(MaxHit / 60f, 0.5f, 4f);
            Call("術式反轉「赫」", "red_charge");
            After(0.3f, () =>
            {
                TryAnimate();
                TechniqueProjectile.Spawn(_hum, BlueTechnique.HandPoint(_hum), target.transform.position + Vector3.up, mult, false, false);
            });
        }

        private void DoPurple(Character target)
        {
            _cdPurple = Time.time + 28f;
            _ce -= 40f;
            // The 3.5 s busy time keeps the boss still while the purple travels. Its cooldown is
            // fixed at 28 s, not scaled.
            _busyUntil = Time.time + 3.5f;
            _hum.SetMoveDir(Vector3.zero);
            MaxHit = BossConfig.PurpleDamage.Value * DamageScale;
            Call("虛式「茈」", "red_burst");
            var hand = BlueTechnique.HandPoint(_hum);
            var dir = (target.transform.position + Vector3.up - hand).normalized;
            TechniqueProjectile.Spawn(_hum, hand, hand + dir * 40f, 0.85f, true, true);
        }

        private void DoDomain()
        {
            // 70 s fixed cooldown and 60 _ce. This method itself checks neither, so callers must
            // gate it.
            _cdDomain = Time.time + 70f;
            _ce -= 60f;
            _busyUntil = Time.time + 1.2f;
            _hum.SetMoveDir(Vector3.zero);
            Call("領域展開「無量空処」");
            // The override is set only around Execute and cleared in finally, so the player's own
            // domain keeps its normal length afterwards.
            VoidTechnique.OverrideDuration = BossConfig.DomainSeconds.Value;
            try { VoidTechnique.Instance.Execute(_hum); }
            finally { VoidTechnique.OverrideDuration = 0f; }
            if (!IsAssist)
                TechniqueNetwork.BroadcastStun(transform.position, JJKConfig.DomainRadius.Value, Mathf.Max(2.5f, BossConfig.DomainSeconds.Value * 0.5f));
        }

        /// <summary>
        /// Animation only. A failing attack start is logged at debug level and does not stop the
        /// queued hit.
        /// </summary>
        private void TryAnimate()
        {
            try { _hum.StartAttack(null, false); }
            catch (Exception e) { Core.Log.Debug("Boss StartAttack: " + e.Message); }
        }

        private void MeleeHit(Character target, float raw, bool blackFlash)
        {
            // Queued hits re-check the target and the state, so a strike scheduled before death or
            // reset does nothing.
            if (!target || target.IsDead() || State != BossState.Fight) return;
            var dir = target.transform.position - transform.position; dir.y = 0f;
            // Misses if the target has moved beyond 2.7 m horizontally, or out of the roughly 78°
            // cone in front (dot below 0.2). Dodging the wind-up avoids the hit.
            if (dir.magnitude > 2.7f || Vector3.Dot(dir.normalized, transform.forward) < 0.2f) return;
            raw *= DamageScale;
            MaxHit = raw;
            var hit = new HitData();
            hit.m_damage.m_blunt = raw;
            hit.m_point = target.GetCenterPoint();
            hit.m_dir = dir.normalized;
            hit.m_pushForce = blackFlash ? 90f : 30f;
            hit.m_staggerMultiplier = 0f;
            hit.SetAttacker(_hum);
            // The player is marked before the hit lands, so BossKeepDurability can recognise this
            // damage.
            if (target is Player p) BossKeepDurability.Mark(p);
            target.Damage(hit);
            // A landed hit resets the chase timer, so the sprint bonus drops back to zero.
            _chase = 0f;
            if (blackFlash)
            {
                TechniqueNetwork.BroadcastVfx(VfxKind.BlackFlash, target.GetCenterPoint(), 1f, 0.5f, true);
                JujutsuValheim.Audio.CombatMusic.ForceFor(8f);
            }
        }

        /// <summary>Console hook: start/fight/heal/kill/reset/hp30/hp60, anything else prints the state.</summary>
        public string Debug(string cmd)
        {
            if (!_nv || !_nv.IsValid()) return "no netview";
            // Takes ownership first so the owner-only RPC paths and ZDO writes act here.
            if (!_nv.IsOwner()) _nv.ClaimOwnership();
            switch (cmd)
            {
                case "start":
                    if (State != BossState.Idle) return "not idle";
                    SetState(BossState.Prepare);
                    Msg(L.T("五條悟進入戰鬥狀態！"));
                    return "started";
                case "fight":
                    SetState(BossState.Fight);
                    return "fight";
                case "heal":
                    if (State != BossState.Fight) SetState(BossState.Fight);
                    _healed = false;
                    // 20% HP is below the 30% threshold, so the forced heal matches a natural one.
                    Z.Set(KHp, MaxHp * 0.2f);
                    Heal();
                    return "heal";
                case "kill":
                    if (State != BossState.Fight) SetState(BossState.Fight);
                    Die();
                    return "killed";
                case "reset":
                    ResetToIdle();
                    return "reset";
                case "hp30":
                    if (State != BossState.Fight) SetState(BossState.Fight);
                    // 29% puts the boss in phase 2 and below the heal threshold; the heal triggers
                    // on the next real hit.
                    Z.Set(KHp, MaxHp * 0.29f);
                    return "hp 29%";
                case "hp60":
                    if (State != BossState.Fight) SetState(BossState.Fight);
                    Z.Set(KHp, MaxHp * 0.6f);
                    return "hp 60%";
                default:
                    return $"state={State} hp={Hp:0}/{MaxHp:0} shield={Shield:0} phase={Phase} ce={_ce:0}";
            }
        }

        /// <summary>One full gear set per player inside the arena.</summary>
        private void DropGear()
        {
            // Counts every player within 1.5× the radius, including dead ones, with at least one
            // set dropped.
            int players = 0;
            foreach (var p in Player.GetAllPlayers())
                if (p && Inside(p.transform.position, 1.5f)) players++;
            Core.Log.Info("Boss DropGear start: players inside=" + players);
            players = Mathf.Max(1, players);
            string[] items = { "JJK_SixEyesBlindfold", "JJK_GojoCoat", "JJK_GojoPants", "JJK_InfinityMantle", "JJK_Limitless" };
            for (int i = 0; i < players; i++)
            {
                foreach (var item in items)
                {
                    var prefab = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(item) : null;
                    // A missing prefab is skipped with a warning; the other items still drop.
                    if (!prefab) { Core.Log.Warn("Boss drop: prefab missing " + item); continue; }
                    var at = transform.position + Vector3.up * 1.2f + UnityEngine.Random.insideUnitSphere * 1.2f;
                    var go = Instantiate(prefab, at, Quaternion.identity);
                    Core.Log.Info("Boss drop: " + item + " at " + at);
                    var rb = go.GetComponent<Rigidbody>();
                    // Gives each item a small random sideways toss and a 4 m/s upward push.
                    if (rb) rb.linearVelocity = new Vector3(UnityEngine.Random.Range(-2f, 2f), 4f, UnityEngine.Random.Range(-2f, 2f));
                }
            }
            TechniqueNetwork.BroadcastVfx(VfxKind.Fusion, transform.position + Vector3.up, 4f, 1f, true);
            Msg(L.T("裝備掉落了。"));
        }

        /// <summary>SetAnimSpeed walks the animators once and caches them.</summary>
        private void SetAnimSpeed(float s) { if (Mathf.Approximately(_animSet, s)) return; _animSet = s; if (_anims == null) _anims = GetComponentsInChildren<Animator>(true); foreach (var a in _anims) if (a) a.speed = s; }

        // ----- death: split the body into two physics halves -----

        private void SplitVisual()
        {
            try
            {
                // Prefers BossModel's root when it reports Ok, otherwise the first Animator's
                // object; with neither there is nothing to split.
                var anim = GetComponentInChildren<Animator>(true);
                var model = GetComponent<BossModel>();
                var visual = model && model.Ok ? model.ModelRoot : anim ? anim.gameObject : null;
                if (!visual) { Core.Log.Warn("Boss split: no Animator/visual root"); return; }
                var pos = transform.position;
                // The waist sits 0.95 m above the pivot times the body scale, about 1.2 m at 1.26.
                // The upper box is centred 0.25 m above it and the lower box 0.35 m below.
                float waist = pos.y + 0.95f * transform.localScale.y;
                var upper = MakeHalf(visual, true, pos + Vector3.up * (waist - pos.y + 0.25f), new Vector3(0.5f, 0.55f, 0.32f));
                var lower = MakeHalf(visual, false, pos + Vector3.up * (waist - pos.y - 0.35f), new Vector3(0.45f, 0.7f, 0.3f));
                _pieces.Add(upper);
                _pieces.Add(lower);
                var upperBody = upper.GetComponent<Rigidbody>();
                var lowerBody = lower.GetComponent<Rigidbody>();
                // The upper half is thrown backward and up with a backward spin; the lower half
                // tips forward more gently.
                upperBody.AddForce((-transform.forward + Vector3.up * 0.6f) * 140f, ForceMode.Impulse);
                upperBody.AddTorque(transform.right * -60f, ForceMode.Impulse);
                lowerBody.AddForce((transform.forward * 0.5f + Vector3.up * 0.2f) * 60f, ForceMode.Impulse);
                lowerBody.AddTorque(transform.right * 25f, ForceMode.Impulse);
                var blood = JJKVfx.MakePS(upper.transform, "Blood", true, 1.2f, 0.12f, new Color(0.7f, 0.02f, 0.03f), 250, 0f, false);
                var sh = blood.shape; sh.enabled = true; sh.shapeType = ParticleSystemShapeType.Sphere; sh.radius = 0.3f;
                var m = blood.main; m.startSpeed = new ParticleSystem.MinMaxCurve(1.5f, 5f); m.gravityModifier = 1.2f;
                // One burst of 120 particles, with gravity pulling them down.
                var em = blood.emission; em.SetBursts(new[] { new ParticleSystem.Burst(0f, (short)120) });
                blood.Play();
                TechniqueNetwork.BroadcastVfx(VfxKind.BlackFlash, transform.position + Vector3.up * 1f, 1.5f, 0.6f, true);
                _hidden.Clear();
                _disabled.Clear();
                // Only components that were enabled are recorded, so RestoreVisual does not switch
                // on parts that started disabled.
                foreach (var r in GetComponentsInChildren<Renderer>(true)) if (r.enabled) { r.enabled = false; _hidden.Add(r); }
                foreach (var c in GetComponentsInChildren<Collider>(true)) if (c.enabled) { c.enabled = false; _disabled.Add(c); }
                Core.Log.Info("Boss split visual: pieces ok, hid " + _hidden.Count + " renderers");
            }
            catch (Exception e) { Core.Log.Warn("Boss split visual failed: " + e); }
        }

        /// <summary>Clones the visual, strips behaviours/effects and collapses the other half's bones.</summary>
        private GameObject MakeHalf(GameObject visual, bool upperHalf, Vector3 center, Vector3 boxSize)
        {
            // The source is disabled before cloning so the copy is created inactive and its
            // behaviours are removed before they ever run; the source's own state is put back
            // right after.
            bool wasActive = visual.activeSelf;
            visual.SetActive(false);
            var copy = Instantiate(visual, visual.transform.position, visual.transform.rotation);
            visual.SetActive(wasActive);
            // The copy has no parent, so it takes the world scale to match the on-screen size.
            copy.transform.localScale = visual.transform.lossyScale;
            foreach (var mb in copy.GetComponentsInChildren<MonoBehaviour>(true)) DestroyImmediate(mb);
            foreach (var lod in copy.GetComponentsInChildren<LODGroup>(true)) DestroyImmediate(lod);
            foreach (var ps in copy.GetComponentsInChildren<ParticleSystem>(true)) DestroyImmediate(ps.gameObject);
            foreach (var light in copy.GetComponentsInChildren<Light>(true)) DestroyImmediate(light);
            var anim = copy.GetComponentInChildren<Animator>(true);
            // The animator is disabled so the pose holds at the moment of death.
            if (anim) anim.enabled = false;
            var bones = copy.GetComponentsInChildren<Transform>(true);
            if (!_bonesLogged)
            {
                _bonesLogged = true;
                var sb = new StringBuilder();
                foreach (var t in bones) sb.Append(t.name).Append(' ');
                Core.Log.Info("Boss bones: " + sb);
            }
            int collapsed = 0;
            var model = GetComponent<BossModel>();
            var names = model && model.Ok ? model.CollapseNames(upperHalf) : null;
            foreach (var t in bones)
            {
                if (names != null)
                {
                    // Bones named by BossModel are shrunk to near zero, which hides everything
                    // skinned to them.
                    if (Array.IndexOf(names, t.name) >= 0) { t.localScale = Vector3.one * 0.0001f; collapsed++; }
                }
                else
                {
                    // Name-based fallback: the upper half hides leg roots, and the lower half
                    // hides the base spine bone but not spine1 or spine2.
                    string n = t.name.ToLowerInvariant();
                    bool leg = n.Contains("upleg") || n.Contains("thigh") || n.Contains("upperleg");
                    bool spine = n == "spine" || n.EndsWith(":spine") || n.EndsWith("_spine") || n.EndsWith("spine");
                    if (upperHalf ? leg : spine && !n.Contains("spine1") && !n.Contains("spine2"))
                    { t.localScale = Vector3.one * 0.0001f; collapsed++; }
                }
            }
            Core.Log.Info("Boss split: " + (upperHalf ? "upper" : "lower") + " half collapsed " + collapsed + " bones");
            copy.SetActive(true);
            var root = new GameObject(upperHalf ? "JJK_GojoUpper" : "JJK_GojoLower");
            root.transform.position = center;
            // Parenting keeps world position, so the clone stays where it was while the new root
            // carries the collider and the 35 kg rigidbody.
            copy.transform.SetParent(root.transform, true);
            root.AddComponent<BoxCollider>().size = boxSize;
            root.AddComponent<Rigidbody>().mass = 35f;
            return root;
        }

        private void RestoreVisual()
        {
            // Removes both halves and turns back on only what SplitVisual turned off.
            foreach (var p in _pieces) if (p) Destroy(p);
            _pieces.Clear();
            foreach (var r in _hidden) if (r) r.enabled = true;
            foreach (var c in _disabled) if (c) c.enabled = true;
            _hidden.Clear();
            _disabled.Clear();
        }

        // ----- arena / aesthetics -----

        /// <summary>Local LineRenderer ring on the ground around the arena home.</summary>
        private void BuildRing()
        {
            // Any previous ring is removed first so repeated Fight entries do not stack rings.
            DestroyRing();
            var go = new GameObject("JJK_ArenaRing");
            go.transform.SetParent(transform, false);
            _ring = go.AddComponent<LineRenderer>();
            _ring.useWorldSpace = true;
            _ring.loop = true;
            _ring.widthMultiplier = 0.25f;
            // A new material per ring; DestroyRing destroys it along with the object.
            _ring.material = new Material(Shader.Find("Sprites/Default"));
            _ring.startColor = _ring.endColor = new Color(1f, 0.2f, 0.15f, 0.3f);
            int points = 72;
            _ring.positionCount = points;
            var home = Home;
            // 72 points around home at ArenaRadius, each at local ground height (floored at 30)
            // plus 0.4 m so the line sits above the terrain.
            for (int i = 0; i < points; i++)
            {
                float ang = (float)i / points * Mathf.PI * 2f;
                var pt = home + new Vector3(Mathf.Cos(ang), 0f, Mathf.Sin(ang)) * BossConfig.ArenaRadius.Value;
                float ground = ZoneSystem.instance ? GroundUtil.Height(pt) : home.y;
                pt.y = Mathf.Max(ground, 30f) + 0.4f;
                _ring.SetPosition(i, pt);
            }
        }

        private void DestroyRing()
        {
            if (_ring) { Destroy(_ring.sharedMaterial); Destroy(_ring.gameObject); }
            _ring = null;
        }

        /// <summary>
        /// The halves live outside the boss's hierarchy, so they are destroyed here explicitly.
        /// </summary>
        private void OnDestroy()
        {
            DestroyRing();
            foreach (var p in _pieces) if (p) Destroy(p);
        }

        // ----- assists and the Sukuna duel -----

        public static int DismissAssists()
        {
            int n = 0;
            foreach (var g in Live<GojoBoss>.Snapshot())
            {
                if (!g || !g.IsAssist) continue;
                var nv = g.GetComponent<ZNetView>();
                if (!nv || !nv.IsValid()) continue;
                if (!nv.IsOwner()) nv.ClaimOwnership();
                if (ZNetScene.instance) ZNetScene.instance.Destroy(g.gameObject);
                n++;
            }
            return n;
        }

        /// <summary>An assist copy removes itself after 6 s in a fight without a rival.</summary>
        private void AssistWatch()
        {
            // Only the owning peer of an assist copy runs this.
            if (!IsAssist || !_nv || !_nv.IsValid() || !_nv.IsOwner()) return;
            if (State == BossState.Fight && !_duelRival)
            {
                // The timer resets whenever a rival is present or the state is not Fight; 6 s
                // without one removes the copy.
                _assistLost += Time.deltaTime;
                if (_assistLost > 6f && ZNetScene.instance) ZNetScene.instance.Destroy(gameObject);
            }
            else _assistLost = 0f;
        }

        private SukunaBoss RivalSukuna()
        {
            // Returns the first fighting Sukuna within 120 m in snapshot order, or null.
            foreach (var s in Live<SukunaBoss>.Snapshot())
                if (s && s.Fighting && Vector3.Distance(s.transform.position, transform.position) < 120f) return s;
            return null;
        }

        public void DuelDomain()
        {
            // Clearing the cooldown makes the intent explicit. DoDomain itself checks neither
            // cooldown nor _ce, so the domain opens at once and the 70 s cooldown starts again.
            if (_nv && _nv.IsValid() && _nv.IsOwner()) { _cdDomain = 0f; DoDomain(); }
        }

        public void FaceTo(Vector3 p)
        {
            // Sets both the look direction and the transform rotation so the facing applies on the
            // same frame.
            var d = p - transform.position; d.y = 0f;
            if (d.sqrMagnitude < 0.01f) return;
            _hum.SetLookDir(d.normalized, 0f);
            transform.rotation = Quaternion.LookRotation(d.normalized);
        }

        public void OpeningPurple(Character target)
        {
            if (_nv && _nv.IsValid() && _nv.IsOwner() && target)
            {
                Voice("gojo_open");
                // Like DuelDomain, purple fires regardless of cooldown and _ce, then starts its 28
                // s cooldown.
                _cdPurple = 0f;
                DoPurple(target);
            }
        }

        public void JoinRival()
        {
            // Marked as an assist on every peer this is called on, so a later reset destroys it
            // instead of sending it home.
            _assist = true;
            if (_nv && _nv.IsValid() && _nv.IsOwner())
            {
                // SetState runs BeginFight, which sets _healed from the beaten count. Setting it
                // afterwards makes sure an assist never heals.
                SetState(BossState.Fight);
                _healed = true;
            }
        }

        public void Dismiss()
        {
            // Only the owner can remove the copy from the network; on other peers the call does
            // nothing.
            if (_nv && _nv.IsValid() && _nv.IsOwner() && ZNetScene.instance)
                ZNetScene.instance.Destroy(gameObject);
        }
    }
}
