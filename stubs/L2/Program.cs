// Stand-in for the game client system/L2.exe, which can't be had here. It connects to the login
// and world ports on this machine, as the real client does, writes what comes back to L2.log in
// its folder, stays up a while and exits.
using System;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;

internal static class Program
{
    private static int Main()
    {
        string log = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "L2.log");
        int failures = 0;
        foreach (int port in new[] { 2106, 7777 })
        {
            try
            {
                using (TcpClient client = new TcpClient("127.0.0.1", port))
                {
                    byte[] sent = Encoding.ASCII.GetBytes("hello " + port);
                    client.GetStream().Write(sent, 0, sent.Length);
                    byte[] answer = new byte[sent.Length];
                    int read = 0;
                    client.ReceiveTimeout = 5000;
                    while (read < answer.Length)
                    {
                        int count = client.GetStream().Read(answer, read, answer.Length - read);
                        if (count == 0) break;
                        read += count;
                    }
                    File.AppendAllText(log, DateTime.Now.ToString("s") + " port " + port + " answered: " + Encoding.ASCII.GetString(answer, 0, read) + Environment.NewLine);
                }
            }
            catch (Exception error)
            {
                failures++;
                File.AppendAllText(log, DateTime.Now.ToString("s") + " port " + port + " failed: " + error.Message + Environment.NewLine);
            }
        }
        Thread.Sleep(20000);
        return failures;
    }
}
