namespace BetterBeltBag;

/// <summary>
/// The kinds of creature and hazard that the belt bag knows.
/// </summary>
internal enum EntityId {
  None,
  Lethal,
  CircuitBees,
  Landmine,
  Turret,
  BabyManeater,
  AdultManeater,
  HoardingBug,
  Baboon,
  Bracken,
  Masked,
  SnareFlea,
  TulipSnake,
  BunkerSpider,
  CadaverBloom
}

/// <summary>
/// A kind: the component its prefab has, its weight in the bag and the damage range it deals
/// to the player who catches it.
/// </summary>
internal sealed record EntityType(
    EntityId Id, Type ComponentType, int WeightPounds, int MinDamage, int MaxDamage) {
  private static readonly EntityType[] s_types = [
    new(EntityId.None, null, 0, 0, 0),
    new(EntityId.Lethal, typeof(ForestGiantAI), 0, 0, 0),
    new(EntityId.CircuitBees, typeof(RedLocustBees), 0, 10, 20),
    new(EntityId.Landmine, typeof(Landmine), 20, 0, 0),
    new(EntityId.Turret, typeof(Turret), 60, 0, 0),
    new(EntityId.BabyManeater, typeof(CaveDwellerAI), 15, 0, 5),
    new(EntityId.AdultManeater, typeof(CaveDwellerAI), 80, 30, 50),
    new(EntityId.HoardingBug, typeof(HoarderBugAI), 30, 5, 15),
    new(EntityId.Baboon, typeof(BaboonBirdAI), 40, 10, 20),
    new(EntityId.Bracken, typeof(FlowermanAI), 50, 20, 40),
    new(EntityId.Masked, typeof(MaskedPlayerEnemy), 60, 15, 30),
    new(EntityId.SnareFlea, typeof(CentipedeAI), 10, 5, 15),
    new(EntityId.TulipSnake, typeof(FlowerSnakeEnemy), 5, 0, 5),
    new(EntityId.BunkerSpider, typeof(SandSpiderAI), 45, 15, 30),
    new(EntityId.CadaverBloom, typeof(CadaverBloomAI), 25, 5, 15)
  ];

  internal static EntityType Get(EntityId id) => s_types[(int)id];

  /// <summary>
  /// The kind of a creature: a maneater is a baby in its first behaviour state, else an adult.
  /// </summary>
  internal static EntityId Identify(EnemyAI enemy) {
    if (enemy is CaveDwellerAI) {
      return enemy.currentBehaviourStateIndex == 0 ? EntityId.BabyManeater : EntityId.AdultManeater;
    }
    EntityType type = Array.Find(s_types, t => t.ComponentType?.IsInstanceOfType(enemy) == true);
    return type?.Id ?? EntityId.None;
  }
}
