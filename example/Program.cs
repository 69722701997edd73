/*
 * Main hosts one game and keeps it in s_game for UseOn and LetOut. It then reports whether the
 * plug-in's log is set and whether its handler is registered on Plugin.GUID. Seeding with 1 makes
 * every run roll the same numbers. After each use or release, a line shows the bag's contents with
 * health and spawn state, or with the release position and carry weight.
 */
using Unity.Netcode;
using UnityEngine;

namespace BetterBeltBag.Example;

/// <summary>
/// The start: the player uses the bag on an item, a creature and a landmine, then lets out the
/// creature and the landmine.
/// </summary>
internal static class Program {
  private static Game s_game;

  private static void Main() {
    s_game = Game.Host();
    Console.WriteLine($"Plug-in loaded: {Plugin.Log != null}; handler on channel {Plugin.GUID}: "
        + s_game.Network.CustomMessagingManager.Handlers.ContainsKey(Plugin.GUID));
    UnityEngine.Random.InitState(1);
    UseOn(s_game.Place<GrabbableObject>());
    UseOn(s_game.Place<HoarderBugAI>());
    UseOn(s_game.Place<Landmine>());
    LetOut<HoarderBugAI>();
    LetOut<Landmine>();
  }

  private static void UseOn(NetworkBehaviour target) {
    s_game.Use();
    Console.WriteLine($"Used the bag on a {target.GetType().Name}: bag [{Contents()}], "
        + $"health {s_game.Player.health}, target spawned: {target.IsSpawned}");
  }

  private static void LetOut<T>() where T : NetworkBehaviour {
    float weight = s_game.Player.carryWeight;
    // FindIndex passes over plain items to the first stored entity. The creature was caught before
    // the landmine, so the first LetOut releases the creature and the second releases the
    // landmine.
    s_game.Remove(s_game.Bag.objectsInBag.FindIndex(o => o is StoredEntity));
    T released = Game.Spawned<T>();
    Console.WriteLine($"Let a {typeof(T).Name} out at {released.transform.position}"
        + (released is EnemyAI enemy ? $", power removed: {enemy.removedPowerLevel}, outside: {enemy.isOutside}" : "")
        + $"; bag [{Contents()}], carry weight {weight:0.###} -> {s_game.Player.carryWeight:0.###}");
  }

  private static string Contents() => string.Join(", ", s_game.Bag.objectsInBag.Select(
      o => o is StoredEntity entity ? entity.EntityId.ToString() : o.GetType().Name));
}
