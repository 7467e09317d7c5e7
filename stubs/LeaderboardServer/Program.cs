// A stand-in for Meltavik's leaderboard server, not the real service: the same three routes the game
// calls, with the board kept in memory only, so it starts empty on every run.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace LeaderboardServer;

// one tester's best run on one layout
sealed class Run
{
    public string Layout, Tester, Name;
    public int Bank, Seconds, Level;
    public long Seq;   // post order, so equal banks rank the earlier post first
}

sealed record Refusal(bool ok, string error);

static class Program
{
    static readonly HashSet<string> Tokens = new HashSet<string>();
    static readonly List<Run> Runs = new List<Run>();
    static readonly Refusal NotFound = No("not found");
    static long _seq;

    static void Main(string[] args)
    {
        int port = args.Length > 0 ? int.Parse(args[0]) : 8790;
        var http = new HttpListener();
        http.Prefixes.Add("http://127.0.0.1:" + port + "/");
        http.Start();
        Console.WriteLine("leaderboard listening on http://127.0.0.1:" + port);
        while (true)
        {
            // one request at a time, so the board needs no lock
            var ctx = http.GetContext();
            try
            {
                var r = Handle(ctx.Request);
                byte[] bytes = JsonSerializer.SerializeToUtf8Bytes(r);
                var res = ctx.Response;
                res.StatusCode = ReferenceEquals(r, NotFound) ? 404 : r is Refusal ? 400 : 200;
                res.ContentType = "application/json; charset=utf-8";
                res.ContentLength64 = bytes.Length;
                res.OutputStream.Write(bytes, 0, bytes.Length);
                res.Close();
            }
            catch (Exception e)
            {
                // a client that hung up, or a reply HttpListener already sent itself (411), must not stop the board
                Console.Error.WriteLine("request failed: " + e.Message);
                try { ctx.Response.Abort(); } catch (Exception) { }
            }
        }
    }

    static object Handle(HttpListenerRequest req)
    {
        string route = req.HttpMethod + " " + req.Url.AbsolutePath;
        if (route == "GET /api/run-token")
        {
            string sig = RandomNumberGenerator.GetHexString(32, true);
            Tokens.Add(sig);
            return new { sig };
        }
        if (route == "GET /api/leaderboard")
        {
            string layout = req.QueryString["layout"];
            var board = Ranked(string.IsNullOrEmpty(layout) || layout == "ALL" ? null : layout);
            var top = board.Take(10).Select((r, i) => new { rank = i + 1, name = r.Name, bank = r.Bank, seconds = r.Seconds, level = r.Level });
            return new { entries = top.ToList(), total = board.Count };
        }
        if (route == "POST /api/leaderboard")
        {
            using (var sr = new StreamReader(req.InputStream, Encoding.UTF8))
            {
                return Post(sr.ReadToEnd());
            }
        }
        return NotFound;
    }

    static object Post(string body)
    {
        JsonObject root = null;
        try { root = JsonNode.Parse(body) as JsonObject; } catch (JsonException) { }
        if (root == null)
            return No("bad request");

        // any POST that presents a token spends it, whatever else is wrong with the post
        string sig = (root["token"] as JsonObject)?["sig"] is JsonValue v && v.TryGetValue(out string s) ? s : null;
        if (sig == null || !Tokens.Remove(sig))
            return No("bad token");

        Run post;
        string end;
        try
        {
            var e = root["entry"].AsObject();
            end = Str(e, "end");
            post = new Run { Layout = Str(e, "layout"), Tester = Str(e, "tester"), Name = Str(e, "name").Trim(),
                             Bank = Num(e, "salvage"), Seconds = Num(e, "seconds"), Level = Num(e, "level") };
        }
        catch (Exception)
        {
            // no entry, or a field of the wrong type: a malformed body, not a crash
            return No("bad request");
        }

        string name = post.Name;
        if (end != "extracted")
            return No("only extracted runs rank");
        if (name.Length < 3)
            return No("name too short");
        if (name.Length > 16)
            return No("name too long");
        if (!name.Any(char.IsLetterOrDigit))
            return No("name needs a letter or a digit");

        int at = Runs.FindIndex(r => r.Layout == post.Layout && r.Tester == post.Tester);
        bool improved = at < 0 || post.Bank > Runs[at].Bank;
        if (improved)
        {
            post.Seq = ++_seq;
            if (at < 0)
                Runs.Add(post);
            else
                Runs[at] = post;
        }
        else
        {
            post = Runs[at];
            post.Name = name;   // the latest name stands even when the run itself does not
        }
        var board = Ranked(post.Layout);
        return new { ok = true, error = "", rank = board.IndexOf(post) + 1, total = board.Count, improved };
    }

    // layout null = every layout's entries together
    static List<Run> Ranked(string layout)
    {
        return Runs.Where(r => layout == null || r.Layout == layout).OrderByDescending(r => r.Bank).ThenBy(r => r.Seq).ToList();
    }

    static Refusal No(string why) => new Refusal(false, why);

    // a wrong type throws, which Post answers as a bad request
    static string Str(JsonObject o, string key) => o[key] == null ? "" : o[key].GetValue<string>();
    static int Num(JsonObject o, string key) => o[key] == null ? 0 : o[key].GetValue<int>();
}
