using JujutsuValheim.Configuration;
using JujutsuValheim.Core;
using JujutsuValheim.CursedEnergy;
using JujutsuValheim.Input;
using JujutsuValheim.Items;
using JujutsuValheim.Networking;
using JujutsuValheim.Techniques;
using JujutsuValheim.UI;
using JujutsuValheim.VFX;
using UnityEngine;

namespace JujutsuValheim.Gojo
{
    /// <summary>
    /// 蒼/赫 charging: holding the button or key charges the technique;
    /// releasing fires it with a multiplier scaled by how long it was charged.
    /// </summary>
    public static class BlueCharge
    {
        public static bool Charging { get; private set; }
        /// <summary>true while the next press must be a press+release pair –
        /// the tail of a charge, or the aftermath of one being canceled. Left
        /// alone, the still-held key's press edge would fire again on the
        /// frame the charge ended.</summary>
        public static bool WaitForRelease { get; private set; }
        public static void RequireRelease() { WaitForRelease = true; _lastEnd = Time.time; }

        /// <summary>
        /// true when the left (or middle, if secondary) mouse button went down
        /// within the last few frames and no charge ended just before.
        /// </summary>
        public static bool FreshPress(bool secondary)
        {
            // Only the frame of the press is kept. A press counts as fresh for three frames after
            // it, so a caller that polls a frame or two late still sees it.
            if (UnityEngine.Input.GetMouseButtonDown(secondary ? 2 : 0))
            {
                if (secondary) _downFrame2 = Time.frameCount;
                else _downFrame0 = Time.frameCount;
            }
            // A press within 0.35 s of a charge ending is rejected, so the release click that
            // ended one charge cannot start the next.
            return Time.frameCount - (secondary ? _downFrame2 : _downFrame0) <= 3
                && Time.time - _lastEnd > 0.35f;
        }
        /// <summary>Records the frame of each left and middle mouse press.</summary>
        public static void RecordPress()
        {
            // Called every Tick, so press frames stay current even while nothing asks FreshPress.
            if (UnityEngine.Input.GetMouseButtonDown(0)) _downFrame0 = Time.frameCount;
            if (UnityEngine.Input.GetMouseButtonDown(2)) _downFrame2 = Time.frameCount;
        }
        static float _lastEnd = -999f;
        static int _downFrame0 = -999, _downFrame2 = -999;
        static bool _red, _useKey;
        static Player _owner;
        static int _mouse;
        public static bool RightHeld;
        /// <summary>
        /// Right mouse also counts through RightHeld, which other code may set when the raw button
        /// state is not enough.
        /// </summary>
        static bool Held() => _useKey
            ? UnityEngine.Input.GetKey(JJKConfig.RedKey.Value)
            : (_mouse != 1 ? UnityEngine.Input.GetMouseButton(_mouse)
               : RightHeld || UnityEngine.Input.GetMouseButton(1));
        /// <summary>Starts a 赫 charge held on the right mouse button.</summary>
        public static void BeginRightMouse(Player p)
        {
            if (Charging || WaitForRelease) return;
            Begin(p, true);
            // Begin sets _mouse to 2 for 赫, so this overrides it afterwards, and only if the
            // charge actually started.
            if (Charging) { _useKey = false; _mouse = 1; }
        }
        /// <summary>Starts a 赫 charge held on the rebindable Red key.</summary>
        public static void BeginKey(Player p)
        {
            if (Charging || WaitForRelease) return;
            Begin(p, true);
            if (Charging) _useKey = true;
        }
        static float _start;

        /// <summary>
        /// The limit is floored at 0.1 s, so a zero or negative config value cannot make Seconds
        /// and Multiplier divide by zero.
        /// </summary>
        public static float ChargeLimit => Mathf.Max(
            0.1f,
            _red ? JJKConfig.RedChargeSeconds.Value : JJKConfig.BlueMaxChargeSeconds.Value);

        public static float Seconds => Charging ? Mathf.Min(Time.time - _start, ChargeLimit) : 0f;

        /// <summary>
        /// Linear in charge time. With a max multiplier of 3 and a 2 s limit, 1 s of charge gives 1
        /// + 2 × 0.5 = 2.
        /// </summary>
        public static float Multiplier(float secs) =>
            1f + (JJKConfig.BlueChargeMaxMultiplier.Value - 1f) * Mathf.Clamp01(secs / ChargeLimit);

        public static void Begin(Player p, bool red)
        {
            // Cooldown and energy are only checked here, and nothing is spent here. Spending is
            // left to the cast on release.
            if (Charging || WaitForRelease) return;
            Technique t = red ? RedTechnique.Standard : BlueTechnique.Standard;
            TechniqueCaster caster = p.GetComponent<TechniqueCaster>();
            if (caster && caster.CooldownRemaining(t) > 0f)
            {
                JJKHud.Toast(L.F("冷卻中 {0:0.0}s", caster.CooldownRemaining(t)), ToastKind.Warn);
                return;
            }
            CursedEnergy.CursedEnergy ce = CursedEnergy.CursedEnergy.For(p);
            if (ce && !ce.CanSpend(t.Cost))
            {
                JJKHud.Toast(L.T("咒力不足"), ToastKind.Warn);
                return;
            }
            // Defaults to the mouse. BeginKey and BeginRightMouse switch the input after this
            // returns.
            Charging = true; _useKey = false; _owner = p; _red = red;
            _mouse = red ? 2 : 0;
            _start = Time.time;
            TechniqueNetwork.BroadcastVfx(
                red ? VfxKind.RedCharge : VfxKind.BlueCharge,
                Vector3.zero, 0f,
                red ? JJKConfig.RedChargeSeconds.Value : JJKConfig.BlueMaxChargeSeconds.Value,
                red, p.GetZDOID(), Vector3.zero);
        }

        public static void Tick(Player p)
        {
            RecordPress();
            // WaitForRelease clears only once every input that could hold a charge is up at the
            // same time.
            if (WaitForRelease
                && !UnityEngine.Input.GetMouseButton(0)
                && !UnityEngine.Input.GetMouseButton(1)
                && !RightHeld
                && !UnityEngine.Input.GetMouseButton(2)
                && !UnityEngine.Input.GetKey(JJKConfig.RedKey.Value))
                WaitForRelease = false;
            if (!Charging) return;

            // Any of these conditions drops the charge without firing, so it cannot be released
            // later out of a menu or chat.
            bool lapsed = p.IsDead()
                || !JJKItems.HasEquipped(p, "JJK_Limitless")
                || !JJKItems.CanUseGojo(p)
                || Console.IsVisible() || InventoryGui.IsVisible() || Menu.IsVisible()
                || (Chat.instance && Chat.instance.HasFocus());
            if (lapsed) { Cancel(); return; }

            JJKHud.ShowCharge(
                _red ? L.T("術式反轉「赫」") : L.T("術式順轉「蒼」"),
                Seconds, ChargeLimit, Multiplier(Seconds), _red);

            // Release also fires when the key was let go during a frame where Tick did not run.
            if (!Held()) Release(p);
        }

        static void Release(Player p)
        {
            // Seconds reads 0 once Charging is false, so it has to be captured first.
            float secs = Seconds;
            Charging = false;
            WaitForRelease = true;
            _lastEnd = Time.time;
            TechniqueNetwork.BroadcastVfx(VfxKind.ChargeStop,
                Vector3.zero, 0f, 0f, _red, p.GetZDOID(), Vector3.zero);

            // Only 蒼 has a minimum charge. A 蒼 released too early costs nothing and still has to
            // wait for release.
            if (!_red && secs < JJKConfig.BlueMinChargeSeconds.Value)
            {
                JJKHud.Toast(
                    L.F("蒼需要蓄力至少 {0:0.#} 秒", JJKConfig.BlueMinChargeSeconds.Value),
                    ToastKind.Warn);
                return;
            }
            // The 0.01 s tolerance lets a charge that reached the clamped limit count as full
            // despite float rounding.
            bool full = secs >= ChargeLimit - 0.01f;
            if (_red)
            {
                RedTechnique rt = full ? RedTechnique.Maximum : RedTechnique.Standard;
                // The multiplier is passed through a shared static instance, and Execute resets it
                // after use.
                rt.PendingMultiplier = Multiplier(secs) * Combat.DomainBuff.Mult;
                JJKInput.Cast(p, rt);
            }
            else
            {
                BlueTechnique bt = full ? BlueTechnique.Maximum : BlueTechnique.Standard;
                bt.PendingMultiplier = Multiplier(secs) * Combat.DomainBuff.Mult;
                JJKInput.Cast(p, bt);
            }
        }

        /// <summary>Aborts the charge without firing.</summary>
        public static void Cancel()
        {
            // The stop VFX goes out only when a charge was live, so canceling while idle sends
            // nothing.
            if (Charging && _owner)
                TechniqueNetwork.BroadcastVfx(VfxKind.ChargeStop,
                    Vector3.zero, 0f, 0f, false, _owner.GetZDOID(), Vector3.zero);
            Charging = false;
            _owner = null;
            WaitForRelease = true;
            _lastEnd = Time.time;
        }
    }
}
