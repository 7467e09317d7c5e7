using System;

namespace Meltavik
{
    public enum Branch { Bulwark, Armament, Drive }

    public enum RunState { Hangar, Running, LevelUp, Dead, Extracted }

    public enum Rarity { Common, Rare, Relic }

    // The run board's wire types. Public fields only: JsonUtility reads and writes fields.
    [Serializable] public class LbEntry { public int rank; public string name; public int bank; public int seconds; public int level; }
    [Serializable] public class LbBoard { public LbEntry[] entries; public int total; }
    [Serializable] public class LbToken { public string sig; }
    [Serializable] public class LbPostBody { public LbToken token; public LbEntryPost entry; }
    [Serializable]
    public class LbEntryPost
    {
        public string id, tester, name, layout, build;
        public int seconds, salvage, level, kills;
        public string end;
    }
    [Serializable] public class LbPostResult { public bool ok; public string error; public int rank; public int total; public bool improved; }

    // The run that just ended, as the board and the reports name it.
    public class RunRecord { public string Id; public string Layout; }

    public static class RunTelemetry
    {
        public static RunRecord LastRecord;
    }
}
