using System;
using System.IO;
using ZalteRio;
using Xunit;

// The program keeps its data in static state (Store), so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>Starts the program's store on a fresh data folder, as Program.Main does.</summary>
public static class TestShop
{
    public static void Fresh()
    {
        Environment.SetEnvironmentVariable(HarnessGuard.Variable, "1");
        // A new start of the program: switches a test may have set are off again.
        Receipt.RasterDryRun = false;
        // Tests move the program's clock (Host.Clock) to other dates: the machine's own trial record in
        // the registry must not take those dates, so the store's licence keeps its trial in the data
        // folder only (License.NoRegistry, the licence's own switch for this). The trial stays in force.
        typeof(License).GetField("NoRegistry", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).SetValue(null, true);
        Host.Clock = new SystemClock();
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
