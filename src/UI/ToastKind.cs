/*
 * Kinds of HUD toast; DomainAfterglow uses Good for its success toast.
 */
using UnityEngine.UI;

namespace JujutsuValheim.UI
{
    public enum ToastKind { Info, Warn, Good }
}
