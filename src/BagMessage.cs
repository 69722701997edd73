using Unity.Netcode;
using UnityEngine;

namespace BetterBeltBag;

/// <summary>
/// What a bag message asks the server for, or tells the peers happened.
/// </summary>
internal enum BagAction {
  Capture,
  Captured,
  Release,
  Released,
  AngerManeater
}

/// <summary>
/// A belt bag action, sent between peers byte for byte.
/// </summary>
internal struct BagMessage : INetworkSerializeByMemcpy {
  internal BagAction Action;
  internal ulong BagId;
  internal ulong ObjectId;
  internal EntityId Entity;
  internal int PlayerIndex;
  internal Vector3 Impulse;
  internal Vector3 Position;
  internal float Yaw;
  internal bool Outside;
}
