using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

namespace Feltarium
{
    /// <summary>
    /// Writes one playtest session as JSON lines. Every line is appended at once, so a run that is
    /// killed still leaves a readable .part file, which PublishExisting publishes on the next start.
    /// </summary>
    public sealed class PlaytestRecorder
    {
        [Serializable]
        private class Entry
        {
            public string type;
            public string time;
        }

        [Serializable]
        private sealed class SessionEntry : Entry
        {
            public string ruleset;
            public LocalPlayerProfile first;
            public LocalPlayerProfile second;
        }

        [Serializable]
        private sealed class StarterEntry : Entry
        {
            public int player;
        }

        /// <summary>
        /// Used by "rack", "rack_end" and "clock_loss"; the seat that lost on time is the one whose
        /// PlayerSeconds is 0.
        /// </summary>
        [Serializable]
        private sealed class SnapshotEntry : Entry
        {
            public MatchSnapshot snapshot;
        }

        [Serializable]
        private sealed class ShotEntry : Entry
        {
            public int shooter;
            public MatchSnapshot before;
            public MatchSnapshot after;
            public MatchCommand command;
            public MatchEvent[] events;
        }

        [Serializable]
        private sealed class RotationShotEntry : Entry
        {
            public RotationShot shot;
        }

        [Serializable]
        private sealed class RematchEntry : Entry
        {
            public bool accepted;
        }

        [Serializable]
        private sealed class EndEntry : Entry
        {
            public int shots;
            public int[] fouls;
        }

        private const string PartSuffix = ".part";
        private readonly string partPath;
        private readonly int[] fouls = new int[2];
        private bool ended;

        public PlaytestRecorder(string dir, LocalPlayerProfile first, LocalPlayerProfile second, string ruleset)
        {
            Directory.CreateDirectory(dir);
            // The start time keeps the files in order when listed; the short id keeps two sessions
            // started in the same second apart.
            string name = DateTime.UtcNow.ToString("yyyyMMdd-HHmmss") + "-" + Guid.NewGuid().ToString("N").Substring(0, 8);
            partPath = Path.Combine(dir, name + ".jsonl" + PartSuffix);
            Write("session", new SessionEntry { ruleset = ruleset, first = first, second = second });
        }

        public int ShotCount { get; private set; }

        public int Fouls(int seat) => fouls[seat];

        public void BeginRack(MatchSnapshot snapshot) => Write("rack", new SnapshotEntry { snapshot = snapshot });

        public void NoteStarter(int player) => Write("starter", new StarterEntry { player = player });

        /// <summary>
        /// The events are copied at once: the caller clears and reuses its list after the call.
        /// </summary>
        public void RecordShot(int shooter, MatchSnapshot before, MatchSnapshot after, MatchCommand command, List<MatchEvent> events)
        {
            ShotCount++;
            if (events.Any(e => e.Kind == MatchEventKind.Foul)) { fouls[shooter]++; }
            Write("shot", new ShotEntry { shooter = shooter, before = before, after = after, command = command,
                events = events.ToArray() });
        }

        public void RecordRotationShot(RotationShot shot)
        {
            ShotCount++;
            if (shot.FoulType != null) { fouls[shot.Shooter]++; }
            Write("rotation_shot", new RotationShotEntry { shot = shot });
        }

        /// <summary>
        /// A rotation rack also ends on points when the table is cleared; only a player clock
        /// that ran out is a clock loss.
        /// </summary>
        public void RecordRotationClockLoss(MatchSnapshot snapshot)
        {
            if (Array.Exists(snapshot.PlayerSeconds, s => s <= 0f))
            {
                Write("clock_loss", new SnapshotEntry { snapshot = snapshot });
            }
        }

        public void EndRack(MatchSnapshot snapshot) => Write("rack_end", new SnapshotEntry { snapshot = snapshot });

        public void RematchRequested(bool accepted) => Write("rematch", new RematchEntry { accepted = accepted });

        /// <summary>
        /// Called again on quit after a match was already closed, so a second call does nothing.
        /// </summary>
        public void EndSession()
        {
            if (ended) { return; }
            ended = true;
            Write("end", new EndEntry { shots = ShotCount, fouls = fouls });
            Publish(partPath);
        }

        public static void PublishExisting(string dir)
        {
            if (!Directory.Exists(dir)) { return; }
            foreach (string part in Directory.GetFiles(dir, "*.jsonl" + PartSuffix)) { Publish(part); }
        }

        /// <summary>
        /// The recording still being written (.part) is included: its lines are whole at every
        /// moment. Files written in the same instant are told apart by name, which starts with the time.
        /// </summary>
        public static string ExportLatest(string dir)
        {
            if (!Directory.Exists(dir)) { return null; }
            string latest = Directory.GetFiles(dir, "*.jsonl*").OrderBy(File.GetLastWriteTimeUtc)
                .ThenBy(f => f, StringComparer.Ordinal).LastOrDefault();
            return latest == null ? null : File.ReadAllText(latest);
        }

        private static void Publish(string part) => File.Move(part, part.Substring(0, part.Length - PartSuffix.Length));

        private void Write(string type, Entry entry)
        {
            entry.type = type;
            entry.time = DateTime.UtcNow.ToString("o");
            File.AppendAllText(partPath, JsonUtility.ToJson(entry) + "\n");
        }
    }
}
