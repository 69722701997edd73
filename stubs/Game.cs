// Stand-in for the game's own classes. Its own store on using the bag, HUD and moving regions are not modelled.
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;

namespace GameNetcodeStuff {
  public class PlayerControllerB : NetworkBehaviour {
    public GrabbableObject ItemOnlySlot;
    public GrabbableObject[] ItemSlots = new GrabbableObject[4];
    public float carryWeight = 1f;
    public bool isPlayerDead, isInsideFactory;
    public Camera gameplayCamera;
    public ulong playerClientId;
    public int health = 100;
    public Vector3 externalForceAutoFade;

    public void GrabObject(GrabbableObject item) {
      ItemSlots[Array.IndexOf(ItemSlots, null)] = item;
      item.playerHeldBy = this;
      item.transform.SetParent(transform);
    }

    public void DiscardObject(GrabbableObject item) {
      ItemSlots[Array.IndexOf(ItemSlots, item)] = null;
      item.playerHeldBy = null;
      item.transform.SetParent(null);
    }

    /// <summary>
    /// Here this only zeroes health and marks the player dead, ignoring the velocity and the cause;
    /// the game's own method also leaves a body behind.
    /// </summary>
    public void KillPlayer(Vector3 bodyVelocity, CauseOfDeath causeOfDeath = 0) {
      health = 0;
      isPlayerDead = true;
    }

    public void DamagePlayer(int damageNumber, CauseOfDeath causeOfDeath = 0, Vector3 force = default) {
      if ((health -= damageNumber) <= 0) {
        KillPlayer(force, causeOfDeath);
      }
    }
  }
}

public enum CauseOfDeath { Gravity }

public interface IHittable {
  bool Hit(int force, Vector3 hitDirection, PlayerControllerB playerWhoHit);
}

public class GrabbableObject : NetworkBehaviour {
  public PlayerControllerB playerHeldBy;
  public bool isHeld, isHeldByEnemy, heldByPlayerOnServer, grabbable = true;
  public Vector3 GetItemFloorPosition() => transform.position with { y = 0f };
  public NetworkObject GetPhysicsRegionOfDroppedObject(PlayerControllerB player, ref Vector3 hitPoint, bool determineRegion) => null;
}

public class BeltBagItem : GrabbableObject {
  public List<GrabbableObject> objectsInBag = new();
  public bool tryingAddToBag;
  public void ItemActivate(bool used, bool buttonDown = true) { }

  public void TryAddObjectToBag(GrabbableObject item) => PutObjectInBagClientRpc(item);

  public void PutObjectInBagClientRpc(GrabbableObject item) {
    objectsInBag.Add(item);
    item.transform.SetParent(transform);
    tryingAddToBag = false;
  }

  public void CancelAddObjectToBagClientRpc(int playerWhoAdded) => tryingAddToBag = false;

  public void RemoveObjectFromBag(int objectIndex) {
    GrabbableObject item = objectsInBag[objectIndex];
    objectsInBag.RemoveAt(objectIndex);
    item.transform.SetParent(null);
    item.transform.position = GetItemFloorPosition();
  }
}

public class RagdollGrabbableObject : GrabbableObject { }
public class LungProp : GrabbableObject { public bool isLungDocked, isLungDockedInElevator; }
public class ShotgunItem : GrabbableObject { public EnemyAI heldByEnemy; }
public class CaveDwellerPhysicsProp : GrabbableObject { public CaveDwellerAI caveDwellerScript; }
public class PlayerPhysicsRegion : MonoBehaviour { public NetworkObject parentNetworkObject; public Transform physicsTransform; }
public class EnemyAICollisionDetect : MonoBehaviour { public EnemyAI mainScript; }
public class Turret : NetworkBehaviour { }
public class EnemyType : ScriptableObject { public GameObject enemyPrefab; }
public class SpawnableMapObject { public GameObject prefabToSpawn; }
public class IndoorMapHazard { public SpawnableMapObject hazardType; }
public class SelectableLevel { public SpawnableMapObject[] spawnableMapObjects; public IndoorMapHazard[] indoorMapHazards; }

public class Landmine : NetworkBehaviour, IHittable {
  public bool hasExploded;
  public bool Hit(int force, Vector3 hitDirection, PlayerControllerB playerWhoHit) => hasExploded = true;
}

public class GameNetworkManager : MonoBehaviour {
  public static GameNetworkManager Instance;
  public PlayerControllerB localPlayerController;
  public void Start() => Instance = this;
}

public class StartOfRound : NetworkBehaviour {
  public static StartOfRound Instance;
  public PlayerControllerB[] allPlayerScripts;
  public SelectableLevel[] levels;
  public void Start() => Instance = this;
  public void SendChangedWeightEvent() { }
}

public class RoundManager : NetworkBehaviour {
  public static RoundManager Instance;
  private void Awake() => Instance = this;
  public NetworkObjectReference SpawnEnemyGameObject(Vector3 spawnPosition, float yRot, int enemyNumber, EnemyType enemyType) {
    NetworkObject enemy = Instantiate(enemyType.enemyPrefab, spawnPosition, Quaternion.Euler(0f, yRot, 0f)).GetComponent<NetworkObject>();
    enemy.Spawn();
    return new NetworkObjectReference(enemy.NetworkObjectId);
  }
}

public class EnemyAI : NetworkBehaviour {
  public NavMeshPath path1;
  public bool removedPowerLevel, isOutside;
  public int currentBehaviourStateIndex;
  public PlayerControllerB inSpecialAnimationWithPlayer;
  public virtual void Start() => path1 = new NavMeshPath();
  public void SetEnemyOutside(bool outside) => isOutside = outside;
  public void CancelSpecialAnimationWithPlayer() => inSpecialAnimationWithPlayer = null;
}

public class HoarderItem { public GrabbableObject itemGrabbableObject; }

public class HoarderBugAI : EnemyAI {
  public HoarderItem heldItem;
  private void DropItem(NetworkObject item, Vector3 targetFloorPosition, bool droppingInNest) {
    heldItem.itemGrabbableObject.isHeldByEnemy = false;
    heldItem = null;
  }
}

public class BaboonBirdAI : EnemyAI {
  public GrabbableObject heldScrap;
  private void DropHeldItemAndSync(bool dropOnFloor) {
    heldScrap.isHeldByEnemy = false;
    heldScrap = null;
  }
}

public class FlowermanAI : EnemyAI {
  public void FinishKillAnimation(bool carryingBody) => inSpecialAnimationWithPlayer = null;
}

public class CentipedeAI : EnemyAI {
  public PlayerControllerB clingingToPlayer;
  private void StopClingingToPlayer(bool playerDead) => clingingToPlayer = null;
}

public class FlowerSnakeEnemy : EnemyAI {
  public PlayerControllerB clingingToPlayer;
  private int clingPosition;
  public void StopClingingOnLocalClient(bool clingerDied) => clingingToPlayer = null;
}

public class SandSpiderWebTrap : MonoBehaviour { public Transform centerOfWeb; }

public class SandSpiderAI : EnemyAI {
  public List<SandSpiderWebTrap> webTraps = new();
  public void BreakWebClientRpc(Vector3 position, int trapID) => webTraps.RemoveAt(trapID);
}

public class CadaverBloomAI : EnemyAI {
  public bool hasBurst;
  public void BurstForth(PlayerControllerB player, bool kill, Vector3 position, Vector3 rotation) => hasBurst = true;
}

public class CaveDwellerAI : EnemyAI {
  public CaveDwellerPhysicsProp propScript;
  public override void Start() {
    base.Start();
    GameObject prop = new();
    prop.AddComponent<NetworkObject>().Spawn();
    propScript = prop.AddComponent<CaveDwellerPhysicsProp>();
    propScript.caveDwellerScript = this;
  }

  private void TransformIntoAdult() => currentBehaviourStateIndex = 1;
}

public class MaskedPlayerEnemy : EnemyAI { }
public class RedLocustBees : EnemyAI { }
public class ForestGiantAI : EnemyAI { }
public class NutcrackerEnemyAI : EnemyAI { }
