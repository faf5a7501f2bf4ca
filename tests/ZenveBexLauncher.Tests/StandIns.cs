/*
 * Shared helpers for the tests: paths to the stubs folder and its www tree, temporary folders,
 * publishing through the StandIn tool and running processes. They also provide one UI thread for
 * window tests and reflection access to non-public members. Publish and StandIn run the external
 * StandIn.dll with dotnet and wait for it to exit. Ui queues its body onto the single UI thread
 * that StartUiThread creates when the class is first used.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Reaches the stand-ins that stubs/start.sh runs, and the window's own code.
internal static class StandIns
{
    internal static readonly string Stubs = FindStubs();
    internal static readonly string Www = Path.Combine(Stubs, "www");
    internal static readonly Uri Downloads = new Uri("https://downloads.launcher.example/");

    /// <summary>
    /// Walks up from the test binaries until a folder contains stubs.
    /// </summary>
    private static string FindStubs()
    {
        string folder = AppDomain.CurrentDomain.BaseDirectory;
        while (!Directory.Exists(Path.Combine(folder, "stubs"))) folder = Path.GetDirectoryName(folder);
        return Path.Combine(folder, "stubs");
    }

    internal static string Temporary()
    {
        // A GUID without hyphens makes each folder name unique across tests and runs.
        string folder = Path.Combine(Path.GetTempPath(), "zenvebex-test-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        return folder;
    }

    /// <summary>A copy of the sample client that stubs/start.sh publishes.</summary>
    internal static string SampleClient()
    {
        string copy = Temporary(), client = Path.Combine(Stubs, "run", "client");
        foreach (string file in Directory.GetFiles(client, "*", SearchOption.AllDirectories))
        {
            // Keeping the part of each path after the client root preserves the relative layout,
            // so client/system/l2.ini is copied to copy/system/l2.ini.
            string target = copy + file.Substring(client.Length);
            Directory.CreateDirectory(Path.GetDirectoryName(target));
            File.Copy(file, target);
        }
        return copy;
    }

    /// <summary>Publishes a client folder under a fresh path of the download stand-in.</summary>
    internal static Uri Publish(string client, string version)
    {
        string name = "t-" + Guid.NewGuid().ToString("N");
        StandIn("publish", client, Path.Combine(Www, name), version);
        // The trailing slash makes relative paths such as releases/current.json resolve inside
        // this release's folder instead of replacing its last segment.
        return new Uri(Downloads, name + "/");
    }

    internal static void StandIn(params string[] args)
    {
        // Each argument is wrapped in double quotes so that paths with spaces stay one argument.
        Run("dotnet", "\"" + Path.Combine(Stubs, "run", "standin", "StandIn.dll") + "\" \"" + string.Join("\" \"", args) + "\"");
    }

    internal static int Run(string file, string args)
    {
        // Shell execution is off so the process starts directly and its exit code can be read
        // after it finishes.
        using (Process process = Process.Start(new ProcessStartInfo(file, args) { UseShellExecute = false }))
        {
            process.WaitForExit();
            return process.ExitCode;
        }
    }

    // Mono posts every WinForms continuation to the first UI thread, so all window tests share one.
    private static readonly System.Collections.Concurrent.BlockingCollection<Action> UiWork = StartUiThread();

    private static System.Collections.Concurrent.BlockingCollection<Action> StartUiThread()
    {
        var work = new System.Collections.Concurrent.BlockingCollection<Action>();
        // The thread installs a WindowsFormsSynchronizationContext and then loops forever. It runs
        // queued work when some arrives within 10 ms and otherwise pumps pending window messages.
        // As a background thread it does not keep the test process alive.
        Thread thread = new Thread(delegate()
        {
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            while (true)
            {
                Action next;
                if (work.TryTake(out next, 10)) next();
                else Application.DoEvents();
            }
        }) { IsBackground = true };
        // Windows Forms controls need a single-threaded apartment.
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        return work;
    }

    /// <summary>Runs the body on the UI thread, pumping messages until it ends.</summary>
    internal static void Ui(Func<Task> body)
    {
        Exception failure = null;
        using (ManualResetEventSlim done = new ManualResetEventSlim())
        {
            UiWork.Add(delegate()
            {
                try
                {
                    Task task = body();
                    // Pumping messages here lets awaits inside the body resume on this same thread
                    // until the task completes.
                    Until(() => task.IsCompleted);
                    task.GetAwaiter().GetResult();
                }
                catch (Exception error) { failure = error; }
                done.Set();
            });
            done.Wait();
        }
        // Rethrows on the test thread and keeps the original stack trace.
        if (failure != null) ExceptionDispatchInfo.Capture(failure).Throw();
    }

    internal static void Click(Control control)
    {
        // Raises the Click event through the protected OnClick method, as a user click would.
        typeof(Control).GetMethod("OnClick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(control, new object[] { EventArgs.Empty });
    }

    internal static void Until(Func<bool> done, int seconds = 60)
    {
        Stopwatch clock = Stopwatch.StartNew();
        // Polls every 10 ms while pumping messages and throws TimeoutException after the given
        // number of seconds, 60 by default.
        while (!done())
        {
            if (clock.Elapsed > TimeSpan.FromSeconds(seconds)) throw new TimeoutException();
            Application.DoEvents();
            Thread.Sleep(10);
        }
    }

    /// <summary>Changes one character inside a field of a signed envelope.</summary>
    internal static string Flip(string envelope, string field)
    {
        // The search text is the quoted field name, a colon and an opening quote, which is
        // field.Length + 4 characters. Adding field.Length + 14 therefore lands on the 11th
        // character of the value; for payload that is 21 characters past the match.
        int index = envelope.IndexOf("\"" + field + "\":\"", StringComparison.Ordinal) + field.Length + 14;
        // The character becomes B if it was A and A otherwise, so it always changes.
        return envelope.Substring(0, index) + (envelope[index] == 'A' ? 'B' : 'A') + envelope.Substring(index + 1);
    }

    internal static T Field<T>(object owner, string name)
    {
        // Reads a non-public instance field by name; Field, SetField and Call give the tests
        // access to a window's private state.
        return (T)owner.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(owner);
    }

    internal static void SetField(object owner, string name, object value)
    {
        owner.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).SetValue(owner, value);
    }

    internal static object Call(object owner, string name, params object[] args)
    {
        return owner.GetType().GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(owner, args);
    }
}
