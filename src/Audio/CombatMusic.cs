/*
 * Picks one looping music track for the local player, fades it in and out, and mutes the game's
 * own music while it can be heard. Other code calls the static methods to set end times for each
 * track window, and Update checks those windows in a fixed priority every frame. A Harmony postfix
 * on MusicMan.Update silences vanilla music while MutingVanilla is set, and a postfix on
 * Humanoid.StartAttack records the local player's attacks.
 */
using HarmonyLib;
using JujutsuValheim.Items;
using JujutsuValheim.Npc;
using JujutsuValheim.VFX;
using UnityEngine;

namespace JujutsuValheim.Audio
{
    /// <summary>戰鬥主題曲：穿齊整套裝備且近 8 秒內出招時播放；宿儺主題與合唱可由外部觸發；播放期間壓低原版音樂。</summary>
    public class CombatMusic : MonoBehaviour
    {
        private AudioSource _src;
        private string _cur;
        private float _fade;
        private float _duckLevel = 1f;
        public static bool MutingVanilla { get; private set; }
        /// <summary>
        /// These are Time.time deadlines shared by all instances, and a window is open while
        /// Time.time is below its value. The value -999 keeps the 8-second attack window shut until
        /// a real attack happens.
        /// </summary>
        private static float _lastAttack = -999f, _domainUntil, _forceUntil, _duckUntil, _sukunaUntil, _sukDomainUntil;

        /// <summary>本地玩家出招時呼叫，記錄出招時間。</summary>
        public static void NotifyAttack() => _lastAttack = Time.time;

        /// <summary>在指定秒數內壓低主題曲音量（倍率見設定）。</summary>
        public static void DuckFor(float seconds) => _duckUntil = Mathf.Max(_duckUntil, Time.time + seconds);
        /// <summary>在指定秒數內強制播放主題曲。</summary>
        public static void ForceFor(float seconds) => _forceUntil = Mathf.Max(_forceUntil, Time.time + seconds);
        /// <summary>
        /// Each setter can only push its deadline later: Mathf.Max keeps the later end time, so a
        /// shorter call never cuts a window short.
        /// </summary>
        public static void DuckForDomain(float seconds) => _domainUntil = Mathf.Max(_domainUntil, Time.time + seconds);
        public static bool FullSet(Player p) => p != null && JJKItems.HasEquipped(p, "JJK_SixEyesBlindfold")
            && JJKItems.HasEquipped(p, "JJK_GojoCoat") && JJKItems.HasEquipped(p, "JJK_GojoPants")
            && JJKItems.HasEquipped(p, "JJK_InfinityMantle") && JJKItems.HasEquipped(p, "JJK_Limitless");
        /// <summary>在指定秒數內播放宿儺主題。</summary>
        public static void SukunaFor(float seconds) => _sukunaUntil = Mathf.Max(_sukunaUntil, Time.time + seconds);
        /// <summary>在指定秒數內播放宿儺合唱（優先於宿儺主題）。</summary>
        public static void SukunaDomainFor(float seconds) => _sukDomainUntil = Mathf.Max(_sukDomainUntil, Time.time + seconds);

        private void Update()
        {
            Player p = Player.m_localPlayer;
            bool forced = Time.time < _forceUntil, suk = Time.time < _sukunaUntil;
            string want = null;
            if (p != null && !p.IsDead() && Configuration.JJKConfig.CombatMusic.Value)
            {
                // The priority is forced theme, then choir, then Sukuna theme, then full set plus
                // recent attack. For example, an attack at 10 s keeps the theme wanted until 18 s.
                if (forced)                                            want = "combat_theme";
                else if (Time.time < _sukDomainUntil)                  want = "music/sukuna_choir";
                else if (suk)                                          want = "music/sukuna_theme";
                else if (FullSet(p) && Time.time - _lastAttack < 8f)   want = "combat_theme";
            }
            AudioClip clip = want != null ? AudioBank.Get(want) : null;
            // A source that is playing a different track counts as inactive. It fades out and is
            // destroyed, and a later frame then creates a source for the new track.
            bool haveSrc = _src != null && _cur == want;
            if (want != null && clip != null && _src == null)
            {
                _src = gameObject.AddComponent<AudioSource>();
                _src.clip = clip; _src.loop = true; _src.spatialBlend = 0f; _src.volume = 0f; _src.Play();
                _cur = want; haveSrc = true;
            }
            if (_src == null) { MutingVanilla = false; return; }
            bool active = want != null && clip != null && haveSrc;
            // The fade moves by 1/1.2 per real second, so a full fade takes 1.2 s whatever the
            // time scale.
            _fade = Mathf.MoveTowards(_fade, active ? 1f : 0f, Time.unscaledDeltaTime / 1.2f);
            _duckLevel = Mathf.MoveTowards(_duckLevel, Time.time < _duckUntil ? BossConfig.MusicDuck.Value : 1f, Time.unscaledDeltaTime * 5f);
            float trim = _cur == "music/sukuna_theme" ? 0.85f : _cur == "music/sukuna_choir" ? 0.55f : 1f;
            // Example: level 1, Sukuna theme, full fade, no domain or duck gives 1 × 0.45 × 0.85 =
            // 0.3825, and a domain window multiplies this by 0.15.
            _src.volume = Mathf.Clamp01(Configuration.JJKConfig.MusicLevel.Value) * 0.45f * trim * _fade
                * (Time.time < _domainUntil ? 0.15f : 1f) * _duckLevel;
            MutingVanilla = _fade > 0f;
            if (!active && _fade <= 0f) { Destroy(_src); _src = null; _cur = null; }
        }

        /// <summary>
        /// Resets the shared statics so a later instance does not start with old mute or attack
        /// state.
        /// </summary>
        private void OnDestroy() { MutingVanilla = false; _lastAttack = -999f; }
    }

    /// <summary>主題曲播放時把原版音樂音量壓到 0。</summary>
    [HarmonyPatch(typeof(MusicMan), "Update")]
    internal static class MuteVanillaMusic
    {
        private static readonly AccessTools.FieldRef<MusicMan, AudioSource> Source =
            AccessTools.FieldRefAccess<MusicMan, AudioSource>("m_musicSource");

        private static void Postfix(MusicMan __instance)
        {
            // Runs after MusicMan.Update and overrides whatever volume it just set; Unity's bool
            // check skips a missing source.
            if (CombatMusic.MutingVanilla && Source(__instance)) Source(__instance).volume = 0f;
        }
    }

    /// <summary>本地玩家成功出招時通知主題曲。</summary>
    [HarmonyPatch(typeof(Humanoid), "StartAttack")]
    internal static class ActiveAttackMusic
    {
        private static void Postfix(Humanoid __instance, bool __result)
        {
            if (__result && __instance == Player.m_localPlayer) CombatMusic.NotifyAttack();
        }
    }
}
