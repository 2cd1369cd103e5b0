/*
 * Reports a sprite's world-space width, read from the renderer cached in Awake.
 */
using UnityEngine;

[RequireComponent(typeof(SpriteRenderer))]
public class MidPart : MonoBehaviour
{
    private SpriteRenderer sr;

    public float WorldWidth
    {
        get { return sr.bounds.size.x; }
    }

    void Awake()
    {
        sr = GetComponent<SpriteRenderer>();
    }
}
