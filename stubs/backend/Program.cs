// Stand-in for the game's server (its edge functions), the chain's RPC node and the crash collector:
// the routes, sign-in sessions, the client version gate, the JSON-RPC balance call and the crash reports.
//   POST /functions/v1/{name}   the edge functions (Functions.cs) and report-crash
//   GET  /functions/v1/report-crash   the crash reports kept so far, as a JSON array
//   POST /rpc                   JSON-RPC getTokenAccountsByOwner: the wallet's CC balance in dust
// Settings: MIN_CLIENT_VERSION (unset = no gate), CLIENT_DOWNLOAD_URL, FAIL_BOSS_PAYOUTS (the first N boss-reward
// transfers fail; unset = none).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;

namespace Backend
{
    // One answer: an HTTP status and a body serialized as it is (field names as written).
    record Reply(int Status, object Body);

    class Session
    {
        public string Token;
        public string Wallet;
        public long ExpiresAt;
    }

    static class Program
    {
        const int TokenSeconds = 3600;
        const string Superseded = "{\"error\":\"session superseded\",\"reason_code\":\"session_superseded\"}";
        const string Unauthorized = "{\"error\":\"unauthorized\"}";

        static readonly Dictionary<string, Session> Sessions = new Dictionary<string, Session>();
        static readonly Dictionary<string, string> CurrentToken = new Dictionary<string, string>();

        public static void Main(string[] args)
        {
            var builder = WebApplication.CreateBuilder(args);
            builder.Logging.SetMinimumLevel(LogLevel.Warning);
            var app = builder.Build();

            app.MapPost("/functions/v1/{name}", (Func<string, HttpRequest, Task<IResult>>)HandleFunction);
            app.MapGet("/functions/v1/report-crash", (Func<IResult>)(() =>
            {
                lock (Store.Gate) return Json(200, "[" + string.Join(",", Store.CrashReports) + "]");
            }));
            app.MapPost("/rpc", (Func<HttpRequest, Task<IResult>>)HandleRpc);

            app.Lifetime.ApplicationStarted.Register(() =>
                Console.WriteLine("[backend] stand-in listening on " + string.Join(", ", app.Urls)));
            app.Run();
        }

        static async Task<IResult> HandleFunction(string name, HttpRequest req)
        {
            string raw;
            using (var reader = new StreamReader(req.Body, Encoding.UTF8)) raw = await reader.ReadToEndAsync();

            if (name == "report-crash") return ReportCrash(raw);
            Console.WriteLine("[backend] " + name);

            string gate = VersionGate(req.Headers["x-client-version"].ToString());
            if (gate != null) return Json(426, gate);

            JsonObject body;
            try { body = string.IsNullOrWhiteSpace(raw) ? new JsonObject() : JsonNode.Parse(raw) as JsonObject; }
            catch (JsonException) { body = null; }
            if (body == null) return Json(400, "{\"ok\":false,\"error\":\"bad_request\",\"reason_code\":\"bad_request\"}");

            lock (Store.Gate)
            {
                if (name == "auth-verify") return ToResult(AuthVerify(body));
                if (name == "game-config") return ToResult(Functions.GameConfig());
                if (!Functions.Table.TryGetValue(name, out var fn))
                    return Json(404, "{\"error\":\"unknown function\"}");

                string auth = req.Headers["Authorization"].ToString();
                string token = auth.StartsWith("Bearer ", StringComparison.Ordinal) ? auth.Substring(7).Trim() : "";
                if (!Sessions.TryGetValue(token, out var s) || s.ExpiresAt <= Ids.UnixNow()) return Json(401, Unauthorized);
                if (CurrentToken[s.Wallet] != token) return Json(401, Superseded);

                Account a = Store.Get(s.Wallet);
                a.RollDay();
                a.RollStock();
                return ToResult(fn(a, body));
            }
        }

        // Verifies the Ed25519 signature of the message with the wallet's key, and that the message names the wallet.
        // A new token replaces the wallet's older one, which from then on answers "session superseded".
        static Reply AuthVerify(JsonObject b)
        {
            string wallet = Functions.Str(b, "wallet");
            string sigText = Functions.Str(b, "signature");
            string message = Functions.Str(b, "message");
            if (string.IsNullOrEmpty(wallet) || string.IsNullOrEmpty(sigText) || message == null)
                return new Reply(400, new { error = "wallet, signature and message are required", reason_code = "bad_request" });

            byte[] key = Ids.FromBase58(wallet);
            byte[] sig;
            try { sig = Convert.FromBase64String(sigText); }
            catch (FormatException) { sig = null; }
            if (key == null || key.Length != 32 || sig == null || sig.Length != 64)
                return new Reply(401, new { error = "invalid signature", reason_code = "invalid_signature" });

            bool namesWallet = message.Replace("\r", "").Split('\n').Any(line => line.Trim() == "Wallet: " + wallet);
            if (!namesWallet)
                return new Reply(401, new { error = "message does not name the wallet", reason_code = "wallet_mismatch" });

            var signer = new Ed25519Signer();
            signer.Init(false, new Ed25519PublicKeyParameters(key, 0));
            byte[] data = Encoding.UTF8.GetBytes(message);
            signer.BlockUpdate(data, 0, data.Length);
            if (!signer.VerifySignature(sig))
                return new Reply(401, new { error = "invalid signature", reason_code = "invalid_signature" });

            Store.Get(wallet);
            var session = new Session { Token = Ids.NewToken(), Wallet = wallet, ExpiresAt = Ids.UnixNow() + TokenSeconds };
            Sessions[session.Token] = session;
            CurrentToken[wallet] = session.Token;
            Console.WriteLine("[backend] signed in " + wallet);
            return new Reply(200, new { token = session.Token, expires_at = session.ExpiresAt });
        }

        // Null when the client may pass; otherwise the 426 body.
        static string VersionGate(string clientVersion)
        {
            string min = Environment.GetEnvironmentVariable("MIN_CLIENT_VERSION");
            if (string.IsNullOrWhiteSpace(min)) return null;
            if (CompareVersions(clientVersion, min) >= 0) return null;
            string url = Environment.GetEnvironmentVariable("CLIENT_DOWNLOAD_URL");
            if (string.IsNullOrWhiteSpace(url)) url = "https://downloads.example/latest";
            return JsonSerializer.Serialize(new
            {
                error = "client outdated",
                reason_code = "client_outdated",
                min_version = min.Trim(),
                client_download_url = url,
            });
        }

        // Compares dotted versions part by part as numbers; a missing or unreadable part counts as 0.
        static int CompareVersions(string a, string b)
        {
            string[] pa = (a ?? "").Trim().Split('.');
            string[] pb = (b ?? "").Trim().Split('.');
            for (int i = 0; i < Math.Max(pa.Length, pb.Length); i++)
            {
                long x = i < pa.Length && long.TryParse(pa[i], out long xv) ? xv : 0;
                long y = i < pb.Length && long.TryParse(pb[i], out long yv) ? yv : 0;
                if (x != y) return x < y ? -1 : 1;
            }
            return 0;
        }

        static IResult ReportCrash(string raw)
        {
            string report;
            try { report = JsonNode.Parse(raw)?.ToJsonString() ?? "null"; }
            catch (JsonException) { report = JsonSerializer.Serialize(raw); }
            int id;
            lock (Store.Gate)
            {
                Store.CrashReports.Add(report);
                id = Store.CrashReports.Count;
            }
            Console.WriteLine("[crash-report " + id + "] " + report);
            return Json(200, "{\"ok\":true,\"id\":" + id + "}");
        }

        static async Task<IResult> HandleRpc(HttpRequest req)
        {
            string raw;
            using (var reader = new StreamReader(req.Body, Encoding.UTF8)) raw = await reader.ReadToEndAsync();
            JsonObject call;
            try { call = JsonNode.Parse(raw) as JsonObject; }
            catch (JsonException) { call = null; }
            if (call == null) return Json(200, RpcError(null, -32700, "Parse error"));

            JsonNode id = call["id"]?.DeepClone();
            string method = Functions.Str(call, "method");
            if (method != "getTokenAccountsByOwner") return Json(200, RpcError(id, -32601, "Method not found"));
            // Only the first parameter, the owner, is read. A Solana node also requires a mint or
            // programId filter as the second parameter and takes an encoding config as the third;
            // both are ignored here, so every call answers with the one CC token account whatever
            // mint is asked for.
            string owner = (call["params"] as JsonArray)?.FirstOrDefault() is JsonValue first && first.TryGetValue(out string o) ? o : null;
            // Any non-empty string passes as the owner, while a Solana node answers Invalid params
            // for one that is not a valid base58 public key.
            if (string.IsNullOrEmpty(owner)) return Json(200, RpcError(id, -32602, "Invalid params"));

            var value = new JsonArray();
            long slot;
            lock (Store.Gate)
            {
                slot = Store.Slot;
                if (Store.Accounts.TryGetValue(owner, out var a))
                {
                    // The entry is cut down to the token amount. It is always in parsed form
                    // whatever encoding is asked, and decimals is fixed at 6. A Solana node
                    // answering with jsonParsed also gives lamports, owner, executable, rentEpoch
                    // and space for the account, and adds uiAmount and uiAmountString beside
                    // amount and decimals.
                    value.Add(new JsonObject
                    {
                        ["pubkey"] = Ids.TokenAccount(owner),
                        ["account"] = new JsonObject
                        {
                            ["data"] = new JsonObject
                            {
                                ["parsed"] = new JsonObject
                                {
                                    ["info"] = new JsonObject
                                    {
                                        ["tokenAmount"] = new JsonObject
                                        {
                                            ["amount"] = a.CcDust.ToString(System.Globalization.CultureInfo.InvariantCulture),
                                            ["decimals"] = 6,
                                        },
                                    },
                                },
                            },
                        },
                    });
                }
            }
            var answer = new JsonObject
            {
                ["jsonrpc"] = "2.0",
                ["id"] = id,
                ["result"] = new JsonObject { ["context"] = new JsonObject { ["slot"] = slot }, ["value"] = value },
            };
            return Json(200, answer.ToJsonString());
        }

        static string RpcError(JsonNode id, int code, string message) =>
            new JsonObject
            {
                ["jsonrpc"] = "2.0",
                ["id"] = id,
                ["error"] = new JsonObject { ["code"] = code, ["message"] = message },
            }.ToJsonString();

        static IResult ToResult(Reply r) => Json(r.Status, r.Body as string ?? JsonSerializer.Serialize(r.Body));

        static IResult Json(int status, string json) => Results.Text(json, "application/json", Encoding.UTF8, status);
    }
}
