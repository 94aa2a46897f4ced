// Stand-in for BepInEx's config files: only what the plug-in and the start reach.
namespace BepInEx.Configuration
{
    public partial class ConfigFile
    {
    }

    public partial class ConfigEntry<T>
    {
    }

    public partial class ConfigDescription
    {
    }
}
