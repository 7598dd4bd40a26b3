/*
 * Provides in-mod localisation where the Traditional Chinese text itself is the lookup key. T
 * returns the key unchanged for Traditional Chinese and otherwise looks it up in the Simplified
 * Chinese or English table, falling back to the key. The active language is re-detected at most
 * every three seconds from the game's selected language or the stored "language" preference.
 */
using System.Collections.Generic;
using UnityEngine;

namespace JujutsuValheim.Core
{
    /// <summary>
    /// In-mod 語系表（本地 i18n）。
    /// 繁中為原文鍵；簡中與英文由對應的字典查表。
    /// 語言偵測：遊戲的 Localization.instance.GetSelectedLanguage()，失敗退 PlayerPrefs。
    /// </summary>
    public static class L
    {
        public const int ZhTW = 0;
        public const int ZhCN = 1;
        public const int En = 2;

        /// <summary>
        /// -1 means not yet detected, which forces the first read of Lang to run detection.
        /// </summary>
        private static int _lang = -1;
        private static float _next;
        private static readonly HashSet<string> _missing = new HashSet<string>();

        /// <summary>當前語言代號（降頻偵測：每 3 秒重偵測一次，切換語言會自動跟上）。</summary>
        public static int Lang
        {
            get
            {
                var now = Time.realtimeSinceStartup;
                if (_lang >= 0 && now < _next) return _lang;
                _next = now + 3f;
                string s = null;
                try { if (Localization.instance != null) s = Localization.instance.GetSelectedLanguage(); } catch { }
                if (string.IsNullOrEmpty(s)) { try { s = PlayerPrefs.GetString("language", ""); } catch { } }
                // An empty result or Chinese_Trad maps to ZhTW, Chinese maps to ZhCN, and every
                // other language maps to English.
                int code = string.IsNullOrEmpty(s) || s == "Chinese_Trad" ? ZhTW : s == "Chinese" ? ZhCN : En;
                if (code != _lang)
                {
                    _lang = code;
                    // Clearing _vals makes T rebuild its set of translated values from the new
                    // language's table.
                    _vals = null;
                    Log.Info("Language: " + (s ?? "?") + " -> " + (code == ZhCN ? "zh-Hans" : code == ZhTW ? "zh-Hant" : "en"));
                }
                return _lang;
            }
        }
        public static bool IsZh => Lang != En;

        private static HashSet<string> _vals;

        /// <summary>譯查表。繁中原樣回傳；表內無此鍵 → 原樣回繁中並記 Debug.Log 以便補表。</summary>
        public static string T(string zhTW)
        {
            if (string.IsNullOrEmpty(zhTW)) return zhTW;
            var lang = Lang;
            if (lang == ZhTW) return zhTW;
            Dictionary<string, string> table = lang == ZhCN ? LangHans.Table : LangEn.Table;
            if (table.TryGetValue(zhTW, out var tr)) return tr;
            // Text that already equals some translation in the table is not reported as missing;
            // _missing makes each absent key log only once.
            if (_vals == null) _vals = new HashSet<string>(table.Values);
            if (!_vals.Contains(zhTW) && _missing.Add(zhTW)) Log.Debug("Lang missing: " + zhTW);
            return zhTW;
        }

        /// <summary>先以繁中格式字串查表翻譯，再以 string.Format 帶入參數。</summary>
        public static string F(string zhTWFormat, params object[] args) => string.Format(T(zhTWFormat), args);
    }
}
