// Stand-in for the bundled Java 21 javaw.exe that NativeLaunch starts: a managed exe built for x64
// (NativeLaunch refuses x86 images), run by Mono through Process.Start. It records each argument
// it received, one a line, in javaw-arguments.txt in its working directory (the game profile
// folder), and exits. The other runtime files NativeLaunch checks are written by the tests.
using System.IO;

static class Javaw
{
    static int Main(string[] args)
    {
        File.WriteAllLines("javaw-arguments.txt", args);
        return 0;
    }
}
