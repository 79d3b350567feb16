/*
 * Serializable quest definition: rank gate, sample type and required count, drop chance, CC and MC
 * costs and rewards, display color, lore, and lock, kill-based and tutorial flags.
 */
using UnityEngine;

[System.Serializable]
public struct QuestDef
{
    public string questId;
    public string displayName;
    public LicenseRank requiredRank;
    public QuestSampleType sampleType;
    public int requiredCount;
    public float dropChance;   // 0–1 net chance
    public int costCC;
    public int rewardCC;
    public Color displayColor;
    public string loreBlurb;
    public string subjectArtKey;
    public bool isLocked;
    public bool killBased;
    public string enemyFamily;
    public bool paysMc;
    public int costMC;
    public int rewardMC;
    public bool isTutorial;
}
