// Stand-in for the Solana Unity SDK's wallets. DesktopBrowserWallet is the desktop sign-in: Login makes (first
// time) or loads a local Ed25519 key pair under the game's data folder (GAME_DATA_DIR) and signs a login message,
// kept as LastLogin for the server's sign-in.
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Solana.Unity.Rpc;
using Solana.Unity.Wallet;

namespace Solana.Unity.SDK
{
    public enum RpcCluster { MainNet, DevNet, TestNet, LocalNet }

    public abstract class WalletBase
    {
        readonly string rpcAddress;
        IRpcClient rpcClient;

        /// <summary>
        /// The streaming RPC address and the auto-connect flag are ignored in this stub, while the
        /// SDK's wallet uses the streaming address for its streaming RPC client.
        /// </summary>
        protected WalletBase(RpcCluster cluster, string customRpcUri, string customStreamingRpcUri, bool autoConnectOnStartup)
        {
            rpcAddress = !string.IsNullOrEmpty(customRpcUri) ? customRpcUri : cluster switch
            {
                RpcCluster.MainNet => "https://api.mainnet-beta.solana.com",
                RpcCluster.TestNet => "https://api.testnet.solana.com",
                RpcCluster.LocalNet => "http://127.0.0.1:8899",
                _ => "https://api.devnet.solana.com",
            };
        }

        public Account Account { get; protected set; }

        public IRpcClient ActiveRpcClient => Account == null ? null : rpcClient ??= new RpcClient(rpcAddress);

        public async Task<Account> Login(string password = null)
        {
            Account = await LoginAccount(password);
            return Account;
        }

        /// <summary>
        /// The mnemonic and password are ignored and the account comes from a fresh random 32-byte
        /// seed, unlike the SDK, which derives the account from the mnemonic.
        /// </summary>
        public Task<Account> CreateAccount(string mnemonic = null, string password = null)
        {
            Account = new Account(RandomNumberGenerator.GetBytes(32));
            return Task.FromResult(Account);
        }

        public virtual void Logout()
        {
            Account = null;
        }

        public Task<byte[]> SignMessage(byte[] message) => Task.FromResult(Account?.Sign(message) ?? Array.Empty<byte>());

        protected abstract Task<Account> LoginAccount(string password);
    }

    // The in-game wallet keeps its account in memory only: Login finds none until CreateAccount makes one.
    public class InGameWallet : WalletBase
    {
        public InGameWallet(RpcCluster cluster, string customRpcUri, string customStreamingRpcUri, bool autoConnectOnStartup)
            : base(cluster, customRpcUri, customStreamingRpcUri, autoConnectOnStartup) { }

        protected override Task<Account> LoginAccount(string password) => Task.FromResult(Account);
    }

    public class DesktopBrowserWallet : WalletBase
    {
        public class LoginSignature
        {
            public string Message { get; set; }
            public string Signature { get; set; }
        }

        public LoginSignature LastLogin { get; private set; }

        public DesktopBrowserWallet(RpcCluster cluster, string customRpcUri, string customStreamingRpcUri, bool autoConnectOnStartup)
            : base(cluster, customRpcUri, customStreamingRpcUri, autoConnectOnStartup) { }

        protected override Task<Account> LoginAccount(string password)
        {
            string file = Path.Combine(UnityEngine.Application.persistentDataPath, "desktop-wallet.key");
            if (!File.Exists(file)) File.WriteAllText(file, Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)));
            var account = new Account(Convert.FromBase64String(File.ReadAllText(file).Trim()));
            string message = $"Sign in\nWallet: {account.PublicKey.Key}\nNonce: {Guid.NewGuid():N}\nTimestamp: {DateTime.UtcNow:yyyy-MM-ddTHH:mm:ssZ}";
            LastLogin = new LoginSignature { Message = message, Signature = Convert.ToBase64String(account.Sign(Encoding.UTF8.GetBytes(message))) };
            return Task.FromResult(account);
        }

        public override void Logout()
        {
            base.Logout();
            LastLogin = null;
        }
    }
}
