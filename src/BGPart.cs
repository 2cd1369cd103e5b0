/*
 * Reports a sprite's rendered world width and holds a multiplier that scales this one object's
 * speed.
 */
using UnityEngine;

[RequireComponent(typeof(SpriteRenderer))]
public class BGPart : MonoBehaviour
{
    private SpriteRenderer sr;

    public float WorldWidth
    {
        // Renderer bounds are in world space, so scale is included.
        get { return sr.bounds.size.x; }
    }

    void Awake()
    {
        sr = GetComponent<SpriteRenderer>();
    }

    [Tooltip("同じレーン内でこの個体だけ速く/遅くする倍率")]
    public float speedMultiplier = 1f;   // 0.5=半分(遅い), 1.5=1.5倍(速い)
}
