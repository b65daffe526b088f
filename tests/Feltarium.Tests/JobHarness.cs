using System;
using System.IO;
using UnityEngine;
using Xunit;

// UnityEngine.Random is one shared generator, drawn from also by tests that never boot the engine
// (the bot planner), so no two tests run at once.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Feltarium.Tests
{
    // The engine stand-in is one static world: every test class that boots the game must be in
    // [Collection("Engine")].
    [CollectionDefinition("Engine", DisableParallelization = true)]
    public sealed class EngineCollection
    {
    }

    // The game started as the player starts it: a fresh engine, saves in a new temporary folder,
    // a 1280 × 720 screen, and one frame run so the HUD's buttons are on screen for Press.
    public abstract class JobHarness : IDisposable
    {
        protected readonly string DataPath = Path.Combine(Path.GetTempPath(), "feltarium-jobs-" + Guid.NewGuid().ToString("N"));
        protected FeltariumGame Game;

        protected JobHarness() => Boot();

        // A second Boot is a restart of the program on the same data folder.
        protected FeltariumGame Boot(int width = 1280, int height = 720)
        {
            EngineHost.Reset();
            Application.persistentDataPath = DataPath;
            Screen.SetResolution(width, height, false);
            EngineHost.Boot(typeof(FeltariumGame).Assembly);
            Game = UnityEngine.Object.FindAnyObjectByType<FeltariumGame>();
            EngineHost.Frame();
            return Game;
        }

        // Runs frames until the condition holds; false when it still does not after `max` frames.
        protected static bool Until(Func<bool> condition, int max = 1200)
        {
            for (int i = 0; i < max && !condition(); i++)
            {
                EngineHost.Frame();
            }
            return condition();
        }

        // Presses the HUD button whose text holds `text`, failing the test when none is drawn.
        protected static void Press(string text) => Assert.True(EngineHost.Press(text), "no button \"" + text + "\" on screen");

        // A bot match as the menu starts it, past its opening screen.
        protected void StartBotMatch()
        {
            Game.UiStartBotMatch();
            EngineHost.Frame();
            Press("НАЧАТЬ");
            Assert.False(Game.UiOpeningPending);
        }

        public void Dispose()
        {
            EngineHost.Reset();
            Directory.Delete(DataPath, true);
        }
    }
}
