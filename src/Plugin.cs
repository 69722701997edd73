using BepInEx;
using BepInEx.Logging;
using HarmonyLib;

namespace BetterBeltBag;

/// <summary>
/// The mod loader's entry: keeps the log and applies every patch of the plug-in.
/// </summary>
[BepInPlugin(GUID, "BetterBeltBag", "1.0.0")]
internal sealed class Plugin : BaseUnityPlugin {
  internal const string GUID = "valrevel.BetterBeltBag";

  internal static ManualLogSource Log;

  private void Awake() {
    Log = Logger;
    new Harmony(GUID).PatchAll(typeof(Plugin).Assembly);
  }
}
