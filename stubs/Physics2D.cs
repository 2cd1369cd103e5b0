// Stand-in for the Unity engine's 2D physics, written for these scripts; not the real engine.
// Bodies move by their velocity and gravity; colliders are axis-aligned boxes that report
// overlaps and trigger messages, with no collision response.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum ForceMode2D { Force, Impulse }

    [System.Flags]
    public enum RigidbodyConstraints2D
    {
        None = 0,
        FreezePositionX = 1,
        FreezePositionY = 2,
        FreezeRotation = 4
    }

    public class Rigidbody2D : Component
    {
        public Vector2 linearVelocity;
        public float angularVelocity;
        public float gravityScale = 1f;
        public float mass = 1f;
        public RigidbodyConstraints2D constraints;

        public void AddForce(Vector2 force, ForceMode2D mode = ForceMode2D.Force) =>
            linearVelocity += mode == ForceMode2D.Impulse ? force / mass : force * Time.deltaTime / mass;

        internal void Simulate(float dt)
        {
            Vector2 v = linearVelocity;
            v.y -= 9.81f * gravityScale * dt;
            if ((constraints & RigidbodyConstraints2D.FreezePositionX) != 0) v.x = 0f;
            if ((constraints & RigidbodyConstraints2D.FreezePositionY) != 0) v.y = 0f;
            linearVelocity = v;
            transform.position += (Vector3)(v * dt);
            if ((constraints & RigidbodyConstraints2D.FreezeRotation) == 0)
                transform.Rotate(0f, 0f, angularVelocity * dt, Space.World);
        }
    }

    public struct ContactFilter2D
    {
        public bool useLayerMask;
        public LayerMask layerMask;
        public bool useTriggers;
    }

    public abstract class Collider2D : Behaviour
    {
        public bool isTrigger;
        public Vector2 offset;

        public Rigidbody2D attachedRigidbody => GetComponentInParent<Rigidbody2D>();

        public abstract Bounds bounds { get; }

        internal bool IsLive => enabled && !destroyed && gameObject.activeInHierarchy;

        internal bool Touches(Collider2D other)
        {
            if (other == this || !other.IsLive)
                return false;
            Rigidbody2D body = attachedRigidbody;
            if (body != null && body == other.attachedRigidbody)
                return false;
            return bounds.Intersects(other.bounds);
        }

        public int Overlap(ContactFilter2D contactFilter, Collider2D[] results)
        {
            int count = 0;
            foreach (Collider2D other in Physics2D.LiveColliders())
            {
                if (count >= results.Length)
                    break;
                if (contactFilter.useLayerMask && (contactFilter.layerMask.value & (1 << other.gameObject.layer)) == 0)
                    continue;
                if (!contactFilter.useTriggers && other.isTrigger)
                    continue;
                if (Touches(other))
                    results[count++] = other;
            }
            return count;
        }
    }

    public class BoxCollider2D : Collider2D
    {
        public Vector2 size = Vector2.one;

        public override Bounds bounds
        {
            get
            {
                Vector3 scale = transform.lossyScale;
                Vector3 center = transform.TransformPoint(offset);
                // The box is sized from the scale alone and ignores rotation, unlike Unity, whose
                // bounds enclose the rotated box; a 1 by 2 box turned 90 degrees still spans 1 on
                // x here.
                return new Bounds(center, new Vector3(size.x * Mathf.Abs(scale.x), size.y * Mathf.Abs(scale.y), 0f));
            }
        }
    }

    public static class Physics2D
    {
        static HashSet<(Collider2D, Collider2D)> touching = new HashSet<(Collider2D, Collider2D)>();

        internal static IEnumerable<Collider2D> LiveColliders() =>
            Object.FindObjectsOfType<Collider2D>().Where(c => c.IsLive).ToArray();

        /// <summary>
        /// Moves the bodies, then sends OnTriggerExit2D, OnTriggerEnter2D and OnTriggerStay2D to
        /// both objects of each pair in which one collider is a trigger.
        /// </summary>
        internal static void Step(float dt)
        {
            foreach (Rigidbody2D body in Object.FindObjectsOfType<Rigidbody2D>())
                body.Simulate(dt);

            Collider2D[] live = LiveColliders().ToArray();
            var now = new HashSet<(Collider2D, Collider2D)>();
            for (int i = 0; i < live.Length; i++)
                for (int j = i + 1; j < live.Length; j++)
                    if ((live[i].isTrigger || live[j].isTrigger) && live[i].Touches(live[j]))
                        now.Add(live[i].GetInstanceID() < live[j].GetInstanceID() ? (live[i], live[j]) : (live[j], live[i]));

            foreach (var pair in touching.Where(p => !now.Contains(p)).ToArray())
                SendPair("OnTriggerExit2D", pair);
            foreach (var pair in now)
                SendPair(touching.Contains(pair) ? "OnTriggerStay2D" : "OnTriggerEnter2D", pair);
            touching = now;
        }

        internal static void Clear() => touching.Clear();

        static void SendPair(string message, (Collider2D a, Collider2D b) pair)
        {
            Host.SendToObject(pair.a.gameObject, message, pair.b);
            Host.SendToObject(pair.b.gameObject, message, pair.a);
        }
    }
}
