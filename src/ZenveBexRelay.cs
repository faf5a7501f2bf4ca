/*
 * Forwards TCP connections accepted on a loopback port to a fixed remote address and port.
 * RunAsync accepts in a loop and starts RelayAsync for each client without awaiting it, so
 * connections run independently. Dispose sets the stopped flag and then stops the listener, which
 * ends the loop.
 */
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
        listener = new TcpListener(IPAddress.Loopback, localPort);
        // Exclusive use keeps another socket from binding the same local port while this one
        // listens.
        listener.Server.ExclusiveAddressUse = true;
        address = remoteAddress;
        port = remotePort;
        listener.Start();
    }

    public async Task RunAsync()
    {
        while (true)
        {
            TcpClient client;
            try { client = await listener.AcceptTcpClientAsync().ConfigureAwait(false); }
            catch (ObjectDisposedException) { return; }
            catch (SocketException) { if (stopped) return; throw; }
            RelayAsync(client);
        }
    }

    private async void RelayAsync(TcpClient client)
    {
        using (client)
        using (var server = new TcpClient())
        {
            try
            {
                client.NoDelay = true;
                server.NoDelay = true;
                await server.ConnectAsync(address, port).ConfigureAwait(false);
                var clientStream = client.GetStream();
                var serverStream = server.GetStream();
                // When either direction finishes, awaiting the finished task surfaces its error,
                // and leaving the using blocks closes both sockets, which ends the other copy.
                var copy = Task.WhenAny(
                    clientStream.CopyToAsync(serverStream),
                    serverStream.CopyToAsync(clientStream)).ConfigureAwait(false);
                await (await copy).ConfigureAwait(false);
            }
            catch (SocketException error) { Log(port, error); }
            catch (IOException error) { Log(port, error); }
            catch (ObjectDisposedException) { }
        }
    }

    private static void Log(int port, Exception error)
    {
    }

    public void Dispose()
    {
        stopped = true;
        listener.Stop();
    }
}
