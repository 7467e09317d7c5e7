using System;
using UnityEngine;

namespace Meltavik
{
    // The player's own settings, kept in PlayerPrefs.
    public static class Settings
    {
        const string KTester = "vf_tester";
        const string KName = "vf_name";

        // made once per install, so a tester's runs can be told apart without a name
        public static string TesterId
        {
            get
            {
                string id = PlayerPrefs.GetString(KTester, "");
                if (id.Length == 0)
                {
                    id = Guid.NewGuid().ToString("N").Substring(0, 12);
                    PlayerPrefs.SetString(KTester, id);
                    PlayerPrefs.Save();
                }
                return id;
            }
        }

        public static string PlayerName
        {
            get { return PlayerPrefs.GetString(KName, ""); }
            set { PlayerPrefs.SetString(KName, value ?? ""); PlayerPrefs.Save(); }
        }
    }
}
