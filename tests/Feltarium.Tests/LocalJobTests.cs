using System.Linq;
using System.Reflection;
using System.Text.Json;
using Feltarium;
using UnityEngine;
using Xunit;

namespace Feltarium.Tests
{
    // The local jobs as a player does them: the menu, the opening, handoff and result screens of
    // the HUD, and shots aimed from where the balls are drawn.
    [Collection("Engine")]
    public class LocalJobTests : JobHarness
    {
        private static Vector2 At(string name)
        {
            Vector3 p = EngineHost.Scene.First(o => o.name == name).transform.position;
            return new Vector2(p.x, p.z);
        }

        private static Vector2[] ObjectBalls() => EngineHost.Scene
            .Where(o => o.name.StartsWith("Ball ") && o.name != "Ball 0" && o.activeSelf).Select(o => At(o.name)).ToArray();

        private static bool Shown(string text) => EngineHost.Drawn.Any(i => i.Text == text);

        // Turns the aim (straight up the table at the start of every turn) towards `point`, shoots
        // with the HUD's button and waits for the balls to stop.
        private void ShootAt(Vector2 point)
        {
            Vector2 d = point - At("Ball 0");
            Game.UiAim(Mathf.Atan2(d.y, d.x) * Mathf.Rad2Deg);
            Press("УДАР");
            Assert.True(Until(() => !Game.UiMoving));
        }

        private void ShootNearest()
        {
            if (Game.UiPlacing) { Press("ПОСТАВИТЬ"); }
            Vector2 cue = At("Ball 0");
            ShootAt(ObjectBalls().OrderBy(b => (b - cue).magnitude).First());
        }

        // Counts that whole racks would leave, set as minutes of play would.
        private void SetField(string name, int value) =>
            typeof(FeltariumGame).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).SetValue(Game, value);

        private void PickPair()
        {
            Game.UiProfiles.Add("Аня");
            Game.UiProfiles.Add("Борис");
            Press("МЕНЮ");
            Press("Аня · игрок 1");
            Press("Борис · игрок 2");
        }

        [Fact]
        public void LocalClassicMatchHandsOffEveryShotAndEndsOnResultScreen()
        {
            PickPair();
            Press("Шаров");
            Press("Шаров");
            Press("ДВА ИГРОКА");
            Assert.True(Shown("Классика · 5 шаров") && Shown("Разбивает: Аня"));
            Press("НАЧАТЬ");
            int shots = 0;
            while (!Game.UiFinished && shots < 80)
            {
                int shooter = Game.UiPlayer;
                ShootNearest();
                shots++;
                if (Game.UiFinished) { break; }
                // The turn passes after every shot, behind the handoff screen, where nothing runs.
                Assert.Equal(1 - shooter, Game.UiPlayer);
                Assert.True(Game.UiLocalHandoffPending && !Game.UiCanAct);
                int seconds = Game.UiSeconds;
                Game.UiShoot();
                EngineHost.Run(1f);
                Assert.True(Shown("Передайте устройство") && Shown("Ход: " + Game.UiPlayerName(1 - shooter)));
                Assert.False(Game.UiMoving);
                Assert.Equal(seconds, Game.UiSeconds);
                Press("Я ГОТОВ");
                Assert.True(Game.UiCanAct);
            }
            Assert.True(Game.UiFinished, "the rack did not end in " + shots + " shots");
            int a = Game.UiScore(0), b = Game.UiScore(1);
            string result = a == b ? "Ничья" : "Победитель: " + (a > b ? "Аня" : "Борис");
            Assert.Equal(result, Game.UiResult);
            Assert.Equal(shots, Game.UiLocalShotCount);
            Assert.True(Shown(result) && Shown("Счёт " + a + " : " + b));
            Assert.Contains(EngineHost.Drawn, i => i.Text != null && i.Text.StartsWith("Ударов " + shots + " · фолы Аня "));
            Assert.False(Game.UiLocalHandoffPending);
            // Past four racks the break still alternates: no lag is played on one device.
            SetField("racksPlayed", 5);
            SetField("drawReplays", 0);
            Press("РЕВАНШ");
            Assert.True(Shown("Разбивает: Борис"));
            // The bot match that follows is the player's and the bot's again.
            Press("МЕНЮ");
            Press("ЗАВЕРШИТЬ");
            Assert.Equal(("Вы", "Бот"), (Game.UiPlayerName(0), Game.UiPlayerName(1)));
        }

        [Fact]
        public void RotationSettingsFromTheMenuRunTheSession()
        {
            PickPair();
            Press("РОТАЦИЯ");
            Press("Время игрока");   // 3 → 5 min
            Press("На удар");        // 30 → 45 s → none → 20 s
            Press("На удар");
            Press("На удар");
            Press("Фол битка");      // −10 s → no respot
            Press("Начинает");       // by turns → first
            Press("Начинает");       // → second
            Press("ДВА ИГРОКА");
            Assert.True(Shown("Ротация · шары 1–9") && Shown("Автоматическое разбитие: Борис"));
            Press("НАЧАТЬ");
            Assert.True(Until(() => !Game.UiMoving));
            Assert.Equal((1, 20, 300, 300), (Game.UiPlayer, Game.UiSeconds, Game.UiRotationPlayerSeconds(0), Game.UiRotationPlayerSeconds(1)));
            // Борис lets the shot clock run out: it comes off his own clock, and Аня takes the cue.
            Assert.True(Until(() => Game.UiPlayer == 0, 21 * 60));
            Assert.Equal((280, 300), (Game.UiRotationPlayerSeconds(1), Game.UiRotationPlayerSeconds(0)));
            Press("Я ГОТОВ");
            Press("ПОСТАВИТЬ");
            // Аня scratches into a head corner pocket whose path no ball blocks.
            Vector2 cue = At("Ball 0");
            bool Clear(Vector2 p) => ObjectBalls().All(b => Vector2.Distance(b, cue + (p - cue).normalized
                * Mathf.Clamp(Vector2.Dot(b - cue, (p - cue).normalized), 0f, (p - cue).magnitude)) > .07f);
            Vector2 pocket = new[] { new Vector2(-1.12f, -.56f), new Vector2(-1.12f, .56f) }.First(Clear);
            Game.UiSetPower(.3f);
            ShootAt(pocket);
            Assert.True(Game.UiRotationKitchen, "no scratch");
            // Without respotting, a scratch costs no time from the player clock.
            Assert.Equal(300, Game.UiRotationPlayerSeconds(0));
            // Борис drags the cue ball past the head string: the spot is refused while he holds it.
            Press("Я ГОТОВ");
            Vector3 spot = Camera.main.WorldToScreenPoint(new Vector3(.3f, 0f, .3f));
            EngineHost.Point(spot.x, Screen.height - spot.y, true);
            EngineHost.Frame();
            Assert.False(Game.UiPlacementValid);
            EngineHost.Point(spot.x, Screen.height - spot.y, false);
        }

        [Fact]
        public void RotationAgainstTheBotPlaysSeatOneThroughTheSession()
        {
            Press("МЕНЮ");
            Press("РОТАЦИЯ");
            Press("ИГРА С БОТОМ");
            Assert.True(Shown("Игрок против бота") && Shown("Ротация · шары 1–9"));
            Press("НАЧАТЬ");
            Assert.True(Until(() => !Game.UiMoving));
            Assert.Equal(0, Game.UiPlayer);
            // The menu's settings are for the next match: the one being played keeps its own.
            Press("МЕНЮ");
            Press("На удар");
            Press("КЛАССИКА");
            Press("ПРОДОЛЖИТЬ");
            Assert.Equal((true, 30), (Game.UiRotationMode, Game.UiRotationShotLimit));
            ShootNearest();
            Assert.Equal(1, Game.UiPlayer);
            Assert.False(Game.UiLocalHandoffPending || Game.UiCanAct);
            // The bot's shot moves the session's balls well before its 30 s shot clock would end the turn.
            Assert.True(Until(() => Game.UiMoving, 10 * 60), "the bot did not shoot");
            Assert.Equal(1, Game.UiPlayer);
            Assert.True(Until(() => !Game.UiMoving));
            Assert.Equal(0, Game.UiPlayer);
            Assert.Equal(2, Game.UiLocalShotCount);
            Assert.True(Game.UiCanAct || Game.UiPlacing);
            Assert.Equal(.58f, Game.UiPower);
            // "By turns" also passes the start on after a drawn rack.
            SetField("drawReplays", 1);
            Game.UiLocalRematch();
            Assert.Equal(1, Game.UiPlayer);
        }

        [Fact]
        public void ProfilesAddedInTheMenuArePickedForSeatsAndRemembered()
        {
            Press("МЕНЮ");
            Assert.True(Shown("Профилей пока нет — добавьте игрока"));
            foreach (string name in new[] { "Аня", "   ", "Борис" })
            {
                Rect field = EngineHost.Drawn.First(i => i.Kind == "TextField").Rect;
                EngineHost.Click(field.center.x, field.center.y);
                EngineHost.Type(name);
                Press("ДОБАВИТЬ ИГРОКА");
            }
            Assert.Equal(new[] { "Аня", "Борис" }, Game.UiProfiles.All.Select(p => p.name));
            Press("Аня · игрок 2");
            Press("ДВА ИГРОКА");
            Assert.True(Shown("Выберите двух разных игроков") && Game.UiPaused);
            Press("Борис · игрок 1");
            Press("ДВА ИГРОКА");
            Assert.True(Shown("Борис — Аня"));
            Assert.Equal(("Борис", "Аня"), (Game.UiPlayerName(0), Game.UiPlayerName(1)));
            Boot();
            Press("МЕНЮ");
            Assert.True(Shown("Игрок 1: Борис · игрок 2: Аня"));
        }

        [Fact]
        public void ExportCopiesTheRunningAndThenTheFinishedSessionsRecording()
        {
            GUIUtility.systemCopyBuffer = "";
            PickPair();
            Press("ЭКСПОРТ ДАННЫХ");
            Assert.True(Shown("Данных плейтеста пока нет"));
            Assert.Equal("", GUIUtility.systemCopyBuffer);
            Press("ДВА ИГРОКА");
            Press("НАЧАТЬ");
            ShootNearest();
            JsonElement[] Exported()
            {
                Press("МЕНЮ");
                Press("ЭКСПОРТ ДАННЫХ");
                Assert.True(Shown("Данные плейтеста скопированы в буфер обмена"));
                return GUIUtility.systemCopyBuffer.Split('\n', System.StringSplitOptions.RemoveEmptyEntries)
                    .Select(l => JsonDocument.Parse(l).RootElement).ToArray();
            }
            // The match is still being played: its recording is not yet published.
            Assert.Equal(new[] { "session", "rack", "starter", "shot" }, Exported().Select(l => l.GetProperty("type").GetString()));
            Press("ЗАВЕРШИТЬ МАТЧ");
            var lines = Exported();
            Assert.Equal(new[] { "session", "rack", "starter", "shot", "rematch", "end" }, lines.Select(l => l.GetProperty("type").GetString()));
            Assert.Equal("FELTARIUM_COMPETITIVE_0_1", lines[0].GetProperty("ruleset").GetString());
            Assert.Equal(("Аня", "Борис"), (lines[0].GetProperty("first").GetProperty("name").GetString(), lines[0].GetProperty("second").GetProperty("name").GetString()));
            Assert.Equal(1, lines[5].GetProperty("shots").GetInt32());
        }
    }
}
