/*
 * Moves a debris piece ballistically: Begin sets its velocity, spin and 1.4-second life, then each
 * Update moves and rotates it until it expires.
 */
using UnityEngine;

public sealed class BlockerRubblePiece : MonoBehaviour
{
    private Vector3 velocity;
    private Vector3 spin;
    private float life;

    public void Begin(Vector3 initialVelocity, Vector3 spinDegreesPerSecond)
    {
        velocity = initialVelocity;
        spin = spinDegreesPerSecond;
        life = 1.4f;
    }

    private void Update()
    {
        float dt = Time.deltaTime;
        life -= dt;
        if (life <= 0f)
        {
            Destroy(gameObject);
            return;
        }

        // Gravity (14 units/s²) is added before moving, so each frame's step uses the updated
        // velocity.
        velocity += Vector3.down * 14f * dt;
        transform.position += velocity * dt;
        transform.Rotate(spin * dt, Space.World);

        if (transform.position.y < -1.5f)
        {
            Destroy(gameObject);
        }
    }
}
