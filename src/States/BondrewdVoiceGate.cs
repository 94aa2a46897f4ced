/*
 * Two static checks. Speaking needs authority and a body with a BondrewdController. Blessed means
 * the controller is in overdrive, or the body has the BlessedForm buff when that buff exists.
 */
using UnityEngine;
using RoR2;
using RoR2.ContentManagement;
using EntityStates;
using UnityEngine.Networking;
using BondrewdMod;

namespace BondrewdMod.States
{
    internal static class BondrewdVoiceGate
    {
        public static bool CanSpeak(bool isAuthority, GameObject body)
            => isAuthority && body != null && body.GetComponent<BondrewdController>() != null;

        public static bool IsBlessed(CharacterBody body, BondrewdController ctrl)
            => (ctrl != null && ctrl.IsOverdrive)
            || (BondrewdBuffs.BlessedForm != null && body != null && body.HasBuff(BondrewdBuffs.BlessedForm));
    }
}
