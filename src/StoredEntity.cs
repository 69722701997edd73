using HarmonyLib;
using Unity.Netcode;
using UnityEngine;

namespace BetterBeltBag;

/// <summary>
/// A creature or hazard held in a belt bag, as an item that knows its kind.
/// </summary>
[HarmonyPatch]
internal sealed class StoredEntity : GrabbableObject {
  private static readonly Dictionary<EntityId, GameObject> s_prefabs = new();

  internal EntityId EntityId;

  /// <summary>
  /// Make and register one network prefab per kind, so that a spawned stored entity is of the
  /// same kind on every peer, when the game's network manager starts.
  /// </summary>
  [HarmonyPatch(typeof(GameNetworkManager), nameof(GameNetworkManager.Start))]
  [HarmonyPostfix]
  internal static void CreatePrefabs() {
    foreach (EntityId id in Enum.GetValues<EntityId>()) {
      GameObject prefab = new();
      _ = prefab.AddComponent<NetworkObject>();
      prefab.AddComponent<StoredEntity>().EntityId = id;
      NetworkManager.Singleton.AddNetworkPrefab(prefab);
      s_prefabs[id] = prefab;
    }
  }

  /// <summary>
  /// Spawn a stored entity of a kind and put it into the bag on every peer. Server only.
  /// </summary>
  internal static StoredEntity SpawnInBag(EntityId id, BeltBagItem bag, Vector3 position) {
    StoredEntity entity = Instantiate(s_prefabs[id], position, Quaternion.identity).GetComponent<StoredEntity>();
    entity.NetworkObject.Spawn();
    bag.PutObjectInBagClientRpc(entity);
    return entity;
  }

  /// <summary>
  /// A despawned stored entity leaves its bag, and takes its weight with it.
  /// </summary>
  public override void OnNetworkDespawn() {
    BeltBagItem bag = GetComponentInParent<BeltBagItem>();
    if (bag != null && bag.objectsInBag.Remove(this)) {
      BagInteraction.ChangeContentsWeight(bag, -EntityType.Get(EntityId).WeightPounds);
    }
  }
}
