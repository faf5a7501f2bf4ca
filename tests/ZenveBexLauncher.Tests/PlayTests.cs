/*
 * Tests ZenveBexRelay, which forwards TCP traffic from a local port to a server. It also tests how
 * the launcher handles a busy relay port before any game is started. FreePort asks the system for
 * an unused loopback port by binding port 0, reading the port it was given and releasing it.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

public class PlayTests
{
    private static int FreePort()
    {
        TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    [Fact]
    public async Task RelayCarriesBytesBothWaysAndStopsOnDispose()
    {
        // The test server listens on a port chosen by the system, and the relay forwards from a
        // free local port to it.
        TcpListener server = new TcpListener(IPAddress.Loopback, 0);
        server.Start();
        int local = FreePort();
        Task run;
        using (ZenveBexRelay relay = new ZenveBexRelay(local, "127.0.0.1", ((IPEndPoint)server.LocalEndpoint).Port))
        {
            run = relay.RunAsync();
            using (TcpClient client = new TcpClient("127.0.0.1", local))
            using (TcpClient accepted = await server.AcceptTcpClientAsync())
            {
                byte[] buffer = new byte[5];
                await client.GetStream().WriteAsync(Encoding.ASCII.GetBytes("login"), 0, 5);
                Assert.Equal(5, await accepted.GetStream().ReadAsync(buffer, 0, 5));
                Assert.Equal("login", Encoding.ASCII.GetString(buffer));
                await accepted.GetStream().WriteAsync(Encoding.ASCII.GetBytes("world"), 0, 5);
                Assert.Equal(5, await client.GetStream().ReadAsync(buffer, 0, 5));
                Assert.Equal("world", Encoding.ASCII.GetString(buffer));
            }
        }
        // Disposing the relay must end RunAsync within five seconds; awaiting it afterwards
        // surfaces any error it ended with.
        Assert.Same(run, await Task.WhenAny(run, Task.Delay(5000)));
        await run;
        server.Stop();
        // After dispose, nothing listens on the local port, so connecting fails.
        Assert.Throws<SocketException>(() => new TcpClient("127.0.0.1", local));
    }

    [Fact]
    public void BusyRelayPortIsReportedAndStartsNoGame()
    {
        string folder = StandIns.Temporary();
        // Holding port 2106 keeps the launcher's relay from binding it.
        TcpListener busy = new TcpListener(IPAddress.Loopback, 2106);
        busy.Start();
        try
        {
            StandIns.Ui(delegate
            {
                using (PublicLauncherWindow window = new PublicLauncherWindow(new LauncherSettings { route = "Public", folder = folder }, StandIns.Downloads))
                {
                    StandIns.Call(window, "Launch");
                    Assert.Equal("Connection ports are in use. If this PC hosts ZenveBex, select Local.", StandIns.Field<Label>(window, "message").Text);
                    // Neither a game process nor a login relay was created.
                    Assert.Null(StandIns.Field<object>(window, "game"));
                    Assert.Null(StandIns.Field<object>(window, "loginRelay"));
                }
                return Task.FromResult(0);
            });
        }
        finally { busy.Stop(); }
        // The world relay was never left listening.
        new TcpListener(IPAddress.Loopback, 7777).Start();
    }
}
