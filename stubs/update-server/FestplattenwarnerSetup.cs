// Stand-in for the Festplattenwarner setup program that the update server hands out. It installs
// nothing: it records the command line it was started with in FestplattenwarnerSetup.calls beside
// itself and exits with 0. update-server.sh compiles it with mcs.
using System;
using System.IO;

internal static class FestplattenwarnerSetup
{
    private static int Main(string[] args)
    {
        File.AppendAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "FestplattenwarnerSetup.calls"), DateTime.Now.ToString("s") + " " + string.Join(" ", args) + Environment.NewLine);
        return 0;
    }
}
