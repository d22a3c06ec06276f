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
        string data = Path.Combine(Store.AppDir, "data");
        if (Directory.Exists(data)) Directory.Delete(data, true);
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
