using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;

public sealed class ZenveBexRelay : IDisposable
{
    private readonly TcpListener listener;
    private readonly string address;
    private readonly int port;
    private volatile bool stopped;

    public ZenveBexRelay(int localPort, string remoteAddress, int remotePort)
    {
        // Binds to loopback only, so just local programs can reach the relay.
        listener = new TcpListener(IPAddress.Loopback, localPort);
        listener.Server.ExclusiveAddressUse = true;
        address = remoteAddress;
        port = remotePort;
        // Starts listening in the constructor, so a busy port fails here rather than in RunAsync.
        listener.Start();
    }

    public async Task RunAsync()
    {
        while (true)
        {
            TcpClient client;
            // Dispose stops the listener, which makes a pending accept throw; the stopped flag
            // tells that shutdown apart from a real socket error.
            try { client = await listener.AcceptTcpClientAsync().ConfigureAwait(false); }
            catch (ObjectDisposedException) { return; }
            catch (System.Net.Sockets.SocketException) { if (stopped) return; throw; }
            RelayAsync(client);
        }
    }

    /// <summary>
    /// Async void so each connection runs without blocking the accept loop; exceptions not caught
    /// here would go unobserved by RunAsync.
    /// </summary>
    private async void RelayAsync(TcpClient client)
    {
        using(client)
        using(TcpClient upstream = new TcpClient())
        {
            try
            {
                client.NoDelay = true; upstream.NoDelay = true;
                await upstream.ConnectAsync(address, port).ConfigureAwait(false);
                Stream inbound = client.GetStream(), outbound = upstream.GetStream();
                // Finishes when either direction ends, and the outer await rethrows that copy's
                // fault; leaving the using block then closes both sockets, which ends the other
                // copy.
                await await Task.WhenAny(inbound.CopyToAsync(outbound), outbound.CopyToAsync(inbound)).ConfigureAwait(false);
            }
            catch(SocketException ex) { Log(port, ex); }
            catch(IOException ex) { Log(port, ex); }
            catch(ObjectDisposedException) { }
        }
    }

    private static void Log(int port, Exception error)
    {
    }

    public void Dispose() { stopped = true; listener.Stop(); }
}
