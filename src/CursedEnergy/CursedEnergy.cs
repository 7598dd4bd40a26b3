/*
 * Keeps a per-player cursed energy pool. The owning client regenerates it each frame and pushes it
 * into the player's ZDO, and other clients read it back from there. On the first owner Update, the
 * value is loaded lazily from Player.m_customData, and a Save prefix writes it back. Spending goes
 * through CanSpend and TrySpend, which succeed only on the owner. Harmony postfixes attach the
 * component (and a TechniqueCaster) to every Player on Awake.
 */
using System.Globalization;
using HarmonyLib;
using JujutsuValheim.Configuration;
using JujutsuValheim.Core;
using UnityEngine;

namespace JujutsuValheim.CursedEnergy
{
    /// <summary>
    /// 咒力系統的玩家元件。負責：
    /// - 掛到每個 Player 身上（Awake harmony）
    /// - 自動回復（戰鬥中/戰鬥外兩種速率）
    /// - 將目前值同步到 ZDO（key jjk_ce / jjk_ce_max），讓其他客戶端看得到
    /// - 角色存檔時寫入 Player.m_customData
    /// </summary>
    public class CursedEnergy : MonoBehaviour
    {
        public const string ZdoKeyCurrent = "jjk_ce";
        public const string ZdoKeyMax = "jjk_ce_max";
        public const string SaveKey = "jjk_ce";

        private Player _player;
        private ZNetView _nview;
        private float _current;
        private bool _loaded;
        /// <summary>
        /// The negative sentinel means the first Update only records health and does not treat it
        /// as damage taken.
        /// </summary>
        private float _lastHealth = -1f;
        /// <summary>
        /// Starts far in the past, so InCombat is false at load for any combat window under 999
        /// seconds.
        /// </summary>
        private float _lastCombatTime = -999f;
        private float _lastSyncTime;
        /// <summary>
        /// Starts at -1, so the first non-forced sync passes the change check.
        /// </summary>
        private float _lastSyncedValue = -1f;

        /// <summary>
        /// Recomputed on every read, so equipment changes take effect at once. For example, CEMax
        /// 100 plus the coat gives 150; a finger bonus of 1.2 makes that 180, and the full Sukuna
        /// set makes it 270. Without a player, Max is just CEMax.
        /// </summary>
        public float Max => (JJKConfig.CEMax.Value
            + (_player && Items.JJKItems.HasEquipped(_player, "JJK_GojoCoat") ? 50f : 0f))
            * (_player ? Fingers.FingerBonus.CE(_player) * (Fingers.SukunaSet.Full(_player) ? 1.5f : 1f) : 1f);
        /// <summary>目前值。非擁有者從 ZDO 讀取。</summary>
        public float Current => IsOwner ? _current : ((_nview ? _nview.GetZDO() : null)?.GetFloat(ZdoKeyCurrent, 0f) ?? 0f);
        public bool IsOwner => _nview && _nview.IsValid() && _nview.IsOwner();
        public bool InCombat => Time.time - _lastCombatTime < JJKConfig.CombatWindowSeconds.Value;

        public static CursedEnergy For(Character c) => c ? c.GetComponent<CursedEnergy>() : null;

        private void Awake()
        {
            _player = GetComponent<Player>();
            _nview = GetComponent<ZNetView>();
        }

        private void Update()
        {
            if (!IsOwner || _player == null) return;
            if (!_loaded) LoadFromSave();

            // 偵測受創 → 進入戰鬥
            float hp = _player.GetHealth();
            // Only a drop of more than 0.01 health counts as being hit. Healing or unchanged
            // health never starts combat.
            if (_lastHealth >= 0f && hp < _lastHealth - 0.01f) MarkCombat();
            _lastHealth = hp;

            // Health is tracked before this check, so it stays current while the player is dead,
            // but no energy regenerates.
            if (_player.IsDead()) return;

            float rate = InCombat ? JJKConfig.CERegenInCombat.Value : JJKConfig.CERegenOutOfCombat.Value;
            if (Items.JJKItems.HasEquipped(_player, "JJK_GojoCoat")) rate *= 1.5f; // 衣穿著時咒力回復 +50%
            if (Fingers.SukunaSet.Full(_player)) rate *= 2f;                              // 宿儺全套：咒力回復 +100%
            _current = Mathf.Clamp(_current + rate * Time.deltaTime, 0f, Max);
            // Reaching Max forces one sync, so a last gain under the 0.5 throttle is not lost.
            SyncToZdo(_current >= Max && _lastSyncedValue != _current);
        }

        /// <summary>任何 JJK 招式都呼叫這個，讓回復改走戰鬥中速率。</summary>
        public void MarkCombat() => _lastCombatTime = Time.time;

        /// <summary>
        /// Non-owners can never spend. With the infinite cheat, any amount passes regardless of the
        /// current value.
        /// </summary>
        public bool CanSpend(float amount) => IsOwner && (Core.JJKCheat.Infinite || _current >= amount);

        public bool TrySpend(float amount)
        {
            if (!CanSpend(amount)) return false;
            // In this path nothing is deducted, combat is not marked, and nothing is synced.
            if (Core.JJKCheat.Infinite) return true;     // 無限咒力：扣費但不真的扣
            _current -= amount;
            MarkCombat();
            // Forced so other clients see the drop right away instead of waiting out the throttle.
            SyncToZdo(true);
            Log.Debug($"CE spent {amount:0.#} -> {_current:0.#}/{Max:0}");
            return true;
        }

        private void SyncToZdo(bool force)
        {
            var zdo = _nview.GetZDO();
            if (zdo == null) return;
            // 頻寬節流：非強制時要超過 0.5 點咒力且 0.25 秒才送，避免每幀觸發 ZDO 同步。
            if (!force && (Time.time - _lastSyncTime < 0.25f || Mathf.Abs(_current - _lastSyncedValue) < 0.5f)) return;
            zdo.Set(ZdoKeyCurrent, _current);
            // Max is written alongside the current value, so remote readers get both from the same
            // sync.
            zdo.Set(ZdoKeyMax, Max);
            _lastSyncTime = Time.time;
            _lastSyncedValue = _current;
        }

        private void LoadFromSave()
        {
            // Set first, so a failed or missing save entry still counts as loaded and is not
            // retried every frame.
            _loaded = true;
            // Without a saved entry, or if the entry is unparsable, the player starts at full
            // energy. A saved value is clamped to the current Max.
            _current = Max;
            if (_player.m_customData != null && _player.m_customData.TryGetValue(SaveKey, out string s)
                && float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out float v))
                _current = Mathf.Clamp(v, 0f, Max);
            Log.Info($"Cursed energy loaded: {_current:0.#}/{Max:0}");
            SyncToZdo(true);
        }

        /// <summary>給 Patch 在角色儲存時呼叫。</summary>
        public void WriteSave()
        {
            // Skipping before the first load keeps a save that happens before the first owner
            // Update from writing the default 0 over the stored value.
            if (!IsOwner || !_loaded || _player.m_customData == null) return;
            // Written with the invariant culture, matching the parse in LoadFromSave.
            _player.m_customData[SaveKey] = _current.ToString("0.##", CultureInfo.InvariantCulture);
        }

        public void SetCurrent(float v)
        {
            if (!IsOwner) return;
            _current = Mathf.Clamp(v, 0f, Max);
            SyncToZdo(true);
        }
    }

    /// <summary>Player 建立時掛上 CursedEnergy 與 TechniqueCaster 元件。</summary>
    [HarmonyPatch(typeof(Player), "Awake")]
    internal static class PlayerAwakePatch
    {
        private static void Postfix(Player __instance)
        {
            // Both checks keep a second Awake from adding duplicate components.
            if (!__instance.GetComponent<CursedEnergy>())
                __instance.gameObject.AddComponent<CursedEnergy>();
            if (!__instance.GetComponent<Techniques.TechniqueCaster>())
                __instance.gameObject.AddComponent<Techniques.TechniqueCaster>();
        }
    }

    /// <summary>角色存檔前寫入咒力。</summary>
    [HarmonyPatch(typeof(Player), "Save")]
    internal static class PlayerSavePatch
    {
        /// <summary>
        /// As a prefix it runs before Player.Save, so the energy value is already in m_customData
        /// when the game writes it.
        /// </summary>
        private static void Prefix(Player __instance) => CursedEnergy.For(__instance)?.WriteSave();
    }
}
