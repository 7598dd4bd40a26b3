/*
 * Harmony postfix on Minimap.UpdatePins, looked up by name, that tints map pins whose m_name
 * equals L.T("五條悟") light blue.
 */
using HarmonyLib;
using JujutsuValheim.Fingers;
using JujutsuValheim.Core;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace JujutsuValheim.Npc
{
    [HarmonyPatch]
    static class GojoPinColor
    {
        static MethodBase Target()
            => AccessTools.Method(typeof(Minimap), "UpdatePins");

        /// <summary>
        /// Returning false when UpdatePins can't be found makes Harmony skip this patch.
        /// </summary>
        static bool Prepare() => Target() != null;

        static MethodBase TargetMethod() => Target();

        static void Postfix(Minimap __instance)
        {
            try
            {
                // Pin fields are read by reflection on every call, and any exception is swallowed
                // so the minimap update continues.
                var pins = AccessTools.Field(typeof(Minimap), "m_pins")?.GetValue(__instance) as IEnumerable;
                if (pins == null) return;
                foreach (var pin in pins)
                {
                    var t = pin.GetType();
                    if ((AccessTools.Field(t, "m_name")?.GetValue(pin) as string) != L.T("五條悟")) continue;
                    foreach (var fn in new[] { "m_iconElement", "m_uiElement" })
                        if (AccessTools.Field(t, fn)?.GetValue(pin) is Graphic g)
                            g.color = new Color(0.35f, 0.65f, 1f, 1f);
                }
            }
            catch { }
        }
    }
}
