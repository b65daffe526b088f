using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

namespace Feltarium.Tests
{
    /// <summary>
    /// The jobs of a bot match, played through the HUD's buttons and the keyboard as the player
    /// would, with the stand-in's frame loop running the game.
    /// </summary>
    [Collection("Engine")]
    public sealed class BotJobTests : JobHarness
    {
        private const string LagStatus = "Контрольный удар за право разбития";

        private static bool Shown(string text) => EngineHost.Drawn.Any(item => item.Text == text);

        private static GameObject BallView(int number) => EngineHost.Scene.FirstOrDefault(go => go.name == "Ball " + number);

        // Top-left screen pixels of a point on the cloth, as EngineHost.Point takes them.
        private static Vector2 Pixels(float x, float y)
        {
            Vector3 screen = Camera.main.WorldToScreenPoint(new Vector3(x, 0f, y));
            return new Vector2(screen.x, Screen.height - screen.y);
        }

        // The player breaks from the HUD, the bot takes the turn and answers, and the turn returns.
        private void BreakAndLetTheBotAnswer()
        {
            StartBotMatch();
            Press("УДАР");
            Assert.True(Game.UiMoving);
            Assert.True(Until(() => !Game.UiMoving));
            Assert.Equal(1, Game.UiPlayer);
            Assert.True(Until(() => Game.UiLocalShotCount == 2, 3000));
            EngineHost.Frame();
        }

        [Fact]
        public void BotMatchShotIsAnsweredAndScoreAndTurnFollow()
        {
            BreakAndLetTheBotAnswer();
            Assert.Equal(0, Game.UiPlayer);
            Assert.True(Game.UiCanAct);
            int down = Enumerable.Range(1, 7).Count(n => !BallView(n).activeSelf);
            Assert.True(Game.UiPots(0) + Game.UiPots(1) <= down);
            for (int seat = 0; seat < 2; seat++)
            {
                Assert.True(Game.UiScore(seat) >= Game.UiPots(seat));
                Assert.Contains(EngineHost.Drawn, item => item.Text == Game.UiScore(seat) + " очк." && (item.Rect.x < 640f) == (seat == 0));
            }
        }

        [Fact]
        public void BallInHandIsPlacedWhereThePlayerPutsIt()
        {
            // Only a foul gives a human ball in hand, and only a local match lets the fouled-on seat be one.
            Game.UiStartLocalMatch(Game.UiProfiles.Add("Аня").id, Game.UiProfiles.Add("Борис").id);
            EngineHost.Frame();
            Press("НАЧАТЬ");
            // A soft shot away from the rack touches no ball.
            Game.UiAim(180f);
            Game.UiSetPower(.01f);
            Press("УДАР");
            Assert.True(Until(() => Game.UiLocalHandoffPending));
            Press("Я ГОТОВ");
            Assert.True(Game.UiPlacing);
            EngineHost.Frames(180);
            Vector2 spot = Pixels(0f, .25f);
            EngineHost.Point(spot.x, spot.y, true);
            EngineHost.Frame();
            EngineHost.Point(spot.x, spot.y, false);
            EngineHost.Frame();
            Press("ПОСТАВИТЬ");
            Assert.False(Game.UiPlacing);
            Assert.True(Game.UiReady);
            Vector3 cue = BallView(0).transform.position;
            Assert.True(BallView(0).activeSelf);
            Assert.InRange(cue.x, -.01f, .01f);
            Assert.InRange(cue.z, .24f, .26f);
        }

        [Fact]
        public void BallAndPocketAreCalledAfterTheBreak()
        {
            Assert.True(Shown("Разбой: заказ не нужен"));
            Game.UiCycleBall();
            Assert.Equal(-1, Game.UiCalledBall);
            BreakAndLetTheBotAnswer();
            int[] onTable = Enumerable.Range(1, 7).Where(n => BallView(n).activeSelf).ToArray();
            Press("ШАР: любой");
            Press("ЛУЗА: —");
            Assert.Equal(onTable[0], Game.UiCalledBall);
            Assert.Equal(0, Game.UiCalledPocket);
            Assert.True(Shown("ШАР: " + onTable[0]) && Shown("ЛУЗА: 1") && Shown("ЗАКАЗ") && Shown("ЛУЗА"));
            Press("ШАР: " + onTable[0]);
            Assert.Equal(onTable[1], Game.UiCalledBall);
        }

        [Fact]
        public void ViewsSwitchAndZoom()
        {
            Camera camera = Camera.main;
            Assert.True(camera.orthographic);
            float size = camera.orthographicSize;
            Press("ДАЛЬШЕ");
            EngineHost.Frames(120);
            Assert.True(camera.orthographicSize > size * 1.1f);
            Press("КАМЕРА: Сверху");
            Assert.True(Shown("КАМЕРА: У стола"));
            Assert.False(camera.orthographic);
            float distance = camera.transform.position.magnitude;
            Press("БЛИЖЕ");
            EngineHost.Frames(120);
            Assert.True(camera.transform.position.magnitude < distance * .95f);
            Press("КАМЕРА: У стола");
            Assert.True(Shown("КАМЕРА: Прицел") && Shown("КИЙ 58%"));
            Press("КАМЕРА: Прицел");
            Assert.True(Shown("КАМЕРА: Сверху") && camera.orthographic);
        }

        [Fact]
        public void BotLevelIsKeptAcrossARestart()
        {
            Press("МЕНЮ");
            Press("Бот: Сильный");
            Assert.True(Shown("Бот: Новичок"));
            Boot();
            Assert.Equal(BotDifficulty.Beginner, Game.UiBotDifficulty);
            Press("МЕНЮ");
            Assert.True(Shown("Бот: Новичок"));
        }

        [Fact]
        public void LagDecidesWhoBreaksTheFifthRack()
        {
            void ToTheLag()
            {
                // Four won racks take minutes of play, so the count is set as they would leave it.
                typeof(FeltariumGame).GetField("racksPlayed", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(Game, 4);
                Game.UiNextRack();
                EngineHost.Frame();
            }
            ToTheLag();
            Assert.True(Shown(LagStatus) && Shown("ПАРТИЯ 5/5"));
            Assert.Null(BallView(1));
            // A lag that never reaches the far cushion loses: the bot breaks rack five.
            Game.UiSetPower(.01f);
            Press("УДАР");
            Assert.True(Until(() => Game.UiStatus != LagStatus));
            Assert.Equal("КОНТРОЛЬНЫЙ УДАР ВЫИГРАЛ БОТ", Game.UiEffect);
            Assert.Equal(1, Game.UiPlayer);
            Assert.NotNull(BallView(7));
            // Again from the lag: the power whose lag, with the cue as raised here, stops nearest the line wins.
            Game.UiNewMatch();
            ToTheLag();
            float power = Enumerable.Range(0, 300).Select(i => .2f + i * .0002f).OrderBy(p =>
            {
                var sim = new PoolSimulation();
                sim.Balls.Add(new PoolSimulation.Ball { Position = new Vector2(-.85f, 0f) });
                sim.Shoot(Vector2.right, PoolSimulation.ShotSpeed(p), Vector2.zero, Game.UiElevation);
                for (int i = 0; i < 10000 && !sim.Settled; i++) { sim.Step(.01f); }
                return Mathf.Abs(sim.Cue.Position.x + .9f);
            }).First();
            Game.UiSetPower(power);
            Press("УДАР");
            Assert.True(Until(() => Game.UiStatus != LagStatus));
            Assert.Equal("ВЫ ВЫИГРАЛИ КОНТРОЛЬНЫЙ УДАР", Game.UiEffect);
            Assert.Equal(0, Game.UiPlayer);
            // A new match started from the lag begins with its break, not with the lag.
            Game.UiNewMatch();
            ToTheLag();
            Assert.True(Shown(LagStatus));
            StartBotMatch();
            Assert.Equal("Разбой", Game.UiStatus);
        }

        [Fact]
        public void KeyboardAimsSetsPowerAndSpinAndShoots()
        {
            Keyboard keys = Keyboard.current = new Keyboard();
            // Held for half a second each: the first frame's tap step, then the held rate.
            keys.wKey.Set(true);
            EngineHost.Frames(30);
            keys.wKey.Set(false);
            Assert.InRange(Game.UiPower, .84f, .86f);
            keys.rKey.Set(true);
            keys.eKey.Set(true);
            EngineHost.Frames(30);
            keys.rKey.Set(false);
            keys.eKey.Set(false);
            Assert.InRange(Game.UiSpin.x, .52f, .54f);
            Assert.InRange(Game.UiSpin.y, .52f, .54f);
            keys.dKey.Set(true);
            EngineHost.Frames(30);
            keys.dKey.Set(false);
            Vector3 start = BallView(0).transform.position;
            keys.spaceKey.Set(true);
            EngineHost.Frames(6);
            Assert.True(Game.UiMoving);
            Vector3 moved = BallView(0).transform.position - start;
            Assert.InRange(Mathf.Atan2(moved.z, moved.x) * Mathf.Rad2Deg, 21.3f, 22.3f);
            // The menu pauses the shot until play resumes.
            keys.spaceKey.Set(false);
            Press("МЕНЮ");
            EngineHost.Run(20f);
            Assert.True(Game.UiMoving);
        }
    }
}
