// Stand-in for the game's server (its edge functions), the chain's RPC node and the crash collector:
// the edge functions. Each reads what SupabaseClient sends, changes the wallet's account and answers the
// fields the client parses. Refusals answer ok:false with the reason codes the client maps.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Backend
{
    static class Functions
    {
        // The signed-in functions; auth-verify and game-config need no session and are answered in Program.
        public static readonly Dictionary<string, Func<Account, JsonObject, Reply>> Table =
            new Dictionary<string, Func<Account, JsonObject, Reply>>
            {
                ["get-progression"] = GetProgression,
                ["get-run-history"] = GetRunHistory,
                ["get-payouts"] = GetPayouts,
                ["run-start"] = RunStart,
                ["submit-extract"] = SubmitExtract,
                ["convert-mc-to-cc"] = (a, b) => Once(a, "convert-mc-to-cc", b, () => ConvertMcToCc(a, b)),
                ["reset-stats"] = (a, b) => Once(a, "reset-stats", b, () => ResetStats(a)),
                ["spend-stat-points"] = (a, b) => Once(a, "spend-stat-points", b, () => SpendStatPoints(a, b)),
                ["spend-mc"] = (a, b) => Once(a, "spend-mc", b, () => Buy(a, b, false)),
                ["spend-cc"] = (a, b) => Once(a, "spend-cc", b, () => Buy(a, b, true)),
                ["purchase-skin"] = (a, b) => Once(a, "purchase-skin", b, () => PurchaseSkin(a, b)),
                ["equip-skin"] = EquipSkin,
                ["claim-g-license"] = ClaimGLicense,
                ["claim-boss-rewards"] = ClaimBossRewards,
                ["move-item"] = MoveItem,
                ["set-tutorial-done"] = SetTutorialDone,
                ["save-run"] = SaveRun,
                ["clear-run"] = ClearRun,
                ["list-contracts"] = ListContracts,
                ["accept-contract"] = AcceptContract,
                ["turn-in-contract"] = TurnInContract,
                ["abandon-contract"] = AbandonContract,
                ["forfeit-active-contracts"] = ForfeitActiveContracts,
                ["sell-item"] = (a, b) => Once(a, "sell-item", b, () => SellItem(a, b)),
            };

        // ---- game-config (no session): string settings only, the way the client scans them ----

        public static Reply GameConfig()
        {
            var values = new Dictionary<string, string>
            {
                ["core_to_ccore_rate"] = Tables.ConvertRate.ToString(CultureInfo.InvariantCulture),
                ["cc_discount_vs_mc_pct"] = "20",
                ["payout_tax_bps"] = Tables.PayoutTaxBps.ToString(CultureInfo.InvariantCulture),
            };
            // The most of each item a wallet may hold, as the price table caps it.
            foreach (var kv in Tables.Prices) values["item_max_count_" + kv.Key] = kv.Value.Cap.ToString(CultureInfo.InvariantCulture);
            return new Reply(200, new { values });
        }

        // ---- reads ----

        static Reply GetProgression(Account a, JsonObject b)
        {
            var p = new Dictionary<string, object>
            {
                ["wallet_address"] = a.Wallet,
                ["total_cores_earned"] = a.CoresEarned,
                ["total_ccore_paid"] = Cc(a.CcPaidDust),
                ["total_ccore_spent"] = Cc(a.CcSpentDust),
                ["credited_level"] = a.CreditedLevel,
                ["highest_checkpoint_wave"] = a.HighestCheckpointWave,
                ["flagged"] = false,
                ["flag_count"] = 0,
                ["banned"] = false,
            };
            for (int i = 0; i < Account.StatNames.Length; i++) p["permanent_" + Account.StatNames[i]] = a.Stats[i];
            p["unspent_points"] = a.Unspent;
            p["total_mc_balance"] = a.Mc;
            p["total_mc_earned"] = a.McEarned;
            p["total_mc_spent"] = a.McSpent;
            p["total_mc_converted"] = a.McConverted;
            p["mc_pending_balance"] = 0L;
            p["mc_credited_today"] = a.McCreditedToday;
            p["mc_credited_today_date"] = a.McDay;
            p["mc_last_release_at"] = null;
            p["cc_credited_today_dust"] = a.CcCreditedTodayDust;
            p["cc_credited_today_date"] = a.CcDay;
            p["cc_daily_cap_dust"] = Tables.CcDailyCapDust;
            p["inventory"] = a.Inventory.Select(r => new { item = r.Item, location = r.Location, count = r.Count }).ToArray();
            p["stat_gem_free_resets_remaining"] = FreeResetsLeft(a);
            p["stat_gem_next_cost_mc"] = NextResetCost(a);
            // Stat XP is earned and kept by the client; no call reports it, so the server has only zeros.
            foreach (string s in Account.StatNames) p["stat_xp_" + s] = 0L;
            foreach (string s in Account.StatNames) p["stat_xp_level_" + s] = 0;
            string pet = a.EquippedPet;
            p["pet_slot_item"] = pet;
            p["owned_skins"] = a.OwnedSkins.ToArray();
            p["proving_quest_complete"] = a.ProvingComplete;
            p["has_g_license"] = a.HasGLicense;
            p["license_rank"] = a.LicenseRank;
            p["equipped_skin"] = a.EquippedSkin;
            p["run_save"] = a.RunSave;
            p["reset_generation"] = a.ResetGeneration;
            // With no pet in the slot the game reads Orby's progress.
            p["equipped_pet_level"] = a.PetOf(pet ?? "orby").Level;
            p["equipped_pet_xp"] = a.PetOf(pet ?? "orby").Xp;
            p["tutorial_done"] = a.TutorialDone;
            p["tut_potion_claimed"] = a.TutPotionClaimed;
            return new Reply(200, p);
        }

        static Reply GetRunHistory(Account a, JsonObject b)
        {
            var runs = a.Runs.Where(r => r.Submitted).Reverse().Select(r => new
            {
                run_id = r.RunId,
                wave_reached = r.Wave,
                cores_claimed = r.CoresClaimed,
                cores_awarded = r.CoresAwarded,
                total_kills = r.Kills,
                extracted = r.Extracted,
                validation_status = r.Status,
                rejection_reason = r.Rejection,
                utc_end_time = r.EndTime,
                utc_submit_time = r.SubmitTime,
                client_run_seconds = r.Seconds,
            }).ToArray();
            var conversions = a.Conversions.AsEnumerable().Reverse().Select(c => new
            {
                id = c.Id,
                mc_amount = c.Mc,
                cc_amount = c.Cc,
                rate_used = Tables.ConvertRate,
                status = "complete",
                tx_signature = c.Tx,
                utc_time = c.Time,
            }).ToArray();
            return new Reply(200, new { wallet_address = a.Wallet, runs, conversions });
        }

        // The CC the chain paid this wallet for boss waves, and the transfers that failed.
        static Reply GetPayouts(Account a, JsonObject b)
        {
            var payouts = a.BossRewards.AsEnumerable().Reverse().Select(r => new
            {
                id = r.Tx,
                run_id = r.RunId,
                wave_reached = r.Wave,
                ccore_amount = Cc(r.Dust),
                status = r.Tx != null ? "confirmed" : "failed",
                security_mode = "standard",
                tx_signature = r.Tx,
                created_at = r.PaidAt,
                processed_at = r.PaidAt,
                failure_reason = r.Tx != null ? null : "transfer_failed",
                explorer_url = Ids.Explorer(r.Tx),
            }).ToArray();
            return new Reply(200, new { wallet_address = a.Wallet, payouts });
        }

        // ---- runs ----

        static Reply RunStart(Account a, JsonObject b)
        {
            string runId = Str(b, "run_id");
            if (string.IsNullOrEmpty(runId)) return new Reply(200, new { ok = false, run_id = runId, run_seed_hex = "", reason_code = "bad_request" });
            if (Store.Runs.TryGetValue(runId, out var run))
            {
                if (run.Wallet != a.Wallet) return new Reply(200, new { ok = false, run_id = runId, run_seed_hex = "", reason_code = "run_owner_mismatch" });
                if (run.Submitted) return new Reply(200, new { ok = false, run_id = runId, run_seed_hex = "", reason_code = "duplicate_run" });
            }
            else
            {
                run = new RunRecord { RunId = runId, Wallet = a.Wallet, Seed = Ids.NewSeedHex() };
                Store.Runs[runId] = run;
                a.Runs.Add(run);
            }
            return new Reply(200, new { ok = true, run_id = runId, run_seed_hex = run.Seed, reason_code = (string)null });
        }

        // Credits the run's cores as MC (1 MC a core; half of them, rounded up, after a death), its stat points
        // and credited levels the way MetaProgression counts them, replaces the inventory with the run's
        // inventory_after rows (the equipped pet at "pet"), gives that pet the run's kills as XP, adds reported
        // samples and counts kills toward the wallet's kill contracts.
        static Reply SubmitExtract(Account a, JsonObject b)
        {
            string runId = Str(b, "run_id");
            if (string.IsNullOrEmpty(runId)) return Rejected(null, "bad_request");

            if (Store.Runs.TryGetValue(runId, out var run))
            {
                if (run.Wallet != a.Wallet) return Rejected(runId, "run_owner_mismatch");
                if (run.Submitted) return Rejected(runId, "duplicate_run");
            }
            else
            {
                run = new RunRecord { RunId = runId, Wallet = a.Wallet };
                Store.Runs[runId] = run;
                a.Runs.Add(run);
            }

            int wave = Int(b, "wave_reached", 0);
            int cores = Math.Max(0, Int(b, "cores_claimed", Int(b, "cores", 0)));
            bool extracted = Bool(b, "extracted", false);
            var killList = b["kills"] as JsonArray;
            int kills = b["total_kills"] != null ? Int(b, "total_kills", 0)
                : killList != null ? killList.Count : Int(b, "kills", 0);
            run.Submitted = true;
            run.Wave = wave;
            run.CoresClaimed = cores;
            run.Kills = kills;
            run.Extracted = extracted;
            run.EndTime = Str(b, "utc_end_time") ?? Ids.NowIso();
            run.SubmitTime = Ids.NowIso();
            run.Seconds = (float)Double(b, "client_run_seconds", 0);

            string reveal = Str(b, "client_seed_reveal");
            string rejection = null;
            if (b["reset_generation"] != null && Long(b, "reset_generation", 0) != a.ResetGeneration) rejection = "reset_generation_mismatch";
            else if (run.Seed != null && !string.IsNullOrEmpty(reveal) && !string.Equals(reveal, run.Seed, StringComparison.OrdinalIgnoreCase)) rejection = "wave_seed_mismatch";
            if (rejection != null)
            {
                run.Status = "rejected";
                run.Rejection = rejection;
                return Rejected(runId, rejection);
            }

            int level = Math.Max(1, Int(b, "run_level", Int(b, "level", 1)));
            float share = extracted ? 1f : 0.2f;
            int kept = extracted ? cores : (int)Math.Ceiling(cores * 0.5);
            int basePoints = 0;
            for (int l = 2; l <= level; l++) basePoints += l % 5 == 0 ? 2 : 1;
            a.Mc += kept;
            a.McEarned += kept;
            a.CoresEarned += kept;
            a.McCreditedToday += kept;
            a.Unspent += (int)Math.Floor(basePoints * share);
            a.CreditedLevel += (int)Math.Floor((level - 1) * share);
            if (extracted) a.HighestCheckpointWave = Math.Max(a.HighestCheckpointWave, wave / 10 * 10);
            run.Status = "valid";
            run.CoresAwarded = kept;

            if (b["inventory_after"] is JsonArray after)
            {
                a.Inventory.Clear();
                foreach (var row in after.OfType<JsonObject>())
                {
                    string item = Str(row, "item");
                    string loc = Str(row, "location");
                    int count = Int(row, "count", 0);
                    if (item != null && Tables.Prices.ContainsKey(item) && (Tables.IsLocation(loc) || loc == "pet") && count > 0) a.Add(item, loc, count);
                }
            }
            if (b["samples"] is JsonArray samples)
            {
                foreach (var row in samples.OfType<JsonObject>())
                {
                    string key = Str(row, "item_id") ?? Str(row, "item");
                    int count = Int(row, "count", 0);
                    if (key != null && Tables.SampleKeys.Contains(key) && count > 0) a.Samples[key] = a.SampleCount(key) + count;
                }
            }
            if (a.EquippedPet != null)
            {
                Pet pet = a.PetOf(a.EquippedPet);
                pet.Xp += (long)kills * Tables.PetXpPerKill;
                while (pet.Level < Tables.PetMaxLevel && pet.Xp >= Tables.PetXpToNext(pet.Level))
                {
                    pet.Xp -= Tables.PetXpToNext(pet.Level);
                    pet.Level++;
                }
            }

            var familyKills = new Dictionary<string, int>();
            if (killList != null)
            {
                foreach (var k in killList.OfType<JsonObject>())
                {
                    string fam = Tables.FamilyOf(Str(k, "type") ?? Str(k, "family"));
                    if (fam != null) familyKills[fam] = (familyKills.TryGetValue(fam, out int n) ? n : 0) + 1;
                }
            }
            foreach (var pc in a.Contracts.Where(c => c.State == "active"))
            {
                bool met;
                if (pc.Def.Kind == "kill_count")
                {
                    pc.Progress += familyKills.TryGetValue(pc.Def.Target, out int n) ? n : 0;
                    met = pc.Progress >= pc.Def.Count;
                }
                else met = a.SampleCount(pc.Def.Target) >= pc.Def.Count;
                if (met)
                {
                    pc.State = "completed";
                    pc.CompletedAt = Ids.NowIso();
                }
            }

            // The proving quest: level 10, two bosses and a card upgrade in one run (the tree's heal is not reported).
            int bossKills = familyKills.TryGetValue("boss", out int bk) ? bk : 0;
            if (!a.ProvingComplete && level >= 10 && bossKills >= 2 && Int(b, "cards_upgraded", 0) >= 1) a.ProvingComplete = true;

            return new Reply(200, new
            {
                status = "valid",
                cores_awarded = kept,
                ccore_amount = 0f,
                reason_code = (string)null,
                flags = Array.Empty<string>(),
                run_id = runId,
                security_mode = "standard",
                payout_status = "skipped",
                tx_signature = (string)null,
                explorer_url = (string)null,
                payout_error = (string)null,
                mc_direct = (long)kept,
                mc_pending = 0L,
                mc_penalty_kept = 0L,
                mc_to_treasury = (long)(cores - kept),
                mc_total_kept = (long)kept,
                mc_pending_balance_after = 0L,
                daily_cap = 0L,
                vault_cap = 0L,
                credited_today = a.McCreditedToday,
            });
        }

        static Reply Rejected(string runId, string reason) => new Reply(422, new
        {
            status = "rejected",
            cores_awarded = 0,
            reason_code = reason,
            flags = new[] { reason },
            run_id = runId,
        });

        // One claim per boss wave (every fifth) per wallet, for waves the submitted run reached. A failed transfer
        // (FAIL_BOSS_PAYOUTS) is recorded with the run id and paid when claimed again.
        static Reply ClaimBossRewards(Account a, JsonObject b)
        {
            string runId = Str(b, "run_id");
            var waves = (b["waves"] as JsonArray)?.Select(w => w is JsonValue v && v.TryGetValue(out int x) ? x : 0).ToArray();
            if (string.IsNullOrEmpty(runId) || waves == null || waves.Length == 0)
                return new Reply(422, new { ok = false, reason_code = "bad_request", error = "run_id and waves are required", run_id = runId });
            if (!Store.Runs.TryGetValue(runId, out var run) || run.Wallet != a.Wallet || !run.Submitted || run.Status != "valid")
                return new Reply(404, new { ok = false, reason_code = "run_not_found", error = "no accepted run with this id", run_id = runId });

            var paid = new List<object>();
            var skipped = new List<object>();
            var failed = new List<object>();
            long total = 0;
            foreach (int wave in waves.Distinct())
            {
                var reward = a.BossRewards.FirstOrDefault(r => r.Wave == wave);
                string skip = null;
                if (wave <= 0 || wave % 5 != 0) skip = "not_boss_wave";
                else if (wave > run.Wave) skip = "wave_not_reached";
                else if (reward != null && reward.Tx != null) skip = "already_paid";
                if (skip != null)
                {
                    skipped.Add(new { wave, reason_code = skip });
                    continue;
                }
                long dust = Tables.BossRewardDustPerTier * (wave / 5);
                if (reward == null) a.BossRewards.Add(reward = new BossReward { Wave = wave, Dust = dust, RunId = runId });
                if (Store.PayoutsToFail > 0)
                {
                    Store.PayoutsToFail--;
                    failed.Add(new { wave, error = "transfer_failed", payout_dust = dust });
                    continue;
                }
                a.CreditCc("boss_reward", dust, out string sig);
                reward.PaidAt = Ids.NowIso();
                reward.Tx = sig;
                paid.Add(new { wave, amount_dust = dust, tx_signature = sig });
                total += dust;
            }
            return new Reply(200, new
            {
                ok = true,
                reason_code = (string)null,
                error = (string)null,
                run_id = runId,
                paid,
                skipped,
                failed,
                summary = new { paid_count = paid.Count, skipped_count = skipped.Count, failed_count = failed.Count, total_paid_dust = total },
            });
        }

        // ---- economy ----

        // 1,250 MC batches; 20% tax; the rest at 1,000 MC a CC, within the daily CC cap.
        static Reply ConvertMcToCc(Account a, JsonObject b)
        {
            long mc = Long(b, "mc_amount", 0);
            string refusal = null;
            int status = 422;
            long tax = mc * 20 / 100;
            long toConvert = mc - tax;
            long dust = toConvert * Tables.Dust / Tables.ConvertRate;
            if (mc <= 0) refusal = "bad_amount";
            else if (mc % Tables.ConvertBatchMc != 0) refusal = "batch_misaligned";
            else if (a.Mc < mc) refusal = "insufficient_mc";
            else if (a.CcCreditedTodayDust + dust > Tables.CcDailyCapDust) { refusal = "daily_cap_hit"; status = 429; }
            if (refusal != null)
            {
                return new Reply(status, new
                {
                    ok = false,
                    idempotent = false,
                    reason_code = refusal,
                    new_mc_balance = a.Mc,
                    cc_credited_today_dust = a.CcCreditedTodayDust,
                    cc_daily_cap_dust = Tables.CcDailyCapDust,
                    cc_remaining_today_dust = CcRemaining(a),
                });
            }
            a.Mc -= mc;
            a.McConverted += mc;
            a.CreditCc("convert_mc_to_cc", dust, out string sig);
            a.Conversions.Add(new Conversion { Id = Guid.NewGuid().ToString(), Mc = mc, Cc = Cc(dust), Tx = sig, Time = Ids.NowIso() });
            return new Reply(200, new
            {
                ok = true,
                idempotent = false,
                mc_debited = mc,
                mc_tax = tax,
                mc_to_convert = toConvert,
                cc_amount = Cc(dust),
                tx_signature = sig,
                explorer_url = Ids.Explorer(sig),
                reason_code = (string)null,
                new_mc_balance = a.Mc,
                cc_credited_today_dust = a.CcCreditedTodayDust,
                cc_daily_cap_dust = Tables.CcDailyCapDust,
                cc_remaining_today_dust = CcRemaining(a),
            });
        }

        // The stat gem: all permanent points back to unspent; 3 free resets, then 5,000 MC each; 5 minutes apart.
        static Reply ResetStats(Account a)
        {
            double since = (DateTime.UtcNow - a.LastStatReset).TotalSeconds;
            if (a.LastStatReset != DateTime.MinValue && since < Tables.StatGemCooldownSeconds)
            {
                return new Reply(429, new
                {
                    ok = false,
                    idempotent = false,
                    reason_code = "cooldown",
                    retry_after_seconds = (int)Math.Ceiling(Tables.StatGemCooldownSeconds - since),
                    new_mc_balance = a.Mc,
                    free_resets_remaining = FreeResetsLeft(a),
                    next_cost_mc = NextResetCost(a),
                });
            }
            long cost = NextResetCost(a);
            if (a.Mc < cost)
            {
                return new Reply(422, new
                {
                    ok = false,
                    idempotent = false,
                    reason_code = "insufficient_mc",
                    new_mc_balance = a.Mc,
                    free_resets_remaining = FreeResetsLeft(a),
                    next_cost_mc = cost,
                });
            }
            a.Mc -= cost;
            a.McSpent += cost;
            a.Unspent += a.Stats.Sum();
            Array.Clear(a.Stats);
            a.StatResets++;
            a.LastStatReset = DateTime.UtcNow;
            var r = new Dictionary<string, object> { ["ok"] = true, ["idempotent"] = false };
            foreach (string s in Account.StatNames) r["permanent_" + s] = 0;
            r["unspent_points"] = a.Unspent;
            r["new_mc_balance"] = a.Mc;
            r["reset_at"] = Ids.Iso(a.LastStatReset);
            r["reset_number"] = a.StatResets;
            r["free_resets_remaining"] = FreeResetsLeft(a);
            r["next_cost_mc"] = NextResetCost(a);
            r["retry_after_seconds"] = Tables.StatGemCooldownSeconds;
            r["reason_code"] = null;
            return new Reply(200, r);
        }

        // Takes the full target allocation. Points only move from the server's unspent pool into stats: no stat
        // may drop (only reset-stats lowers them) and the stats may not use more points than the wallet has.
        static Reply SpendStatPoints(Account a, JsonObject b)
        {
            var ps = b["permanent_stats"] as JsonObject;
            if (ps == null) return StatRefusal(a, "bad_request", "permanent_stats is required");
            int[] want = new int[9];
            for (int i = 0; i < 9; i++) want[i] = Int(ps, Account.StatNames[i], a.Stats[i]);
            if (want.Any(v => v < 0)) return StatRefusal(a, "bad_request", "negative stat");
            if (want.Where((v, i) => v < a.Stats[i]).Any()) return StatRefusal(a, "stat_decrease", "a stat went down");
            int pool = a.Stats.Sum() + a.Unspent;
            if (want.Sum() > pool) return StatRefusal(a, "impossible_stat_points", "more points than the wallet has");

            a.Stats = want;
            a.Unspent = pool - want.Sum();
            var flags = new List<string>();
            if (ps["unspent"] != null && Int(ps, "unspent", 0) != a.Unspent) flags.Add("unspent_corrected");
            return new Reply(200, new { ok = true, permanent_stats = StatBlock(a), flags, error = (string)null, reason_code = (string)null });
        }

        static Reply StatRefusal(Account a, string reason, string error) =>
            new Reply(422, new { ok = false, permanent_stats = StatBlock(a), flags = new[] { reason }, error, reason_code = reason });

        static Dictionary<string, int> StatBlock(Account a)
        {
            var d = new Dictionary<string, int>();
            for (int i = 0; i < 9; i++) d[Account.StatNames[i]] = a.Stats[i];
            d["unspent"] = a.Unspent;
            return d;
        }

        // A shop purchase for MC or CC into the hub. The first health potion before the tutorial is done is free.
        static Reply Buy(Account a, JsonObject b, bool cc)
        {
            string key = Str(b, "item_type");
            Tables.Prices.TryGetValue(key ?? "", out var price);
            bool freeClaim = !cc && key == "health_potion" && !a.TutorialDone && !a.TutPotionClaimed;
            long cost = price == null ? 0 : cc ? price.CcDust : freeClaim ? 0 : price.Mc;
            string refusal = null;
            if (price == null || (cc ? price.CcDust : price.Mc) <= 0) refusal = "item_invalid";
            else if (price.MaxStock > 0 && a.Stock[key] <= 0) refusal = "out_of_stock";
            else if (a.CountAll(key) >= price.Cap) refusal = "item_cap_exceeded";
            else if (cc ? a.CcDust < cost : a.Mc < cost) refusal = cc ? "insufficient_cc" : "insufficient_mc";
            if (refusal != null)
            {
                if (cc) return new Reply(422, new { ok = false, item_type = key, cc_debited = 0f, reason_code = refusal });
                return new Reply(422, new { ok = false, item_type = key, mc_debited = 0L, new_mc_balance = a.Mc, reason_code = refusal });
            }

            a.Add(key, "hub", 1);
            if (price.MaxStock > 0) a.Stock[key]--;
            if (cc)
            {
                a.DebitCc("spend_cc:" + key, cost, out string sig);
                return new Reply(200, new { ok = true, item_type = key, cc_debited = Cc(cost), tx_signature = sig, explorer_url = Ids.Explorer(sig), reason_code = (string)null });
            }
            a.Mc -= cost;
            a.McSpent += cost;
            if (freeClaim) a.TutPotionClaimed = true;
            return new Reply(200, new { ok = true, item_type = key, mc_debited = cost, new_mc_balance = a.Mc, reason_code = (string)null, free_claim = freeClaim });
        }

        // Sold back from the hub at 60% of the MC price.
        static Reply SellItem(Account a, JsonObject b)
        {
            string key = Str(b, "item_type");
            Tables.Prices.TryGetValue(key ?? "", out var price);
            string refusal = null;
            if (price == null || !price.Sellable) refusal = "item_not_sellable";
            else if (a.Count(key, "hub") < 1) refusal = "insufficient_inventory";
            long credit = refusal == null ? (long)Math.Floor(price.Mc * Tables.SellBackShare) : 0;
            if (refusal == null)
            {
                a.Add(key, "hub", -1);
                a.Mc += credit;
                a.McEarned += credit;
                a.McCreditedToday += credit;
            }
            return new Reply(refusal == null ? 200 : 422, new
            {
                ok = refusal == null,
                idempotent = false,
                reason_code = refusal,
                item_type = key,
                mc_credited = credit,
                mc_pending_added = 0L,
                mc_forfeited = 0L,
                new_mc_balance = a.Mc,
                cc_credited_today_dust = a.CcCreditedTodayDust,
                cc_daily_cap_dust = Tables.CcDailyCapDust,
                cc_remaining_today_dust = CcRemaining(a),
            });
        }

        // 402 not enough CC, 409 already owned: the store reads the status.
        static Reply PurchaseSkin(Account a, JsonObject b)
        {
            string skin = Str(b, "skin_id");
            if (string.IsNullOrEmpty(skin) || (!Tables.SkinPricesDust.ContainsKey(skin) && !a.OwnedSkins.Contains(skin)))
                return new Reply(422, new { ok = false, idempotent = false, skin_id = skin, cc_debited = 0f, reason_code = "UNKNOWN_SKIN" });
            if (a.OwnedSkins.Contains(skin))
                return new Reply(409, new { ok = false, idempotent = false, skin_id = skin, cc_debited = 0f, reason_code = "ALREADY_OWNED" });
            long cost = Tables.SkinPricesDust[skin];
            if (a.CcDust < cost)
                return new Reply(402, new { ok = false, idempotent = false, skin_id = skin, cc_debited = 0f, reason_code = "INSUFFICIENT_FUNDS" });
            a.DebitCc("purchase_skin:" + skin, cost, out string sig);
            a.OwnedSkins.Add(skin);
            return new Reply(200, new
            {
                ok = true,
                idempotent = false,
                skin_id = skin,
                cc_debited = Cc(cost),
                tx_signature = sig,
                explorer_url = Ids.Explorer(sig),
                reason_code = (string)null,
                pending_reconciliation = false,
            });
        }

        static Reply EquipSkin(Account a, JsonObject b)
        {
            Reply stale = StaleGeneration(a, b);
            if (stale != null) return stale;
            string skin = Str(b, "skin_id");
            if (string.IsNullOrEmpty(skin) || !a.OwnedSkins.Contains(skin))
                return new Reply(403, new { ok = false, reason_code = "skin_not_owned", skin_id = skin });
            a.EquippedSkin = skin;
            return new Reply(200, new { ok = true, skin_id = skin });
        }

        static Reply MoveItem(Account a, JsonObject b)
        {
            Reply stale = StaleGeneration(a, b);
            if (stale != null) return stale;
            string key = Str(b, "item_type");
            string from = Str(b, "from");
            string to = Str(b, "to");
            int count = Int(b, "count", 0);
            string refusal = null;
            if (key == null || !Tables.Prices.ContainsKey(key)) refusal = "item_invalid";
            else if (!Tables.IsLocation(from) || !Tables.IsLocation(to) || from == to) refusal = "bad_location";
            else if (count <= 0) refusal = "bad_count";
            else if (a.Count(key, from) < count) refusal = "insufficient_inventory";
            else if (a.Count(key, to) + count > Tables.MoveSlotCap) refusal = "item_cap_exceeded";
            if (refusal != null) return new Reply(422, new { ok = false, reason_code = refusal });
            a.Add(key, from, -count);
            a.Add(key, to, count);
            return new Reply(200, new { ok = true });
        }

        static Reply SetTutorialDone(Account a, JsonObject b)
        {
            Reply stale = StaleGeneration(a, b);
            if (stale != null) return stale;
            a.TutorialDone = true;
            return new Reply(200, new { ok = true });
        }

        static Reply SaveRun(Account a, JsonObject b)
        {
            Reply stale = StaleGeneration(a, b);
            if (stale != null) return stale;
            string save = Str(b, "run_save");
            if (save == null) return new Reply(422, new { ok = false, reason_code = "bad_request" });
            a.RunSave = save;
            return new Reply(200, new { ok = true });
        }

        static Reply ClearRun(Account a, JsonObject b)
        {
            a.RunSave = null;
            return new Reply(200, new { ok = true });
        }

        // ---- guild ----

        // The one-time G license, open once a submitted run completed the proving quest; grants 1 CC.
        static Reply ClaimGLicense(Account a, JsonObject b)
        {
            if (a.HasGLicense)
            {
                return new Reply(200, new
                {
                    ok = true, reason_code = "already_licensed", grant_dust = 0L, g_license = true, license_rank = a.LicenseRank,
                    tx_signature = (string)null, explorer_url = (string)null, on_chain_pending = false, retry_safe = true,
                });
            }
            if (!a.ProvingComplete)
            {
                return new Reply(403, new
                {
                    ok = false, reason_code = "proving_incomplete", grant_dust = 0L, g_license = false, license_rank = (string)null,
                    tx_signature = (string)null, explorer_url = (string)null, on_chain_pending = false, retry_safe = true,
                });
            }
            a.HasGLicense = true;
            a.LicenseRank = "g";
            a.GrantPaid = true;
            a.CreditCc("g_license_grant", Tables.LicenseGrantDust, out string sig);
            return new Reply(200, new
            {
                ok = true, reason_code = (string)null, grant_dust = Tables.LicenseGrantDust, g_license = true, license_rank = a.LicenseRank,
                tx_signature = sig, explorer_url = Ids.Explorer(sig), on_chain_pending = false, retry_safe = true,
            });
        }

        static Reply ListContracts(Account a, JsonObject b)
        {
            bool tutorial = Bool(b, "include_tutorial", false);
            bool mcQuests = Bool(b, "include_mc_quests", false);
            var contracts = Tables.Board
                .Where(d => d.Tutorial ? tutorial : d.Currency != "mc" || mcQuests)
                .Select(d => new
                {
                    contract_key = d.Key,
                    display_name = d.Name,
                    subject_art_key = d.Art,
                    difficulty_lv = d.Level,
                    required_rank = d.Rank,
                    required_count = d.Count,
                    payout_dust = d.Payout,
                    accept_fee_dust = d.Fee,
                    sample_drop_chance = d.DropChance,
                    weekly_cap = d.WeeklyCap,
                    is_locked = d.Locked,
                    is_active = true,
                    lore_blurb = d.Lore,
                    issued_by = "Adventurers' Guild",
                    is_tutorial_only = d.Tutorial,
                    reward_currency = d.Currency,
                    objectives = new[]
                    {
                        new
                        {
                            kind = d.Kind,
                            sample_key = d.Kind == "sample" ? d.Target : null,
                            enemy_family = d.Kind == "kill_count" ? d.Target : null,
                            boss_key = d.Target == "boss" ? "boss_slime" : null,
                        },
                    },
                }).ToArray();
            var mine = a.Contracts.Where(c => c.State == "active" || c.State == "completed").Select(c => new
            {
                id = c.Id,
                contract_key = c.Def.Key,
                state = c.State,
                required_count = c.Def.Count,
                payout_dust = c.Def.Payout,
                reserved_gross_dust = c.Def.Currency == "cc" ? c.Def.Payout + c.Tax : 0,
                reserved_tax_dust = c.Tax,
                accepted_on_utc_date = c.AcceptedAt.Substring(0, 10),
                accepted_at = c.AcceptedAt,
                completed_at = c.CompletedAt,
            }).ToArray();
            // The CC contracts turned in lately, newest first.
            var recent = a.Contracts.Where(c => c.State == "turned_in" && c.Def.Currency == "cc").Reverse().Take(5).Select(c => new
            {
                id = c.Id,
                contract_key = c.Def.Key,
                state = "completed",
                payout_dust = c.Def.Payout,
                reserved_tax_dust = c.Tax,
                accept_fee_paid_dust = c.Def.Fee,
                payout_outcome = "paid",
                accepted_on_utc_date = c.AcceptedAt.Substring(0, 10),
                accepted_at = c.AcceptedAt,
                completed_at = c.CompletedAt,
                turned_in_at = c.TurnedInAt,
            }).ToArray();
            string weekStart = Ids.Iso(Ids.WeekStart());
            var weekly = Tables.Board.Select(d => new { contract_key = d.Key, accept_count = WeeklyAccepts(a, d.Key) })
                .Where(w => w.accept_count > 0).ToArray();
            return new Reply(200, new
            {
                ok = true,
                contracts,
                player_contracts = mine,
                recent_completed = recent,
                boss_kill_rewards = a.BossRewards.Select(r => new
                {
                    wave = r.Wave,
                    ccore_amount_dust = r.Dust,
                    status = r.Tx != null ? "completed" : "failed",   // the client counts a boss wave as cleared on "completed"
                    paid_at = r.PaidAt,
                    tx_signature = r.Tx,
                    run_id = r.RunId,
                }).ToArray(),
                weekly_accepts = weekly,
                guild_config = new
                {
                    daily_cap_cc = 0L,
                    cc_committed_today = 0L,
                    payout_tax_bps = Tables.PayoutTaxBps,
                    utc_date = Ids.Today(),
                    week_start_utc = weekStart,
                    cc_daily_cap_per_player = Tables.CcDailyCapDust,
                    cc_daily_cap_global = 0L,
                    cc_vault_max_days = 0,
                    cc_overcap_efficiency_pct = 0,
                    cc_global_committed_today = 0L,
                },
                player = new
                {
                    has_g_license = a.HasGLicense,
                    license_rank = a.LicenseRank,
                    g_license_grant_paid = a.GrantPaid,
                    proving_quest_reward_paid = a.GrantPaid,
                    proving_quest_complete = a.ProvingComplete,
                    cc_credited_today_dust = a.CcCreditedTodayDust,
                    cc_pending_balance_dust = 0L,
                },
                error = (string)null,
                sample_inventory = a.Samples.Where(kv => kv.Value > 0).Select(kv => new { item_id = kv.Key, count = kv.Value }).ToArray(),
                stat_gem = new
                {
                    last_reset_at = a.LastStatReset == DateTime.MinValue ? null : Ids.Iso(a.LastStatReset),
                    cooldown_seconds = Tables.StatGemCooldownSeconds,
                    server_now = Ids.NowIso(),
                },
                shop_state = new
                {
                    stock = new
                    {
                        health_potion = a.Stock["health_potion"],
                        hi_potion = a.Stock["hi_potion"],
                        super_potion = a.Stock["super_potion"],
                        mana_magnet = a.Stock["mana_magnet"],
                        pure_water = a.Stock["pure_water"],
                        pickaxe = a.Stock["pickaxe"],
                        orby = a.Stock["orby"],
                    },
                    restock_at = a.RestockAt(),
                },
            });
        }

        // MC contracts need no license or rank (the board gates only CC contracts by them).
        static Reply AcceptContract(Account a, JsonObject b)
        {
            ContractDef d = Tables.Contract(Str(b, "contract_key") ?? "");
            string refusal = null;
            if (d == null) refusal = "unknown_contract";
            else if (d.Locked) refusal = "contract_locked";
            else if (d.Tutorial && a.Contracts.Any(c => c.Def == d && c.State == "turned_in")) refusal = "tutorial_already_completed";
            else if (d.Currency == "cc" && !a.HasGLicense) refusal = "g_license_required";
            else if (d.Currency == "cc" && Tables.RankIndex(a.LicenseRank) < Tables.RankIndex(d.Rank)) refusal = "rank_required";
            else if (a.Contracts.Any(c => c.Def == d && (c.State == "active" || c.State == "completed"))) refusal = "already_active";
            else if (a.Contracts.Count(c => c.State == "active" || c.State == "completed") >= Tables.MaxActiveContracts) refusal = "max_active_contracts";
            else if (WeeklyAccepts(a, d.Key) >= d.WeeklyCap) refusal = "weekly_cap";
            else if (d.Currency == "mc" && a.Mc < d.Fee) refusal = "insufficient_mc";
            else if (d.Currency == "cc" && a.CcDust < d.Fee) refusal = "insufficient_cc";
            if (refusal != null)
            {
                return new Reply(422, new
                {
                    ok = false,
                    reason_code = refusal,
                    need_rank = refusal == "rank_required" ? d.Rank : null,
                    balance_dust = a.CcDust,
                    new_balance_dust = a.CcDust,
                    new_mc_balance = a.Mc,
                    fee_currency = d?.Currency,
                });
            }

            string sig = null;
            if (d.Currency == "cc" && d.Fee > 0) a.DebitCc("accept_fee:" + d.Key, d.Fee, out sig);
            if (d.Currency == "mc")
            {
                a.Mc -= d.Fee;
                a.McSpent += d.Fee;
            }
            var pc = new PlayerContract
            {
                Id = Store.NextContractId++,
                Def = d,
                State = "active",
                Tax = d.Currency == "cc" ? Tables.TaxOn(d.Payout) : 0,
                AcceptedAt = Ids.NowIso(),
            };
            // Samples already in the wallet's stock complete a sample contract on the spot.
            bool auto = d.Kind == "sample" && a.SampleCount(d.Target) >= d.Count;
            if (auto)
            {
                pc.State = "completed";
                pc.CompletedAt = pc.AcceptedAt;
            }
            a.Contracts.Add(pc);
            return new Reply(200, new
            {
                ok = true,
                reason_code = (string)null,
                contract_id = pc.Id,
                reserved_gross_dust = d.Currency == "cc" ? d.Payout + pc.Tax : 0,
                reserved_tax_dust = pc.Tax,
                accept_fee_dust = d.Fee,
                payout_dust = d.Payout,
                new_balance_dust = a.CcDust,
                need_rank = (string)null,
                balance_dust = a.CcDust,
                committed_today = 0L,
                daily_cap = Tables.CcDailyCapDust,
                tx_signature = sig,
                explorer_url = Ids.Explorer(sig),
                on_chain_pending = false,
                reconciliation_queued = false,
                refunded_dust = 0L,
                state = pc.State,
                auto_completed = auto,
                fee_currency = d.Currency,
                new_mc_balance = a.Mc,
            });
        }

        // Pays a finished contract: kills counted from submitted runs, or the samples (used up here).
        static Reply TurnInContract(Account a, JsonObject b)
        {
            long id = Long(b, "contract_id", 0);
            var pc = a.Contracts.FirstOrDefault(c => c.Id == id);
            if (pc == null || (pc.State != "active" && pc.State != "completed"))
                return new Reply(422, new { ok = false, reason_code = "contract_not_found", contract_id = id });
            ContractDef d = pc.Def;
            bool met = pc.State == "completed"
                || (d.Kind == "kill_count" ? pc.Progress >= d.Count : a.SampleCount(d.Target) >= d.Count);
            if (!met) return new Reply(422, new { ok = false, reason_code = "not_completed", contract_id = id, contract_key = d.Key });

            if (d.Kind == "sample") a.Samples[d.Target] = Math.Max(0, a.SampleCount(d.Target) - d.Count);
            string sig = null;
            if (d.Currency == "mc")
            {
                a.Mc += d.Payout;
                a.McEarned += d.Payout;
                a.McCreditedToday += d.Payout;
            }
            else a.CreditCc("contract_payout:" + d.Key, d.Payout, out sig);
            pc.State = "turned_in";
            pc.CompletedAt ??= Ids.NowIso();
            pc.TurnedInAt = Ids.NowIso();
            bool mc = d.Currency == "mc";
            return new Reply(200, new
            {
                ok = true,
                reason_code = (string)null,
                contract_id = pc.Id,
                contract_key = d.Key,
                payout_dust = d.Payout,
                tax_dust = pc.Tax,
                tx_signature = sig,
                explorer_url = Ids.Explorer(sig),
                on_chain_pending = false,
                reconciliation_queued = false,
                payout_outcome = "paid",
                refund_dust = 0L,
                attempted_payout_dust = d.Payout,
                cap_dust = Tables.CcDailyCapDust,
                credited_today_dust = a.CcCreditedTodayDust,
                reward_currency = d.Currency,
                new_mc_balance = a.Mc,
                mc_direct = mc ? d.Payout : 0,
                mc_kept = mc ? d.Payout : 0,
                mc_vault_added = 0L,
            });
        }

        // The accept fee is not returned; the guild's reservation for the payout is released.
        static Reply AbandonContract(Account a, JsonObject b)
        {
            long id = Long(b, "contract_id", 0);
            var pc = a.Contracts.FirstOrDefault(c => c.Id == id);
            if (pc == null) return new Reply(422, new { ok = false, reason_code = "contract_not_found", contract_id = id });
            if (pc.State != "active" && pc.State != "completed") return new Reply(422, new { ok = false, reason_code = "not_active", contract_id = id });
            bool completed = pc.State == "completed";
            long reserved = pc.Def.Currency == "cc" ? pc.Def.Payout + pc.Tax : 0;
            pc.State = "abandoned";
            return new Reply(200, new
            {
                ok = true,
                reason_code = (string)null,
                contract_id = id,
                abandon_kind = completed ? "completed_forfeit" : "active_refund",
                refunded_dust = completed ? 0 : reserved,
                forfeited_dust = completed ? reserved : (pc.Def.Currency == "cc" ? pc.Def.Fee : 0),
            });
        }

        // On the player's death every active contract is lost, except the tutorial's (the tour finishes it).
        static Reply ForfeitActiveContracts(Account a, JsonObject b)
        {
            var lost = a.Contracts.Where(c => c.State == "active" && !c.Def.Tutorial).ToList();
            long total = 0;
            foreach (var pc in lost)
            {
                pc.State = "forfeited";
                if (pc.Def.Currency == "cc") total += pc.Def.Payout + pc.Tax;
            }
            return new Reply(200, new { ok = true, forfeited_count = lost.Count, total_forfeited_dust = total });
        }

        // ---- helpers ----

        // A repeated reference_id gets the first answer again, marked idempotent.
        static Reply Once(Account a, string fn, JsonObject b, Func<Reply> run)
        {
            string rid = Str(b, "reference_id");
            if (string.IsNullOrEmpty(rid)) return run();
            string key = fn + ":" + rid;
            if (a.Replies.TryGetValue(key, out var done))
            {
                var node = (JsonObject)JsonNode.Parse((string)done.Body);
                node["idempotent"] = true;
                return new Reply(done.Status, node.ToJsonString());
            }
            Reply r = run();
            var kept = new Reply(r.Status, r.Body as string ?? JsonSerializer.Serialize(r.Body));
            a.Replies[key] = kept;
            return kept;
        }

        // Calls stamped with a reset generation the wallet no longer has are refused.
        static Reply StaleGeneration(Account a, JsonObject b)
        {
            if (b["reset_generation"] == null || Long(b, "reset_generation", 0) == a.ResetGeneration) return null;
            return new Reply(409, new { ok = false, reason_code = "reset_generation_mismatch", reset_generation = a.ResetGeneration });
        }

        static int WeeklyAccepts(Account a, string key)
        {
            string weekStart = Ids.Iso(Ids.WeekStart());
            return a.Contracts.Count(c => c.Def.Key == key && string.CompareOrdinal(c.AcceptedAt, weekStart) >= 0);
        }

        static int FreeResetsLeft(Account a) => Math.Max(0, Tables.StatGemFreeResets - a.StatResets);

        static long NextResetCost(Account a) => a.StatResets < Tables.StatGemFreeResets ? 0 : Tables.StatGemCostMc;

        static long CcRemaining(Account a) => Math.Max(0, Tables.CcDailyCapDust - a.CcCreditedTodayDust);

        static float Cc(long dust) => (float)(dust / (double)Tables.Dust);

        public static string Str(JsonObject b, string k)
        {
            if (b?[k] is not JsonValue v) return null;
            return v.TryGetValue(out string s) ? s : v.ToJsonString();
        }

        static long Long(JsonObject b, string k, long def)
        {
            if (b?[k] is not JsonValue v) return def;
            if (v.TryGetValue(out long l)) return l;
            if (v.TryGetValue(out double d)) return (long)d;
            if (v.TryGetValue(out string s) && long.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out l)) return l;
            return def;
        }

        static int Int(JsonObject b, string k, int def) => (int)Long(b, k, def);

        static double Double(JsonObject b, string k, double def)
        {
            if (b?[k] is not JsonValue v) return def;
            if (v.TryGetValue(out double d)) return d;
            if (v.TryGetValue(out string s) && double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out d)) return d;
            return def;
        }

        static bool Bool(JsonObject b, string k, bool def)
        {
            if (b?[k] is not JsonValue v) return def;
            if (v.TryGetValue(out bool x)) return x;
            if (v.TryGetValue(out double d)) return d != 0;
            if (v.TryGetValue(out string s) && bool.TryParse(s, out x)) return x;
            return def;
        }
    }
}
