using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Game.Shell.Backend;               // CrashReporter — last-server-call breadcrumb
using Game.View.Audio;                  // NetworkIndicator — drives the top-right LED
using UnityEngine;
using UnityEngine.Networking;

/// <summary>
/// Client for Supabase Edge Functions.
/// Calls auth-verify and submit-extract via HTTPS POST.
/// </summary>
public static class SupabaseClient
{
    // Every request carries this header so the server's version gate can block
    // stale clients before any state is touched. Value == Application.version,
    // already the single source for build-script settings + the update URL.
    private const string ClientVersionHeader = "x-client-version";

    private const string FunctionsBaseUrl = "https://your-project.supabase.example/functions/v1/";
    private const string AnonKey = "<SUPABASE_ANON_KEY>";

    // Global Phantom-session JWT. Set from WalletManager.SetAuthToken() after
    // a successful auth-verify round trip. Sent as Authorization: Bearer for
    // every subsequent function call.
    static string authToken;
    public static void SetAuthToken(string token) { authToken = token; }
    public static bool HasAuthToken => !string.IsNullOrEmpty(authToken);

    // ---- Session superseded ------------------------------------------------
    // A wallet has at most ONE session (single-session rule): the auth-verify
    // endpoint invalidates every older jwt for the row before issuing a new
    // one. A 401 whose body carries reason_code "session_superseded" (set by
    // verify-progression-jwt / verify-user-jwt on the server) is therefore NOT
    // an expired-token event — it means another login/device happened while
    // this session was live. The correct response is to stop silently
    // retrying, drop the stale token, and hand off to whoever owns
    // re-authentication. Contract:
    // docs/design_notes/2026-08-21-v2-stabilization-implementation-review.md
    // (single-session pointer).
    public static event Action OnSessionSuperseded;

    /// <summary>
    /// A plain substring match on the compact form of the key and value. A body written with spaces
    /// around the colon would not match and would be treated as an ordinary expiry.
    /// </summary>
    static bool IsSessionSupersededResponse(string body)
    {
        if (string.IsNullOrEmpty(body)) return false;
        return body.IndexOf("\"reason_code\":\"session_superseded\"", StringComparison.Ordinal) >= 0;
    }

    // Called from every authed call site's 401 branch. Returns true when the
    // normal re-auth retry should run (a genuine token expiry); returns false
    // when the 401 is a supersede, in which case this clears the stale token
    // and raises OnSessionSuperseded once so exactly one handler reacts.
    static bool Handle401IfSuperseded(SupabaseClient.EdgeFunctionResponse result)
    {
        // Non-401 results return true, which lets callers invoke this unconditionally. Every call
        // site shown here already checks for 401 first.
        if (result.statusCode != 401) return true;          // caller keeps its own path
        if (!IsSessionSupersededResponse(result.body)) return true;
        // The token is cleared before handlers run, so a handler that re-authenticates sets a
        // fresh token that is not then overwritten. It also stops later calls from reusing the
        // superseded JWT.
        authToken = null;
        // A throwing handler is swallowed, so this still returns false and the caller abandons its
        // retry. Handlers subscribed to the event still run in order until one throws.
        try { OnSessionSuperseded?.Invoke(); }
        catch (Exception) { /* a handler must never break the retry path */ }
        // False tells the caller to return its failure value immediately, without calling
        // AuthenticateAsync.
        return false;
    }
    // ---- auth-verify (JWT issuance) -------------------------------------
    // Mirror of the server's auth-verify response. `token` is the JWT;
    // `expires_at` is a UNIX timestamp (seconds) so the client can
    // refresh before expiry without waiting for a 401.
    [Serializable]
    public class AuthVerifyResponse
    {
        public string token;
        public long   expires_at;
    }

    [Serializable]
    private class AuthVerifyRequest
    {
        public string wallet;
        public string signature;
        public string message;
    }

    /// <summary>
    /// Sign-in exchange. Sent without the session JWT because none exists yet. Returns null on any
    /// non-2xx status, empty body, bad JSON or missing token.
    /// </summary>
    public static async Task<AuthVerifyResponse> AuthVerifyAsync(string walletAddress, string signatureBase64, string message)
    {
        var json = JsonUtility.ToJson(new AuthVerifyRequest
        {
            wallet    = walletAddress,
            signature = signatureBase64,
            message   = message,
        });

        // First try with no token (fresh login path). If the server
        // somehow still returns 401, that's a real auth failure — bail.
        var raw = await CallEdgeFunctionAsync("auth-verify", json, useAuth: false);
        // CallEdgeFunctionAsync folds every non-2xx status, a 401 included, into null, so a
        // rejected signature and a network failure look the same here.
        if (string.IsNullOrEmpty(raw)) return null;

        try
        {
            var resp = JsonUtility.FromJson<AuthVerifyResponse>(raw);
            // A 2xx without a token is treated as failure, so callers never store an empty JWT.
            if (resp == null || string.IsNullOrEmpty(resp.token)) return null;
            return resp;
        }
        catch (Exception) { return null; }
    }

    // ---- get-progression --------------------------------------------------
    // Mirror of the server's PlayerProgressionSnapshot. We never write back —
    // these fields are display-only.
    [Serializable]
    public class ProgressionResult
    {
        public string wallet_address;
        public long total_cores_earned;
        public float total_ccore_paid;
        public float total_ccore_spent;
        public int credited_level;
        public int highest_checkpoint_wave;
        public bool flagged;
        public int flag_count;
        public bool banned;
        // Permanent stat investments. Authoritative server-side; never
        // write from client.
        // All default to 0 if the DB rejects the column reads.
        public int permanent_str;
        public int permanent_vit;
        public int permanent_spd;
        public int permanent_dex;
        public int permanent_int;
        public int permanent_per;
        public int permanent_def;
        public int permanent_eva;
        public int permanent_favor;
        public int unspent_points;
        // MC (Matrix Codes) — soft currency. DISPLAY-ONLY on
        // the client. Never written back. The client must NOT compute or
        // predict MC mutations.
        // All default to 0 if the DB rejects the column reads.
        public long total_mc_balance;
        public long total_mc_earned;
        public long total_mc_spent;
        public long total_mc_converted;
        // MC pending-credit system. DISPLAY-ONLY.
        // Server-authoritative — the client NEVER predicts pending. The
        // local <see cref="Player.mcPendingBalance"/> mirror is overwritten
        // from this field at every hydrate, never added to.
        public long mc_pending_balance;
        public long mc_credited_today;
        public string mc_credited_today_date;
        public string mc_last_release_at;
        // CC daily-credit accounting. DISPLAY-ONLY
        // (canonical on the edge function side). The credited_today
        // counter mirrors mc_credited_today but for CC, denominated
        // in u128 dust.
        public long cc_credited_today_dust;
        public string cc_credited_today_date;
        public long cc_daily_cap_dust;
        // Server inventory snapshot. Read-only on the client.
        public InventoryEntry[] inventory;
        // Server-driven only; client
        // state never authors credits.
        public int  stat_gem_free_resets_remaining;
        public long stat_gem_next_cost_mc;

        // Per-track stat-XP totals + per-track derived ranks.
        // Server-authoritative; client doesn't compute these.
        public long stat_xp_str;
        public long stat_xp_vit;
        public long stat_xp_spd;
        public long stat_xp_dex;
        public long stat_xp_int;
        public long stat_xp_per;
        public long stat_xp_def;
        public long stat_xp_eva;
        public long stat_xp_favor;
        public int stat_xp_level_str;
        public int stat_xp_level_vit;
        public int stat_xp_level_spd;
        public int stat_xp_level_dex;
        public int stat_xp_level_int;
        public int stat_xp_level_per;
        public int stat_xp_level_def;
        public int stat_xp_level_eva;
        public int stat_xp_level_favor;

        // 2026-05-14 Pet Combat Slot luck affixes — server-side
        // filtered string (null if slot empty). Kept as a string
        // only for display.
        public string pet_slot_item;
        public string[] owned_skins;
        public bool proving_quest_complete;

        // 2026-05-15 G-License mint licence — server-authoritative
        // "is this wallet eligible to mint?" flag.
        public bool has_g_license;
        public string license_rank;   // 2026-05-23: g_licenses.license_rank ∈ {G-G..G+S} or null
        public string equipped_skin;
        // Server-authoritative localStorage-replacement blob for the
        // saved run.
        public string run_save;
        // Per-wallet reset generation. Client stamps this onto
        // bridge calls to detect a mid-run reset (stale gen => mutation
        // refused + state refreshed). See RunLedger.ResetGeneration.
        public long reset_generation;

        // Pet-side XP. Server-authoritative; client never writes.
        public int  equipped_pet_level;
        public long equipped_pet_xp;

        // 2026-05-25: server-authoritative tutorial flag.
        public bool tutorial_done;
        // Server-authoritative marker that the tutorial potion claim
        // has been made.
        public bool tut_potion_claimed;
    }

    [Serializable]
    public class InventoryEntry
    {
        public string item;
        public string location;
        public int count;
    }

    public static async Task<ProgressionResult> GetProgressionAsync()
    {
        var result = await CallEdgeFunctionDetailedAsync("get-progression", "{}", useAuth: true);
        // Status 0 (no answer) and 502/503/504 get one jittered retry; any other status goes
        // straight on. The retry comes before the 401 branch, so a 401 on the second attempt still
        // triggers re-auth.
        if (result.statusCode == 0 || result.statusCode == 502 ||
            result.statusCode == 503 || result.statusCode == 504)
        {
            // Waits a random 350–899 ms before the single retry, so a fleet of clients does not
            // hit a recovering gateway at the same moment.
            await Task.Delay(UnityEngine.Random.Range(350, 900));
            result = await CallEdgeFunctionDetailedAsync("get-progression", "{}", useAuth: true);
        }
        if (result.statusCode == 401)
        {
            // A superseded session returns null immediately, with no re-auth prompt, which leaves
            // re-authentication to the OnSessionSuperseded handler.
            if (!Handle401IfSuperseded(result)) return null;
            if (WalletManager.Instance != null)
            {
                var reauth = await WalletManager.Instance.AuthenticateAsync();
                if (reauth)
                    result = await CallEdgeFunctionDetailedAsync("get-progression", "{}", useAuth: true);
            }
        }
        if (result.statusCode != 200 || string.IsNullOrEmpty(result.body))
            return null;
        try
        {
            var parsed = JsonUtility.FromJson<ProgressionResult>(result.body);
            // A 200 whose body has no wallet_address is treated as a failed read. This guards
            // against an error payload parsing into an all-default snapshot.
            if (parsed == null || string.IsNullOrEmpty(parsed.wallet_address)) return null;
            return parsed;
        }
        catch (Exception) { return null; }
    }

    // ---- game-config ------------------------------------------------------
    // Public (no JWT) key/value config. String values are pulled out of the
    // "values" object; client_rpc_url is persisted to PlayerPrefs.
    public static async Task<Dictionary<string, string>> GetGameConfigAsync()
    {
        var result = await CallEdgeFunctionDetailedAsync("game-config", "{}", useAuth: false);
        if (result.statusCode != 200 || string.IsNullOrEmpty(result.body))
            return null;
        try
        {
            var values = new Dictionary<string, string>();
            // The "values" object is scanned by hand because JsonUtility cannot deserialize into a
            // Dictionary. Only string-valued entries are captured; numbers, booleans and nested
            // values are skipped by the regex.
            int keyIdx = result.body.IndexOf("\"values\"");
            // A 200 body with no "values" key returns an empty dictionary, not null. Callers
            // should read null as a failed fetch and empty as no config.
            if (keyIdx < 0) return values;
            int open = result.body.IndexOf('{', keyIdx);
            int close = FindMatchingBrace(result.body, open);
            // Also rejects the case where no '{' follows the key (open = -1), because
            // FindMatchingBrace returns -1 for it.
            if (open < 0 || close <= open) return values;
            string inner = result.body.Substring(open + 1, close - open - 1);
            // Group 1 is the key, with no quotes or backslashes allowed. Group 2 is the value,
            // allowing backslash escapes. Example: "a":"x\"y" yields key a and value x"y.
            var pair = new Regex("\"([^\"\\\\]+)\"\\s*:\\s*\"((?:[^\"\\\\]|\\\\.)*)\"");
            foreach (Match m in pair.Matches(inner))
            {
                string key = m.Groups[1].Value;
                string value = m.Groups[2].Value.Replace("\\\"", "\"").Replace("\\\\", "\\");
                // If a key repeats, the last occurrence wins.
                values[key] = value;
            }
            if (values.TryGetValue("client_rpc_url", out var rpcUrl) && !string.IsNullOrEmpty(rpcUrl))
            {
                // Only a non-empty client_rpc_url overwrites the stored value, so a missing or
                // blank entry keeps the last persisted URL.
                PlayerPrefs.SetString("client_rpc_url", rpcUrl);
                PlayerPrefs.Save();
            }
            return values;
        }
        catch (Exception) { return null; }
    }

    // Index of the '}' that closes the '{' at openIdx, skipping braces
    // inside JSON strings. -1 when openIdx isn't a '{' or it never closes.
    static int FindMatchingBrace(string s, int openIdx)
    {
        // Returns -1 when openIdx is not a '{', which covers IndexOf having returned -1.
        if (openIdx < 0 || openIdx >= s.Length || s[openIdx] != '{') return -1;
        int depth = 0;
        bool inString = false;
        for (int i = openIdx; i < s.Length; i++)
        {
            char c = s[i];
            if (inString)
            {
                // Skips the escaped character, so \" inside a string does not end it and a brace
                // after a backslash is not counted.
                if (c == '\\' && i + 1 < s.Length) i++;
                else if (c == '"') inString = false;
            }
            else if (c == '"') inString = true;
            else if (c == '{') depth++;
            else if (c == '}')
            {
                depth--;
                if (depth == 0) return i;
            }
        }
        return -1;
    }

    // ---- get-run-history --------------------------------------------------
    // Reverse-direction read --- recent run-history rows + flat-shape
    // pending MC->CC conversions for THIS wallet. MC mutations are
    // server-authoritative with no optimistic concurrency, so this surface is
    // strictly read-only; the modal that consumes it MUST NOT push state into
    // RunLedger. Each row mirrors a single public.run_reports outcome.
    [Serializable]
    public class RunHistoryRow
    {
        public string run_id;
        public int    wave_reached;
        public int    cores_claimed;
        public int    cores_awarded;
        public int    total_kills;
        public bool   extracted;
        public string validation_status; // paid | partial | failed | pending | hidden
        public string rejection_reason;
        public string utc_end_time;
        public string utc_submit_time;
        public float  client_run_seconds;
    }

    [Serializable]
    public class ConversionRow
    {
        public string id;
        public long   mc_amount;
        public float  cc_amount;
        public int    rate_used;
        public string status;            // confirmed | failed | pending | pending_reconciliation
        public string tx_signature;
        public string utc_time;          // last_retry_utc ?? attempt_utc
    }

    [Serializable]
    public class RunHistoryResponse
    {
        public string         wallet_address;
        public RunHistoryRow[] runs;
        public ConversionRow[] conversions;
    }

    public static async Task<RunHistoryResponse> GetRunHistoryAsync()
    {
        var result = await CallEdgeFunctionDetailedAsync("get-run-history", "{}", useAuth: true);
        if (result.statusCode == 0 || result.statusCode == 502 ||
            result.statusCode == 503 || result.statusCode == 504)
        {
            await Task.Delay(UnityEngine.Random.Range(350, 900));
            result = await CallEdgeFunctionDetailedAsync("get-run-history", "{}", useAuth: true);
        }
        if (result.statusCode == 401)
        {
            if (!Handle401IfSuperseded(result)) return null;
            if (WalletManager.Instance != null)
            {
                var reauth = await WalletManager.Instance.AuthenticateAsync();
                if (reauth)
                    result = await CallEdgeFunctionDetailedAsync("get-run-history", "{}", useAuth: true);
            }
        }
        if (result.statusCode != 200 || string.IsNullOrEmpty(result.body))
            return null;
        try
        {
            var parsed = JsonUtility.FromJson<RunHistoryResponse>(result.body);
            if (parsed == null) return null;
            // Missing arrays are replaced with empty ones, so consumers can iterate without null
            // checks. A null parse still returns null.
            if (parsed.runs == null) parsed.runs = Array.Empty<RunHistoryRow>();
            if (parsed.conversions == null) parsed.conversions = Array.Empty<ConversionRow>();
            return parsed;
        }
        catch (Exception) { return null; }
    }

    // ---- get-payouts ------------------------------------------------------
    // Record-keeper read for the >>RES>> PROTOCOL payouts
    // panel. Returns the most-recent payout_attempts rows for the JWT-resolved
    // wallet, newest-first, max 50. Record-keeper shape: failed entries
    // surface with reason text rather than zeroed amounts.
    [Serializable]
    public class PayoutRow
    {
        public string id;
        public string run_id;
        public int    wave_reached;
        public float  ccore_amount;
        public string status;          // pending | confirmed | pending_reconciliation | failed
        public string security_mode;
        public string tx_signature;
        public string created_at;
        public string processed_at;
        public string failure_reason;
        public string explorer_url;
    }

    [Serializable]
    public class PayoutsResponse
    {
        public string      wallet_address;
        public PayoutRow[] payouts;
    }

    public static async Task<PayoutsResponse> GetPayoutsAsync()
    {
        var result = await CallEdgeFunctionDetailedAsync("get-payouts", "{}", useAuth: true);
        // There is no transient retry here, unlike get-progression and get-run-history. A network
        // failure or 5xx returns null on the first attempt.
        if (result.statusCode == 401)
        {
            if (!Handle401IfSuperseded(result)) return null;
            if (WalletManager.Instance != null)
            {
                var reauth = await WalletManager.Instance.AuthenticateAsync();
                if (reauth)
                    result = await CallEdgeFunctionDetailedAsync("get-payouts", "{}", useAuth: true);
            }
        }
        if (result.statusCode != 200 || string.IsNullOrEmpty(result.body))
            return null;
        try
        {
            var parsed = JsonUtility.FromJson<PayoutsResponse>(result.body);
            if (parsed == null) return null;
            // A missing payouts array becomes empty, so a 200 with no rows differs from a failed
            // call (null).
            if (parsed.payouts == null) parsed.payouts = Array.Empty<PayoutRow>();
            return parsed;
        }
        catch (Exception) { return null; }
    }

    // ---- ScoreInsuranceModal: run-start + submit-extract ------------------------
    // Run-start issues the per-run row + seed_commitment. Modal
    // awaits the response before committing the Ashveil swap. Submit-extract
    // then carries the run_id in its body and the server enforces three-way
    // run_id match + commitment match + use_status='issued' before flipping
    // the row to 'used'.
    [Serializable]
    public class RunStartResult
    {
        public bool   ok;
        public string run_id;
        public string run_seed_hex;
        public string reason_code;
    }

    // Client-side mirror of the submit-extract response. Keep wire fields
    // in sync with the edge function's SubmitExtractResult type.
    [Serializable]
    public class SubmitExtractResult
    {
        public string status;           // 'paid' | 'partial' | 'failed' | 'pending' | 'hidden'
        public int    cores_awarded;
        public float  ccore_amount;
        public string reason_code;
        public string[] flags;

        // Server always returns these fields; older edge function
        // revisions (pre-15.3c deploy) don't include them — JsonUtility leaves
        // them at default so consumers must null-check before branching.
        public string run_id;
        public string security_mode;     // 'strict_sign'
        public string payout_status;     // 'confirmed' | 'pending_reconciliation' | 'failed' | 'skipped'
        public string tx_signature;
        public string explorer_url;
        public string payout_error;

        // MC fields. Server computes the MC split;
        // these are the canonical numbers the client splashes on a
        // 'paid' or 'partial' response.
        // Server gating: pending=0 ⇒ direct>0; pending>0 ⇒ direct=0.
        public long mc_direct;
        public long mc_pending;
        // 2026-05-10: when cap is reached the un-collected
        // band is silently discarded server-side. Field kept in JSON for
        // forward-compatibility (older clients tolerate it as 0).
        public long mc_penalty_kept;
        public long mc_to_treasury;
        public long mc_total_kept;
        // Authoritative vault size after the wallet-level FIFO release
        // (edge function submit-extract).
        public long mc_pending_balance_after;
        public long daily_cap;
        public long vault_cap;
        public long credited_today;
    }

    public static async Task<RunStartResult> RunStartAsync(string runId)
    {
        // An empty run id returns null without a request, so a null result can mean either bad
        // input or a failed call.
        if (string.IsNullOrEmpty(runId)) return null;

        // The JSON is built by hand and the run id is escaped. EscapeJson would throw on null,
        // which the guard above prevents.
        string json = "{\"run_id\":\"" + EscapeJson(runId) + "\"}";
        var result = await CallEdgeFunctionDetailedAsync("run-start", json, useAuth: true);
        if (result.statusCode == 401)
        {
            if (!Handle401IfSuperseded(result)) return null;
            if (WalletManager.Instance != null)
            {
                var reauth = await WalletManager.Instance.AuthenticateAsync();
                if (reauth)
                    result = await CallEdgeFunctionDetailedAsync("run-start", json, useAuth: true);
            }
        }

        if (result.statusCode != 200 || string.IsNullOrEmpty(result.body)) return null;

        // Parsed on 200 only. A 200 with ok=false is handed back as is, so callers must check ok
        // and reason_code.
        try { return JsonUtility.FromJson<RunStartResult>(result.body); }
        catch (Exception) { return null; }
    }

    // submitJson carries the full payload, including optional run_id +
    // client_seed_reveal. Caller builds the
    // JSON; this stays a thin transport wrapper.
    public static async Task<SubmitExtractResult> SubmitExtractAsync(string submitJson)
    {
        // No transient retry on this mutating call. A dropped connection returns null even if the
        // server processed the submission.
        var result = await CallEdgeFunctionDetailedAsync("submit-extract", submitJson, useAuth: true);
        if (result.statusCode == 401)
        {
            if (!Handle401IfSuperseded(result)) return null;
            if (WalletManager.Instance != null)
            {
                var reauth = await WalletManager.Instance.AuthenticateAsync();
                if (reauth)
                    result = await CallEdgeFunctionDetailedAsync("submit-extract", submitJson, useAuth: true);
            }
        }

        // Accept both 200 (success) and 422 (validation failure) — body parsing
        // covers both paths.
        if (result.statusCode != 200 && result.statusCode != 422) return null;
        if (string.IsNullOrEmpty(result.body)) return null;

        try
        {
            var parsed = JsonUtility.FromJson<SubmitExtractResult>(result.body);
            // Requires a non-empty status, so an unrelated JSON body does not pass as a result
            // with default fields.
            if (string.IsNullOrEmpty(parsed?.status)) return null;
            return parsed;
        }
        catch (Exception) { return null; }
    }

    // ---- convert-mc-to-cc -----------------------------
    // Client POSTs mc_amount + reference_id. Server returns tx signature
    // on success, or a reason code on failure. Client decides the UI.
    public static async Task<ConvertMcResult> ConvertMcToCcAsync(long mcAmount, string referenceId)
    {
        // A long concatenates in invariant form with no separators, so the amount goes over the
        // wire as a plain JSON integer.
        string json = "{\"mc_amount\":" + mcAmount + ",\"reference_id\":\"" + EscapeJson(referenceId) + "\"}";
        var result = await CallEdgeFunctionDetailedAsync("convert-mc-to-cc", json, useAuth: true);
        if (result.statusCode == 401)
        {
            if (!Handle401IfSuperseded(result)) return null;
            if (WalletManager.Instance != null)
            {
                var reauth = await WalletManager.Instance.AuthenticateAsync();
                if (reauth)
                    result = await CallEdgeFunctionDetailedAsync("convert-mc-to-cc", json, useAuth: true);
            }
        }
        // Server returns 200 for ok, AND 422 / 429 / 502 for known failure
        // shapes — all of those have a reason_code body. Parse regardless
        // of status; the switch on body's reason_code drives UI copy.
        if (string.IsNullOrEmpty(result.body)) return null;
        try { return JsonUtility.FromJson<ConvertMcResult>(result.body); }
        catch (Exception) { return null; }
    }

    [Serializable]
    public class ConvertMcResult
    {
        public bool ok;
        public bool idempotent;
        public long mc_debited;
        public long mc_tax;
        public long mc_to_convert;
        public float cc_amount;
        public string tx_signature;
        public string explorer_url;
        public string reason_code;
        public long new_mc_balance;
        public long cc_credited_today_dust;
        public long cc_daily_cap_dust;
        public long cc_remaining_today_dust;
    }

    // ---- reset-stats -------------------------------
    // 2026-07-26: reset is now CC-PRIMARY —
    // 1 CC + 10% treasury tax for free resets 1-3, 2 CC for every paid
    // reset. The 2026-07-06 MC-primary pivot is reverted. Wire shape
    // unchanged: new_mc_balance is now explicitly UNCHANGED on the
    // server (CC does not live in the MC field). Server:
    // supabase/functions/reset-stats/index.ts; invariant:
    // `supabase/functions/_shared/economy.ts::STAT_GEM_RESET_CC_REVERSAL`.
    [Serializable]
    public class ResetStatsResult
    {
        public bool ok;
        public bool idempotent;
        public int  permanent_str;
        public int  permanent_vit;
        public int  permanent_spd;
        public int  permanent_dex;
        public int  permanent_int;
        public int  permanent_per;
        public int  permanent_def;
        public int  permanent_eva;
        public int  permanent_favor;
        public int  unspent_points;
        public long new_mc_balance;
        public string reset_at;
        public int  reset_number;
        public int  free_resets_remaining;
        public long next_cost_mc;            // Kept for legacy clients; pre-CC replies populated this with next cost.
        public int  retry_after_seconds;
        public string reason_code;
    }

    public static async Task<ResetStatsResult> ResetStatsAsync(string referenceId = null)
    {
        // Without a reference id the body is "{}", so a repeat call carries no idempotency key for
        // the server to replay.
        string json = string.IsNullOrEmpty(referenceId)
            ? "{}"
            : "{\"reference_id\":\"" + EscapeJson(referenceId) + "\"}";
        var result = await CallEdgeFunctionDetailedAsync("reset-stats", json, useAuth: true);
        if (result.statusCode == 401)
        {
            if (!Handle401IfSuperseded(result)) return null;
            if (WalletManager.Instance != null)
            {
                var reauth = await WalletManager.Instance.AuthenticateAsync();
                if (reauth)
                    result = await CallEdgeFunctionDetailedAsync("reset-stats", json, useAuth: true);
            }
        }
        // Any status with a body is parsed, so a failed reset shows up as ok=false plus
        // reason_code or retry_after_seconds, not as null.
        if (string.IsNullOrEmpty(result.body)) return null;
        try { return JsonUtility.FromJson<ResetStatsResult>(result.body); }
        catch (Exception) { return null; }
    }

    // Spend permanent stat points. Stat Assignment Modal only. Server:
    // supabase/functions/spend-stat-points/index.ts. Field defaults
    // are `0` / `false` for missing keys (JsonUtility tolerance).
    [Serializable]
    public class SpendStatPointsResult
    {
        public bool ok;
        public SpendStatPointsStats permanent_stats;
        public string[] flags;
        public string error;
        public string reason_code;
    }

    [Serializable]
    public class SpendStatPointsStats
    {
        public int str, vit, spd, dex, @int, per, def, eva, favor;
        public int unspent;
    }

    public static async Task<SpendStatPointsResult> SpendStatPointsAsync(int str, int vit, int spd, int dex, int intVal, int per, int def, int eva, int favor, int unspent, string referenceId)
    {
        // Sends the complete target allocation, not a delta. The int key is written literally to
        // match the @int field.
        string json = "{\"reference_id\":\"" + EscapeJson(referenceId) + "\",\"permanent_stats\":{" +
            "\"str\":" + str + ",\"vit\":" + vit + ",\"spd\":" + spd + ",\"dex\":" + dex +
            ",\"int\":" + intVal + ",\"per\":" + per + ",\"def\":" + def + ",\"eva\":" + eva +
            ",\"favor\":" + favor + ",\"unspent\":" + unspent + "}}";
        var result = await CallEdgeFunctionDetailedAsync("spend-stat-points", json, useAuth: true);
        if (result.statusCode == 401)
        {
            if (!Handle401IfSuperseded(result)) return null;
            if (WalletManager.Instance != null)
            {
                var reauth = await WalletManager.Instance.AuthenticateAsync();
                if (reauth)
                    result = await CallEdgeFunctionDetailedAsync("spend-stat-points", json, useAuth: true);
            }
        }
        if (string.IsNullOrEmpty(result.body)) return null;
        try { return JsonUtility.FromJson<SpendStatPointsResult>(result.body); }
        catch (Exception) { return null; }
    }

    // Mirror server-side SpendMcResult. Server returns 200 for `ok`
    // AND for known failure shapes (422 / 429 / 502) — this struct's
    // body parsing handles all 4 status codes without branching.
    [Serializable]
    public class SpendMcResult
    {
        public bool   ok;
        public string item_type;
        public long   mc_debited;
        public long   new_mc_balance;
        public string reason_code;
        // Stamped CLIENT-side (not from the wire) when the debit came from
        // the free-claim allowance. Regular paid purchases leave it false.
        public bool   free_claim;
    }

    /// <summary>
    /// Atomic spend_mc RPC. Idempotency
    /// continues server-side via the MC in-memory replay registry.
    /// </summary>
    public static async Task<SpendMcResult> SpendMcAsync(string itemType, string referenceId = null)
    {
        // reference_id is left out entirely when empty, not sent as an empty string.
        string json = "{\"item_type\":\"" + EscapeJson(itemType) + "\"" +
            (string.IsNullOrEmpty(referenceId) ? "" : ",\"reference_id\":\"" + EscapeJson(referenceId) + "\"") +
            "}";
        var result = await CallEdgeFunctionDetailedAsync("spend-mc", json, useAuth: true);
        if (result.statusCode == 401)
        {
            if (!Handle401IfSuperseded(result)) return null;
            if (WalletManager.Instance != null)
            {
                var reauth = await WalletManager.Instance.AuthenticateAsync();
                if (reauth)
                    result = await CallEdgeFunctionDetailedAsync("spend-mc", json, useAuth: true);
            }
        }
        // Server returns 200 for ok, AND 422 / 429 / 502 for known failure
        // shapes — all of those have a reason_code body. Parse regardless
        // of status; the switch on body's reason_code drives UI copy.
        if (string.IsNullOrEmpty(result.body)) return null;
        try { return JsonUtility.FromJson<SpendMcResult>(result.body); }
        catch (Exception) { return null; }
    }

    // Mirror server-side SpendCcResult. 200 for ok AND 422 / 429 /
    // 502 for known failure shapes — body parsing handles all four,
    // the switch on body's reason_code drives UI copy. Twin of
    // SpendMcResult above for the CC branch of the 2026-07-27
    // shop double-dispatcher.
    [Serializable]
    public class SpendCcResult
    {
        public bool   ok;
        public string item_type;
        public float  cc_debited;
        public string tx_signature;
        public string explorer_url;
        public string reason_code;
    }

    /// <summary>
    /// 2026-07-29 — atomic spend_cc RPC, the CC twin of
    /// <see cref="SpendMcAsync"/> for the shop double-dispatcher's
    /// CC branch. Same handle-401 / supersede discipline, same
    /// body-parse-regardless-of-status contract.
    /// </summary>
    public static async Task<SpendCcResult> SpendCcAsync(string itemType, string referenceId = null)
    {
        string json = "{\"item_type\":\"" + EscapeJson(itemType) + "\"" +
            (string.IsNullOrEmpty(referenceId) ? "" : ",\"reference_id\":\"" + EscapeJson(referenceId) + "\"") +
            "}";
        var result = await CallEdgeFunctionDetailedAsync("spend-cc", json, useAuth: true);
        if (result.statusCode == 401)
        {
            if (!Handle401IfSuperseded(result)) return null;
            if (WalletManager.Instance != null)
            {
                var reauth = await WalletManager.Instance.AuthenticateAsync();
                if (reauth)
                    result = await CallEdgeFunctionDetailedAsync("spend-cc", json, useAuth: true);
            }
        }
        if (string.IsNullOrEmpty(result.body)) return null;
        try { return JsonUtility.FromJson<SpendCcResult>(result.body); }
        catch (Exception) { return null; }
    }

    // ---- purchase-skin (2026-05-13 v3.2 — server-authoritative) ---
    // Mirror server-side PurchaseSkinResult. Skins ride a CC ledger
    // decrement against `players.total_ccore_spent`: the edge function
    // checks sufficiency, writes the equipped_skin row, and returns ok.
    // An on-chain failure doesn't roll back the purchase — the reply
    // carries ok=true + tx_signature=null so the local UI can show
    // "On chain pending" rather than gating the purchase on Solana
    // availability.
    [Serializable]
    public class PurchaseSkinResult
    {
        public bool ok;
        public bool idempotent;
        public string skin_id;
        public float cc_debited;
        public string tx_signature;
        public string explorer_url;
        public string reason_code;   // INSUFFICIENT_FUNDS | PPACK_REQUIRED_REMAINING | RATE_LIMITED | HIGH_RISK | UNKNOWN_SKIN | INVALID_SKIN_ID | ALREADY_EQUIPPED | SERVER_SIGN_FAILED | etc.
        public bool pending_reconciliation;
    }

    // A reference_id is required so retries replay instead of double-charging.
    public static async Task<PurchaseSkinResult> PurchaseSkinAsync(string skinId, string referenceId)
    {
        // Returns null before any request when no reference id is given, so a purchase never goes
        // out without an idempotency key.
        if (string.IsNullOrEmpty(referenceId)) return null;
        // skinId is passed to EscapeJson, which would throw on null.
        string json = "{\"skin_id\":\"" + EscapeJson(skinId) + "\",\"reference_id\":\"" + EscapeJson(referenceId) + "\"}";
        var result = await CallEdgeFunctionDetailedAsync("purchase-skin", json, useAuth: true);
        if (result.statusCode == 401)
        {
            if (!Handle401IfSuperseded(result)) return null;
            if (WalletManager.Instance != null)
            {
                var reauth = await WalletManager.Instance.AuthenticateAsync();
                if (reauth)
                    result = await CallEdgeFunctionDetailedAsync("purchase-skin", json, useAuth: true);
            }
        }
        // Like the other spend calls, the body is parsed whatever the status, so a business
        // failure is ok=false with reason_code.
        if (string.IsNullOrEmpty(result.body)) return null;
        try { return JsonUtility.FromJson<PurchaseSkinResult>(result.body); }
        catch (Exception) { return null; }
    }

    // Reset generation stamped onto mutating bridge calls; 0 when no
    // RunLedger is loaded.
    private static long ResetGen() =>
        RunLedger.Instance != null ? RunLedger.Instance.ResetGeneration : 0;

    // ---- equip-skin --------------------
    // Server-validated EquipSkin. The client sends skin_id only; the
    // edge function canonicalizes via classifyItem (CLIENT_KEY_TABLE)
    // and writes the canonical key in. UI sends the short name; DB
    // holds the contract's canonical key.
    //
    // Body: { "skin_id": "<short>" } — server NEVER trusts the client
    // row key. Mirrors spend-mc / convert-mc-to-cc bridge calls.
    public static async Task<bool> EquipSkinAsync(string skinId)
    {
        // The same body, with the same generation stamp, is reused for the post-reauth retry.
        var body = "{\"skin_id\":\"" + EscapeJson(skinId) + "\",\"reset_generation\":" + ResetGen() + "}";
        var result = await CallEdgeFunctionDetailedAsync("equip-skin", body, useAuth: true);
        if (result.statusCode == 401)
        {
            if (!Handle401IfSuperseded(result)) return false;
            if (WalletManager.Instance != null)
            {
                var reauth = await WalletManager.Instance.AuthenticateAsync();
                if (reauth) result = await CallEdgeFunctionDetailedAsync("equip-skin", body, useAuth: true);
            }
        }
        // Only HTTP 200 counts as success. Error bodies are dropped, so callers get no reason_code
        // from this call.
        return result.statusCode == 200;
    }

    // Per-wallet LLG-reward guard. 200 = paid or already-credited (idempotent replay);
    // everything else = the server refused, so the caller should retry later.
    [Serializable]
    public class ClaimGLicenseResult
    {
        public bool   ok;
        public string reason_code;
        public long   grant_dust;
        public bool   g_license;
        public string license_rank;
        public string tx_signature;
        public string explorer_url;
        public bool   on_chain_pending;
        public bool   retry_safe;
    }

    /// <summary>
    /// 2026-08-18 claim-g-license. Retry-safe: paid already means the
    /// status hydrate returns true, so this is safe to call every time.
    /// </summary>
    public static async Task<ClaimGLicenseResult> ClaimGLicenseAsync()
    {
        // Uses the shared re-auth path but without the transient retry.
        var raw = await CallWithReauthAsync("claim-g-license", "{}");
        if (string.IsNullOrEmpty(raw)) return null;
        try { return JsonUtility.FromJson<ClaimGLicenseResult>(raw); }
        catch (Exception) { return null; }
    }

    [Serializable]
    public class ClaimBossRewardsResult
    {
        public bool ok;
        public string reason_code;
        public string error;
        public string run_id;
        public BossPaidOutcome[] paid;
        public BossSkippedOutcome[] skipped;
        public BossFailedOutcome[] failed;
        public BossSummary summary;
    }

    // 2026-08-14 — POSTs to the claim-boss-rewards edge fn to
    // pay out pending boss-kill rewards for the given run. Returns null
    // on invalid input or transport failure (network/timeout); a 200 OK
    // with ok=false is a normal not-claimable outcome and is surfaced to
    // the caller as-is.
    public static async Task<ClaimBossRewardsResult> ClaimBossRewardsAsync(string runId, int[] waves)
    {
        // Null, empty or zero-length input returns null without a request. Callers cannot tell
        // this apart from a transport failure.
        if (string.IsNullOrEmpty(runId) || waves == null || waves.Length == 0) return null;
        var sb = new System.Text.StringBuilder();
        sb.Append("{\"run_id\":\"");
        sb.Append(EscapeJson(runId));
        sb.Append("\",\"waves\":[");
        for (int i = 0; i < waves.Length; i++)
        {
            if (i > 0) sb.Append(',');
            // Invariant culture keeps each wave a plain JSON integer in any locale.
            sb.Append(waves[i].ToString(System.Globalization.CultureInfo.InvariantCulture));
        }
        sb.Append("]}");
        var raw = await CallWithReauthAsync("claim-boss-rewards", sb.ToString());
        if (string.IsNullOrEmpty(raw)) return null;
        try { return JsonUtility.FromJson<ClaimBossRewardsResult>(raw); }
        catch (Exception) { return null; }
    }

    [Serializable]
    public class BossPaidOutcome { public int wave; public long amount_dust; public string tx_signature; }
    [Serializable]
    public class BossSkippedOutcome { public int wave; public string reason_code; }
    [Serializable]
    public class BossFailedOutcome { public int wave; public string error; public long payout_dust; }
    [Serializable]
    public class BossSummary { public int paid_count; public int skipped_count; public int failed_count; public long total_paid_dust; }

    // 2026-06-29 — move a card between inventory / stash / shop. The
    // server's atomic swap RPC enforces ownership both ways and caps a
    // bench item+slot at 200.
    public static async Task<bool> MoveItemAsync(string itemType, string from, string to, int count)
    {
        // count is sent unvalidated; zero or negative values are left for the server's RPC to
        // reject.
        var body = "{\"item_type\":\"" + EscapeJson(itemType) + "\",\"from\":\"" + EscapeJson(from) +
            "\",\"to\":\"" + EscapeJson(to) + "\",\"count\":" + count +
            ",\"reset_generation\":" + ResetGen() + "}";
        var result = await CallEdgeFunctionDetailedAsync("move-item", body, useAuth: true);
        if (result.statusCode == 401)
        {
            if (!Handle401IfSuperseded(result)) return false;
            if (WalletManager.Instance != null)
            {
                var reauth = await WalletManager.Instance.AuthenticateAsync();
                if (reauth) result = await CallEdgeFunctionDetailedAsync("move-item", body, useAuth: true);
            }
        }
        return result.statusCode == 200;
    }

    // Mirror the wallet-global tutorial-done flag server-side
    // (players.tutorial_done, 2026-08-28 columns). Local-hospital path only;
    // P2PHospitalTutorialPipeline owns the P2P equivalent. Best-effort —
    // the local PlayerPrefs flag stays authoritative either way.
    public static async Task<bool> SetTutorialDoneAsync()
    {
        // Stamps reset_generation so the server can refuse a write made under a stale reset.
        var body = "{\"reset_generation\":" + ResetGen() + "}";
        var result = await CallEdgeFunctionDetailedAsync("set-tutorial-done", body, useAuth: true);
        if (result.statusCode == 401)
        {
            if (!Handle401IfSuperseded(result)) return false;
            if (WalletManager.Instance != null)
            {
                var reauth = await WalletManager.Instance.AuthenticateAsync();
                if (reauth) result = await CallEdgeFunctionDetailedAsync("set-tutorial-done", body, useAuth: true);
            }
        }
        return result.statusCode == 200;
    }

    // 2026-06-27 — the backend is the run's home: serialize the local run
    // into players.run_save (save-run edge fn). Authenticated, best-effort.
    public static async Task<bool> SaveRunAsync(string runSaveJson)
    {
        // The save JSON is escaped and sent as a string field, not as a nested object. Example:
        // {"a":1} goes out as "{\"a\":1}". A null runSaveJson would throw in EscapeJson.
        var body = "{\"run_save\":\"" + EscapeJson(runSaveJson) + "\",\"reset_generation\":" + ResetGen() + "}";
        var result = await CallEdgeFunctionDetailedAsync("save-run", body, useAuth: true);
        if (result.statusCode == 401)
        {
            if (!Handle401IfSuperseded(result)) return false;
            if (WalletManager.Instance != null)
            {
                var reauth = await WalletManager.Instance.AuthenticateAsync();
                if (reauth) result = await CallEdgeFunctionDetailedAsync("save-run", body, useAuth: true);
            }
        }
        return result.statusCode == 200;
    }

    public static async Task<bool> ClearRunAsync()
    {
        // No reset_generation is sent here, unlike save-run. The clear applies whatever generation
        // the server holds.
        var result = await CallEdgeFunctionDetailedAsync("clear-run", "{}", useAuth: true);
        if (result.statusCode == 401)
        {
            if (!Handle401IfSuperseded(result)) return false;
            if (WalletManager.Instance != null)
            {
                var reauth = await WalletManager.Instance.AuthenticateAsync();
                if (reauth) result = await CallEdgeFunctionDetailedAsync("clear-run", "{}", useAuth: true);
            }
        }
        return result.statusCode == 200;
    }

    // ---- contracts (2026-06-06 — mirrors AbilityContractsContract.md) ----

    [Serializable]
    public class QuestRow
    {
        public string quest_id;
        public string state;
        public int last_progress;
        public string taken_at;
    }

    [Serializable]
    public class ForfeitContractsResult
    {
        public bool ok;
        public int  forfeited_count;
        public long total_forfeited_dust;
    }

    // V3 wire shapes — see supabase/functions/list-contracts/index.ts.
    [Serializable]
    public class ContractTemplateRow
    {
        public string contract_key;
        public string display_name;
        public string subject_art_key;
        public int difficulty_lv;
        public string required_rank;       // 'Gx' | 'G-' | 'G' | 'G+' | 'S'
        public int required_count;
        public long payout_dust;
        public long accept_fee_dust;
        public float sample_drop_chance;
        public int weekly_cap;
        public bool is_locked;
        public bool is_active;
        public string lore_blurb;
        public string issued_by;
        public bool is_tutorial_only;
        // 'dust' (sink path) | 'cc' (on-chain). Server-authoritative; the
        // client never infers the currency from the sink string.
        public string reward_currency;
        public ContractObjectiveRow[] objectives;
    }

    [Serializable]
    public class ContractObjectiveRow
    {
        public string kind;                  // 'sample' | 'boss_kill'
        public string sample_key;
        public string enemy_family;
        public string boss_key;
    }

    [Serializable]
    public class PlayerContractRow
    {
        public long id;
        public string contract_key;
        public string state;                 // 'active' | 'completed' | 'failed' | 'abandoned'
        public int required_count;
        public long payout_dust;
        public long reserved_gross_dust;
        public long reserved_tax_dust;
        public string accepted_on_utc_date;
        public string accepted_at;
        public string completed_at;
    }

    // 2026-08-18 — a ledger-done contract awaiting turn-in. state stays
    // 'completed'; payout_outcome is the settle verdict ('paid' or
    // 'capped'). Cleared by the server on turn-in.
    [Serializable]
    public class RecentCompletedContractRow
    {
        public long id;
        public string contract_key;
        public string state;
        public long payout_dust;
        public long reserved_tax_dust;
        public long accept_fee_paid_dust;
        public string payout_outcome;        // 'paid' | 'cc_vault' | 'mc_vault' | 'capped' | null
        public string accepted_on_utc_date;
        public string accepted_at;
        public string completed_at;
        public string turned_in_at;
    }

    [Serializable]
    public class WeeklyAcceptRow
    {
        public string contract_key;
        public int accept_count;
    }

    [Serializable]
    public class GuildConfigSnapshot
    {
        // 2026-07-29 — legacy display-only fields (0 on the wire now, kept
        // for struct compatibility with the still-mounted button rail).
        public long daily_cap_cc;
        public long cc_committed_today;
        public int payout_tax_bps;
        public string utc_date;
        public string week_start_utc;
        public long cc_daily_cap_per_player;
        public long cc_daily_cap_global;
        public int cc_vault_max_days;
        public int cc_overcap_efficiency_pct;
        public long cc_global_committed_today;
    }

    [Serializable]
    public class PlayerGuildState
    {
        public bool has_g_license;
        public string license_rank;          // lowercase: 'g-g' | 'g' | 'g+' | 's' | legacy 'gold'
        public bool g_license_grant_paid;
        public bool proving_quest_reward_paid;
        public bool proving_quest_complete;
        public long cc_credited_today_dust;
        public long cc_pending_balance_dust;
    }

    [Serializable]
    public class BossKillRewardRow
    {
        public int wave;
        public long ccore_amount_dust;
        public string status;                // 'paid' | 'pending' | 'pending_reconciliation'
        public string paid_at;
        public string tx_signature;
        public string run_id;
    }

    [Serializable]
    public class ListContractsResult
    {
        public bool ok;
        public ContractTemplateRow[] contracts;
        public PlayerContractRow[] player_contracts;
        public RecentCompletedContractRow[] recent_completed;
        public BossKillRewardRow[] boss_kill_rewards;
        public WeeklyAcceptRow[] weekly_accepts;
        public GuildConfigSnapshot guild_config;
        public PlayerGuildState player;
        public string error;

        // 2026-06-09: wallet-global sample counts and stat gem
        // state read via the same one-roundtrip fetch. Server emits null for
        // fields where the read failed; client should retain its current
        // display state in that case.
        public SampleInventoryRow[] sample_inventory;
        public StatGemState stat_gem;

        // 2026-06-17 — shop stock, hydrated on modal open.
        public ShopStateBlock shop_state;
    }

    [Serializable]
    public class SampleInventoryRow
    {
        public string item_id;
        public int count;
    }

    [Serializable]
    public class StatGemState
    {
        public string last_reset_at;
        public int cooldown_seconds;
        public string server_now;
    }

    // 2026-06-17 — shop stock mirror: per-item remaining stock plus the
    // next restock time.
    [Serializable]
    public class ShopStateBlock
    {
        public ShopStockCounts stock;
        public string restock_at;
    }

    [Serializable]
    public class ShopStockCounts
    {
        public int health_potion;
        public int hi_potion;
        public int super_potion;
        public int mana_magnet;
        public int pure_water;
        public int pickaxe;
        public int orby;
    }

    [Serializable]
    public class AcceptContractResult
    {
        public bool ok;
        public string reason_code;
        public long contract_id;
        public long reserved_gross_dust;
        public long reserved_tax_dust;
        public long accept_fee_dust;
        public long payout_dust;
        public long new_balance_dust; // legacy "balance" fallback for ACCEPT_FEE_INSUFFICIENT
        public string need_rank;              // NOT_ELIGIBLE: the rank the contract needs
        public long balance_dust;             // ACCEPT_FEE_INSUFFICIENT: the player's CC balance
        // 2026-08-18 — raise-the-cap nudge: the server's three numbers,
        // rendered verbatim so a client clock / cap drift never misrenders.
        public long committed_today;          // DAILY_PAYOUT_CAP: today's ledger commitment, dust
        public long daily_cap;                // DAILY_PAYOUT_CAP: the wallet's resolved cap, dust
        public string tx_signature;
        public string explorer_url;
        public bool on_chain_pending;
        public bool reconciliation_queued;
        public long refunded_dust;

        // 2026-06-07: 'active' for normal contracts; 'completed' when a
        // kill-objective contract resolves on accept (mob already in
        // kill_feed). When 'completed', auto_completed is true and the
        // payout was committed atomically inside the accept RPC.
        public string state;
        public bool auto_completed;
        public string fee_currency; // 'CC' (dust) or 'MC' (raw) — which balance was debited

        // Sink-path accepts (accept_fee_dust=0) return the balance post-reserve.
        public long new_mc_balance;
    }

    // ---- turn-in-contract v3 -------------------------
    // Click-only direct-to-wallet CC payout. Mirror of accept-contract.
    // Per docs/ABILITY_CONTRACTS_CONTRACT.md; locked design in
    // CONTRACT_TURN_IN_NOTIFICATION_TOAST.md.
    // Server-authoritative turn-in outcome, discriminated by payout_outcome.
    [Serializable]
    public class TurnInContractV3Result
    {
        public bool ok;
        public string reason_code;
        public long contract_id;
        public string contract_key;
        public long payout_dust;
        public long tax_dust;
        public string tx_signature;
        public string explorer_url;
        public bool on_chain_pending;
        public bool reconciliation_queued;
        // 'paid' | 'partial_paid' | 'refunded' | 'capped'
        // | 'notify_failed_paid' | 'effect_failed_refunded' | 'pending'
        // | 'CC_VAULT' (2026-07-28: cap proved too small; CC into the
        // CC vault — award == effect, never partial) | null.
        public string payout_outcome;
        public long refund_dust;            // non-zero on refunded / notify_failed_paid
        public long attempted_payout_dust;
        public long cap_dust;
        public long credited_today_dust;
        public string reward_currency; // 'cc' | 'MC' (MC split extended 2026-07-28: | 'CC_VAULT')
        public long new_mc_balance;    // set on turn-in / restore rewards; else omitted
        public long mc_direct;         // tutorial restore-item MC split (QUEST_MC_MIN_50); omitted elsewhere
        public long mc_kept;           // MC itemized split — shown on paid + MC-vault modals; omitted elsewhere
        public long mc_vault_added;    // MC destined for the vault; omitted elsewhere
    }

    [Serializable]
    public class AbandonContractV3Result
    {
        public bool ok;
        public string reason_code;
        public long contract_id;
        public string abandon_kind;     // 'active_refund' | 'completed_forfeit'
        public long refunded_dust;
        public long forfeited_dust;
    }

    /// <summary>
    /// POST /list-contracts — returns the active contract catalog plus,
    /// when the caller's JWT is present, the player's historical
    /// contract rows. Server is authoritative for slot cap, ladder,
    /// accept-fee, and weekly-cap enforcement.
    /// </summary>
    public static async Task<ListContractsResult> ListContractsAsync(bool includeTutorial = false)
    {
        var bodyStr = includeTutorial
            ? "{\"include_tutorial\":true,\"include_mc_quests\":true}"
            : "{\"include_mc_quests\":true}";
        // The only CallWithReauthAsync caller that opts in to the transient retry. It is a read,
        // so replaying it after status 0 has no side effects.
        var raw = await CallWithReauthAsync("list-contracts", bodyStr, retryTransientOnce: true);
        if (string.IsNullOrEmpty(raw)) return null;
        try { return JsonUtility.FromJson<ListContractsResult>(raw); }
        catch (Exception) { return null; }
    }

    /// <summary>
    /// POST /accept-contract — reserves the contract's worst-case CC
    /// budget in <c>players.reserved_cc_*</c> and transitions the row
    /// from 'draft' to 'active'. No on-chain transfer at accept time.
    /// </summary>
    public static async Task<AcceptContractResult> AcceptContractAsync(string contractKey)
    {
        var body = "{\"contract_key\":\"" + EscapeJson(contractKey) + "\"}";
        // Mutating call without a transient retry. A null result can hide an accept the server
        // already committed.
        var raw = await CallWithReauthAsync("accept-contract", body);
        if (string.IsNullOrEmpty(raw)) return null;
        try { return JsonUtility.FromJson<AcceptContractResult>(raw); }
        catch (Exception) { return null; }
    }

    /// <summary>
    /// POST /turn-in-contract — server-authoritative notified
    /// payout (2026-06-08). Called when the player dismisses the
    /// "Contract complete" toast while the contract row is already
    /// sealed at 'completed'.
    /// </summary>
    public static async Task<TurnInContractV3Result> TurnInContractV3Async(long contractId)
    {
        // Invariant culture formatting keeps the id a plain JSON integer.
        var body = "{\"contract_id\":" + contractId.ToString(System.Globalization.CultureInfo.InvariantCulture) + "}";
        var raw = await CallWithReauthAsync("turn-in-contract", body);
        if (string.IsNullOrEmpty(raw)) return null;
        try { return JsonUtility.FromJson<TurnInContractV3Result>(raw); }
        catch (Exception) { return null; }
    }

    /// <summary>
    /// POST /abandon-contract — active → 'abandoned', refund reserved
    /// CC into reconcile_register, decrement reserved_cc_*. Completed →
    /// atomically zero reserved_cc_* and clear ccore_unspent (sweep
    /// deferred to nightly sweep).
    /// </summary>
    public static async Task<AbandonContractV3Result> AbandonContractV3Async(long contractId)
    {
        var body = "{\"contract_id\":" + contractId.ToString(System.Globalization.CultureInfo.InvariantCulture) + "}";
        var raw = await CallWithReauthAsync("abandon-contract", body);
        if (string.IsNullOrEmpty(raw)) return null;
        try { return JsonUtility.FromJson<AbandonContractV3Result>(raw); }
        catch (Exception) { return null; }
    }

    /// <summary>
    /// POST /forfeit-active-contracts — refunds every active
    /// (non-completed) contract's reserved CC, credits the total
    /// into reconcile_register as forfeit_abandon, and clears the
    /// reservation columns. Idempotent: zero-active returns
    /// 200 {ok:true, forfeited_count:0}; second call within a few
    /// seconds returns the cached payload. Fired when the player
    /// dismisses the READY FOR LAUNCH popup without tapping LAUNCH;
    /// their per-wave-run session is over, so per-wallet active
    /// contracts that survive into the next session look stale.
    /// </summary>
    public static async Task<ForfeitContractsResult> ForfeitActiveContractsAsync()
    {
        var raw = await CallWithReauthAsync("forfeit-active-contracts", "{}");
        if (string.IsNullOrEmpty(raw)) return null;
        try { return JsonUtility.FromJson<ForfeitContractsResult>(raw); }
        catch (Exception) { return null; }
    }

    /// <summary>
    /// Generate a stable reference_id for an idempotency-sensitive call.
    /// Caller passes an intent key (e.g. "convert_123456") so retries with
    /// the same intent produce the same reference_id; the server's replay
    /// registry then returns the cached original response on retry instead
    /// of running the RPC twice.
    /// </summary>
    static readonly Dictionary<string, string> stickyRefs = new();
    public static string GetOrCreateReferenceId(string intentKey)
    {
        // The same intent key always returns the same id until it is resolved, so a retried tap
        // replays instead of charging twice.
        if (stickyRefs.TryGetValue(intentKey, out var existing)) return existing;
        var rid = System.Guid.NewGuid().ToString();
        stickyRefs[intentKey] = rid;
        return rid;
    }

    /// <summary>
    /// Drop the sticky reference_id for an intent key — call after the
    /// RPC has succeeded so the NEXT double-tap (a fresh intent) gets a
    /// fresh id and runs the RPC again. Without this, a success would
    /// forever-replay its cached response.
    /// </summary>
    public static void ResolveReferenceId(string intentKey)
    {
        // A missing key is a no-op, so resolving twice is harmless.
        stickyRefs.Remove(intentKey);
    }

    [Serializable]
    public class SellItemResult
    {
        public bool ok;
        public bool idempotent;
        public string reason_code;
        public string item_type;
        public long   mc_credited;
        public long   mc_pending_added;
        public long   mc_forfeited;
        public long   new_mc_balance;
        public long   cc_credited_today_dust;
        public long   cc_daily_cap_dust;
        public long   cc_remaining_today_dust;
    }

    // Direct-to-balance MC credit from selling a sample ('sell-item').
    // 403 VAULT_FULL is a 200-like business rejection: ok=false with the
    // SAME shape, so the client never branches on HTTP status — it maps
    // reason_code → puzzle card toast (VAULT_FULL/HIGH_RISK/FAILED_AUDITS)
    // or a generic failure line.
    public static async Task<SellItemResult> SellItemAsync(string itemType, string referenceId)
    {
        // EscapeJson throws on a null itemType or referenceId, and the exception escapes this
        // method uncaught.
        var body = "{\"item_type\":\"" + EscapeJson(itemType) +
                   "\",\"reference_id\":\"" + EscapeJson(referenceId) + "\"}";
        var raw = await CallWithReauthAsync("sell-item", body);
        if (string.IsNullOrEmpty(raw)) return null;
        try { return JsonUtility.FromJson<SellItemResult>(raw); }
        catch (Exception) { return null; }
    }

    // Body of a 426 version-gate rejection.
    [Serializable]
    private class VersionRejectBody
    {
        public string error;
        public string reason_code;
        public string min_version;
        public string client_download_url;
    }

    /// <summary>
    /// Internal envelope so we can distinguish HTTP 401 (re-auth) from
    /// other failure paths. body is null on transport failure (network,
    /// timeout, DNS) — the caller in CallEdgeFunctionAsync uses that
    /// to collapse the value to a single `null` string return.
    /// </summary>
    public struct EdgeFunctionResponse
    {
        public long statusCode;
        public string body;
    }

    /// <summary>
    /// Single transport for every edge call. statusCode 0 with a null body means the request never
    /// produced an HTTP status: not configured, a thrown exception, or a transport failure reported
    /// as response code 0. Every other status, including 4xx and 5xx, is returned with its body so
    /// callers can parse reason_code payloads.
    /// </summary>
    public static async Task<EdgeFunctionResponse> CallEdgeFunctionDetailedAsync(string functionName, string jsonBody, bool useAuth = true)
    {
        // Fails fast before any request is built, so an unconfigured build reports status 0
        // exactly like a network failure and hits the same transient-retry paths.
        if (!SupabaseConfig.IsConfigured)
        {
            CrashReporter.Context.ServerAnswered(functionName, "not configured");
            return new EdgeFunctionResponse { statusCode = 0, body = null };
        }

        string url = FunctionsBaseUrl + functionName;
        // The body is sent as UTF-8 raw bytes. A null jsonBody throws here, before the try, so it
        // propagates instead of mapping to status 0.
        byte[] payload = Encoding.UTF8.GetBytes(jsonBody);
        using (var req = new UnityWebRequest(url, "POST"))
        {
            req.uploadHandler = new UploadHandlerRaw(payload);
            req.downloadHandler = new DownloadHandlerBuffer();
            // Timeout is in seconds. A timed-out request comes back with response code 0, which
            // the callers here treat as transient.
            req.timeout = 15;
            req.SetRequestHeader("Content-Type", "application/json");
            req.SetRequestHeader("apikey", AnonKey);
            // Application.version falls back to "0.0.0" if null, so the version header is never
            // absent. The server's gate decides what that value means.
            req.SetRequestHeader(ClientVersionHeader, Application.version ?? "0.0.0");
            // Calls with useAuth true but no token yet fall back to the anon key as the bearer, so
            // the server sees an anonymous caller rather than a missing header.
            if (useAuth && !string.IsNullOrEmpty(authToken))
                req.SetRequestHeader("Authorization", "Bearer " + authToken);
            else
                req.SetRequestHeader("Authorization", "Bearer " + AnonKey);

            try
            {
                NetworkIndicator.PulseUpload();
                var op = req.SendWebRequest();
                // UnityWebRequestAsyncOperation is not awaitable, so completion is bridged through
                // a TaskCompletionSource. TrySetResult keeps a repeated completed callback from
                // throwing.
                var tcs = new TaskCompletionSource<bool>();
                op.completed += _ => tcs.TrySetResult(true);
                await tcs.Task;
                NetworkIndicator.PulseDownload();

                string body = req.downloadHandler?.text;
                // Response code 0 means no HTTP answer arrived, so the indicator goes offline. Any
                // real status, even an error, counts as online.
                NetworkIndicator.SetOffline(req.responseCode == 0);

                // 426 = the server's version gate refused this build.
                if (req.responseCode == 426)
                {
                    string minVersion = null;
                    string downloadUrl = null;
                    try
                    {
                        // A null body is parsed as "{}" so JsonUtility yields an object with null
                        // fields instead of throwing. The update is forced even when both values
                        // stay null.
                        var reject = JsonUtility.FromJson<VersionRejectBody>(body ?? "{}");
                        minVersion = reject?.min_version;
                        downloadUrl = reject?.client_download_url;
                    }
                    catch (Exception) { /* force the update with whatever we have */ }
                    ClientVersionGate.TriggerForceUpdate(minVersion, downloadUrl);
                }

                // Records only the function name and status in the breadcrumb, never the body.
                CrashReporter.Context.ServerAnswered(functionName, "HTTP " + req.responseCode);
                return new EdgeFunctionResponse { statusCode = req.responseCode, body = body };
            }
            catch (Exception e)
            {
                CrashReporter.Context.ServerAnswered(functionName, e.GetType().Name);
                NetworkIndicator.SetOffline(true);
                return new EdgeFunctionResponse { statusCode = 0, body = null };
            }
        }
    }

    /// <summary>
    /// Collapses the detailed response to the body on 2xx and null otherwise, so callers cannot
    /// tell a 401, a 5xx and a network failure apart.
    /// </summary>
    public static async Task<string> CallEdgeFunctionAsync(string functionName, string jsonBody, bool useAuth = true)
    {
        var r = await CallEdgeFunctionDetailedAsync(functionName, jsonBody, useAuth);
        // A 2xx with an empty body also passes through and is returned as an empty string.
        return (r.statusCode >= 200 && r.statusCode < 300) ? r.body : null;
    }

    // Re-auth helper for server RPCs. When the token goes stale the edge
    // layer answers 401; this re-authenticates once and replays the same
    // body (including its reference_id) so the server's replay registry
    // keeps the call idempotent.
    // 2026-08-11: transient-only retry. Off for auth-lived callback-style
    // callers that must not inherit an extra awaited boundary.
    static async Task<string> CallWithReauthAsync(string functionName, string jsonBody, bool retryTransientOnce = false)
    {
        var result = await CallEdgeFunctionDetailedAsync(functionName, jsonBody, useAuth: true);
        // Status 0 and gateway-type 5xx codes get one retry after a random 350–899 ms wait. The
        // jitter stops many clients from retrying in lockstep. Int Random.Range excludes its upper
        // bound.
        if (retryTransientOnce && (result.statusCode == 0 || result.statusCode == 502 ||
            result.statusCode == 503 || result.statusCode == 504))
        {
            await System.Threading.Tasks.Task.Delay(UnityEngine.Random.Range(350, 900));
            result = await CallEdgeFunctionDetailedAsync(functionName, jsonBody, useAuth: true);
        }
        // The 401 check runs after the transient retry, so a retried call that then returns 401
        // still gets its one re-auth.
        if (result.statusCode == 401)
        {
            if (!Handle401IfSuperseded(result)) return null;
            // With no WalletManager, or a failed re-auth, the original 401 body is returned
            // unchanged.
            if (WalletManager.Instance != null)
            {
                var reauth = await WalletManager.Instance.AuthenticateAsync();
                // The replay uses the same jsonBody, so any reference_id inside it is identical,
                // and the server's replay registry sees one logical request.
                if (reauth)
                    result = await CallEdgeFunctionDetailedAsync(functionName, jsonBody, useAuth: true);
            }
        }
        return result.body;
    }

    static string EscapeJson(string s)
    {
        // The backslash is escaped first. Doing it later would double the backslashes inserted for
        // quotes. Other control characters below 0x20 are left raw.
        return s.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\n", "\\n").Replace("\r", "\\r").Replace("\t", "\\t");
    }

    // "ABCD…WXYZ" form of a wallet-like key; short or empty input is
    // returned unchanged.
    static string Shorten(string pubkey)
    {
        // Keys shorter than 10 characters come back unchanged. Example: a 44-character key becomes
        // its first 4 chars, then …, then its last 4.
        if (!string.IsNullOrEmpty(pubkey) && pubkey.Length >= 10)
            return pubkey.Substring(0, 4) + "…" + pubkey.Substring(pubkey.Length - 4);
        return pubkey;
    }

    static readonly Regex WalletLikeRegex = new Regex("[1-9A-HJ-NP-Za-km-z]{32,44}");

    // Shortens every base58 wallet-like token so logs never carry a full address.
    static string RedactWalletsForLog(string s)
    {
        if (string.IsNullOrEmpty(s)) return s;
        // Each match is shortened independently; text between matches is kept as is.
        return WalletLikeRegex.Replace(s, m => Shorten(m.Value));
    }
}
