// Stand-in for BepInEx.Logging (BepInEx not available here): log lines go to the .NET console.
namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        private readonly string name;
        public ManualLogSource(string sourceName) { name = sourceName; }

        private void Log(string level, object data) => System.Console.Out.WriteLine($"[{level,-7}: {name}] {data}");
        public void LogError(object data) => Log("Error", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogInfo(object data) => Log("Info", data);
    }
}
