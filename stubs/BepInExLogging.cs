// Stand-in for BepInEx's logger: only what the plug-in and the start reach.
namespace BepInEx.Logging
{
    public partial class ManualLogSource
    {
    }
}
