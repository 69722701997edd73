// Stand-in for the mod loader (BepInEx, BepInEx.Logging); the log writes to the console.
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx {
  public class BepInPlugin : Attribute {
    public BepInPlugin(string GUID, string Name, string Version) { }
  }

  public class BaseUnityPlugin : MonoBehaviour {
    protected BaseUnityPlugin() => Logger = new ManualLogSource(GetType().Name);
    protected ManualLogSource Logger { get; }
  }
}

namespace BepInEx.Logging {
  public class ManualLogSource(string sourceName) {
    public void LogWarning(object data) => Console.WriteLine($"[Warning:{sourceName}] {data}");
  }
}
