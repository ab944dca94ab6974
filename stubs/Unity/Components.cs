/*
 * Stand-in for Unity's engine components (UnityEngine): rendering (renderers, lights, shaders), physics
 * (rigidbodies, colliders, the character controller, line casts) and animation (Animator, constraints).
 * Nothing is drawn and the world has no obstacles but the floor at y = 0. Animator.FireEvent is
 * stand-in only: it fires an animation event, as a clip would.
 */
using System.Collections.Generic;
using System.Text;

namespace UnityEngine
{
    public partial class Renderer : Component
    {
        public bool enabled { get; set; } = true;
        public bool forceRenderingOff { get; set; }
        public Rendering.ShadowCastingMode shadowCastingMode { get; set; } = Rendering.ShadowCastingMode.On;
    }

    public partial class MeshRenderer : Renderer { }

    public partial class SkinnedMeshRenderer : Renderer
    {
        public bool updateWhenOffscreen { get; set; }
    }

    public sealed partial class MeshFilter : Component { }

    public sealed partial class ParticleSystem : Component { }

    public partial class Material : Object { }

    public sealed partial class Light : Behaviour
    {
        public int cullingMask { get; set; } = -1;
    }

    public sealed partial class Shader : Object
    {
        private static readonly Dictionary<string, int> Ids = new();

        /// <summary>The id of a shader property name, the same for every call with that name.</summary>
        public static int PropertyToID(string name) =>
            Ids.TryGetValue(name, out int id) ? id : Ids[name] = Ids.Count + 1;
    }

    public partial class RectTransform : Transform
    {
        public Vector2 anchoredPosition { get; set; }
    }

    public sealed partial class Rigidbody : Component
    {
        public bool isKinematic { get; set; }
        public bool useGravity { get; set; } = true;
        public Vector3 velocity { get; set; }
        public Vector3 angularVelocity { get; set; }
    }

    public partial class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
    }

    public enum CollisionFlags { None = 0, Sides = 1, Above = 2, Below = 4 }

    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    /// <summary>A capsule moved by Move, which stands on the floor at y = 0 and meets nothing else.</summary>
    public sealed partial class CharacterController : Collider
    {
        public float height { get; set; } = 2f;
        public float radius { get; set; } = 0.5f;
        public Vector3 center { get; set; }
        public float slopeLimit { get; set; } = 45f;
        public float stepOffset { get; set; } = 0.3f;
        public float skinWidth { get; set; } = 0.08f;
        public float minMoveDistance { get; set; } = 0.001f;
        public bool isGrounded { get; private set; }
        public Vector3 velocity { get; private set; }
        public CollisionFlags collisionFlags { get; private set; }

        /// <summary>Moves the transform by motion, the capsule's bottom stopping on the floor.</summary>
        public CollisionFlags Move(Vector3 motion)
        {
            if (motion.sqrMagnitude < minMoveDistance * minMoveDistance) return CollisionFlags.None;

            Vector3 start = transform.position;
            Vector3 end = start + motion;
            float lowest = height / 2f - center.y; // the transform's height when the bottom touches the floor
            isGrounded = end.y <= lowest;
            if (isGrounded) end.y = lowest;

            transform.position = end;
            velocity = Time.deltaTime > 0f ? (end - start) / Time.deltaTime : Vector3.zero;
            return collisionFlags = isGrounded ? CollisionFlags.Below : CollisionFlags.None;
        }
    }

    public partial struct RaycastHit
    {
        public Transform transform { get; internal set; }
    }

    /// <summary>The world has no obstacles: every line is clear.</summary>
    public static partial class Physics
    {
        public static bool Linecast(Vector3 start, Vector3 end, out RaycastHit hitInfo, int layerMask,
            QueryTriggerInteraction queryTriggerInteraction)
        {
            hitInfo = default;
            return false;
        }
    }

    /// <summary>Holds its parameters; there are no clips to play, so events are fired with FireEvent.</summary>
    public partial class Animator : Behaviour
    {
        private readonly Dictionary<int, bool> _parameters = new();

        public bool applyRootMotion { get; set; }

        /// <summary>The CRC-32 of the name.</summary>
        public static int StringToHash(string name)
        {
            uint crc = 0xFFFFFFFF;
            foreach (byte b in Encoding.UTF8.GetBytes(name))
            {
                crc ^= b;
                for (int bit = 0; bit < 8; bit++) crc = (crc >> 1) ^ (0xEDB88320 & (0u - (crc & 1)));
            }
            return (int)~crc;
        }

        public bool GetBool(int id) => _parameters.TryGetValue(id, out bool value) && value;
        public void SetBool(int id, bool value) => _parameters[id] = value;

        /// <summary>Back to the default state: every parameter at its default.</summary>
        public void Rebind() => _parameters.Clear();

        /// <summary>Evaluates the animation by deltaTime: with no clips there is nothing to evaluate.</summary>
        public void Update(float deltaTime) { }

        /// <summary>Stand-in only: fires an animation event, calling the method of that name on this object's components.</summary>
        public void FireEvent(string functionName, object parameter = null) => gameObject.SendMessage(functionName, parameter);
    }
}

namespace UnityEngine.Animations
{
    public partial interface IConstraint { }

    public sealed partial class ParentConstraint : Behaviour, IConstraint
    {
        public bool constraintActive { get; set; }
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
}

namespace UnityEngine.EventSystems
{
    /// <summary>The namespace the mod names in a using; the base of the engine's UI behaviours.</summary>
    public abstract partial class UIBehaviour : MonoBehaviour { }
}
