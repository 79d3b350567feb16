/// <summary>
/// Network addresses and constants for the token and treasury.
/// </summary>
public static class SolanaConfig
{
    public const string DEVNET_RPC_URL = "https://api.devnet.solana.com";
    // Player-prefs key for a per-install override of the build-time RPC default.
    public const string PREF_CLIENT_RPC_URL = "client_rpc_url";
    /// <summary>
    /// Mint address for the token whose amounts use CCORE_DECIMALS.
    /// </summary>
    public const string CCORE_MINT = "<CCORE_MINT_ADDRESS>";
    public const string TREASURY_WALLET = "<TREASURY_WALLET_ADDRESS>";
    // Associated token account of TREASURY_WALLET for CCORE_MINT under the Token-2022 program,
    // computed off-chain. If TREASURY_WALLET ever changes, this value must be updated in lockstep.
    public const string TREASURY_ATA = "<TREASURY_ATA_ADDRESS>";
    /// <summary>
    /// Six decimals: 1 token equals 1,000,000 base units.
    /// </summary>
    public const int CCORE_DECIMALS = 6;
    /// <summary>
    /// Token accounts for the mint are derived under this Token-2022 program ID.
    /// </summary>
    public const string TOKEN_2022_PROGRAM = "TokenzQdBNbLqP5VEhdkAS6EPFLC1PHnBqCXEpPxuEb";
    public const string EDGE_FUNCTION_BASE = "https://edge-functions.example/functions/v1";
}
