// Stand-in for BepInEx (BepInEx.dll): the plug-in base class with its Logger and Info, and the log source,
// as Freeze Ray Plus uses them. Not BepInEx's code.
using System.Collections.Generic;

namespace BepInEx
{
    public partial class BaseUnityPlugin
    {
        // Stand-in only: the loader sets this before adding the plug-in; unset, Info.Location is the plug-in's dll.
        public static string LocationStandIn;

        Logging.ManualLogSource logger;
        PluginInfo info;
        protected Logging.ManualLogSource Logger => logger ?? (logger = new Logging.ManualLogSource(
            (System.Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin)) as BepInPlugin)?.Name ?? GetType().Name));
        public PluginInfo Info => info ?? (info = new PluginInfo { Location = LocationStandIn ?? GetType().Assembly.Location });
    }

    public class PluginInfo
    {
        public string Location { get; set; }
    }
}

namespace BepInEx.Logging
{
    public enum LogLevel { Error, Warning, Info, Debug }

    public partial class ManualLogSource
    {
        // Stand-in only: every line logged by any source, in order, for tests to read.
        public static readonly List<(LogLevel level, string source, string text)> LinesStandIn = new List<(LogLevel, string, string)>();

        public string SourceName { get; }
        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        public void Log(LogLevel level, object data)
        {
            string text = data?.ToString() ?? "";
            lock (LinesStandIn) LinesStandIn.Add((level, SourceName, text));
            System.Console.WriteLine("[" + level.ToString().PadRight(7) + ":" + SourceName + "] " + text);
        }
        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogDebug(object data) => Log(LogLevel.Debug, data);
    }
}
