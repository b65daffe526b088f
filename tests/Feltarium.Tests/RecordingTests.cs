/*
 * Checks local profile storage and the playtest recorder, each test against its own temporary
 * directory. Profiles are added and remembered, then reread through a second LocalProfiles on the
 * same directory. PlaytestRecorder writes one JSON object per line into a .jsonl.part file while a
 * session runs, and a .jsonl file is left once the session ends or PublishExisting runs over the
 * directory. ExportLatest returns the text of the newest such file by write time, or null when
 * there is none.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using Feltarium;
using Xunit;

namespace Feltarium.Tests
{
    public class RecordingTests : IDisposable
    {
        /// <summary>
        /// A unique directory under the temp path for each test instance; Dispose removes it with
        /// everything in it.
        /// </summary>
        private readonly string dir = Path.Combine(Path.GetTempPath(), "feltarium-" + Guid.NewGuid().ToString("N"));

        public void Dispose() => Directory.Delete(dir, true);

        /// <summary>
        /// With no seconds given, PlayerSeconds stays null rather than becoming an empty array.
        /// </summary>
        private static MatchSnapshot Snap(int player, params float[] seconds) =>
            new MatchSnapshot { Player = player, PlayerSeconds = seconds.Length > 0 ? seconds : null };

        [Fact]
        public void ProfilesSurviveReloadAndBlankNamesAddNothing()
        {
            var profiles = new LocalProfiles(dir);
            // Names are trimmed before storing, and blank or null names return null without adding
            // a profile.
            LocalPlayerProfile anna = profiles.Add("  Анна ");
            LocalPlayerProfile boris = profiles.Add("Борис");
            Assert.Null(profiles.Add("   "));
            Assert.Null(profiles.Add(null));
            profiles.RememberPair(boris.id, anna.id);
            profiles.RememberSolo(anna.id);

            // A second instance reads the same directory back, in the order the profiles were
            // added.
            var reloaded = new LocalProfiles(dir);
            Assert.Equal(new[] { "Анна", "Борис" }, reloaded.All.Select(p => p.name));
            Assert.Equal("Борис", reloaded.Find(boris.id).name);
            Assert.Null(reloaded.Find("unknown"));
            Assert.Null(reloaded.Find(null));
            // RememberPair stores its first argument as FirstId and its second as SecondId, and
            // RememberSolo sets SoloId.
            Assert.Equal((boris.id, anna.id, anna.id), (reloaded.FirstId, reloaded.SecondId, reloaded.SoloId));
        }

        [Fact]
        public void SessionIsRecordedCountedAndPublishedOnlyOnEnd()
        {
            var first = new LocalPlayerProfile { id = "a", name = "Анна" };
            var second = new LocalPlayerProfile { id = "b", name = "Борис" };
            var recorder = new PlaytestRecorder(dir, first, second, "FELTARIUM_COMPETITIVE_0_1");
            recorder.BeginRack(Snap(0));
            recorder.NoteStarter(1);
            var foul = new List<MatchEvent>
            {
                new MatchEvent { Number = 1, Kind = MatchEventKind.BallPocketed, Player = 1, Ball = 0, Pocket = 2 },
                new MatchEvent { Number = 2, Kind = MatchEventKind.Foul, Player = 1 }
            };
            // The events passed with a shot are stored on its line; this list holds a Foul by seat
            // 1.
            recorder.RecordShot(1, Snap(1), Snap(0), new MatchCommand { Power = 0.5f }, foul);
            recorder.RecordShot(0, Snap(0), Snap(1), new MatchCommand(), new List<MatchEvent>());
            recorder.RecordRotationShot(new RotationShot { Shooter = 0, TargetBefore = 3, FoulType = "no_rail" });
            recorder.RecordRotationShot(new RotationShot { Shooter = 1, TargetBefore = 3, Counted = new[] { 3 } });
            // Two clock losses are reported, but the expected lines below hold only one
            // clock_loss, whose snapshot shows 0 left on seat 0's clock.
            recorder.RecordRotationClockLoss(Snap(1, 4f, 9f));
            recorder.RecordRotationClockLoss(Snap(1, 0f, 9f));
            recorder.EndRack(Snap(1));
            recorder.RematchRequested(false);

            // The session still being written is exported as it stands.
            Assert.Equal(File.ReadAllText(Assert.Single(Directory.GetFiles(dir, "*.jsonl.part"))), PlaytestRecorder.ExportLatest(dir));
            // Both shot kinds count, so two RecordShot and two RecordRotationShot calls give 4.
            // Each seat has one foul: seat 1's from the Foul event, seat 0's from the no_rail
            // rotation shot.
            Assert.Equal(4, recorder.ShotCount);
            Assert.Equal(1, recorder.Fouls(0));
            Assert.Equal(1, recorder.Fouls(1));

            recorder.EndSession();
            string text = PlaytestRecorder.ExportLatest(dir);
            // A second EndSession changes nothing: no .part file is left and the exported text is
            // identical.
            recorder.EndSession();
            Assert.Empty(Directory.GetFiles(dir, "*.part"));
            Assert.Equal(text, PlaytestRecorder.ExportLatest(dir));

            // Each non-empty line parses as a JSON object whose type field names the record.
            var lines = text.Split('\n', StringSplitOptions.RemoveEmptyEntries).Select(l => JsonDocument.Parse(l).RootElement).ToList();
            Assert.Equal(new[] { "session", "rack", "starter", "shot", "shot", "rotation_shot", "rotation_shot",
                "clock_loss", "rack_end", "rematch", "end" }, lines.Select(l => l.GetProperty("type").GetString()));
            Assert.Equal("Борис", lines[0].GetProperty("second").GetProperty("name").GetString());
            Assert.Equal(2, lines[3].GetProperty("events").GetArrayLength());
            // lines[7] is the clock_loss record.
            Assert.Equal(0f, lines[7].GetProperty("snapshot").GetProperty("PlayerSeconds")[0].GetSingle());
        }

        [Fact]
        public void LeftoversArePublishedAndTheNewestIsExported()
        {
            // With nothing recorded in the directory there is nothing to export.
            PlaytestRecorder.PublishExisting(dir);
            Assert.Null(PlaytestRecorder.ExportLatest(dir));

            // This recorder is never ended, so its .part file is left behind as from an
            // interrupted session.
            var killed = new PlaytestRecorder(dir, null, null, "FELTARIUM_ALTERNATING_ROTATION_0_1");
            killed.NoteStarter(0);
            var ended = new PlaytestRecorder(dir, null, null, "FELTARIUM_COMPETITIVE_0_1");
            ended.EndSession();
            // A directory that does not exist exports null.
            Assert.Null(PlaytestRecorder.ExportLatest(Path.Combine(dir, "missing")));

            // Publishing turns the leftover .part file into a .jsonl beside the ended session's
            // file.
            PlaytestRecorder.PublishExisting(dir);
            string[] published = Directory.GetFiles(dir);
            Assert.Equal(2, published.Length);
            Assert.All(published, f => Assert.EndsWith(".jsonl", f));

            // The file whose name sorts first is made the newest, so write time must decide.
            string newest = published.OrderBy(f => f, StringComparer.Ordinal).First();
            File.SetLastWriteTimeUtc(newest, DateTime.UtcNow.AddMinutes(1));
            Assert.Equal(File.ReadAllText(newest), PlaytestRecorder.ExportLatest(dir));
        }
    }
}
