/*
 * Drives a booted game through the disclosure and wallet sign-in against a test server, then waits
 * for the hub.
 */
using Xunit;

// Server-backed jobs, against the server stand-in.
[Collection("Engine")]
public class ServerJobTests
{
    [Fact]
    public void ConnectWalletSignsInThroughTheServerAndReachesTheHub()
    {
        using var server = new Server();
        using var world = new World();
        world.Click("ACCEPT");
        world.Click("CONNECT WALLET");
        // The hub wait starts only after authentication succeeds, so the hub showing without a
        // sign-in cannot pass.
        world.Until(() => WalletManager.Instance != null && WalletManager.Instance.IsAuthenticated, 20f, "sign-in");
        world.Until(() => world.Shows("FRESH RUN"), 20f, "hub");
    }
}
