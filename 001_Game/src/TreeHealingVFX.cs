/*
 * Shows a looping ground ring around the tree while the player is inside its healing range. Start
 * loads the ring from Resources, lays it at the tree's base scaled to the healing range, and hides
 * it. Update then shows or hides it each frame from TreeHealth.IsPlayerInHealingRange, and hides
 * it whenever the tree is dead. If the TreeHealth component or the resource is missing, no ring is
 * created and the visibility calls do nothing.
 */
using UnityEngine;

/// <summary>
/// Manages healing zone visual effect that appears when player is inside healing range.
/// </summary>
public class TreeHealingVFX : MonoBehaviour
{
    private TreeHealth treeHealth;
    private bool playerInRange = false;

    private GameObject healingZonePrefab;
    private GameObject healingZoneInstance;

    void Start()
    {
        treeHealth = GetComponent<TreeHealth>();
        if (treeHealth == null)
        {
            return;
        }

        healingZonePrefab = Resources.Load<GameObject>("VFX/SelectedPack/TreeHealingRing");
        if (healingZonePrefab == null)
        {
            return;
        }

        // The ring is rotated -90 degrees about X and placed 0.1 above the ground at the tree's
        // horizontal position.
        healingZoneInstance = Instantiate(healingZonePrefab, GetGroundPosition(), Quaternion.Euler(-90f, 0f, 0f));
        healingZoneInstance.name = "TreeHealingRing";
        // Scale is the healing range divided by 5.12; with the fallback range of 17, that is about
        // 3.32.
        healingZoneInstance.transform.localScale = Vector3.one * GetAuraScale();

        // Make effect loop continuously
        ParticleSystem[] ps = healingZoneInstance.GetComponentsInChildren<ParticleSystem>(true);
        foreach (var particle in ps)
        {
            var main = particle.main;
            // Turning on looping for every child system keeps the ring playing for as long as it
            // stays active.
            main.loop = true;
        }

        // The ring starts hidden until Update finds the player in range.
        healingZoneInstance.SetActive(false);
    }

    void Update()
    {
        if (treeHealth == null) return;

        if (!treeHealth.IsAlive())
        {
            SetHealingZoneVisible(false);
            playerInRange = false;
            return;
        }

        bool isInRange = treeHealth.IsPlayerInHealingRange();
        playerInRange = isInRange;
        SetHealingZoneVisible(isInRange);
    }

    Vector3 GetGroundPosition()
    {
        return new Vector3(transform.position.x, 0.1f, transform.position.z);
    }

    float GetAuraScale()
    {
        float range = treeHealth != null ? treeHealth.GetHealingRange() : 17f;
        return range / 5.12f;
    }

    void SetHealingZoneVisible(bool visible)
    {
        // SetActive is called only when visibility actually changes, so it is not toggled every
        // frame.
        if (healingZoneInstance != null && healingZoneInstance.activeSelf != visible)
        {
            healingZoneInstance.SetActive(visible);
        }
    }

    void OnDestroy()
    {
        if (healingZoneInstance != null)
        {
            // The ring was instantiated without a parent, so it has to be destroyed along with
            // this component.
            Destroy(healingZoneInstance);
        }
    }

    public void ResetEffects()
    {
        playerInRange = false;
        SetHealingZoneVisible(false);
    }
}
