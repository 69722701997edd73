// Stand-in for the networking library (Unity.Netcode, Unity.Collections): all peers share this process
// and its objects; a named message waits as bytes until its peer takes it.
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Unity.Collections;
using UnityEngine;

namespace Unity.Collections {
  public enum Allocator { Temp }
}

namespace Unity.Netcode {
  public enum NetworkDelivery { ReliableFragmentedSequenced }

  public interface INetworkSerializeByMemcpy { }

  public delegate void HandleNamedMessageDelegate(ulong senderClientId, FastBufferReader messagePayload);

  public class NetworkManager : MonoBehaviour {
    public const ulong ServerClientId = 0;
    public static NetworkManager Singleton { get; private set; }
    public bool IsServer;
    public ulong LocalClientId;
    public List<ulong> ConnectedClientsIds = new();
    public CustomMessagingManager CustomMessagingManager { get; } = new();
    public NetworkSpawnManager SpawnManager { get; } = new();
    private void Awake() => Singleton = this;
    public void AddNetworkPrefab(GameObject prefab) { } // All peers share this process's prefabs.

    public void StartHost() {
      IsServer = true;
      ConnectedClientsIds.Add(LocalClientId);
    }
  }

  public class NetworkSpawnManager {
    public readonly Dictionary<ulong, NetworkObject> SpawnedObjects = new();
  }

  public class CustomMessagingManager {
    private record Sent(string Name, ulong Sender, ulong Receiver, byte[] Bytes);
    private readonly List<Sent> m_sent = new();
    public readonly Dictionary<string, HandleNamedMessageDelegate> Handlers = new();

    public void RegisterNamedMessageHandler(string name, HandleNamedMessageDelegate handler) => Handlers[name] = handler;

    public void SendNamedMessage(string name, ulong clientId, FastBufferWriter writer, NetworkDelivery delivery) =>
        m_sent.Add(new Sent(name, NetworkManager.Singleton.LocalClientId, clientId, writer.ToArray()));

    // The local peer takes the messages sent to it, each to its channel's handler.
    public void Receive() {
      foreach (Sent message in m_sent.FindAll(m => m.Receiver == NetworkManager.Singleton.LocalClientId)) {
        _ = m_sent.Remove(message);
        Handlers[message.Name](message.Sender, new FastBufferReader(message.Bytes));
      }
    }
  }

  public class FastBufferWriter : IDisposable {
    private readonly MemoryStream m_bytes = new();
    /// <summary>
    /// Size and allocator are ignored here and the stream grows as needed; the library's writer has
    /// a fixed capacity, and WriteValueSafe throws when a value does not fit.
    /// </summary>
    public FastBufferWriter(int size, Allocator allocator) { }

    public void WriteValueSafe<T>(in T value) where T : unmanaged, INetworkSerializeByMemcpy =>
        m_bytes.Write(MemoryMarshal.AsBytes(new ReadOnlySpan<T>(in value)));

    public byte[] ToArray() => m_bytes.ToArray();
    /// <summary>
    /// Does nothing here; the library's Dispose frees the writer's native buffer.
    /// </summary>
    public void Dispose() { }
  }

  public class FastBufferReader(byte[] bytes) {
    private int m_position;

    public void ReadValueSafe<T>(out T value) where T : unmanaged, INetworkSerializeByMemcpy {
      value = MemoryMarshal.Read<T>(bytes.AsSpan(m_position));
      m_position += Unsafe.SizeOf<T>();
    }
  }

  public class NetworkObject : MonoBehaviour {
    private static ulong s_lastId;
    public ulong NetworkObjectId { get; private set; }
    public bool IsSpawned { get; private set; }

    public void Spawn() {
      NetworkObjectId = ++s_lastId;
      IsSpawned = true;
      NetworkManager.Singleton.SpawnManager.SpawnedObjects[NetworkObjectId] = this;
    }

    /// <summary>
    /// Always destroys the object here; the library's Despawn takes a flag, true by default, that
    /// can keep the object.
    /// </summary>
    public void Despawn() {
      IsSpawned = false;
      _ = NetworkManager.Singleton.SpawnManager.SpawnedObjects.Remove(NetworkObjectId);
      foreach (NetworkBehaviour behaviour in GetComponentsInChildren<NetworkBehaviour>()) {
        behaviour.OnNetworkDespawn();
      }
      Destroy(gameObject);
    }
  }

  public class NetworkBehaviour : MonoBehaviour {
    public NetworkObject NetworkObject => GetComponentInParent<NetworkObject>();
    public ulong NetworkObjectId => NetworkObject.NetworkObjectId;
    public bool IsSpawned => NetworkObject?.IsSpawned == true;
    public bool IsServer => NetworkManager.Singleton.IsServer;
    public virtual void OnNetworkDespawn() { }
  }

  public record struct NetworkObjectReference(ulong NetworkObjectId) {
    public bool TryGet(out NetworkObject networkObject) =>
        NetworkManager.Singleton.SpawnManager.SpawnedObjects.TryGetValue(NetworkObjectId, out networkObject);
  }
}
