using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;

// The server stand-in (stubs/backend) on a free port of this machine, with GAME_URL_MAP pointing the game's fixed
// server, crash and chain addresses at it.
public sealed class Server : IDisposable
{
    public readonly string Url;
    // What the stand-in printed: a line for each function called.
    public readonly List<string> Output = new List<string>();
    readonly Process process;

    // failPayouts: the stand-in's FAIL_BOSS_PAYOUTS setting, the first boss-reward transfers that fail.
    public Server(int failPayouts = 0)
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        Url = "http://127.0.0.1:" + port;
        string dll = typeof(Server).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().Single(a => a.Key == "BackendDll").Value;
        process = Process.Start(new ProcessStartInfo("dotnet", $"\"{dll}\" --urls {Url}")
        {
            RedirectStandardOutput = true, UseShellExecute = false, Environment = { ["FAIL_BOSS_PAYOUTS"] = failPayouts.ToString() },
        });
        process.OutputDataReceived += (_, e) => { if (e.Data != null) lock (Output) Output.Add(e.Data); };
        process.BeginOutputReadLine();
        using var http = new HttpClient();
        for (int i = 0; i < 100; i++)
        {
            try
            {
                http.GetAsync(Url + "/functions/v1/report-crash").Result.EnsureSuccessStatusCode();
                break;
            }
            catch (AggregateException)
            {
                Thread.Sleep(100);
            }
        }
        Environment.SetEnvironmentVariable("GAME_URL_MAP",
            $"https://your-project.supabase.example={Url};https://crash-reports.example={Url};https://api.devnet.solana.com={Url}/rpc");
    }

    public string Get(string path)
    {
        using var http = new HttpClient();
        return http.GetStringAsync(Url + path).Result;
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("GAME_URL_MAP", null);
        if (!process.HasExited) process.Kill(true);
        process.Dispose();
    }
}
