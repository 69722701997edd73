// Stand-in for the engine's navigation (UnityEngine.AI): the floor, y = 0, is the nav mesh.

namespace UnityEngine.AI;

public record struct NavMeshHit(Vector3 position);

public class NavMeshPath { }

public static class NavMesh {
  public const int AllAreas = -1;

  public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, int areaMask) {
    hit = new NavMeshHit(sourcePosition with { y = 0f });
    return MathF.Abs(sourcePosition.y) <= maxDistance;
  }
}
