// Stand-in for the game's server (its edge functions), the chain's RPC node and the crash collector:
// the accounts it keeps in memory, its fixed tables (prices, contract board) and its id helpers.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Numerics;
using System.Security.Cryptography;
using System.Text;

namespace Backend
{
    // One shop row. Mc is the MC price, CcDust the CC price in dust; 0 = not sold for that currency.
    // MaxStock 0 = unlimited stock; Cap = most a wallet may hold over hub and bags.
    record Price(long Mc, long CcDust, int MaxStock, int Cap, bool Sellable);

    // One contract on the board. Kind is "kill_count" (Target = enemy family) or "sample" (Target = sample key).
    // Currency "mc": Fee and Payout in MC; "cc": in dust.
    record ContractDef(string Key, string Name, string Art, int Level, string Rank, string Kind, string Target,
        int Count, string Currency, long Fee, long Payout, float DropChance, int WeeklyCap, bool Locked,
        bool Tutorial, string Lore);

    class InvRow
    {
        public string Item;
        public string Location;
        public int Count;
    }

    class PlayerContract
    {
        public long Id;
        public ContractDef Def;
        public string State;          // active, completed, turned_in, abandoned, forfeited
        public int Progress;          // kills counted from submitted runs (kill contracts)
        public long Tax;
        public string AcceptedAt;
        public string CompletedAt;
        public string TurnedInAt;
    }

    class RunRecord
    {
        public string RunId;
        public string Wallet;
        public string Seed;           // issued by run-start; null for a run the server never started
        public bool Submitted;
        public int Wave;
        public int CoresClaimed;
        public int CoresAwarded;
        public int Kills;
        public bool Extracted;
        public string Status;         // valid, rejected
        public string Rejection;
        public string EndTime;
        public string SubmitTime;
        public float Seconds;
    }

    class Conversion
    {
        public string Id;
        public long Mc;
        public float Cc;
        public string Tx;
        public string Time;
    }

    class BossReward
    {
        public int Wave;
        public long Dust;
        public string PaidAt;
        public string Tx;             // null while the payout transfer has failed
        public string RunId;
    }

    class Pet
    {
        public int Level = 1;
        public long Xp;
    }

    class Tx
    {
        public string Signature;
        public string Kind;
        public long Dust;
        public string Time;
    }

    class Account
    {
        public static readonly string[] StatNames = { "str", "vit", "spd", "dex", "int", "per", "def", "eva", "favor" };

        public string Wallet;
        // A new wallet starts with 5,000 MC, 0 CC, no stats, 0 unspent points, the default skin "pipi",
        // an empty inventory, no G license and no contracts.
        public long Mc = 5000;
        public long CcDust = 0;
        public long McEarned, McSpent, McConverted, CoresEarned;
        public long CcPaidDust, CcSpentDust;
        public int CreditedLevel;
        public int HighestCheckpointWave;
        public int[] Stats = new int[9];
        public int Unspent;
        public List<InvRow> Inventory = new List<InvRow>();
        public Dictionary<string, int> Samples = new Dictionary<string, int>();
        public List<string> OwnedSkins = new List<string> { "pipi" };
        public string EquippedSkin = "pipi";
        public bool TutorialDone, TutPotionClaimed;
        public bool HasGLicense, GrantPaid, ProvingComplete;
        public string LicenseRank;
        public List<PlayerContract> Contracts = new List<PlayerContract>();
        public List<RunRecord> Runs = new List<RunRecord>();
        public List<Conversion> Conversions = new List<Conversion>();
        public List<BossReward> BossRewards = new List<BossReward>();
        public List<Tx> Transactions = new List<Tx>();
        // None of the functions resets an account, so a wallet stays at generation 0.
        public long ResetGeneration = 0;
        public string RunSave;
        public int StatResets;
        public DateTime LastStatReset = DateTime.MinValue;
        // Each pet's progress by its item key; the equipped pet is the one a submitted run left in the "pet" slot.
        public Dictionary<string, Pet> Pets = new Dictionary<string, Pet>();
        public Dictionary<string, int> Stock = new Dictionary<string, int>();
        public long StockPeriod = -1;
        public string McDay = "", CcDay = "";
        public long McCreditedToday, CcCreditedTodayDust;
        // Answers already given per "function:reference_id", replayed for a repeated reference id.
        public Dictionary<string, Reply> Replies = new Dictionary<string, Reply>();

        public Account(string wallet) { Wallet = wallet; }

        public int Count(string item, string location)
        {
            var row = Inventory.FirstOrDefault(r => r.Item == item && r.Location == location);
            return row != null ? row.Count : 0;
        }

        public int CountAll(string item) => Inventory.Where(r => r.Item == item).Sum(r => r.Count);

        public void Add(string item, string location, int delta)
        {
            var row = Inventory.FirstOrDefault(r => r.Item == item && r.Location == location);
            if (row == null)
            {
                row = new InvRow { Item = item, Location = location };
                Inventory.Add(row);
            }
            row.Count += delta;
            if (row.Count <= 0) Inventory.Remove(row);
        }

        // The daily MC and CC counters belong to the UTC day they were counted on.
        public void RollDay()
        {
            string today = Ids.Today();
            if (McDay != today) { McDay = today; McCreditedToday = 0; }
            if (CcDay != today) { CcDay = today; CcCreditedTodayDust = 0; }
        }

        // The limited shop items come back to full stock at the start of each restock period.
        public void RollStock()
        {
            long period = Ids.UnixNow() / Tables.RestockSeconds;
            if (period == StockPeriod) return;
            StockPeriod = period;
            foreach (var kv in Tables.Prices)
                if (kv.Value.MaxStock > 0) Stock[kv.Key] = kv.Value.MaxStock;
        }

        public string RestockAt() => Ids.Iso(DateTimeOffset.FromUnixTimeSeconds((StockPeriod + 1) * Tables.RestockSeconds).UtcDateTime);

        // A chain "transaction": a generated signature recorded in the account.
        public string Record(string kind, long dust)
        {
            string sig = Ids.NewSignature();
            Transactions.Add(new Tx { Signature = sig, Kind = kind, Dust = dust, Time = Ids.NowIso() });
            Store.Slot++;
            return sig;
        }

        public void CreditCc(string kind, long dust, out string sig)
        {
            CcDust += dust;
            CcPaidDust += dust;
            CcCreditedTodayDust += dust;
            sig = Record(kind, dust);
        }

        public void DebitCc(string kind, long dust, out string sig)
        {
            CcDust -= dust;
            CcSpentDust += dust;
            sig = Record(kind, -dust);
        }

        public int SampleCount(string key) => Samples.TryGetValue(key, out int n) ? n : 0;

        public string EquippedPet => Inventory.FirstOrDefault(r => r.Location == "pet")?.Item;

        public Pet PetOf(string key)
        {
            if (!Pets.TryGetValue(key, out var pet)) Pets[key] = pet = new Pet();
            return pet;
        }
    }

    static class Tables
    {
        public const long Dust = 1_000_000;
        public const int RestockSeconds = 6 * 3600;
        public const int PayoutTaxBps = 2000;
        public const long CcDailyCapDust = 100 * Dust;
        public const long ConvertBatchMc = 1250;      // 1,000 MC per CC plus the 20% tax
        public const int ConvertRate = 1000;
        public const int StatGemCooldownSeconds = 300;
        public const int StatGemFreeResets = 3;
        public const long StatGemCostMc = 5000;
        public const long LicenseGrantDust = 1 * Dust;
        public const long BossRewardDustPerTier = Dust / 10;   // wave 5 pays 0.1 CC, wave 10 0.2 CC, …
        public const int MaxActiveContracts = 5;
        public const int MoveSlotCap = 200;
        public const float SellBackShare = 0.6f;
        // The submission does not say whose kill a kill was, so every kill of the submitted run is
        // 1 XP for the equipped pet, levelling by PetSystem's curve (GameBalanceConfig's values):
        // petOrbyBaseXP × level^petOrbyXPPower to the next level, up to petOrbyMaxLevel.
        public const int PetXpPerKill = 1;
        public const int PetBaseXp = 50;
        public const float PetXpPower = 1.4f;
        public const int PetMaxLevel = 200;

        public static long PetXpToNext(int level) => (long)MathF.Round(PetBaseXp * MathF.Pow(level, PetXpPower));

        // The CC price is the MC price at the shop's rate of 0.0008 CC per MC.
        public static readonly Dictionary<string, Price> Prices = new Dictionary<string, Price>
        {
            ["health_potion"] = new Price(500, 400_000, 2, 99, true),
            ["hi_potion"] = new Price(1500, 1_200_000, 5, 99, true),
            ["super_potion"] = new Price(5000, 4_000_000, 5, 99, true),
            ["mana_magnet"] = new Price(5000, 4_000_000, 3, 99, true),
            ["pure_water"] = new Price(8000, 6_400_000, 2, 99, true),
            ["pickaxe"] = new Price(1000, 800_000, 3, 99, true),
            ["orby"] = new Price(6_250_000, 5_000 * Dust, 1, 1, false),
            ["sprout"] = new Price(200_000, 160 * Dust, 0, 1, false),
            ["stat_gem"] = new Price(0, 0, 0, 99, false),
            ["starter_bag"] = new Price(0, 0, 0, 1, false),
            ["bag_tier_2"] = new Price(0, 0, 0, 1, false),
            ["bag_tier_3"] = new Price(0, 0, 0, 1, false),
            ["bag_tier_4"] = new Price(0, 0, 0, 1, false),
        };

        public static readonly string[] SampleKeys = { "slime_sample", "splitter_sample", "sporekin_sample", "boss_slime_sample", "dragon_scale" };

        // Skins sold for CC; "pipi" every wallet owns from the start.
        public static readonly Dictionary<string, long> SkinPricesDust = new Dictionary<string, long>
        {
            ["ybot"] = 100 * Dust,
        };

        public static readonly string[] Ranks = { "g", "f", "e", "d", "c", "b", "a", "s", "ss" };

        public static readonly ContractDef[] Board =
        {
            new ContractDef("slime_culling_tutorial", "Slime Culling", "SlimeContract", 1, "g", "kill_count", "slime",
                5, "mc", 0, 25000, 0f, 1, false, true, "Five slimes are creeping on the grove. Cull them, and the Guild pays in cores."),
            new ContractDef("slime_sample_run", "Slime Samples", "SlimeContract", 1, "g", "sample", "slime_sample",
                5, "cc", 1 * Dust, 3 * Dust, 0.25f, 10, false, false, "The alchemists want fresh slime gel, five jars of it."),
            new ContractDef("splitter_cull", "Splitter Cull", "SplitterContract", 2, "g", "kill_count", "splitter",
                20, "mc", 200, 2000, 0f, 10, false, false, "Splitters keep dividing faster than the Guild can count. Thin them out."),
            new ContractDef("sporekin_caps", "Sporekin Caps", "SporekinContract", 3, "f", "sample", "sporekin_sample",
                3, "cc", 1 * Dust, 5 * Dust, 0.2f, 10, false, false, "Bring back three sporekin caps, unbroken."),
            new ContractDef("boss_slime_hunt", "Boss Slime Hunt", "BossSlimeContract", 5, "e", "kill_count", "boss",
                1, "cc", 2 * Dust, 10 * Dust, 0f, 5, false, false, "A giant slime guards the deep waves. End it."),
            new ContractDef("red_dragon_scale", "Red Dragon Scale", "RedDragonContract", 8, "d", "sample", "dragon_scale",
                1, "cc", 5 * Dust, 25 * Dust, 0.05f, 2, true, false, "Nobody has seen the red dragon this season."),
        };

        public static ContractDef Contract(string key) => Board.FirstOrDefault(c => c.Key == key);

        public static int RankIndex(string rank) => string.IsNullOrEmpty(rank) ? -1 : Array.IndexOf(Ranks, rank.ToLowerInvariant());

        public static bool IsLocation(string loc)
        {
            if (loc == "hub") return true;
            return loc != null && loc.StartsWith("bag_") && int.TryParse(loc.Substring(4), out int i) && i >= 0 && i < 4;
        }

        // The guild's tax on a net payout, rounded up to whole CC (the client's ComputeGuildTaxCC, in dust).
        public static long TaxOn(long payoutDust) =>
            (payoutDust / Dust * PayoutTaxBps + (10000 - PayoutTaxBps) - 1) / (10000 - PayoutTaxBps) * Dust;

        // Enemy types as RunLedger names them, to the contract families.
        public static string FamilyOf(string enemyType)
        {
            switch (enemyType)
            {
                case "Hunter":
                case "Attacker":
                case "slime": return "slime";
                case "Splitter":
                case "splitter": return "splitter";
                case "Sporekin":
                case "sporekin": return "sporekin";
                case "Boss":
                case "boss": return "boss";
                default: return null;
            }
        }
    }

    // Everything the server holds, behind one lock.
    static class Store
    {
        public static readonly object Gate = new object();
        public static readonly Dictionary<string, Account> Accounts = new Dictionary<string, Account>();
        public static readonly Dictionary<string, RunRecord> Runs = new Dictionary<string, RunRecord>();
        public static readonly List<string> CrashReports = new List<string>();
        public static long NextContractId = 1;
        // The setting FAIL_BOSS_PAYOUTS=N: the first N boss-reward transfers fail (and can be claimed again).
        public static int PayoutsToFail = int.TryParse(Environment.GetEnvironmentVariable("FAIL_BOSS_PAYOUTS"), out int n) ? n : 0;
        public static long Slot = 1;

        public static Account Get(string wallet)
        {
            if (!Accounts.TryGetValue(wallet, out var a))
            {
                a = new Account(wallet);
                Accounts[wallet] = a;
            }
            return a;
        }
    }

    static class Ids
    {
        const string Alphabet = "123456789ABCDEFGHJKLMNPQRSTUVWXYZabcdefghijkmnopqrstuvwxyz";

        public static string Base58(byte[] data)
        {
            var n = new BigInteger(data, isUnsigned: true, isBigEndian: true);
            var sb = new StringBuilder();
            while (n > 0)
            {
                sb.Insert(0, Alphabet[(int)(n % 58)]);
                n /= 58;
            }
            foreach (var b in data)
            {
                if (b != 0) break;
                sb.Insert(0, '1');
            }
            return sb.ToString();
        }

        public static byte[] FromBase58(string s)
        {
            BigInteger n = 0;
            foreach (var c in s)
            {
                int digit = Alphabet.IndexOf(c);
                if (digit < 0) return null;
                n = n * 58 + digit;
            }
            var bytes = n.IsZero ? Array.Empty<byte>() : n.ToByteArray(isUnsigned: true, isBigEndian: true);
            int zeros = 0;
            while (zeros < s.Length && s[zeros] == '1') zeros++;
            var result = new byte[zeros + bytes.Length];
            Array.Copy(bytes, 0, result, zeros, bytes.Length);
            return result;
        }

        public static string NewSignature() => Base58(RandomNumberGenerator.GetBytes(64));

        public static string NewToken() => Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant();

        public static string NewSeedHex() => Convert.ToHexString(RandomNumberGenerator.GetBytes(8)).ToLowerInvariant();

        // The wallet's CC token account: a fixed address derived from the wallet.
        public static string TokenAccount(string wallet) => Base58(SHA256.HashData(Encoding.UTF8.GetBytes("cc-token-account:" + wallet)));

        public static string Explorer(string sig) => sig == null ? null : "https://explorer.solana.com/tx/" + sig + "?cluster=devnet";

        public static long UnixNow() => DateTimeOffset.UtcNow.ToUnixTimeSeconds();

        public static string Iso(DateTime utc) => utc.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);

        public static string NowIso() => Iso(DateTime.UtcNow);

        public static string Today() => DateTime.UtcNow.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

        public static DateTime WeekStart()
        {
            DateTime d = DateTime.UtcNow.Date;
            int back = ((int)d.DayOfWeek + 6) % 7;
            return d.AddDays(-back);
        }
    }
}
