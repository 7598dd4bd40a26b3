/*
 * Outcomes of a cast attempt: success, or the reason it did not go ahead.
 */
using JujutsuValheim.CursedEnergy;
using UnityEngine;

namespace JujutsuValheim.Techniques
{
    public enum CastResult { Ok, NotOwner, Dead, OnCooldown, NotEnoughEnergy, Failed }
}
