using System;
using System.Threading.Tasks;
using UnityEngine;
using Solana.Unity.SDK;
using Solana.Unity.Rpc;
using Solana.Unity.Rpc.Types;
using Solana.Unity.Wallet;

/// <summary>
/// Handles Solana wallet connection, signature auth, and account data.
/// Uses the Solana.Unity SDK with a DesktopBrowserWallet for browser-based signing.
///
/// `WalletIsRequired` tells the rest of the game whether a wallet is mandatory;
/// it is false in this build.
/// </summary>
public class WalletManager : MonoBehaviour
{
    public static WalletManager Instance { get; private set; }
    public static readonly bool WalletIsRequired = false;

    // --- Configuration ---
    private const string APP_NAME = "EDGE:Survive";
    private const string APP_IDENTITY_URI = "https://maker.example";
    private const string APP_ICON_URI = "/favicon.ico";
    private const string LOCAL_WALLET_PASSWORD = "edge-survive-local-dev";

    // Wallet picker prefab paths (loaded from Resources at runtime).
    // User places "WalletAdapterUI.prefab" and "WalletAdapterButton.prefab" under
    // Assets/Resources/SolanaUnitySDK/ — Resources.Load strips the .prefab extension.
    private const string WalletPickerUIResource    = "SolanaUnitySDK/WalletAdapterUI";
    private const string WalletPickerButtonResource = "SolanaUnitySDK/WalletAdapterButton";

    // Keys stored in PlayerPrefs to remember last connected wallet
    private const string KEY_LAST_WALLET = "edge_last_wallet_address";
    private const string KEY_LOCAL_MODE = "edge_local_mode";

    // --- State ---
    private WalletBase wallet;
    private string walletAddress;
    private string authToken;
    private long authExpiresAtUnix;
    private bool isLocalMode = false;
    private bool isConnecting;
    private bool isAuthenticated;

    // CORE balance, populated by RefreshCcoreBalanceAsync after wallet connect /
    // signature auth. -1 means "not yet fetched / fetch failed" so UI can show
    // an em-dash rather than "0 $CORE" before the first read lands. Stored as raw
    // dust (6-decimal micro-CORE) — callers divide by 1_000_000.
    private long cachedCcoreDust = -1L;
    private DateTime cachedCcoreReadAt = DateTime.MinValue;
    private bool ccoreReadInFlight;
    /// <summary>Cache window for the cached $CORE balance. Avoids burning free-tier RPC
    /// quota on rapid UI opens (profile, leaderboard, shop). Mutations that consume
    /// $CORE call RefreshCcoreBalanceAsync(force: true) to bypass.</summary>
    private const int CCORE_CACHE_TTL_SECONDS = 30;

    /// <summary>In-flight authentication task, if any. Multiple
    /// <c>AuthenticateAsync()</c> callers (the post-download flow, the GameplayStartMode
    /// connect-and-play flow, wallet-reconnect paths) all funnel through a single
    /// challenge-sign-verify dance. If two callers race, the second would create a
    /// fresh signature over the complete unbound EDGE replay challenge and
    /// the backend's <c>consume_challenge</c> would reject the second verify as
    /// "Challenge expired or already used". Sharing the task ensures one signature
    /// → one verify → both callers get the resulting JWT.</summary>
    private Task<bool> authInFlight;

    /// <summary>Login signature already sent to verify; it is not sent a second time.</summary>
    private object usedLastLogin;

    /// <summary>
    /// Local mode hides any address, so IsConnected and IsAuthenticated both read false while
    /// offline.
    /// </summary>
    public bool IsConnected => !string.IsNullOrEmpty(walletAddress) && !isLocalMode;
    /// <summary>
    /// Requiring IsConnected means a leftover isAuthenticated flag never counts once the address is
    /// cleared or local mode is on.
    /// </summary>
    public bool IsAuthenticated => isAuthenticated && IsConnected;
    public bool IsLocalMode => isLocalMode;
    public bool IsConnecting => isConnecting;
    public string WalletAddress => walletAddress;
    public string AuthToken => authToken;
    public long AuthExpiresAtUnix => authExpiresAtUnix;

    /// <summary>True when the current auth token expires within 60 seconds.</summary>
    public bool IsTokenExpiringSoon
    {
        get
        {
            // Zero means no token, which reports "not expiring soon". Example: expires at 1000,
            // now 950 gives 50 < 60, so true.
            if (authExpiresAtUnix <= 0) return false;
            long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            return (authExpiresAtUnix - now) < 60;
        }
    }

    /// <summary>True when the current auth token has already expired.</summary>
    public bool IsTokenExpired
    {
        get
        {
            // Zero means no token, which counts as expired, unlike IsTokenExpiringSoon.
            if (authExpiresAtUnix <= 0) return true;
            long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            return now >= authExpiresAtUnix;
        }
    }

    /// <summary>
    /// Read the last connected wallet address from PlayerPrefs without opening
    /// the Phantom popup. Returns null if no wallet has been cached.
    /// </summary>
    public string CachedWalletAddress => PlayerPrefs.GetString(KEY_LAST_WALLET, null);

    /// <summary>
    /// Fires when a wallet connection succeeds. Param = wallet address.
    /// </summary>
    public event Action<string> OnWalletConnected;

    /// <summary>
    /// Fires when wallet is disconnected.
    /// </summary>
    public event Action OnWalletDisconnected;

    /// <summary>
    /// Fires when user chooses to skip wallet and play offline.
    /// GameController should treat this the same as OnWalletDisconnected.
    /// </summary>
    public event Action OnEnteredLocalMode;

    /// <summary>
    /// Fires after signature-based authentication succeeds and a local token is stored.
    /// </summary>
    public event Action<string> OnAuthenticated;

    /// <summary>Fires when a 403 "Token superseded" response arrives from the server —
    /// meaning the same wallet authenticated on another device and replaced this session's token.
    /// OnlinePanel subscribes to show "Signed in elsewhere" and disable Resync.</summary>
    public event Action OnSessionSuperseded;

    /// <summary>Fires whenever the cached on-chain $CORE balance is updated (after each
    /// successful RefreshCcoreBalanceAsync read or ApplyConfirmedCcoreDust). Param is dust.
    /// Consumers: any UI that displays $CORE balance.</summary>
    public event Action<long> OnCcoreBalanceChanged;

    /// <summary>Last-known CORE balance in dust (6 decimals — divide by 1_000_000 for display CORE).
    /// Returns -1 when no read has succeeded yet (wallet not connected, RPC failed, or
    /// first read still in flight). UI should show "—" in that case, not "0 CORE",
    /// because the player has 0 CORE confirmed has different semantics than "we don't know."</summary>
    public long CachedCcoreDust => cachedCcoreDust;

    /// <summary>True if a CORE balance read >= once within the cache TTL.</summary>
    public bool HasFreshCcoreBalance =>
        cachedCcoreReadAt != DateTime.MinValue &&
        (DateTime.UtcNow - cachedCcoreReadAt).TotalSeconds < CCORE_CACHE_TTL_SECONDS;

    void Awake()
    {
        // A later duplicate destroys itself and returns before subscribing, so only the kept
        // instance ever holds the handler.
        if (Instance != null && Instance != this)
        {
            Destroy(gameObject);
            return;
        }
        Instance = this;

        // Restore the remembered local-mode flag; the wallet address is only set by a
        // fresh connection.
        isLocalMode = PlayerPrefs.GetInt(KEY_LOCAL_MODE, 0) == 1;
        walletAddress = null;
        SupabaseClient.OnSessionSuperseded += HandleSessionSuperseded;
    }

    void OnDestroy()
    {
        // Only the instance that subscribed in Awake unsubscribes and clears Instance; destroyed
        // duplicates leave both alone.
        if (Instance == this)
        {
            SupabaseClient.OnSessionSuperseded -= HandleSessionSuperseded;
            Instance = null;
        }
    }

    private void HandleSessionSuperseded()
    {
        // Only the session is dropped; the wallet and address stay, so IsConnected remains true
        // and AuthenticateAsync can run again without reconnecting.
        authToken = null;
        authExpiresAtUnix = 0;
        isAuthenticated = false;
        SupabaseClient.SetAuthToken(null);
        OnSessionSuperseded?.Invoke();
    }

    // --- Wallet Connection ---

    /// <summary>
    /// Builds the wallet and connects to it. Returns true if wallet connected successfully.
    /// </summary>
    public async Task<bool> ConnectWalletAsync()
    {
        // A second call while a connect is running returns false at once instead of waiting for
        // the first attempt's result.
        if (isConnecting) return false;
        isConnecting = true;

        try
        {
            // Build a fresh wallet for this connection attempt
            wallet = BuildWallet();
            Account account = await wallet.Login(LOCAL_WALLET_PASSWORD);
            if (account == null && wallet is InGameWallet)
            {
                // Login returns null when no stored seed exists. Create an account
                // explicitly so Phantom never opens for the in-game wallet.
                account = await wallet.CreateAccount(null, LOCAL_WALLET_PASSWORD);
            }

            if (account != null && account.PublicKey != null)
            {
                walletAddress = account.PublicKey.Key;
                isLocalMode = false;
                // Persisting the address and clearing the local-mode flag together means the next
                // launch restores no local mode.
                PlayerPrefs.SetString(KEY_LAST_WALLET, walletAddress);
                PlayerPrefs.SetInt(KEY_LOCAL_MODE, 0);
                PlayerPrefs.Save();

                // Tag subsequent crashes with this player's wallet address so devs
                // know who hit the bug. Redacted-by-design: the address is already
                // pseudonymous on-chain, no email or device fingerprint.
                Game.Shell.Backend.CrashReporter.Context.SignedInAs(walletAddress);

                OnWalletConnected?.Invoke(walletAddress);
                return true;
            }

            return false;
        }
        catch (Exception)
        {
            return false;
        }
        finally
        {
            // Reset in finally so a throwing Login or CreateAccount cannot leave IsConnecting
            // stuck true and block later attempts.
            isConnecting = false;
        }
    }

    /// <summary>
    /// Disconnects wallet (or clears local mode) and clears the auth token.
    /// </summary>
    public void Disconnect()
    {
        if (wallet != null) wallet.Logout();
        wallet = null;
        walletAddress = null;
        authToken = null;
        authExpiresAtUnix = 0;
        isAuthenticated = false;
        // Clearing the client token too keeps later requests from carrying the old session.
        SupabaseClient.SetAuthToken(null);
        PlayerPrefs.DeleteKey(KEY_LAST_WALLET);
        PlayerPrefs.SetInt(KEY_LOCAL_MODE, 0);
        isLocalMode = false;
        PlayerPrefs.Save();

        // Drop the wallet from subsequent crash context — we're no longer this player.
        // Empty string clears the tag.
        Game.Shell.Backend.CrashReporter.Context.SignedInAs("");

        OnWalletDisconnected?.Invoke();
    }

    /// <summary>
    /// Enter local mode for offline/demo play without wallet connection.
    /// </summary>
    public void EnterLocalMode()
    {
        // Dropping the address here is what makes IsConnected false in local mode.
        isLocalMode = true;
        walletAddress = null;
        PlayerPrefs.SetInt(KEY_LOCAL_MODE, 1);
        PlayerPrefs.DeleteKey(KEY_LAST_WALLET);
        PlayerPrefs.Save();

        // Local-mode player has no wallet — subsequent crashes shouldn't be tagged
        // with a stale wallet from the prior session.
        Game.Shell.Backend.CrashReporter.Context.SignedInAs("");

        OnEnteredLocalMode?.Invoke();
    }

    /// <summary>
    /// Public entry point. Coalesces concurrent callers onto a single
    /// challenge-sign-verify round-trip — see the <c>authInFlight</c> doc-comment
    /// for why (double Phantom popup on post-download resync,
    /// flaky 401 "Invalid or expired challenge" because two verifies raced the
    /// same nonce).
    ///
    /// Callers' contract: awaiting the returned Task gives the same true/false
    /// the actual auth would have produced, regardless of which caller's call
    /// kicked the work off. Don't await this in a tight loop — call from a
    /// user-gesture or once per session.
    /// </summary>
    public Task<bool> AuthenticateAsync()
    {
        // Only an unfinished task is shared; once it completes, the next call starts a new
        // challenge.
        if (authInFlight != null && !authInFlight.IsCompleted)
        {
            // Hand off to the running auth — no second wallet popup, no second
            // backend round-trip, no second challenge that races the first.
            return authInFlight;
        }
        // The task is stored before anyone awaits it, so a caller arriving during the disclosure
        // modal or signing joins this one.
        authInFlight = AuthenticateCoreAsync();
        return authInFlight;
    }

    /// <summary>
    /// Internal — actual signature-based authentication. Always called from
    /// <see cref="AuthenticateAsync"/>'s coalescer. Direct callers should never
    /// reach this method except the coalescer itself.
    /// </summary>
    private async Task<bool> AuthenticateCoreAsync()
    {
        // Auth needs a connected wallet; without one it returns false before any modal or popup.
        if (wallet == null || string.IsNullOrEmpty(walletAddress))
        {
            return false;
        }

        // Gate: disclosure modal must be accepted before any sign popup.
        // Lets callers NOT explicitly gate on first-run acceptance still see modal-first behavior
        // for any code path that hits AuthenticateAsync.
        if (!DisclosureModal.GetOrCreate().IsAcceptedForSession())
        {
            // Declining the modal aborts before any signing request is made.
            bool accepted = await DisclosureModal.Instance.ShowAsync();
            if (!accepted)
            {
                return false;
            }
        }

        try
        {
            // "N" gives 32 hex digits with no dashes; the timestamp is UTC with a literal Z
            // suffix.
            string nonce = Guid.NewGuid().ToString("N");
            string timestamp = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ");
            // The signed bytes are the UTF-8 of this exact string, and the same string goes to
            // verify, so the two must never diverge.
            string challenge = $"EDGE:Survive Auth v1\nWallet: {walletAddress}\nNonce: {nonce}\nTimestamp: {timestamp}";

            string signatureBase64;

            // Desktop browser wallet already signed the exact server challenge during Login().
            // Reuse it instead of opening Phantom a second time.
            if (wallet is DesktopBrowserWallet desktopWallet && desktopWallet.LastLogin != null
                && !ReferenceEquals(desktopWallet.LastLogin, usedLastLogin))
            {
                usedLastLogin = desktopWallet.LastLogin;
                // The challenge is swapped for the message signed at login so verify receives the
                // text that matches the reused signature.
                challenge = desktopWallet.LastLogin.Message;
                signatureBase64 = desktopWallet.LastLogin.Signature;
            }
            else
            {
                // Otherwise, sign the locally generated challenge through Solana.Unity.
                byte[] challengeBytes = System.Text.Encoding.UTF8.GetBytes(challenge);
                byte[] signature = await wallet.SignMessage(challengeBytes);
                // A null or empty signature is treated as the user refusing to sign.
                if (signature == null || signature.Length == 0)
                {
                    return false;
                }

                // A 64-byte Ed25519 signature encodes to 88 base64 characters.
                signatureBase64 = Convert.ToBase64String(signature);
            }

            var verify = await SupabaseClient.AuthVerifyAsync(walletAddress, signatureBase64, challenge);
            // On a missing token nothing is stored, so any previous session state stays as it was.
            if (verify == null || string.IsNullOrEmpty(verify.token))
            {
                return false;
            }

            // The token is stored before the balance refresh and the event so handlers already see
            // IsAuthenticated true.
            authToken = verify.token;
            authExpiresAtUnix = verify.expires_at;
            isAuthenticated = true;
            SupabaseClient.SetAuthToken(verify.token);
            // Best-effort: populate cached CORE balance off the back of a fresh
            // authentication. Non-blocking — UI sees -1 ("loading") until this lands,
            // then re-renders via OnCcoreBalanceChanged. Fire-and-forget so a slow
            // RPC response never delays downstream auth-completion callbacks (lobby
            // entry, leaderboard fetch, profile save).
            _ = RefreshCcoreBalanceAsync(force: true);
            OnAuthenticated?.Invoke(verify.token);

            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Refresh the cached on-chain $CORE balance for the connected wallet. Returns
    /// the freshly-read dust amount (or -1 on error). Cached for
    /// <see cref="CCORE_CACHE_TTL_SECONDS"/> to avoid burning RPC quota on rapid UI
    /// opens; pass force: true to bypass for mutation-gate paths (Solo Start Run,
    /// Profile save, leaderboard claim).
    /// <para>
    /// Raises <see cref="OnCcoreBalanceChanged"/> after every successful read.
    /// </para>
    /// Skips when wallet is null or walletAddress is unset; returns the cached value
    /// when a read is already running so concurrent calls (e.g. SiwsFlow handler firing
    /// alongside a UI "refresh balance" button) collapse to a single RPC round-trip.
    /// </summary>
    public async Task<long> RefreshCcoreBalanceAsync(bool force = false,
        Commitment commitment = Commitment.Finalized)
    {
        // -1 keeps the "unknown" meaning; nothing is cached or raised.
        if (wallet == null || string.IsNullOrEmpty(walletAddress)) return -1L;
        // The cache check comes first, so even a fresh cached value is returned without RPC unless
        // force is set.
        if (!force && HasFreshCcoreBalance) return cachedCcoreDust;
        // A concurrent caller gets the current cache, which may still be -1 before the first read
        // finishes.
        if (ccoreReadInFlight) return cachedCcoreDust;

        ccoreReadInFlight = true;
        try
        {
            IRpcClient rpc = wallet.ActiveRpcClient;
            PublicKey owner = wallet.Account?.PublicKey;
            // Returns -1 without touching the cache; finally still clears the in-flight flag.
            if (rpc == null || owner == null) return -1L;

            var ccoreMint = new PublicKey("BKA9fTnMf62XwPzQV6W7rwD5pyxCjDRvV2wzQLJ99SWg");
            // An owner can hold several token accounts for one mint, so the balances are summed.
            var tokenAccounts = await rpc.GetTokenAccountsByOwnerAsync(owner, ccoreMint, null, commitment);
            var accounts = tokenAccounts?.Result?.Value;

            // A null or empty account list stores 0, a confirmed zero, not -1. Example: accounts
            // of 1_500_000 and 250_000 dust give 1_750_000 dust, which is 1.75 CORE.
            long sum = 0L;
            if (accounts != null)
            {
                int accountCount = accounts.Count;
                for (int accountIndex = 0; accountIndex < accountCount; accountIndex++)
                {
                    var tokenAccount = accounts[accountIndex];
                    var info = tokenAccount?.Account?.Data?.Parsed?.Info;
                    var balance = info?.TokenAmount;
                    if (balance != null)
                    {
                        sum += (long)balance.AmountUlong;
                    }
                }
            }
            cachedCcoreDust = sum;
            // Starts the 30-second window in which non-forced refreshes return this value.
            cachedCcoreReadAt = DateTime.UtcNow;

            OnCcoreBalanceChanged?.Invoke(cachedCcoreDust);
            return cachedCcoreDust;
        }
        catch (Exception)
        {
            // On failure the previous cached value and timestamp are kept; only the return value
            // is -1.
            return -1L;
        }
        finally
        {
            ccoreReadInFlight = false;
        }
    }

    /// <summary>
    /// Applies the post-confirm value returned by EDGE's authenticated profile edit
    /// endpoint without invalidating the token used for that request.
    /// </summary>
    public void ApplyConfirmedCcoreDust(long dust)
    {
        // Negative input is ignored so the -1 "unknown" marker can only come from the initial
        // state.
        if (dust < 0L) return;
        cachedCcoreDust = dust;
        // Restarting the cache window makes non-forced refreshes return this confirmed value for
        // 30 seconds.
        cachedCcoreReadAt = DateTime.UtcNow;
        OnCcoreBalanceChanged?.Invoke(cachedCcoreDust);
    }

    // --- Internal ---

    /// <summary>
    /// Builds a DesktopBrowserWallet instance for the browser wallet picker,
    /// using the RPC URL override stored in PlayerPrefs (empty when unset).
    /// </summary>
    static WalletBase BuildWallet()
    {
        // An unset override passes an empty string straight to the wallet constructor.
        string clientRpc = PlayerPrefs.GetString("client_rpc_url", "");
        return new DesktopBrowserWallet(RpcCluster.DevNet, clientRpc, null, false);
    }
}

namespace Game.Platform { }

namespace Game.Shell.Bridge.Wallet { }
