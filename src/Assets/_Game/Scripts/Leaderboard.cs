/*
 * Caches one layout's board in static state and posts finished runs, running each network call as
 * a coroutine on a MonoBehaviour the caller supplies. Refresh starts a fetch unless a fresh copy
 * of the same layout is cached, a fetch is already loading, or a post is in flight. A post fetches
 * a signed token first and sends it with the entry. On success it records the posted name and rank
 * and clears Loaded, so the next Refresh refetches and the fetch re-derives MyRank by matching
 * that name. Failures surface as short strings in Unavailable and PostNote, with details going to
 * Trace.Log.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;

namespace Meltavik
{
    // the run board, read and written over the same API base the telemetry uses
    // (GET /api/leaderboard, GET /api/run-token, POST /api/leaderboard)
    public static class Leaderboard
    {
        const int TimeoutSeconds = 8;      // a slow board must never hang a screen
        /// <summary>
        /// Seconds that Refresh reuses a loaded board before it will refetch the same layout.
        /// </summary>
        const float CacheFor = 45f;

        static string BaseUrl { get { return AnalyticsClient.ApiBaseUrl; } }

        public static readonly List<LbEntry> Board = new List<LbEntry>();
        public static bool Loading;
        public static bool Loaded;
        public static string Unavailable;  // non-null = the last fetch failed, and says why

        public static int MyRank;          // 0 = no qualifying run posted this session
        public static int Total;
        public static string PostedName;   // the name my posted run went up under
        public static string PostNote;     // how the last post went, for the screen

        /// <summary>
        /// Starts far in the past so the age check in Refresh cannot pass before a first load.
        /// </summary>
        static float _loadedAt = -9999f;
        static string _loadedLayout;

        /// <summary>
        /// Clears every board and post field, including the posting flag, so a new session starts
        /// with nothing cached and no post marked in flight.
        /// </summary>
        public static void Reset()
        {
            Board.Clear();
            Loaded = false; Loading = false; Unavailable = null;
            MyRank = 0; Total = 0; PostedName = null; PostNote = null;
            _loadedAt = -9999f; _loadedLayout = null;
            _posting = false;
        }

        public static void Refresh(MonoBehaviour host, string layout, bool force = false)
        {
            if (host == null || _posting) return;
            // A forced refresh, a different layout, or a board older than 45 seconds all fall
            // through to a new fetch.
            if (!force && Loaded && _loadedLayout == layout && Time.unscaledTime - _loadedAt < CacheFor) return;
            // Only one fetch runs at a time, so a request for another layout while one is loading
            // is dropped, not queued.
            if (Loading) return;
            host.StartCoroutine(Fetch(layout));
        }

        static IEnumerator Fetch(string layout)
        {
            Loading = true; _loadedLayout = layout;
            string url = BaseUrl + "/api/leaderboard?format=json&layout=" + UnityWebRequest.EscapeURL(layout);
            UnityWebRequest req;
            try { req = UnityWebRequest.Get(url); }
            catch (Exception e)
            {
                // say it, do not leave the board silently empty
                Loading = false;
                Unavailable = "board unavailable";
                Trace.Log("LB fetch could not start: " + e.Message);
                yield break;
            }
            req.timeout = TimeoutSeconds;
            yield return req.SendWebRequest();

            // Body, result and status are read before Dispose, which releases the request.
            string body = req.downloadHandler != null ? req.downloadHandler.text : "";
            bool netOk = req.result == UnityWebRequest.Result.Success;
            int code = (int)req.responseCode;
            req.Dispose();
            Loading = false;

            if (!netOk || code != 200)
            {
                // A response code of 0 means no HTTP response arrived, so it is reported as
                // unreachable rather than with a code.
                Unavailable = code == 0 ? "board unreachable" : "board unavailable (" + code + ")";
                Loaded = false;
                Trace.Log("LB fetch http=" + code + " body=" + (body.Length > 120 ? body.Substring(0, 120) : body));
                yield break;
            }

            LbBoard parsed = null;
            try { parsed = JsonUtility.FromJson<LbBoard>(body); }
            catch (Exception ex) { Trace.Log("LB parse failed: " + ex.Message); }
            // A parse failure or a reply without entries marks the board unavailable but leaves
            // the previous Board contents in place, because Board is only cleared below.
            if (parsed == null || parsed.entries == null) { Unavailable = "board unavailable"; Loaded = false; yield break; }

            Board.Clear();
            for (int i = 0; i < parsed.entries.Length; i++)
            {
                var e = parsed.entries[i]; if (e == null) continue;
                // Rank is the entry's position in the reply array, so entries[0] becomes rank 1. A
                // null entry is skipped yet still uses up its number.
                e.rank = i + 1;
                Board.Add(e);
                // MyRank is refreshed only when a name posted this session appears, so a board
                // without that name leaves the earlier MyRank unchanged.
                if (PostedName != null && e.name == PostedName) MyRank = e.rank;
            }
            Total = parsed.total;
            Loaded = true; Unavailable = null; _loadedAt = Time.unscaledTime;
            Trace.Log("LB board layout=" + layout + " entries=" + Board.Count + " total=" + parsed.total);
        }

        /// <summary>
        /// True from the start of a post until it finishes or fails, and it blocks further posts
        /// and every Refresh call.
        /// </summary>
        static bool _posting;
        public static bool Posting { get { return _posting; } }

        // record = the run the caller built itself; falls back to the last telemetry record
        public static void Post(MonoBehaviour host, RunManager rm, string name, Action<LbPostResult> done = null, RunRecord record = null)
        {
            if (host == null || rm == null || _posting) return;
            // Without an explicit record, the last record RunTelemetry kept is posted.
            var rec = record != null ? record : RunTelemetry.LastRecord;
            if (rec == null) { PostNote = "no run record to post"; if (done != null) done(new LbPostResult { ok = false, error = "no record" }); return; }
            // StartCoroutine runs PostRoutine up to its first yield immediately, so _posting is
            // already true when Post returns, except on the QA skip.
            host.StartCoroutine(PostRoutine(rm, rec, name, done));
        }

        static IEnumerator PostRoutine(RunManager rm, RunRecord rec, string name, Action<LbPostResult> done)
        {
            // a QA launch must not land on the public board
            if (AnalyticsClient.QaSuppressesUpload)
            {
                _posting = false;
                PostNote = "not posted — this is a QA run";
                Trace.Log("LB post skipped: QA launch");
                if (done != null) done(new LbPostResult { ok = false, error = "qa" });
                yield break;
            }
            _posting = true;
            PostNote = "posting…";

            // This is step one, getting a run token. The post is abandoned unless the request
            // returns 200 and parses with a non-empty sig.
            var tokenReq = UnityWebRequest.Get(BaseUrl + "/api/run-token");
            tokenReq.timeout = TimeoutSeconds;
            yield return tokenReq.SendWebRequest();
            string tokenBody = tokenReq.downloadHandler != null ? tokenReq.downloadHandler.text : "";
            int tokenCode = (int)tokenReq.responseCode;
            tokenReq.Dispose();

            LbToken token = null;
            if (tokenCode == 200)
            {
                try { token = JsonUtility.FromJson<LbToken>(tokenBody); }
                catch (Exception ex) { Trace.Log("LB token parse failed: " + ex.Message); }
            }
            if (token == null || string.IsNullOrEmpty(token.sig))
            {
                _posting = false;
                // never the raw code in the player-facing string - that is a debug line, not UI copy
                PostNote = "the board is not reachable right now";
                Trace.Log("LB post no token http=" + tokenCode);
                if (done != null) done(new LbPostResult { ok = false, error = "no token" });
                yield break;
            }

            // The numbers are the RunManager's final values, rounded and clamped: a final time of
            // -0.4 or 12.6 seconds becomes 0 or 13, and level is never below 1.
            var body = new LbPostBody
            {
                token = token,
                entry = new LbEntryPost
                {
                    id = rec.Id, tester = Settings.TesterId, name = name, layout = rec.Layout,
                    build = "0.16.3",
                    seconds = Mathf.Max(0, Mathf.RoundToInt(rm.FinalTime)),
                    salvage = Mathf.Max(0, Mathf.RoundToInt(rm.FinalSalvage)),
                    level = Mathf.Max(1, rm.FinalLevel),
                    kills = Mathf.Max(0, rm.FinalKills),
                    end = "extracted",
                },
            };
            // The whole token object travels in the body next to the entry.
            byte[] payload = System.Text.Encoding.UTF8.GetBytes(JsonUtility.ToJson(body));

            UnityWebRequest req;
            try
            {
                // Built with a raw upload handler so the body is exactly the UTF-8 JSON bytes,
                // sent with a JSON content type.
                req = new UnityWebRequest(BaseUrl + "/api/leaderboard", "POST");
                req.uploadHandler = new UploadHandlerRaw(payload);
                req.downloadHandler = new DownloadHandlerBuffer();
                req.SetRequestHeader("Content-Type", "application/json");
            }
            catch (Exception e)
            {
                _posting = false;
                PostNote = "the board is not reachable right now";
                Trace.Log("LB post could not start: " + e.Message);
                if (done != null) done(new LbPostResult { ok = false, error = e.Message });
                yield break;
            }
            req.timeout = TimeoutSeconds;
            yield return req.SendWebRequest();
            string resp = req.downloadHandler != null ? req.downloadHandler.text : "";
            int code = (int)req.responseCode;
            req.Dispose();

            LbPostResult result = null;
            // The reply is parsed whatever the status code, because a refusal can carry its error
            // text in the same shape.
            try { result = JsonUtility.FromJson<LbPostResult>(resp); }
            catch (Exception ex) { Trace.Log("LB reply parse failed: " + ex.Message); }

            _posting = false;
            // A refusal is any non-200 status, an unparseable reply, or ok set to false. The
            // server's error text, or "http" plus the code, is turned into player wording by Why.
            if (code != 200 || result == null || !result.ok)
            {
                string why = result != null && !string.IsNullOrEmpty(result.error) ? result.error : "http " + code;
                PostNote = Why(why);
                Trace.Log("LB post refused http=" + code + " why=" + why);
                if (done != null) done(new LbPostResult { ok = false, error = why });
                yield break;
            }

            PostedName = name;
            MyRank = result.rank;
            Total = result.total;
            // With rank 3 of 40, an improved run reads "#3 of 40 on" plus the layout, a worse one
            // reads "your best still stands at #3 of 40", and a rank of 0 reads just "posted".
            PostNote = result.rank > 0
                ? (result.improved ? "#" + result.rank + " of " + result.total + " on " + rec.Layout
                                   : "your best still stands at #" + result.rank + " of " + result.total)
                : "posted";
            Loaded = false;   // the board above is stale now - reload on the next open
            Trace.Log("LB posted rank=" + result.rank + " total=" + result.total + " improved=" + result.improved);
            if (done != null) done(result);
        }

        /// <summary>
        /// Maps known server refusal strings to player wording, and shows any other reason inside a
        /// generic message.
        /// </summary>
        static string Why(string reason)
        {
            switch (reason)
            {
                case "only extracted runs rank": return "only an extraction banks salvage";
                case "rate limited, retry later": return "too many posts — try again in a while";
                case "name too short":   return "that name is too short";
                case "name too long":    return "that name is too long";
                case "name not allowed": return "that name is not allowed";
                case "name needs a letter or a digit": return "a name needs a letter or a digit";
                default: return "the board refused that run (" + reason + ")";
            }
        }

        // letters, digits, '-', '_', a single space at a time, no edges, at most 16 characters
        public static string CleanName(string raw)
        {
            if (raw == null) return "";
            var sb = new System.Text.StringBuilder(raw.Length);
            bool lastSpace = false;
            // The 16-character cap applies while building, before the final trim, so a cut that
            // lands right after a space yields 15 characters.
            for (int i = 0; i < raw.Length && sb.Length < 16; i++)
            {
                char c = raw[i];
                if ((c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9') || c == '-' || c == '_')
                { sb.Append(c); lastSpace = false; }
                else if (c == ' ' && !lastSpace && sb.Length > 0) { sb.Append(' '); lastSpace = true; }
            }
            // Leading spaces are never appended, so only a trailing space can be left for Trim.
            // For "  Ab  c!!d " the result is "Ab cd".
            return sb.ToString().Trim();
        }
    }
}
