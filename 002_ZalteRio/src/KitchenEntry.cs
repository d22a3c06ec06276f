/*
 * Starts the main program with only the --kitchen argument, ignoring given arguments.
 */
using System;

namespace ZalteRio
{
    public static class KitchenEntry
    {
        [STAThread]
        public static void Main(string[] args)
        {
            Program.Main(new[] { "--kitchen" });
        }
    }
}
