using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using ZalteRio;
using Xunit;
using Xunit.Sdk;

// The program keeps its data in static state (Store), so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
[assembly: TestTimeLimit]

/// <summary>A test that runs past its limit is stopped: its thread is interrupted, so a wait it is
/// stuck in throws, and the windows left open are closed, so a modal one no step answers ends; the
/// test then fails, naming itself and the windows, and the run goes on to the next test.</summary>
[AttributeUsage(AttributeTargets.Assembly)]
public sealed class TestTimeLimit : BeforeAfterTestAttribute
{
    const int Seconds = 300;
    readonly object _gate = new object();
    bool _ended;
    string _late;
    System.Threading.Timer _limit, _abort;

    public override void Before(MethodInfo test)
    {
        // The earlier tests' drawing objects are finalized here, while nothing draws (see Tests.csproj).
        GC.Collect();
        GC.WaitForPendingFinalizers();
        Thread runner = Thread.CurrentThread;
        _ended = false;
        _late = null;
        _limit = new System.Threading.Timer(delegate
        {
            lock (_gate)
            {
                if (_ended) return;
                _late = test.DeclaringType.Name + "." + test.Name + " ran past " + Seconds + " s";
                Form top = null;
                try { foreach (Form f in Application.OpenForms) { top = f; _late += "; open: " + TestUi.Texts(f); } }
                catch (InvalidOperationException) { }
                Console.Error.WriteLine(_late);
                runner.Interrupt();
                if (top != null) top.BeginInvoke((MethodInvoker)delegate
                {
                    foreach (Form f in Application.OpenForms.Cast<Form>().Reverse().ToList()) f.Close();
                });
            }
        }, null, Seconds * 1000, Timeout.Infinite);
        // A wait no interruption ends (a blocking socket read) ends by aborting the thread, which After takes back.
        _abort = new System.Threading.Timer(delegate { lock (_gate) { if (!_ended) runner.Abort(); } }, null, Seconds * 1000 + 10000, Timeout.Infinite);
    }

    public override void After(MethodInfo test)
    {
        lock (_gate) _ended = true;
        _limit.Dispose();
        _abort.Dispose();
        // An interruption that came as the test ended is not left for the next one.
        try { Thread.Sleep(0); } catch (ThreadInterruptedException) { }
        if ((Thread.CurrentThread.ThreadState & ThreadState.AbortRequested) != 0) Thread.ResetAbort();
        if (_late != null) throw new TimeoutException(_late);
    }
}

/// <summary>Starts the program's store on a fresh data folder, as Program.Main does.</summary>
public static class TestShop
{
    /// <param name="clock">The program's clock for the new start (the machine's when null), set before the
    /// data folder is emptied so that nothing starts the new trial by another clock.</param>
    public static void Fresh(IClock clock = null)
    {
        Environment.SetEnvironmentVariable(HarnessGuard.Variable, "1");
        TestUi.EndMains();
        // A new start of the program: switches a test may have set are off again.
        Receipt.RasterDryRun = false;
        // Tests move the program's clock (Host.Clock) to other dates: the machine's own trial record in
        // the registry must not take those dates, so the store's licence keeps its trial in the data
        // folder only (License.NoRegistry, the licence's own switch for this). The trial stays in force.
        typeof(License).GetField("NoRegistry", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).SetValue(null, true);
        Host.Clock = clock ?? new SystemClock();
        string data = Path.Combine(Store.AppDir, "data");
        // A thread of the test before (a log line, a timer) may still be writing there: try again.
        for (int i = 0; Directory.Exists(data); i++)
        {
            try { Directory.Delete(data, true); }
            catch (IOException) { if (i == 20) throw; System.Threading.Thread.Sleep(100); }
        }
        Restart();
    }

    /// <summary>Loads the store again from the same data folder, as a new start of the program.</summary>
    public static void Restart()
    {
        Store.Init();
        L.Init();
        Ui.LoadTheme();
        Ui.LoadScale();
    }

    /// <summary>The owner account the first run creates, signed in.</summary>
    public static User Owner()
    {
        User u = Store.CreateUser("Owner", "admin", "secret12");
        Session.Current = u;
        return u;
    }
}
