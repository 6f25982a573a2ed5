// Stand-in for BepInEx (BepInEx.dll): the plug-in base class, its attribute and its logger, as Freeze Ray Plus uses them.
// Not BepInEx's code.
namespace BepInEx
{
    public partial class BaseUnityPlugin : UnityEngine.MonoBehaviour { }
    [System.AttributeUsage(System.AttributeTargets.Class)]
    public sealed partial class BepInPlugin : System.Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = Version; }
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
    }
}
namespace BepInEx.Logging
{
    public partial class ManualLogSource { }
}
// IceTesla imports this namespace but uses none of its types; one type makes it exist.
namespace BepInEx.Configuration
{
    public partial class ConfigFile { }
}
