using System;

namespace Meltavik
{
    // Where the game's API lives, and whether this launch may write to it.
    public static class AnalyticsClient
    {
        // -api URL points the game at another server; the default is this machine
        public static string ApiBaseUrl = Arg("-api") ?? "http://127.0.0.1:8790";

        // a QA launch (-qa) never lands on the public board
        public static bool QaSuppressesUpload = Array.IndexOf(Environment.GetCommandLineArgs(), "-qa") >= 0;

        static string Arg(string name)
        {
            string[] args = Environment.GetCommandLineArgs();
            int i = Array.IndexOf(args, name);
            // A trailing slash is dropped. A flag given last on the command line, with no value
            // after it, gives null, so the default stands.
            return i >= 0 && i + 1 < args.Length ? args[i + 1].TrimEnd('/') : null;
        }
    }
}
