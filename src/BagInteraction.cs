/*
 * Lets the local player scoop enemies, hazards and loose items into a belt bag by looking at them,
 * and pick a drop spot when a stored entity is taken out. Store casts a ray from the camera and
 * acts on the nearest thing it can use. Items go straight into the bag. Enemies, landmines and
 * turrets go through Capture, which hurts the player and sends a capture request through
 * BagNetwork. Release picks a floor or navmesh point and a facing, then sends a release request.
 * Carried weight is kept in pounds here and turned into the game's carryWeight units when applied.
 */
using System;
using System.Linq;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;

namespace BetterBeltBag;

/// <summary>
/// Functions related to changing states and properties of the player wearing the belt bag, 
/// or the belt bag.
/// </summary>
internal static class BagInteraction {
  /// <summary>
  /// Divides a pound delta to get a carryWeight delta: adding 21 pounds raises carryWeight by 0.2.
  /// </summary>
  private const float POUNDS_PER_WEIGHT_UNIT = 105f;

  /// <summary>
  /// Whether a player is carrying a belt bag.
  /// </summary>
  internal static bool IsCarrying(
      PlayerControllerB player,
      BeltBagItem bag) =>
      player.ItemOnlySlot == bag ||
      (player.ItemSlots != null &&
       Array.IndexOf(player.ItemSlots, bag) >= 0);

  /// <summary>
  /// Total weight of objects inside of a belt bag, in pounds.
  /// </summary>
  internal static int GetContentsWeight(BeltBagItem bag) {
    // Only StoredEntity contents count, each by its EntityType weight. Ordinary items and null
    // slots add nothing, so an empty bag weighs 0.
    int weight = 0;
    foreach (GrabbableObject obj in bag.objectsInBag) {
      if (obj == null) {
        continue;
      }
      if (obj is StoredEntity entity) {
        weight += EntityType.Get(entity.EntityId).WeightPounds;
      }
    }
    return weight;
  }

  /// <summary>
  /// Change the weight the player is carrying, in pounds.
  /// </summary>
  internal static void ChangeCarryWeight(
      PlayerControllerB player,
      int pounds) {
    // A zero change returns early, so no weight event is sent.
    if (pounds == 0) {
      return;
    }
    // The result never drops below 1. For example, 1.1 minus 21 pounds gives 0.9, which is raised
    // to 1.
    player.carryWeight = Mathf.Max(
                 1f,
                 player.carryWeight
                 + (pounds / POUNDS_PER_WEIGHT_UNIT));
    StartOfRound.Instance.SendChangedWeightEvent();
  }

  /// <summary>
  /// Change the weight of the things that are inside the bag, in pounds.
  /// </summary>
  internal static void ChangeContentsWeight(
      BeltBagItem bag,
      int pounds) {
    // Only the local player's weight is changed, and only while that player is alive and holds the
    // bag in the item-only slot or a normal slot.
    PlayerControllerB player = GameNetworkManager.Instance?.localPlayerController;
    if (player != null &&
        !player.isPlayerDead &&
        IsCarrying(player, bag)) {
      ChangeCarryWeight(player, pounds);
    }
  }

  /// <summary>
  /// Store an item (one that can be stored).
  /// </summary>
  internal static void Store(BeltBagItem bag) {
    // Only the living local player holding this bag may store, and only while the bag has fewer
    // than 15 objects and no add is in progress.
    PlayerControllerB player = GameNetworkManager.Instance.localPlayerController;
    if (player == null || bag.playerHeldBy != player || player.isPlayerDead) {
      return;
    }
    if (bag.tryingAddToBag || bag.objectsInBag.Count >= 15) {
      return;
    }
    // Hits come from a 4-unit ray that includes triggers and are sorted nearest first. Every
    // branch below returns, except hits on the player's or bag's own colliders and on triggers
    // that aren't hazards or items, so at most one target is acted on per call.
    Transform cameraTrans = player.gameplayCamera.transform;
    // Excludes layer: Ignore Raycast

    // Start with the nearest collider in range so one item gets grabbed at a time.
    foreach (RaycastHit hit in
        Physics.RaycastAll(
            new Ray(cameraTrans.position, cameraTrans.forward),
            4f,
            Physics.DefaultRaycastLayers,
            QueryTriggerInteraction.Collide)
            .OrderBy(hit => hit.distance)) {
      // Enemy lookup runs before the self check, so an enemy collider is used even when it sits
      // under the player's hierarchy.
      Collider collider = hit.collider;

      // Get the enemy
      EnemyAI enemyScript = collider.GetComponentInParent<EnemyAI>();
      if (enemyScript == null &&
          collider.TryGetComponent(out EnemyAICollisionDetect detect)) {
        enemyScript = detect.mainScript;
      }

      // A maneater prop resolves to its enemy script. A maneater prop someone is holding ends the
      // search without a capture.
      CaveDwellerPhysicsProp maneaterProp =
          collider.GetComponentInParent<CaveDwellerPhysicsProp>();
      if (maneaterProp != null) {
        if (maneaterProp.isHeld) {
          return;
        }
        enemyScript = maneaterProp.caveDwellerScript;
      }

      // Any enemy hit ends the search. Enemies that EntityType.Identify doesn't recognise are left
      // alone.
      if (enemyScript != null) {
        EntityId entityId = EntityType.Identify(enemyScript);
        if (entityId != EntityId.None) {
          Capture(bag, player, enemyScript, entityId);
        }
        return;
      }

      if (!collider.transform.IsChildOf(player.transform) &&
          !collider.transform.IsChildOf(bag.transform)) {
        // Get the landmine

        Landmine landmine = collider.GetComponentInParent<Landmine>();
        // An exploded landmine also ends the search, so nothing behind it is grabbed.
        if (landmine != null) {
          if (!landmine.hasExploded) {
            Capture(bag, player, landmine, EntityId.Landmine);
          }
          return;
        }

        // Get the turret
        Turret turret = collider.GetComponentInParent<Turret>();
        if (turret != null) {
          Capture(bag, player, turret, EntityId.Turret);
          return;
        }

        // Get the item
        GrabbableObject item = collider.GetComponentInParent<GrabbableObject>();
        // A grabbable item that fails CanStoreItem still ends the search.
        if (item != null) {
          if (CanStoreItem(item)) {
            bag.TryAddObjectToBag(item);
          }
          return;
        }

        // The ray that hit our collider is a trigger.
        // This is probably a target marker for the Cruiser.
        // If this is a target marker, then continue instead of return,
        // otherwise the belt bag couldn't store items behind target markers.
        // Other triggers can have their colliders set to disabled.
        if (!collider.isTrigger) {
          return;
        }
      }
    }
  }

  /// <summary>
  /// Reads the shotgun's non-public heldByEnemy field.
  /// </summary>
  private static readonly AccessTools.FieldRef<ShotgunItem, EnemyAI> s_gunHolder =
      AccessTools.FieldRefAccess<ShotgunItem, EnemyAI>("heldByEnemy");

  /// <summary>
  /// Rejects bags, ragdolls, maneater props, docked lungs and a shotgun whose holder is a
  /// nutcracker. Anything else must be spawned, grabbable and held by nobody.
  /// </summary>
  private static bool CanStoreItem(GrabbableObject item) {
    if (item is BeltBagItem ||
        item is RagdollGrabbableObject ||
        item is CaveDwellerPhysicsProp) {
      return false;
    }
    if (item is LungProp lung &&
        (lung.isLungDocked || lung.isLungDockedInElevator)) {
      // Allows them to be stored if it's not harvestable.
      return false;
    }
    if (item is ShotgunItem shotgun &&
        s_gunHolder(shotgun) is NutcrackerEnemyAI) {
      return false;
    }
    return item.IsSpawned &&
           item.grabbable &&
           !item.isHeld &&
           !item.isHeldByEnemy &&
           !item.heldByPlayerOnServer;
  }

  /// <summary>
  /// Runs on the capturing client. It applies damage locally and leaves spawning and despawning to
  /// the server through BagNetwork.Request.
  /// </summary>
  private static void Capture(BeltBagItem bag,
                     PlayerControllerB player,
                     NetworkBehaviour target,
                     EntityId id) {
    if (!target.IsSpawned) {
      return;
    }

    // An intact landmine has a one-in-ten chance of being hit instead of captured.
    if (id == EntityId.Landmine && UnityEngine.Random.value < 0.1f) {
      ((IHittable)target).Hit(1, Vector3.zero, player);
      return;
    }

    BagMessage message = new() {
      Action = BagAction.Capture,
      BagId = bag.NetworkObjectId,
      ObjectId = target.NetworkObjectId,
      Entity = id,
      PlayerIndex = (int)player.playerClientId
    };

    // A baby maneater has a one-in-ten chance of sending AngerManeater instead of a capture.
    if (id == EntityId.BabyManeater && UnityEngine.Random.value < 0.1f) {
      message.Action = BagAction.AngerManeater;
      BagNetwork.Request(message);
      return;
    }

    // The push points horizontally away from the player toward the target. With 100 health and a
    // random scale of 0.05, it is 5 units sideways plus 5 up. Health below 5 is treated as 5.
    Vector3 away = target.transform.position - player.transform.position;
    away.y = 0f;
    away.Normalize();
    float impulseScale = UnityEngine.Random.value / 10f;
    int healthBefore = player.health;
    Vector3 impulse = away * (Mathf.Max(5, healthBefore) * impulseScale)
                      + Vector3.up * 5f;
    if (id == EntityId.Lethal) {
      player.KillPlayer(impulse, causeOfDeath: CauseOfDeath.Gravity);
      return;
    }

    EntityType type = EntityType.Get(id);
    // Random.Range with ints excludes its upper bound, hence +1, so damage falls anywhere in
    // MinDamage..MaxDamage inclusive.
    int damage = UnityEngine.Random.Range(type.MinDamage, type.MaxDamage + 1);
    if (damage > 0) {
      player.DamagePlayer(damage, causeOfDeath: CauseOfDeath.Gravity, force: impulse);
    }
    if (player.isPlayerDead) {
      return;
    }

    int lost = healthBefore - player.health;
    // The networked push scales with health actually lost. If 20 was lost at a scale of 0.05, the
    // push is 1 unit. The push is sent only when the player survives.
    message.Impulse = away * (Mathf.Max(5, lost) * impulseScale);
    // Set before the request so further Store calls return until the server's cancel RPC arrives.
    bag.tryingAddToBag = true;
    BagNetwork.Request(message);
  }

  internal static void Release(BeltBagItem bag, StoredEntity item) {
    PlayerControllerB player = GameNetworkManager.Instance.localPlayerController;
    Vector3 position = GetDropPosition(bag);
    // Turrets and landmines keep the exact floor point. Enemies snap to navmesh within 0.35 units
    // when a point is found.
    if (item.EntityId is not (EntityId.Turret or EntityId.Landmine) &&
        UnityEngine.AI.NavMesh.SamplePosition(
                    position,
                    out UnityEngine.AI.NavMeshHit hit,
                    0.35f,
                    UnityEngine.AI.NavMesh.AllAreas)) {
      position = hit.position;
    }
    // The yaw makes the released entity face the player. If the drop point is straight below the
    // player, it falls back to the opposite of the player's own heading.
    Vector3 away = player.transform.position - position;
    float yaw = player.transform.eulerAngles.y + 180f;
    if (away.x != 0f || away.z != 0f) {
      yaw = Mathf.Atan2(away.x, away.z) * Mathf.Rad2Deg;
    }
    BagNetwork.Request(new BagMessage {
      Action = BagAction.Release,
      BagId = bag.NetworkObjectId,
      ObjectId = item.NetworkObjectId,
      Position = position,
      Yaw = yaw,
      Outside = !player.isInsideFactory,
      PlayerIndex = (int)player.playerClientId
    });
  }

  /// <summary>
  /// A dropped object with no physics region uses the bag's floor position. Otherwise the offset is
  /// turned into world space through the region's matching PlayerPhysicsRegion transform, or
  /// through the region itself if none matches.
  /// </summary>
  private static Vector3 GetDropPosition(BeltBagItem bag) {
    Vector3 offset = Vector3.zero;
    NetworkObject region = bag.GetPhysicsRegionOfDroppedObject(
                                   null,
                                   ref offset,
                                   determineRegion: false);
    if (region == null) {
      return bag.GetItemFloorPosition();
    }
    foreach (PlayerPhysicsRegion mapped in
             region.GetComponentsInChildren<PlayerPhysicsRegion>()) {
      if (mapped.parentNetworkObject == region) {
        return mapped.physicsTransform.TransformPoint(offset);
      }
    }
    return region.transform.TransformPoint(offset);
  }
}
