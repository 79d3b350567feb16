using System.Collections;
using UnityEngine;

/// <summary>
/// The chest on the training ground south of the tree. It cannot be destroyed: every hit it
/// takes is counted as training XP, and each time the count reaches the chest's current level
/// cost (trainingChestXPBase × trainingChestXPGrowth^(level-1)) it levels up and springs open,
/// paying that cost out as XP orbs.
/// </summary>
public class TrainingChest : MonoBehaviour, IDamageable
{
    private static TrainingChest instance;

    private static readonly Color BodyColor = new Color(0.45f, 0.3f, 0.16f);
    private static readonly Color BandColor = new Color(0.95f, 0.78f, 0.3f);
    private const int OrbsPerOpen = 5;
    private const float PopSeconds = 0.25f;

    private int level = 1;
    private float trainingXP;
    private Transform lid;
    private Renderer bodyRenderer;
    private Coroutine pop;

    public bool IsAlive => true;

    /// <summary>Places the run's training chest; a chest left from an earlier run is moved and reset.</summary>
    public static void SpawnAt(Vector3 position)
    {
        if (instance == null)
        {
            GameObject go = UIHelper.CreatePrimitive(PrimitiveType.Cube);
            go.name = "TrainingChest";
            instance = go.AddComponent<TrainingChest>();
            instance.Build();
        }
        instance.transform.position = position + Vector3.up * 0.45f;
        instance.level = 1;
        instance.trainingXP = 0f;
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    private void Build()
    {
        transform.localScale = new Vector3(1.4f, 0.9f, 0.9f);
        bodyRenderer = GetComponent<Renderer>();
        if (bodyRenderer != null)
        {
            UIHelper.MakeMaterialOpaque(bodyRenderer);
            MaterialHelper.SetBaseColor(bodyRenderer, BodyColor);
        }

        // The lid is a separate slab on top, hinged at the back, so the chest can spring open.
        GameObject hinge = new GameObject("LidHinge");
        hinge.transform.SetParent(transform, false);
        hinge.transform.localPosition = new Vector3(0f, 0.5f, 0.5f);
        GameObject lidSlab = UIHelper.CreatePrimitive(PrimitiveType.Cube);
        lidSlab.name = "Lid";
        Collider lidCol = lidSlab.GetComponent<Collider>();
        if (lidCol != null) Destroy(lidCol);
        lidSlab.transform.SetParent(hinge.transform, false);
        lidSlab.transform.localPosition = new Vector3(0f, 0.1f, -0.5f);
        lidSlab.transform.localScale = new Vector3(1.04f, 0.2f, 1.04f);
        Renderer lidRenderer = lidSlab.GetComponent<Renderer>();
        if (lidRenderer != null)
        {
            UIHelper.MakeMaterialOpaque(lidRenderer);
            MaterialHelper.SetBaseColor(lidRenderer, BandColor);
        }
        lid = hinge.transform;
    }

    private float LevelCost()
    {
        GameBalanceConfig cfg = GameBalanceConfig.Instance;
        float baseXP = cfg != null ? cfg.trainingChestXPBase : 100f;
        float growth = cfg != null ? cfg.trainingChestXPGrowth : 1.4f;
        return baseXP * Mathf.Pow(growth, level - 1);
    }

    public void TakeDamage(float damage)
    {
        if (damage <= 0f) return;
        trainingXP += damage;
        SFXManager.Instance?.Play(SFXType.WoodHit, 0.45f);
        HitEffectManager.Instance?.SpawnHit(transform.position + Vector3.up * 0.4f, HitEffectType.Basic, 0.6f);
        DamageNumbers.Spawn(transform.position + Vector3.up * 0.8f, damage, false, GetInstanceID());

        // One heavy hit can clear several levels.
        while (trainingXP >= LevelCost())
        {
            float cost = LevelCost();
            trainingXP -= cost;
            level++;
            PayOut(Mathf.RoundToInt(cost));
        }
    }

    private void PayOut(int xp)
    {
        DamageNumbers.SpawnStatUp(transform.position + Vector3.up * 1.2f, "CHEST LV " + level);
        SFXManager.Instance?.Play(SFXType.LevelUp, 0.5f);
        if (pop != null) StopCoroutine(pop);
        pop = StartCoroutine(PopOpen());

        int perOrb = Mathf.Max(1, xp / OrbsPerOpen);
        for (int i = 0; i < OrbsPerOpen; i++)
        {
            int value = i == OrbsPerOpen - 1 ? Mathf.Max(1, xp - perOrb * (OrbsPerOpen - 1)) : perOrb;
            SpawnOrb(transform.position, value);
        }
    }

    private static void SpawnOrb(Vector3 position, int value)
    {
        if (PoolManager.Instance != null)
        {
            GameObject pooled = PoolManager.Instance.GetXPOrb();
            if (pooled != null)
            {
                pooled.GetComponent<XPOrb>().ReinitFromPool(position, value);
                pooled.SetActive(true);
                return;
            }
        }
        GameObject orb = new GameObject("XPOrb");
        orb.transform.position = position + Vector3.up * 0.5f;
        orb.AddComponent<XPOrb>().SetXPValue(value);
    }

    private IEnumerator PopOpen()
    {
        float t = 0f;
        while (t < PopSeconds * 2f)
        {
            t += Time.deltaTime;
            // Up to 70 degrees open, then shut again.
            float k = Mathf.Sin(Mathf.Clamp01(t / (PopSeconds * 2f)) * Mathf.PI);
            if (lid != null) lid.localRotation = Quaternion.Euler(-70f * k, 0f, 0f);
            yield return null;
        }
        if (lid != null) lid.localRotation = Quaternion.identity;
        pop = null;
    }
}
