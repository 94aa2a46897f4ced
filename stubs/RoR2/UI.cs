// Stand-in for the game (RoR2.UI): only what the plug-in and the start reach.
using System.Collections.Generic;
using UnityEngine;

namespace RoR2.UI
{
    /// <summary>A player's HUD: its main panel follows the body of its target master.</summary>
    public partial class HUD : MonoBehaviour
    {
        private static readonly List<HUD> instancesList = new List<HUD>();

        public static IReadOnlyList<HUD> readOnlyInstanceList => instancesList;

        public GameObject mainUIPanel;
        public CharacterMaster targetMaster;

        public GameObject targetBodyObject => targetMaster != null ? targetMaster.GetBodyObject() : null;

        private void OnEnable() => instancesList.Add(this);

        private void OnDisable() => instancesList.Remove(this);
    }
}
