// Runs the cloud stand-in (CloudStandIn) and the desktop sync stand-in (SyncGroupStandIn) as their own
// program on this machine, for trying the till's cloud mode by hand: it prints the two addresses (the
// pairing form's server field / cloud_api, and sync_api) and a pairing code, and keeps serving until
// Enter. The owner account the till signs in with comes from the command line.
// usage: mono stubs/cloud/bin/Debug/net48/CloudStandIn.exe <owner name> <password>
using System;

static class CloudStandInProgram
{
    static int Main(string[] args)
    {
        if (args.Length != 2) { Console.Error.WriteLine("usage: CloudStandIn.exe <owner name> <password>"); return 2; }
        using (var cloud = new CloudStandIn())
        using (var sync = new SyncGroupStandIn())
        {
            cloud.AddUser("u1", args[0], "owner", args[1]);
            cloud.Start();
            sync.Start();
            Console.WriteLine("cloud_api " + cloud.Url);
            Console.WriteLine("sync_api " + sync.Url);
            Console.WriteLine("pairing code " + cloud.IssueCode());
            Console.ReadLine();
            cloud.Stop();
        }
        return 0;
    }
}
