// Stand-in for the game (RoR2.SurvivorMannequins): only what the plug-in and the start reach.
using UnityEngine;

namespace RoR2.SurvivorMannequins
{
    /// <summary>One lobby player's stand: shows the chosen survivor's display model and keeps its skin on the player's loadout.</summary>
    public partial class SurvivorMannequinSlotController : MonoBehaviour
    {
        public NetworkUser networkUser;
        public SurvivorDef currentSurvivorDef;
        private SurvivorDef shownSurvivorDef;
        private GameObject mannequinInstance;
        private readonly Loadout loadout = new Loadout();

        private void Update()
        {
            if (currentSurvivorDef != shownSurvivorDef)
            {
                shownSurvivorDef = currentSurvivorDef;
                if (mannequinInstance != null)
                    Destroy(mannequinInstance);
                mannequinInstance = currentSurvivorDef?.displayPrefab != null ? Instantiate(currentSurvivorDef.displayPrefab, transform) : null;
            }
            ModelSkinController skins = mannequinInstance != null ? mannequinInstance.GetComponentInChildren<ModelSkinController>(true) : null;
            if (skins == null || networkUser == null || networkUser.networkLoadout == null)
                return;
            networkUser.networkLoadout.CopyLoadout(loadout);
            int skin = (int)loadout.bodyLoadoutManager.GetSkinIndex(BodyCatalog.FindBodyIndex(currentSurvivorDef.bodyPrefab));
            if (skin != skins.currentSkinIndex)
            {
                skins.ApplySkin(skin);
                System.Console.WriteLine($"[select] skin {skin}: {Language.GetString(skins.skins[skins.currentSkinIndex].nameToken)}");
            }
        }
    }
}
