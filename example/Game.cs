using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

namespace BetterBeltBag.Example;

/// <summary>
/// The game's part: a host loads the plug-in, starts the game's network manager, then a round
/// with one local player holding a belt bag.
/// </summary>
internal sealed class Game {
  internal NetworkManager Network;
  internal PlayerControllerB Player;
  internal BeltBagItem Bag;

  internal static Game Host() {
    UnityEngine.Object.DestroyAll();
    Game game = new();
    GameObject host = new();
    game.Network = host.AddComponent<NetworkManager>();
    game.Network.StartHost();
    // The mod loader adds each plug-in once a run.
    if (Plugin.Log == null) {
      _ = new GameObject().AddComponent<Plugin>();
    }
    _ = host.AddComponent<GameNetworkManager>();
    MonoBehaviour.RunFrame();

    foreach (Type creature in typeof(EnemyAI).Assembly.GetTypes().Where(t => t.IsSubclassOf(typeof(EnemyAI)))) {
      _ = new EnemyType { enemyPrefab = Prefab(creature) };
    }
    StartOfRound round = host.AddComponent<StartOfRound>();
    round.levels = [new SelectableLevel {
      spawnableMapObjects = [new SpawnableMapObject { prefabToSpawn = Prefab(typeof(Landmine)) }],
      indoorMapHazards = [new IndoorMapHazard {
        hazardType = new SpawnableMapObject { prefabToSpawn = Prefab(typeof(Turret)) }
      }]
    }];
    _ = host.AddComponent<RoundManager>();
    game.Player = new GameObject().AddComponent<PlayerControllerB>();
    game.Player.transform.position = new Vector3(0f, 1f, 0f);
    game.Player.gameplayCamera = game.Player.gameObject.AddComponent<Camera>();
    round.allPlayerScripts = [game.Player];
    GameNetworkManager.Instance.localPlayerController = game.Player;
    game.Bag = game.Place<BeltBagItem>(0.5f);
    game.Player.GrabObject(game.Bag);
    MonoBehaviour.RunFrame();
    return game;
  }

  /// <summary>Spawns a copy of a new prefab with a collider, in front of the player.</summary>
  internal T Place<T>(float distance = 2f) where T : Component {
    GameObject placed = UnityEngine.Object.Instantiate(
        Prefab(typeof(T)), new Vector3(0f, 1f, distance), Quaternion.identity);
    _ = placed.AddComponent<Collider>();
    placed.GetComponent<NetworkObject>().Spawn();
    MonoBehaviour.RunFrame();
    return placed.GetComponent<T>();
  }

  /// <summary>The player uses the bag, as the game calls it.</summary>
  internal void Use() => Bag.ItemActivate(true);

  /// <summary>The player takes an object out of the bag; the next frames let it start.</summary>
  internal void Remove(int index) {
    Bag.RemoveObjectFromBag(index);
    MonoBehaviour.RunFrame();
    MonoBehaviour.RunFrame();
  }

  /// <summary>The one spawned object of a type.</summary>
  internal static T Spawned<T>() where T : NetworkBehaviour => Resources.FindObjectsOfTypeAll<T>().Single(o => o.IsSpawned);

  private static GameObject Prefab(Type component) {
    GameObject prefab = new();
    prefab.SetActive(false);
    _ = prefab.AddComponent<NetworkObject>();
    _ = prefab.AddComponent(component);
    return prefab;
  }
}
