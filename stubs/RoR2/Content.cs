// Stand-in for the game (RoR2): only what the plug-in and the start reach.
namespace RoR2
{
    public partial class SurvivorDef : UnityEngine.ScriptableObject
    {
    }

    public partial class SkinDef : UnityEngine.ScriptableObject
    {
    }

    public partial class SkinDefParams : UnityEngine.ScriptableObject
    {
    }

    public partial class BuffDef : UnityEngine.ScriptableObject
    {
    }

    public partial class EffectDef
    {
    }

    public partial class ItemDef : UnityEngine.ScriptableObject
    {
    }

    public enum ItemTier
    {
    }

    public enum ItemIndex
    {
    }

    public enum EquipmentIndex
    {
    }

    public enum ArtifactIndex
    {
    }

    public enum BodyIndex
    {
    }

    public enum BuffIndex
    {
    }

    public static partial class ItemCatalog
    {
    }

    public static partial class PickupCatalog
    {
    }

    public static partial class BodyCatalog
    {
    }

    public partial class Language
    {
    }

    public static partial class RoR2Application
    {
    }

    public static partial class NetworkModCompatibilityHelper
    {
    }

    public static partial class RoR2Content
    {
    }

    public static partial class DLC1Content
    {
    }

    public static partial class DLC2Content
    {
    }

    public static partial class DLC3Content
    {
    }

    public partial class ItemDisplayRuleSet : UnityEngine.ScriptableObject
    {
    }

    public partial struct ItemDisplayRule
    {
    }

    public partial struct DisplayRuleGroup
    {
    }

    public enum ItemDisplayRuleType
    {
    }

    public partial class CharacterModel : UnityEngine.MonoBehaviour
    {
        public partial struct RendererInfo
        {
        }
    }

    public partial class ModelSkinController : UnityEngine.MonoBehaviour
    {
    }

    public partial class ChildLocator : UnityEngine.MonoBehaviour
    {
    }

    public partial class Loadout
    {
    }

    public static partial class ViewablesCatalog
    {
    }

    public partial class NetworkSoundEventDef : UnityEngine.ScriptableObject
    {
    }

    public static partial class LayerIndex
    {
    }

    public partial struct PickupIndex
    {
    }

    public partial class PickupDef
    {
    }
}
