// Stand-in for the launcher's test-mode marker program: the managed exe (assembly name
// FixtureMarker) that the launcher pins by SHA-256 and starts instead of the game in test mode.
// It copies its command line and the launcher-identity.json the window wrote beside it into
// fixture-marker-result.txt in its working directory, then exits.
using System;
using System.IO;

static class FixtureMarker
{
    static int Main(string[] args)
    {
        string identity = File.Exists("launcher-identity.json") ? File.ReadAllText("launcher-identity.json") : "";
        File.WriteAllText("fixture-marker-result.txt", string.Join("\n", args) + "\n" + identity);
        return 0;
    }
}
