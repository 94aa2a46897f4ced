// Stand-in for BepInEx's logger: only what the plug-in and the start reach.
namespace BepInEx.Logging
{
    public partial class ManualLogSource
    {
        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }

        public string SourceName { get; }

        public void LogInfo(object data) => Log("Info", data);

        public void LogWarning(object data) => Log("Warning", data);

        public void LogError(object data) => Log("Error", data);

        private void Log(string level, object data)
        {
            System.Console.WriteLine($"[{level,-5}: {SourceName}] {data}");
        }
    }
}
