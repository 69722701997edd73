/*
 * Carries belt bag actions between peers over one named message channel. Clients send requests to
 * the server, and the server validates and handles them. The server then broadcasts the result to
 * every client and applies it on itself. Register must run at each StartOfRound.Start so the
 * handler and EntitySpawning's caches are fresh before any message arrives.
 */
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Collections;
using Unity.Netcode;

namespace BetterBeltBag;

/// <summary>
/// Network replication of belt bag actions.
/// </summary>
[HarmonyPatch]
internal static class BagNetwork {
  private const string CHANNEL = "valrevel.BetterBeltBag";

  [HarmonyPatch(typeof(StartOfRound), nameof(StartOfRound.Start))]
  [HarmonyPostfix]
  internal static void Register() {
    // Clearing here drops prefab caches and pending release messages left from the previous
    // session.
    EntitySpawning.Clear();
    NetworkManager.Singleton.CustomMessagingManager
        .RegisterNamedMessageHandler(CHANNEL, Receive);
  }

  internal static void Request(BagMessage message) {
    // A host handles its own requests in place rather than messaging itself.
    if (NetworkManager.Singleton.IsServer) {
      HandleRequest(message);
      return;
    }
    Send(NetworkManager.ServerClientId, message);
  }

  private static void Send(ulong client, BagMessage message) {
    using FastBufferWriter writer = new(128, Allocator.Temp);
    // The writer starts at 128 bytes. With the Safe write and fragmented reliable delivery, larger
    // messages still go through.
    writer.WriteValueSafe(in message);
    NetworkManager.Singleton.CustomMessagingManager
        .SendNamedMessage(CHANNEL, client, writer, NetworkDelivery.ReliableFragmentedSequenced);
  }

  /// <summary>
  /// The local peer is skipped in the send loop and applies the message directly, so every peer,
  /// the server included, applies it exactly once.
  /// </summary>
  private static void Broadcast(BagMessage message) {
    NetworkManager network = NetworkManager.Singleton;
    foreach (ulong client in network.ConnectedClientsIds) {
      if (client != network.LocalClientId) {
        Send(client, message);
      }
    }
    Apply(message);
  }

  private static void Receive(ulong sender, FastBufferReader reader) {
    reader.ReadValueSafe(out BagMessage message);
    // Only messages from the server are applied as results. Messages from other clients are
    // treated as requests and ignored unless this peer is the server.
    if (sender == NetworkManager.ServerClientId) {
      Apply(message);
      return;
    }
    if (NetworkManager.Singleton.IsServer) {
      HandleRequest(message);
    }
  }

  /// <summary>
  /// Returns null when no spawned object has the id.
  /// </summary>
  internal static NetworkObject Find(ulong id) {
    _ = NetworkManager.Singleton.SpawnManager.SpawnedObjects.TryGetValue(
                  id,
                  out NetworkObject result);
    return result;
  }

  private static void HandleRequest(BagMessage message) {
    NetworkObject target = Find(message.ObjectId);
    // AngerManeater needs no bag or player, so it is handled before those checks.
    if (message.Action == BagAction.AngerManeater) {
      if (target != null &&
          target.TryGetComponent(out CaveDwellerAI ai)) {
        EntitySpawning.MakeAdult(ai);
      }
      return;
    }
    PlayerControllerB[] players = StartOfRound.Instance.allPlayerScripts;
    if (players == null ||
        message.PlayerIndex < 0 ||
        message.PlayerIndex >= players.Length) {
      return;
    }
    NetworkObject bagObject = Find(message.BagId);
    if (bagObject == null ||
        !bagObject.TryGetComponent(out BeltBagItem bag)) {
      return;
    }

    switch (message.Action) {
      case BagAction.Capture:
        // The outer finally always runs the bag's cancel RPC for the requester, including on the
        // early returns and on exceptions.
        try {
          // Circuit bees and already-exploded landmines are refused on the server even if the
          // client asked.
          if (target == null || message.Entity == EntityId.CircuitBees) {
            return;
          }
          if (message.Entity == EntityId.Landmine &&
              target.GetComponentInChildren<Landmine>().hasExploded) {
            return;
          }
          // The stored copy is spawned before the original is despawned, and the finally despawns
          // the original even if the broadcast throws.
          _ = StoredEntity.SpawnInBag(
            message.Entity, bag, target.transform.position);
          message.Action = BagAction.Captured;
          try {
            Broadcast(message);
          } finally {
            EntitySpawning.Despawn(target);
          }
        } finally {
          bag.CancelAddObjectToBagClientRpc(message.PlayerIndex);
        }
        break;

      case BagAction.Release:
        if (target == null ||
            !target.TryGetComponent(out StoredEntity stored) ||
            !bag.objectsInBag.Contains(stored)) {
          return;
        }
        // The entity kind comes from the stored object, not from the request.
        message.Entity = stored.EntityId;

        NetworkObject spawned = EntitySpawning.Spawn(message);
        // If no prefab is found, the stored entity stays in the bag.
        if (spawned == null) {
          Plugin.Log.LogWarning($"Couldnt find the prefab for {message.Entity}!! Item couldnt be removed");
          return;
        }
        target.Despawn();
        // Only enemies are broadcast, with ObjectId switched to the new enemy so peers can
        // configure it. Hazards need no follow-up.
        if (spawned.TryGetComponent(out EnemyAI _)) {
          message.Action = BagAction.Released;
          message.ObjectId = spawned.NetworkObjectId;
          Broadcast(message);
        }
        break;
    }
  }

  private static void Apply(BagMessage message) {
    switch (message.Action) {
      case BagAction.Captured:
        NetworkObject captured = Find(message.ObjectId);
        if (captured != null &&
            captured.TryGetComponent(out EnemyAI enemy)) {
          EntitySpawning.OnCaptured(enemy);
        }
        PlayerControllerB player =
            GameNetworkManager.Instance.localPlayerController;
        // Only the living client whose id matches the capturing player's index receives the push.
        if (player != null &&
            !player.isPlayerDead &&
            (long)player.playerClientId == message.PlayerIndex) {
          player.externalForceAutoFade += message.Impulse;
        }
        break;

      case BagAction.Released:
        EntitySpawning.OnReleased(message);
        break;
    }
  }
}
