using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace Feltarium
{
    /// <summary>
    /// The players kept on this device and the last choice made with them, stored in
    /// profiles.json under the data path and saved on every change.
    /// </summary>
    public sealed class LocalProfiles
    {
        /// <summary>
        /// The contents of profiles.json. Lower-case names, like the fields of LocalPlayerProfile.
        /// </summary>
        [Serializable]
        private sealed class Store
        {
            public List<LocalPlayerProfile> profiles = new List<LocalPlayerProfile>();
            public string firstId;
            public string secondId;
            public string soloId;
        }

        private readonly string dataPath;
        private readonly Store store = new Store();

        public LocalProfiles(string dataPath)
        {
            this.dataPath = dataPath;
            string path = Path.Combine(dataPath, "profiles.json");
            if (File.Exists(path)) { store = JsonUtility.FromJson<Store>(File.ReadAllText(path)); }
        }

        public IReadOnlyList<LocalPlayerProfile> All => store.profiles;
        public string FirstId => store.firstId;
        public string SecondId => store.secondId;
        public string SoloId => store.soloId;

        /// <summary>
        /// A blank name would give a player nobody can tell apart in the list, so it adds nothing.
        /// </summary>
        public LocalPlayerProfile Add(string name)
        {
            if (string.IsNullOrWhiteSpace(name)) { return null; }
            var profile = new LocalPlayerProfile { id = Guid.NewGuid().ToString("N"), name = name.Trim() };
            store.profiles.Add(profile);
            Save();
            return profile;
        }

        public LocalPlayerProfile Find(string id) => id == null ? null : store.profiles.Find(p => p.id == id);

        public void RememberPair(string first, string second)
        {
            store.firstId = first;
            store.secondId = second;
            Save();
        }

        public void RememberSolo(string id)
        {
            store.soloId = id;
            Save();
        }

        private void Save()
        {
            // The data path of a fresh install may not exist before the first profile is saved.
            Directory.CreateDirectory(dataPath);
            File.WriteAllText(Path.Combine(dataPath, "profiles.json"), JsonUtility.ToJson(store));
        }
    }
}
