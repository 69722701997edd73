using GameNetcodeStuff;
using HarmonyLib;

namespace BetterBeltBag;

/// <summary>
/// The joins that hand the game's actions to the plug-in.
/// </summary>
[HarmonyPatch]
internal static class BagPatches {
  /// <summary>
  /// Using the bag stores what the player looks at, in place of the game's own store.
  /// </summary>
  [HarmonyPatch(typeof(BeltBagItem), nameof(BeltBagItem.ItemActivate))]
  [HarmonyPrefix]
  private static bool OnUse(BeltBagItem __instance) {
    BagInteraction.Store(__instance);
    return false;
  }

  /// <summary>
  /// A stored entity leaves the bag by being let out; anything else leaves the game's way.
  /// </summary>
  [HarmonyPatch(typeof(BeltBagItem), nameof(BeltBagItem.RemoveObjectFromBag))]
  [HarmonyPrefix]
  private static bool OnRemove(BeltBagItem __instance, int objectIndex) {
    if (__instance.objectsInBag[objectIndex] is not StoredEntity entity) {
      return true;
    }
    BagInteraction.Release(__instance, entity);
    return false;
  }

  [HarmonyPatch(typeof(BeltBagItem), nameof(BeltBagItem.PutObjectInBagClientRpc))]
  [HarmonyPostfix]
  private static void OnPutInBag(BeltBagItem __instance, GrabbableObject item) {
    if (item is StoredEntity entity) {
      BagInteraction.ChangeContentsWeight(__instance, EntityType.Get(entity.EntityId).WeightPounds);
    }
  }

  [HarmonyPatch(typeof(PlayerControllerB), nameof(PlayerControllerB.GrabObject))]
  [HarmonyPostfix]
  private static void OnPickUp(GrabbableObject item) {
    if (item is BeltBagItem bag) {
      BagInteraction.ChangeContentsWeight(bag, BagInteraction.GetContentsWeight(bag));
    }
  }

  [HarmonyPatch(typeof(PlayerControllerB), nameof(PlayerControllerB.DiscardObject))]
  [HarmonyPrefix]
  private static void OnDrop(GrabbableObject item) {
    if (item is BeltBagItem bag) {
      BagInteraction.ChangeContentsWeight(bag, -BagInteraction.GetContentsWeight(bag));
    }
  }
}
