using System.Collections;
using UnityEngine;

/// <summary>
/// A breakable crate. Attacks that reach it through IDamageable chip it down; when it breaks
/// it bursts, may drop a health potion and bonus cores (the box loot table), and tells the
/// tutorial. The tutorial's crate breaks in one hit and always holds a potion.
/// </summary>
public class DestructibleObject : MonoBehaviour, IDamageable
{
    [SerializeField] private float maxHealth = 30f;

    private static readonly Color CrateColor = new Color(0.55f, 0.38f, 0.2f);
    private const float ShakeSeconds = 0.12f;
    private const float BreakSeconds = 0.18f;

    private float health;
    private bool broken;
    private bool guaranteedPotion;
    private Renderer crateRenderer;
    private Vector3 baseScale;
    private Coroutine hitShake;

    public bool IsAlive => !broken;

    private void Awake()
    {
        health = maxHealth;
        baseScale = transform.localScale;
        crateRenderer = GetComponent<Renderer>();
        if (crateRenderer != null)
        {
            UIHelper.MakeMaterialOpaque(crateRenderer);
            MaterialHelper.SetBaseColor(crateRenderer, CrateColor);
        }
    }

    /// <summary>The tutorial's crate: one hit breaks it and it always drops a potion.</summary>
    public void MakeTutorialPotionBox()
    {
        maxHealth = 1f;
        health = 1f;
        guaranteedPotion = true;
    }

    public void TakeDamage(float damage)
    {
        if (broken || damage <= 0f) return;
        health -= damage;
        SFXManager.Instance?.Play(SFXType.BoxHit, 0.5f);
        HitEffectManager.Instance?.SpawnHit(transform.position + Vector3.up * 0.3f, HitEffectType.Basic, 0.6f);

        if (health <= 0f)
        {
            Break();
            return;
        }
        if (crateRenderer != null)
            MaterialHelper.SetBaseColor(crateRenderer, Color.Lerp(CrateColor * 0.6f, CrateColor, health / maxHealth));
        if (hitShake != null) StopCoroutine(hitShake);
        hitShake = StartCoroutine(HitShake());
    }

    private void Break()
    {
        broken = true;
        if (hitShake != null) StopCoroutine(hitShake);

        Vector3 dropPos = new Vector3(transform.position.x, 0f, transform.position.z);
        HitEffectManager.Instance?.SpawnPoof(transform.position, 1.2f);

        GameBalanceConfig cfg = GameBalanceConfig.Instance;
        float potionChance = cfg != null ? cfg.boxPotionDropChance : 0.15f;
        if (guaranteedPotion || Random.value < potionChance)
            PotionPickup.SpawnAt(dropPos);

        float coreChance = cfg != null ? cfg.boxBonusCoreChance : 0.25f;
        if (!guaranteedPotion && Random.value < coreChance)
        {
            int min = cfg != null ? cfg.boxBonusCoreMin : 2;
            int max = cfg != null ? cfg.boxBonusCoreMax : 5;
            SpawnCore(dropPos, Random.Range(min, max + 1));
        }

        if (TutorialRunController.Instance != null)
            TutorialRunController.Instance.NotifyBoxBroken();

        Collider col = GetComponent<Collider>();
        if (col != null) col.enabled = false;
        StartCoroutine(BreakAway());
    }

    private static void SpawnCore(Vector3 position, int value)
    {
        if (PoolManager.Instance != null)
        {
            GameObject pooled = PoolManager.Instance.GetMonsterCore();
            if (pooled != null)
            {
                pooled.GetComponent<MonsterCore>().ReinitFromPool(position, value);
                pooled.SetActive(true);
                return;
            }
        }
        GameObject core = new GameObject("MonsterCore");
        core.transform.position = position + Vector3.up * 0.5f;
        core.AddComponent<MonsterCore>().SetCoreValue(value);
    }

    private IEnumerator HitShake()
    {
        float t = 0f;
        while (t < ShakeSeconds)
        {
            t += Time.deltaTime;
            float k = 1f - Mathf.Clamp01(t / ShakeSeconds);
            transform.localScale = baseScale * (1f + 0.12f * k);
            yield return null;
        }
        transform.localScale = baseScale;
        hitShake = null;
    }

    private IEnumerator BreakAway()
    {
        // A quick squash flat before the crate is gone.
        float t = 0f;
        while (t < BreakSeconds)
        {
            t += Time.deltaTime;
            float k = Mathf.Clamp01(t / BreakSeconds);
            transform.localScale = new Vector3(baseScale.x * (1f + 0.4f * k), baseScale.y * (1f - k), baseScale.z * (1f + 0.4f * k));
            yield return null;
        }
        Destroy(gameObject);
    }
}
