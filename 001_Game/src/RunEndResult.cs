using System.Collections.Generic;

/// <summary>
/// Summary of one finished run, shown on the results screen.
/// </summary>
[System.Serializable]
public struct RunEndResult
{
    /// <summary>
    /// Set when the run ended through extraction.
    /// </summary>
    public bool wasExtraction;
    // True when the run ended because the player's Great Tree hit 0 HP.
    public bool wasTreeDeath;
    public bool wasAbandoned;  // True when player voluntarily returned to hub mid-run
    public int coresEarned;
    /// <summary>
    /// Example: 40 cores earned with 25 kept gives 15 lost.
    /// </summary>
    public int coresKept;
    public int coresLost;
    public int newLevelsReached;
    public int levelsCredited;   // Server-credited levels
    /// <summary>
    /// Example: 5 new levels with 3 credited leaves 2 lost.
    /// </summary>
    public int levelsLost;       // newLevelsReached - levelsCredited
    public int pointsAwarded;
    public int newCreditedLevel; // Total credited level after this run
    /// <summary>
    /// MC amounts use long to hold large values.
    /// </summary>
    public long mcDirect;          // final MC paid to claimable
    public long mcPending;         // final MC paid to pending_mc
    public long mcPenaltyKept;
    public long mcToTreasury;      // informational
    public long dailyCap;
    public long vaultCap;
    public long creditedToday;
    public bool serverSegmentsPresent; // UI skips per-segment breakdown when false
    public int preRunCreditedLevel;
    public long preRunBankedMC;
    public int petPreRunLevel;     // snapshot before this run
    public int petPreRunXP;
    public int petPostRunLevel;
    public int petPostRunXP;
    /// <summary>
    /// Example: pet XP 120 before and 200 after gives 80.
    /// </summary>
    public int petXPGained;        // post - pre, diagnostic
    public bool petEquipped;

    /// <summary>
    /// Dictionaries default to null in a struct and must be assigned before use.
    /// </summary>
    public Dictionary<ShopItemType, int> itemsExtractedDelta;
    public Dictionary<ShopItemType, int> preRunInventorySnapshot;
    public Dictionary<ShopItemType, int> postRunInventorySnapshot;
}
