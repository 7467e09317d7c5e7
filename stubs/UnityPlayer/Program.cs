// Plays Unity's part for the headless stand-in of UnityEngine: boots the game, then runs frames on the commands read from stdin.
// The game reads its own launch arguments (Environment.GetCommandLineArgs), so they are only passed through.
using System;
using System.Globalization;
using System.Reflection;
using UnityEngine;

/// <summary>
/// Boots the game through Headless, then runs one stdin command per line until input ends or an
/// exit code is set. A malformed line is echoed back after "? " rather than ending the session.
/// </summary>
static class Program
{
    static float F(string s) => float.Parse(s, CultureInfo.InvariantCulture);

    static KeyCode Key(string s) =>
        Enum.TryParse(s, true, out KeyCode k) && Enum.IsDefined(k) && !char.IsDigit(s[0]) ? k : throw new FormatException(s);

    static int Main()
    {
        Headless.Start(Assembly.Load("Meltavik"));
        if (Headless.ExitCode is int early) return early;
        string line;
        while ((line = Console.ReadLine()) != null)
        {
            string[] p = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (p.Length == 0) continue;
            try
            {
                switch (p[0])
                {
                    case "wait": Headless.Run(F(p[1])); break;
                    case "mouse": Headless.MouseMove(F(p[1]), F(p[2])); break;
                    case "click": Headless.Click(F(p[1]), F(p[2])); break;
                    case "down": Headless.KeyDown(Key(p[1])); break;
                    case "up": Headless.KeyUp(Key(p[1])); break;
                    case "tap": Headless.Tap(Key(p[1])); break;
                    case "type": int at = line.IndexOf("type") + 4; Headless.Type(at < line.Length ? line.Substring(at + 1) : ""); break;
                    case "size": Headless.SetScreen(int.Parse(p[1]), int.Parse(p[2])); break;
                    case "screen":
                        foreach (Drawn d in Headless.Screen)
                            Console.WriteLine(Mathf.RoundToInt(d.rect.x) + " " + Mathf.RoundToInt(d.rect.y) + " " + Mathf.RoundToInt(d.rect.width) + " "
                                + Mathf.RoundToInt(d.rect.height) + " " + d.text.Replace("\n", "\\n"));
                        Console.WriteLine("end");
                        break;
                    default: throw new FormatException();
                }
            }
            catch (Exception e) when (e is FormatException || e is IndexOutOfRangeException || e is OverflowException)
            {
                Console.WriteLine("? " + line);
            }
            Console.Out.Flush();
            if (Headless.ExitCode is int code) return code;
        }
        return 0;
    }
}
