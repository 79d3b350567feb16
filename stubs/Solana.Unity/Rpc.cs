// Stand-in for the Solana SDK's RPC client: getTokenAccountsByOwner as a real JSON-RPC POST to the cluster's
// address (GAME_URL_MAP points that address at a local server), and the result models the game reads.
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Solana.Unity.Rpc.Builders;
using Solana.Unity.Rpc.Core.Http;
using Solana.Unity.Rpc.Messages;
using Solana.Unity.Rpc.Models;
using Solana.Unity.Rpc.Types;

namespace Solana.Unity.Rpc.Types
{
    public enum Commitment { Finalized, Confirmed, Processed }
}

namespace Solana.Unity.Rpc.Builders
{
    static class RpcRequestBuilder
    {
        public static string Build(string method, params object[] parameters) =>
            JsonSerializer.Serialize(new { jsonrpc = "2.0", id = 1, method, @params = parameters });
    }
}

namespace Solana.Unity.Rpc.Core.Http
{
    /// <summary>
    /// This stub keeps only Result, WasSuccessful and Reason; the SDK's RequestResult also carries
    /// the HTTP status code and the server's error code. Here an RPC error leaves Reason holding
    /// the raw JSON of the response's error object.
    /// </summary>
    public class RequestResult<T>
    {
        public T Result { get; set; }
        public bool WasSuccessful { get; set; }
        public string Reason { get; set; }
    }
}

namespace Solana.Unity.Rpc.Messages
{
    public class ResponseValue<T>
    {
        public ulong Slot { get; set; }
        public T Value { get; set; }
    }
}

namespace Solana.Unity.Rpc.Models
{
    public class TokenBalance
    {
        public string Amount { get; set; }
        public int Decimals { get; set; }
        public ulong AmountUlong => ulong.TryParse(Amount, out var v) ? v : 0UL;
    }

    public class TokenAccountInfoDetails
    {
        public TokenBalance TokenAmount { get; set; }
    }

    public class ParsedTokenAccountData
    {
        public TokenAccountInfoDetails Info { get; set; }
    }

    public class TokenAccountData
    {
        public ParsedTokenAccountData Parsed { get; set; }
    }

    public class TokenAccountInfo
    {
        public TokenAccountData Data { get; set; }
    }

    public class TokenAccount
    {
        public string PublicKey { get; set; }
        public TokenAccountInfo Account { get; set; }
    }
}

namespace Solana.Unity.Rpc
{
    public interface IRpcClient
    {
        Task<RequestResult<ResponseValue<List<TokenAccount>>>> GetTokenAccountsByOwnerAsync(string ownerPubKey, string tokenMintPubKey = null, string tokenProgramId = null, Commitment commitment = Commitment.Finalized);
    }

    class RpcClient : IRpcClient
    {
        static readonly HttpClient Http = new HttpClient();
        readonly string address;

        public RpcClient(string address) { this.address = address; }

        public async Task<RequestResult<ResponseValue<List<TokenAccount>>>> GetTokenAccountsByOwnerAsync(string ownerPubKey, string tokenMintPubKey = null, string tokenProgramId = null, Commitment commitment = Commitment.Finalized)
        {
            var filter = tokenMintPubKey != null ? new Dictionary<string, string> { ["mint"] = tokenMintPubKey } : new Dictionary<string, string> { ["programId"] = tokenProgramId };
            string request = RpcRequestBuilder.Build("getTokenAccountsByOwner", ownerPubKey, filter, new { encoding = "jsonParsed", commitment = commitment.ToString().ToLowerInvariant() });
            var result = new RequestResult<ResponseValue<List<TokenAccount>>>();
            try
            {
                var body = new StringContent(request, Encoding.UTF8, "application/json");
                // The cluster address goes through UrlMap.Rewrite before the POST, which the SDK's
                // client does not do; without a matching entry the request goes to the address
                // itself.
                using var response = await Http.PostAsync(UnityEngine.StandIn.UrlMap.Rewrite(address), body).ConfigureAwait(false);
                using var doc = JsonDocument.Parse(await response.Content.ReadAsStringAsync().ConfigureAwait(false));
                if (!response.IsSuccessStatusCode || !doc.RootElement.TryGetProperty("result", out var r))
                {
                    result.Reason = doc.RootElement.TryGetProperty("error", out var e) ? e.ToString() : response.ReasonPhrase;
                    return result;
                }
                var value = new ResponseValue<List<TokenAccount>> { Slot = r.GetProperty("context").GetProperty("slot").GetUInt64(), Value = new List<TokenAccount>() };
                foreach (var a in r.GetProperty("value").EnumerateArray())
                {
                    var amount = a.GetProperty("account").GetProperty("data").GetProperty("parsed").GetProperty("info").GetProperty("tokenAmount");
                    value.Value.Add(new TokenAccount
                    {
                        PublicKey = a.GetProperty("pubkey").GetString(),
                        Account = new TokenAccountInfo { Data = new TokenAccountData { Parsed = new ParsedTokenAccountData { Info = new TokenAccountInfoDetails
                        {
                            TokenAmount = new TokenBalance { Amount = amount.GetProperty("amount").GetString(), Decimals = amount.GetProperty("decimals").GetInt32() },
                        } } } },
                    });
                }
                result.Result = value;
                result.WasSuccessful = true;
            }
            catch (Exception e) when (e is HttpRequestException || e is JsonException || e is KeyNotFoundException || e is InvalidOperationException)
            {
                result.Reason = e.Message;
            }
            return result;
        }
    }
}
