// Stand-in for the game engine (UnityEngine): behaviours wake when added and start the next frame;
// coroutines go on a step a frame; colliders are balls of half a unit. An inactive object is a prefab, never woken.
using System.Collections;
using System.Reflection;

namespace UnityEngine;

public class Object {
  internal static readonly List<Object> s_live = new();

  /// <summary>
  /// Copies only the original's own components, shallowly and without its children, and the copy is
  /// always active; Unity clones the whole hierarchy and keeps the original's active state.
  /// </summary>
  public static GameObject Instantiate(GameObject original, Vector3 position, Quaternion rotation) {
    GameObject copy = new();
    copy.transform.position = position;
    copy.transform.eulerAngles = rotation.eulerAngles;
    foreach (Component component in original.m_components.Skip(1)) {
      _ = copy.Attach(component.Clone());
    }
    return copy;
  }

  /// <summary>
  /// Removes the object at once; Unity destroys it only after the current frame's update.
  /// </summary>
  public static void Destroy(GameObject gameObject) =>
      s_live.RemoveAll(o => o == gameObject || (o as Component)?.gameObject == gameObject);

  // Empties the world, as loading a new scene does.
  public static void DestroyAll() {
    s_live.Clear();
    MonoBehaviour.s_routines.Clear();
    MonoBehaviour.s_starting.Clear();
  }
}

public class GameObject : Object {
  internal readonly List<Component> m_components = new();

  public GameObject() {
    s_live.Add(this);
    transform = AddComponent<Transform>();
  }

  public Transform transform { get; }
  public bool activeSelf = true;
  public void SetActive(bool value) => activeSelf = value;
  public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
  public Component AddComponent(Type type) => Attach((Component)Activator.CreateInstance(type));

  internal Component Attach(Component component) {
    component.gameObject = this;
    m_components.Add(component);
    s_live.Add(component);
    if (activeSelf && component is MonoBehaviour behaviour) {
      behaviour.Wake();
    }
    return component;
  }

  public T GetComponent<T>() => m_components.OfType<T>().FirstOrDefault();
  public Component GetComponent(Type type) => m_components.FirstOrDefault(type.IsInstanceOfType);
  public T GetComponentInChildren<T>() => Tree().OfType<T>().FirstOrDefault();
  public Component GetComponentInChildren(Type type, bool includeInactive) => Tree().FirstOrDefault(type.IsInstanceOfType);
  internal IEnumerable<Component> Tree() =>
      m_components.Concat(s_live.OfType<Transform>().Where(t => t.parent == transform).SelectMany(t => t.gameObject.Tree()));
}

public class Component : Object {
  public GameObject gameObject { get; internal set; }
  public Transform transform => gameObject.transform;
  public T GetComponent<T>() => gameObject.GetComponent<T>();
  public bool TryGetComponent<T>(out T component) => (component = GetComponent<T>()) != null;
  public T GetComponentInChildren<T>() => gameObject.GetComponentInChildren<T>();
  public T[] GetComponentsInChildren<T>() => gameObject.Tree().OfType<T>().ToArray();
  public T GetComponentInParent<T>() => transform.Lineage().Select(t => t.GetComponent<T>()).FirstOrDefault(c => c != null);
  internal Component Clone() => (Component)MemberwiseClone();
}

public class Transform : Component {
  public Transform parent;
  public Vector3 position, eulerAngles;
  public Vector3 forward => TransformPoint(new Vector3(0f, 0f, 1f)) - position;

  /// <summary>
  /// Turns only about the y axis and ignores the parent; Unity's version also applies pitch, roll,
  /// scale and the parent transforms.
  /// </summary>
  public Vector3 TransformPoint(Vector3 p) {
    float yaw = eulerAngles.y / Mathf.Rad2Deg, cos = MathF.Cos(yaw), sin = MathF.Sin(yaw);
    return position + new Vector3(p.x * cos + p.z * sin, p.y, p.z * cos - p.x * sin);
  }

  public void SetParent(Transform newParent) => parent = newParent;

  public bool IsChildOf(Transform other) => Lineage().Contains(other);

  internal IEnumerable<Transform> Lineage() {
    for (Transform t = this; t != null; t = t.parent) {
      yield return t;
    }
  }
}

public class MonoBehaviour : Component {
  internal static readonly List<IEnumerator> s_routines = new();
  internal static readonly List<MonoBehaviour> s_starting = new();

  internal void Wake() {
    Send("Awake");
    s_starting.Add(this);
  }

  private void Send(string message) =>
      GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(this, null);

  public IEnumerator StartCoroutine(IEnumerator routine) {
    if (routine.MoveNext()) {
      s_routines.Add(routine);
    }
    return routine;
  }

  // One frame: each coroutine goes on a step, then new behaviours start.
  public static void RunFrame() {
    _ = s_routines.RemoveAll(routine => !routine.MoveNext());
    foreach (MonoBehaviour behaviour in s_starting.ToArray()) {
      _ = s_starting.Remove(behaviour);
      behaviour.Send("Start");
    }
  }
}

public class Camera : MonoBehaviour { }

public class Collider : Component {
  public bool isTrigger;
}

public class ScriptableObject : Object {
  public ScriptableObject() => s_live.Add(this);
}

public static class Resources {
  public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.s_live.OfType<T>().ToArray();
}

public enum QueryTriggerInteraction { Collide }

public record struct Ray(Vector3 origin, Vector3 direction);

public record struct RaycastHit(Collider collider, float distance);

public static class Physics {
  public const int DefaultRaycastLayers = -5;

  // Every collider the ray passes within the distance, at the distance of its middle along the ray;
  // layers and the trigger query are not modelled.
  public static RaycastHit[] RaycastAll(Ray ray, float maxDistance, int layerMask, QueryTriggerInteraction query) {
    List<RaycastHit> hits = new();
    foreach (Collider collider in Object.s_live.OfType<Collider>()) {
      Vector3 toMiddle = collider.transform.position - ray.origin;
      float along = Vector3.Dot(toMiddle, ray.direction.normalized);
      if (along >= 0f && along <= maxDistance && Vector3.Dot(toMiddle, toMiddle) - along * along <= 0.25f) {
        hits.Add(new RaycastHit(collider, along));
      }
    }
    return hits.ToArray();
  }
}

/// <summary>
/// Equality here is exact, field by field; Unity's == on Vector3 treats vectors within a small
/// distance as equal.
/// </summary>
public record struct Vector3(float x, float y, float z) {
  public static Vector3 zero => default;
  public static Vector3 up => new(0f, 1f, 0f);
  public Vector3 normalized => Dot(this, this) > 0f ? this * (1f / MathF.Sqrt(Dot(this, this))) : zero;
  public void Normalize() => this = normalized;
  public static float Dot(Vector3 a, Vector3 b) => a.x * b.x + a.y * b.y + a.z * b.z;
  public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.x + b.x, a.y + b.y, a.z + b.z);
  public static Vector3 operator -(Vector3 a, Vector3 b) => new(a.x - b.x, a.y - b.y, a.z - b.z);
  public static Vector3 operator *(Vector3 a, float d) => new(a.x * d, a.y * d, a.z * d);
  public override string ToString() => $"({x}, {y}, {z})";
}

public record struct Quaternion(Vector3 eulerAngles) {
  public static Quaternion identity => default;
  public static Quaternion Euler(float x, float y, float z) => new(new Vector3(x, y, z));
}

public static class Mathf {
  public const float Rad2Deg = 180f / MathF.PI;
  public static float Max(float a, float b) => MathF.Max(a, b);
  public static float Atan2(float y, float x) => MathF.Atan2(y, x);
}

public static class Random {
  private static System.Random s_random = new();
  public static void InitState(int seed) => s_random = new System.Random(seed);
  public static float value => (float)s_random.NextDouble();
  public static int Range(int minInclusive, int maxExclusive) => s_random.Next(minInclusive, maxExclusive);
}
