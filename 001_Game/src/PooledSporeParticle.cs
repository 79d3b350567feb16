/*
 * Launch sets an expiry time that Update polls every frame; once it passes, the spore goes back to
 * PoolManager, or is destroyed if no manager exists.
 */
using UnityEngine;

/// <summary>Ballistic spore mote — launched with physics for a lifetime, then returned to the pool.</summary>
public class PooledSporeParticle : MonoBehaviour, IPoolable
{
    float dieAt;
    Rigidbody body;

    public void Launch(float lifetime, Vector3 impulse, Vector3 torque)
    {
        // The Rigidbody is looked up once and cached; without one, only the lifetime applies.
        if (body == null)
            body = GetComponent<Rigidbody>();

        dieAt = Time.time + lifetime;
        if (body != null)
        {
            body.linearVelocity = Vector3.zero;
            body.angularVelocity = Vector3.zero;
            body.AddForce(impulse, ForceMode.Impulse);
            body.AddTorque(torque, ForceMode.Impulse);
        }
    }

    void Update()
    {
        // dieAt starts at zero, so a spore that was never launched is returned on its first
        // Update.
        if (Time.time < dieAt)
            return;

        if (PoolManager.Instance != null)
            PoolManager.Instance.ReturnSpore(gameObject);
        else
            Destroy(gameObject);
    }

    public void OnPoolSpawn()
    {
    }

    public void OnPoolReturn()
    {
        if (body != null)
        {
            body.linearVelocity = Vector3.zero;
            body.angularVelocity = Vector3.zero;
        }
    }
}
