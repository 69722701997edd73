/*
 * Spawns, despawns and adjusts the live entities behind bag captures and releases. Enemy types and
 * hazard prefabs are looked up once per EntityId and cached until Clear. Released messages for
 * enemies whose Start hasn't run yet are parked in s_startingEnemies. A Harmony postfix on
 * EnemyAI.Start then configures those enemies one frame after Start.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;

namespace BetterBeltBag;

/// <summary>
/// Patches for enemy spawning.
/// </summary>
[HarmonyPatch]
internal static class EntitySpawning {

  private static readonly Dictionary<EntityId, EnemyType> s_enemyTypes = new();
  private static readonly Dictionary<EntityId, GameObject> s_hazards = new();
  /// <summary>
  /// Maps an enemy's network object id to the Released message that still has to be applied once
  /// that enemy starts.
  /// </summary>
  private static readonly
          Dictionary<ulong, BagMessage> s_startingEnemies = new();
  /// <summary>
  /// Delegate to CaveDwellerAI's non-public TransformIntoAdult method.
  /// </summary>
  private static readonly Action<CaveDwellerAI> s_transformIntoAdult =
      AccessTools.MethodDelegate<Action<CaveDwellerAI>>(
          AccessTools.Method(typeof(CaveDwellerAI), "TransformIntoAdult"));

  internal static void Clear() {
    s_enemyTypes.Clear();
    s_hazards.Clear();
    s_startingEnemies.Clear();
  }

  internal static NetworkObject Spawn(BagMessage message) {
    EntityType type = EntityType.Get(message.Entity);
    // Hazards are instantiated from a map prefab and spawned directly, not through RoundManager's
    // enemy spawning.
    if (type.Id is EntityId.Turret or EntityId.Landmine) {
      GameObject prefab = FindHazard(type);
      if (prefab == null) {
        return null;
      }
      Quaternion rotation = Quaternion.Euler(0f, message.Yaw, 0f);
      // The NetworkObject may sit on a child of the prefab root, so it is searched in children.
      NetworkObject hazardObject = UnityEngine.Object.Instantiate(
                   prefab,
                   message.Position,
                   rotation).GetComponentInChildren<NetworkObject>();
      hazardObject.Spawn();
      return hazardObject;
    }

    // Missing or destroyed cache entries trigger a search of all loaded EnemyType assets for one
    // whose prefab has the entity's component. The first match is cached.
    if (!s_enemyTypes.TryGetValue(type.Id, out EnemyType def) ||
        def == null) {
      foreach (EnemyType candidate in Resources.FindObjectsOfTypeAll<EnemyType>()) {
        if (candidate.enemyPrefab != null &&
            candidate.enemyPrefab.GetComponent(type.ComponentType) != null) {
          def = candidate;
          s_enemyTypes[type.Id] = candidate;
          break;
        }
      }
    }
    if (def == null) {
      return null;
    }

    NetworkObjectReference enemyRef =
        RoundManager.Instance.SpawnEnemyGameObject(
              message.Position,
              message.Yaw,
              -1,
              def);
    // A failed resolve returns null, which the caller reports as a missing prefab.
    _ = enemyRef.TryGet(out NetworkObject enemyObject);
    return enemyObject;
  }

  private static GameObject FindHazard(EntityType type) {
    if (s_hazards.TryGetValue(type.Id, out GameObject cached) &&
        cached != null) {
      return cached;
    }

    // Inactive children are searched too, since a hazard component may sit on a disabled part of
    // the prefab.
    bool Matches(GameObject candidate) =>
        candidate != null &&
        candidate.GetComponentInChildren(
                    type.ComponentType,
                    true) != null;

    // Every level's outdoor map objects and indoor hazards are scanned, and the first matching
    // prefab is cached and returned.
    foreach (SelectableLevel level in StartOfRound.Instance.levels) {
      if (level.spawnableMapObjects != null) {
        foreach (SpawnableMapObject map in level.spawnableMapObjects) {
          if (Matches(map?.prefabToSpawn)) {
            return s_hazards[type.Id] = map.prefabToSpawn;
          }
        }
      }
      if (level.indoorMapHazards != null) {
        foreach (IndoorMapHazard map in level.indoorMapHazards) {
          if (Matches(map.hazardType?.prefabToSpawn)) {
            return s_hazards[type.Id] = map.hazardType.prefabToSpawn;
          }
        }
      }
    }
    return null;
  }

  internal static void Despawn(NetworkObject target) {
    // A maneater's separate prop object is despawned as well if it is still spawned.
    if (target.TryGetComponent(out CaveDwellerAI maneater) &&
        maneater.propScript != null) {
      NetworkObject propObject = maneater.propScript.NetworkObject;
      if (propObject != null && propObject != target && propObject.IsSpawned) {
        propObject.Despawn();
      }
    } else if (target.TryGetComponent(out SandSpiderAI spider)) {
      // Webs are broken from the last index down, so the indices still to be passed stay the same
      // if breaking a web shortens the list.
      for (int i = spider.webTraps.Count - 1; i >= 0; i--) {
        SandSpiderWebTrap trap = spider.webTraps[i];
        spider.BreakWebClientRpc(trap.centerOfWeb.position, i);
      }
    }
    target.Despawn();
  }

  /// <summary>
  /// Runs on every peer for a captured enemy. It drops carried scrap, ends kill animations and
  /// clinging, so no player or item stays tied to the enemy after it despawns.
  /// </summary>
  internal static void OnCaptured(EnemyAI enemy) {
    switch (enemy) {
      case HoarderBugAI hoarder:
        GrabbableObject grabbable = hoarder.heldItem?.itemGrabbableObject;
        if (grabbable != null) {
          _ = Traverse.Create(hoarder).Method(
                           "DropItem",
                           grabbable.NetworkObject,
                           grabbable.GetItemFloorPosition(),
                           false).GetValue();
        }
        break;

      case BaboonBirdAI baboon:
        if (baboon.heldScrap != null) {
          _ = Traverse.Create(baboon).Method("DropHeldItemAndSync", false).GetValue();
        }
        break;

      case FlowermanAI bracken:
        if (bracken.inSpecialAnimationWithPlayer != null) {
          bracken.FinishKillAnimation(false);
        }
        break;

      case MaskedPlayerEnemy masked:
        if (masked.inSpecialAnimationWithPlayer != null) {
          masked.CancelSpecialAnimationWithPlayer();
        }
        break;

      case CentipedeAI clinger:
        if (clinger.clingingToPlayer != null) {
          _ = Traverse.Create(clinger).Method("StopClingingToPlayer", false).GetValue();
        }
        break;

      case FlowerSnakeEnemy snake:
        if (snake.clingingToPlayer != null) {
          // Passes whether the non-public clingPosition field equals 4.
          int position = Traverse.Create(snake).Field("clingPosition").GetValue<int>();
          snake.StopClingingOnLocalClient(position == 4);
        }
        break;
    }
  }

  internal static void MakeAdult(CaveDwellerAI maneater) {
    _ = maneater.StartCoroutine(TransformWhenReady(maneater));
  }

  /// <summary>
  /// Waits one frame at a time until the prop script is assigned. The transform runs only if the
  /// maneater is still in behaviour state 0.
  /// </summary>
  private static IEnumerator TransformWhenReady(CaveDwellerAI maneater) {
    while (maneater.propScript == null) {
      yield return null;
    }
    if (maneater.currentBehaviourStateIndex == 0) {
      s_transformIntoAdult(maneater);
    }
  }

  /// <summary>
  /// Enemies that already have path1 are configured at once. Others are parked until their Start
  /// postfix.
  /// </summary>
  internal static void OnReleased(BagMessage message) {
    NetworkObject target = BagNetwork.Find(message.ObjectId);
    if (target != null &&
        target.TryGetComponent(out EnemyAI enemy) &&
        enemy.path1 != null) {
      Configure(enemy, message);
      return;
    }
    s_startingEnemies[message.ObjectId] = message;
  }

  [HarmonyPatch(typeof(EnemyAI), "Start")]
  [HarmonyPostfix]
  private static void OnEnemyStart(EnemyAI __instance) {
    // Remove consumes the pending message, so each released enemy is configured at most once.
    if (s_startingEnemies.Remove(__instance.NetworkObjectId,
                                 out BagMessage message)) {
      _ = __instance.StartCoroutine(
                 AfterEnemyStart(__instance, message));
    }
  }

  private static IEnumerator AfterEnemyStart(EnemyAI enemy, BagMessage message) {
    // Waits one frame after Start so Start's own setup finishes first, then skips enemies that
    // were despawned meanwhile.
    yield return null;
    if (enemy.IsSpawned) {
      Configure(enemy, message);
    }
  }

  private static void Configure(EnemyAI enemy, BagMessage message) {
    // Setting removedPowerLevel and syncing the outside flag to the releasing player's location
    // happen on every peer.
    enemy.removedPowerLevel = true;
    if (enemy.isOutside != message.Outside) {
      enemy.SetEnemyOutside(message.Outside);
    }

    // An unburst cadaver bloom bursts from the releasing player at the drop position and yaw. It
    // is skipped if the player index is out of range.
    if (enemy is CadaverBloomAI bloom && !bloom.hasBurst) {
      PlayerControllerB[] players = StartOfRound.Instance.allPlayerScripts;
      if (players != null &&
          message.PlayerIndex >= 0 &&
          message.PlayerIndex < players.Length) {
        PlayerControllerB owner = players[message.PlayerIndex];
        bloom.BurstForth(owner, false, message.Position,
                         new Vector3(0f, message.Yaw, 0f));
      }
    } else if (message.Entity == EntityId.AdultManeater && enemy.IsServer) {
      MakeAdult((CaveDwellerAI)enemy);
    }
  }
}
