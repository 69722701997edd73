using BetterBeltBag.Example;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using Xunit;

namespace BetterBeltBag.Tests;

/// <summary>
/// The plug-in's jobs, through the game's calls. One class, so the tests run one at a time.
/// </summary>
public sealed class BagTests {
  /// <summary>
  /// xUnit makes a new instance for every test, so no game state carries over from one test to the
  /// next.
  /// </summary>
  private readonly Game m_game = Game.Host();
  private PlayerControllerB Player => m_game.Player;
  private BeltBagItem Bag => m_game.Bag;

  [Fact]
  public void LoadingAndARoundStartRegisterTheChannelAndPatchEnemyStart() {
    Assert.True(m_game.Network.CustomMessagingManager.Handlers.ContainsKey("valrevel.BetterBeltBag"));
    Assert.Contains(Plugin.GUID, Harmony.GetPatchInfo(AccessTools.Method(typeof(EnemyAI), "Start")).Owners);
  }

  [Fact]
  public void UsingTheBagStoresAnItemThroughATriggerButNotOneThatMayNotGoInNorIntoAFullBag() {
    AssertRefused<GrabbableObject>(item => item.isHeld = true);
    AssertRefused<GrabbableObject>(item => item.grabbable = false);
    AssertRefused<BeltBagItem>();
    AssertRefused<RagdollGrabbableObject>();
    AssertRefused<CaveDwellerPhysicsProp>();
    AssertRefused<LungProp>(lung => lung.isLungDocked = true);
    AssertRefused<ShotgunItem>(gun => gun.heldByEnemy = m_game.Place<NutcrackerEnemyAI>(10f));
    // A trigger collider at (0, 1, 1) comes first; the item placed after it must still be stored.
    Collider marker = new GameObject().AddComponent<Collider>();
    marker.transform.position = new Vector3(0f, 1f, 1f);
    marker.isTrigger = true;
    GrabbableObject item = m_game.Place<GrabbableObject>();
    m_game.Use();
    Assert.Same(item, Assert.Single(Bag.objectsInBag));
    // One item plus 14 repeats makes 15 entries; a further use must leave the count at 15, so a
    // bag of 15 counts as full.
    Bag.objectsInBag.AddRange(Enumerable.Repeat(item, 14));
    _ = m_game.Place<GrabbableObject>();
    m_game.Use();
    Assert.Equal(15, Bag.objectsInBag.Count);
  }

  [Fact]
  public void UsingTheBagOnACreatureCatchesIt() {
    GrabbableObject loot = m_game.Place<GrabbableObject>(10f);
    loot.isHeldByEnemy = true;
    HoarderBugAI bug = Catch<HoarderBugAI>(b => b.heldItem = new HoarderItem { itemGrabbableObject = loot });
    Assert.Equal(EntityId.HoardingBug, Assert.IsType<StoredEntity>(Assert.Single(Bag.objectsInBag)).EntityId);
    Assert.False(bug.IsSpawned || loot.isHeldByEnemy || Bag.tryingAddToBag);
    // Health was reset to 100 by Catch, so the catch must cost between 5 and 15, and its push must
    // point along +z.
    Assert.InRange(Player.health, 85, 95);
    Assert.True(Player.externalForceAutoFade.z > 0f);
  }

  [Fact]
  public void ACaughtCreatureLeavesNoWebNorProp() {
    SandSpiderWebTrap web = new GameObject().AddComponent<SandSpiderWebTrap>();
    web.centerOfWeb = web.transform;
    // The same web is listed twice, and both entries must go when the spider is caught.
    Assert.Empty(Catch<SandSpiderAI>(s => s.webTraps = [web, web]).webTraps);
    // propScript is set in CaveDwellerAI.Start; that prop must be despawned along with its
    // maneater.
    Assert.False(Catch<CaveDwellerAI>().propScript.IsSpawned);
  }

  [Fact]
  public void BeesStingALethalCreatureKillsAndAnUnknownOneIsLeftAlone() {
    NutcrackerEnemyAI unknown = Catch<NutcrackerEnemyAI>();
    Assert.True(unknown.IsSpawned && Player.health == 100);
    // Despawn destroys the Nutcracker and its components, so it cannot meet the next use.
    unknown.NetworkObject.Despawn();
    Assert.True(Catch<RedLocustBees>().IsSpawned);
    // The bees stay spawned and cost 10 to 20 health; the giant at (0, 1, 1) kills the player, and
    // none of the three is stored.
    Assert.InRange(Player.health, 80, 90);
    _ = Catch<ForestGiantAI>(g => g.transform.position = new Vector3(0f, 1f, 1f));
    Assert.True(Player.isPlayerDead);
    Assert.Empty(Bag.objectsInBag);
  }

  [Fact]
  public void ABabyManeaterTurnsAdultOnItsOneInTen() {
    CaveDwellerAI maneater = m_game.Place<CaveDwellerAI>();
    SeedOneInTen(true);
    m_game.Use();
    Assert.True(maneater.IsSpawned && maneater.currentBehaviourStateIndex == 1);
    Assert.Empty(Bag.objectsInBag);
  }

  [Fact]
  public void UsingTheBagOnAHazardCatchesItButNotAnExplodedMine() {
    Landmine exploded = m_game.Place<Landmine>();
    // A hit, then two uses: the mine must end exploded yet still spawned, so an exploded mine is
    // not caught; a fresh mine on a miss is caught.
    SeedOneInTen(true);
    m_game.Use();
    m_game.Use();
    Assert.True(exploded.hasExploded && exploded.IsSpawned);
    Landmine mine = m_game.Place<Landmine>(1f);
    SeedOneInTen(false);
    m_game.Use();
    Assert.False(mine.IsSpawned);
    Assert.Equal(EntityId.Landmine, ((StoredEntity)Assert.Single(Bag.objectsInBag)).EntityId);
  }

  [Fact]
  public void LettingACreatureOutSpawnsItAtTheDropPointSetUpAfterItsStart() {
    _ = StoredEntity.SpawnInBag(EntityId.HoardingBug, Bag, Vector3.zero);
    Bag.RemoveObjectFromBag(0);
    HoarderBugAI bug = Game.Spawned<HoarderBugAI>();
    Assert.False(bug.removedPowerLevel);
    // RunFrame steps coroutines before it runs Start, so anything Start begins moves again only on
    // the second frame; until then removedPowerLevel stays false.
    MonoBehaviour.RunFrame();
    MonoBehaviour.RunFrame();
    Assert.True(bug.removedPowerLevel && bug.isOutside);
    Assert.Equal(new Vector3(0f, 0f, 0.5f), bug.transform.position);
    Assert.Equal(180f, bug.transform.eulerAngles.y, 3);
    Assert.Empty(Bag.objectsInBag);

    _ = StoredEntity.SpawnInBag(EntityId.CadaverBloom, Bag, Vector3.zero);
    _ = StoredEntity.SpawnInBag(EntityId.AdultManeater, Bag, Vector3.zero);
    m_game.Remove(0);
    m_game.Remove(0);
    Assert.True(Game.Spawned<CadaverBloomAI>().hasBurst);
    Assert.Equal(1, Game.Spawned<CaveDwellerAI>().currentBehaviourStateIndex);
  }

  [Fact]
  public void WithoutAPrefabAStoredEntityStaysInTheBagAndAWarningIsLogged() {
    StringWriter log = new();
    Console.SetOut(log);
    StoredEntity turret = StoredEntity.SpawnInBag(EntityId.Turret, Bag, Vector3.zero);
    // The levels are emptied only after storing, so only the release lacks a prefab, and the
    // entity must stay in the bag.
    StartOfRound.Instance.levels = [];
    m_game.Remove(0);
    Assert.Contains("Couldnt find the prefab for Turret", log.ToString());
    Assert.Same(turret, Assert.Single(Bag.objectsInBag));
  }

  [Fact]
  public void AHazardComesOutAndStoredEntitiesWeighOnTheBagsCarrier() {
    _ = StoredEntity.SpawnInBag(EntityId.Turret, Bag, Vector3.zero);
    // Stored weight divided by 105 is added to the carrier's weight: the turret's 60 gives 1 +
    // 0.5714.
    Assert.Equal(1f + 60f / 105f, Player.carryWeight, 4);
    // With no carrier, storing the mine adds nothing; grabbing the bag back adds both, 60 + 20 =
    // 80.
    Player.DiscardObject(Bag);
    _ = StoredEntity.SpawnInBag(EntityId.Landmine, Bag, Vector3.zero);
    Assert.Equal(1f, Player.carryWeight, 4);
    Player.GrabObject(Bag);
    Assert.Equal(1f + 80f / 105f, Player.carryWeight, 4);
    m_game.Remove(0);
    // Only the mine's 20 remains, giving 1.1905.
    Assert.Equal(1f + 20f / 105f, Player.carryWeight, 4);
    _ = Game.Spawned<Turret>();
  }

  [Fact]
  public void AClientsCatchReachesTheServerAndItsResultComesBack() {
    PlayerControllerB host = new GameObject().AddComponent<PlayerControllerB>();
    // The host sits at index 0 and the tested player at index 1 with client id 1, as the
    // PlayerIndex 1 below expects.
    StartOfRound.Instance.allPlayerScripts = [host, Player];
    Player.playerClientId = 1;
    m_game.Network.ConnectedClientsIds.Add(1);
    HoarderBugAI bug = m_game.Place<HoarderBugAI>();
    PlayAs(1, Player);
    // As client 1 the use only sends a request: the bug stays until the host receives it, and the
    // push waits for the host's reply.
    m_game.Use();
    Assert.True(bug.IsSpawned);
    PlayAs(0, host);
    Assert.False(bug.IsSpawned);
    Assert.Equal(Vector3.zero, Player.externalForceAutoFade);

    // A Captured message from peer 2 must not move the player; only the host's push along +z
    // arrives, with no upward part.
    PlayAs(2, null);
    using FastBufferWriter forged = new(128, Allocator.Temp);
    forged.WriteValueSafe(new BagMessage { Action = BagAction.Captured, PlayerIndex = 1, Impulse = Vector3.up });
    m_game.Network.CustomMessagingManager.SendNamedMessage(Plugin.GUID, 1, forged, NetworkDelivery.ReliableFragmentedSequenced);
    PlayAs(1, Player);
    Assert.True(Player.externalForceAutoFade.z > 0f && Player.externalForceAutoFade.y == 0f);
  }

  // Plays one peer, which takes the messages sent to it.
  private void PlayAs(ulong client, PlayerControllerB player) {
    // The identity is set before Receive so that each handler runs as this peer; only client 0
    // acts as server.
    m_game.Network.IsServer = client == 0;
    m_game.Network.LocalClientId = client;
    GameNetworkManager.Instance.localPlayerController = player;
    m_game.Network.CustomMessagingManager.Receive();
  }

  private void AssertRefused<T>(Action<T> prepare = null) where T : GrabbableObject {
    T item = m_game.Place<T>();
    prepare?.Invoke(item);
    m_game.Use();
    Assert.Empty(Bag.objectsInBag);
    // Despawning destroys the refused item, so it cannot meet the next case's use.
    item.NetworkObject.Despawn();
  }

  private T Catch<T>(Action<T> prepare = null) where T : EnemyAI {
    T creature = m_game.Place<T>();
    prepare?.Invoke(creature);
    // Full health and a miss on the chance roll make every catch start from the same state.
    Player.health = 100;
    SeedOneInTen(false);
    m_game.Use();
    return creature;
  }

  // Seeds the game's random numbers so that the next one-in-ten roll comes out as asked.
  private static void SeedOneInTen(bool hit) {
    // Finds the first seed from 0 to 999 whose first Random.value is below 0.1 exactly when a hit
    // is asked. The search has already drawn that value, so the seed is set again.
    int seed = Enumerable.Range(0, 1000).First(s => {
      UnityEngine.Random.InitState(s);
      return UnityEngine.Random.value < 0.1f == hit;
    });
    UnityEngine.Random.InitState(seed);
  }
}
