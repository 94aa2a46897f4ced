// Stand-in for the BepInEx mod loader: only what the plug-in and the start reach.
namespace BepInEx
{
    public partial class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
    }

    public partial class BepInPluginAttribute : System.Attribute
    {
        public BepInPluginAttribute(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = Version;
        }

        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
    }

    public partial class PluginInfo
    {
    }
}
