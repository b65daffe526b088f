/*
 * Runs the whole pool game: it builds the table, camera, audio and ball views, then drives two
 * kinds of play that share the same rules, simulation and view state. In classic play against the
 * bot, FixedUpdate steps PoolSimulation itself and CompetitiveRules resolves each settled shot.
 * Local two-seat matches, and rotation against the bot, hand physics and rules to an
 * ILocalMatchSession: commands go in through SendLocal, and every snapshot comes back through
 * ApplyLocalSnapshot, which copies balls, scores and events into the same fields the classic path
 * fills. Update runs timers, previews, keyboard and desktop pointer input, and the bot's turn
 * stages; LateUpdate handles mobile pointer input and then the camera. The flags shotActive,
 * localMatch, botRotationOpponent, openingPending and localHandoffPending gate who may act through
 * UiCanAct and ReadyToShoot. The Ui members are what the HUD reads and calls.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Feltarium
{
    public sealed class FeltariumGame : MonoBehaviour
    {
        /// <summary>
        /// Stages of a bot turn, advanced by UpdateBotTurn: Choosing, then Placing only when the
        /// cue ball is in hand, then Aiming and Stroke, and back to None once the shot is sent.
        /// botWait counts down the pause before each stage may act.
        /// </summary>
        private enum BotPhase { None, Choosing, Placing, Aiming, Stroke }
        /// <summary>
        /// Cast to and from int by UiSetCamera and UiToggleView, so the order matters: Top is 0,
        /// Orbit 1 and Aim 2, and placement clamps the mode to the first two.
        /// </summary>
        internal enum ViewMode { Top, Orbit, Aim }
        /// <summary>
        /// Overwritten from PlayerPrefs in InitializeLocalProfiles and written back by
        /// UiSetBotDifficulty.
        /// </summary>
        private BotDifficulty botDifficulty = BotDifficulty.Strong;
        private BotPhase botPhase;
        /// <summary>
        /// Cue position chosen by the planner while the ball is in hand; it is shown as the
        /// placement preview before it is committed.
        /// </summary>
        private Vector2 botPlacement;
        /// <summary>
        /// Planned direction after the difficulty's random rotation; the visible aim turns toward
        /// it during Aiming and is snapped to it exactly before the stroke.
        /// </summary>
        private Vector2 botDirection;
        /// <summary>
        /// Shot speed passed to the simulation in classic bot play, as opposed to the gauge
        /// fraction kept in botPowerTarget.
        /// </summary>
        private float botStrength;
        /// <summary>
        /// Gauge fraction matching botStrength through PoolSimulation.PowerForShotSpeed; the stroke
        /// animation ramps power toward it, and rotation commands send it as the shot power.
        /// </summary>
        private float botPowerTarget;
        private const string BotDifficultyKey = "Feltarium.BotDifficulty";
        /// <summary>
        /// True for two-seat local matches and also for rotation against the bot, because
        /// UiStartBotMatch copies botRotationOpponent into it. While it is true the session steps
        /// the physics and the classic turn clock in Update does not run.
        /// </summary>
        private bool localMatch;
        /// <summary>
        /// Set only for rotation against the bot: seat 1 is then played by UpdateBotTurn, and its
        /// commands go through SendLocal like a human seat's.
        /// </summary>
        private bool botRotationOpponent;
        /// <summary>
        /// Set at the end of NewRack whenever a playtest recorder exists. Update and StepLocalMatch
        /// do nothing while it is set, until UiAcceptOpening clears it.
        /// </summary>
        private bool openingPending;
        /// <summary>
        /// Set by ApplyLocalSnapshot when the seat changes in a two-human local match; SendLocal
        /// rejects commands and StepLocalMatch stops until UiAcceptLocalHandoff clears it.
        /// </summary>
        private bool localHandoffPending;
        private bool rotationMode;
        // The menu's choice of game. It becomes rotationMode only when a match starts, so the
        // match being played keeps its own mode.
        private bool selectedRotationMode;
        /// <summary>
        /// Latest session snapshot, kept only in rotation mode; it supplies the target ball and the
        /// per-player clocks, and it is compared with the next snapshot to spot a turn change.
        /// </summary>
        private MatchSnapshot rotationSnapshot;
        /// <summary>
        /// Seconds left for the rotation target hint. Update counts it down even while paused, and
        /// it is set to 5 when a turn changes or when the player asks for the hint.
        /// </summary>
        private float rotationHintRemaining;
        /// <summary>
        /// Per-turn limit handed to MatchSession for classic local matches; UiClassicTurnLimit
        /// reports it in place of TurnDuration.
        /// </summary>
        private const float LocalClassicTurnSeconds = 300f;
        private RotationConfig rotationConfig = RotationConfig.Default;
        // The shot clock of the running rotation session; the menu may already have changed
        // rotationConfig for the next one.
        private int sessionShotSeconds;
        /// <summary>
        /// Ball count for classic local racks, restricted to 5, 7 or 9 by UiSetLocalBallCount; bot
        /// play and rotation always rack 7.
        /// </summary>
        private int localBallCount = 7;
        private LocalProfiles profiles;
        /// <summary>
        /// Seat 0 and seat 1 profiles; a null entry makes UiPlayerName fall back to its default
        /// label for that seat.
        /// </summary>
        private readonly LocalPlayerProfile[] selectedProfiles = new LocalPlayerProfile[2];
        private PlaytestRecorder playtest;
        /// <summary>
        /// Snapshot taken just before a shot being recorded; while it is non-null, events are
        /// collected into shotEvents, and it is cleared once the shot is written to the recorder.
        /// </summary>
        private MatchSnapshot shotBefore;
        private MatchCommand recordedShot;
        private int recordedShooter;
        private readonly List<MatchEvent> shotEvents = new List<MatchEvent>();
        private ILocalMatchSession localSession;
        /// <summary>
        /// Per-seat command sequence numbers. SendLocal pre-increments the entry, so the first
        /// command a seat sends after StartLocalSession carries 1, and a rejected attempt still
        /// uses up its number.
        /// </summary>
        private readonly long[] localCommandNumbers = new long[2];
        /// <summary>
        /// Number of the last session event already handled; it is passed to EventsSince so each
        /// event is shown only once.
        /// </summary>
        private long localLastEvent;
        private readonly List<MatchEvent> localEvents = new List<MatchEvent>();
        /// <summary>
        /// Makes sure a finished rack adds to the match totals only once, however many snapshots
        /// report it finished.
        /// </summary>
        private bool localResultCounted;
        private MobilePoolHud mobileHud;
        private ViewMode cameraMode;
        private float topZoom = 1f;
        private float orbitYaw = 90f;
        private float orbitPitch = 68f;
        private float orbitZoom = 1f;
        private float aimPitch = 35f;
        private float aimZoom = 1f;
        /// <summary>
        /// Displayed orbit zoom, smoothed toward orbitZoom with orbitZoomVelocity so pinches ease
        /// in instead of jumping.
        /// </summary>
        private float orbitZoomShown = 1f;
        private float orbitZoomVelocity;
        /// <summary>
        /// False until the first orbit drag; until then the orbit yaw follows the screen
        /// orientation's default of 0 or 90 degrees.
        /// </summary>
        private bool orbitAdjusted;
        /// <summary>
        /// Two-finger distance from the previous pinch frame; the zoom ratio of the next frame is
        /// taken against it.
        /// </summary>
        private float pinchDistance;
        /// <summary>
        /// Cue elevation actually used after CueClearance has raised the cue over blocking balls;
        /// when no clear angle is found it equals the requested cueElevation.
        /// </summary>
        private float effectiveCueElevation;
        private bool cueClear = true;
        /// <summary>
        /// When set, mobile drag aiming turns at a tenth of the normal rate; it has no effect in
        /// Orbit, where drags rotate the camera.
        /// </summary>
        private bool precisionAim;
        private bool multiTouch;
        /// <summary>
        /// Ids of touches that began outside the table area or on a cue control; they are ignored
        /// for table gestures until released.
        /// </summary>
        private readonly HashSet<int> hudTouchIds = new HashSet<int>();
        /// <summary>
        /// Id of the touch currently driving table gestures, or -1 when none does; it keeps one
        /// finger in charge while others come and go.
        /// </summary>
        private int tableTouchId = -1;
        private Vector3 cameraVelocity;
        private float cameraSizeVelocity;
        /// <summary>
        /// Seconds the top-down action view stays after a shot stops. UpdateMobileCamera sets it to
        /// 2.1 while balls move and then counts it down.
        /// </summary>
        private float actionCameraHold;
        /// <summary>
        /// False until the first pose is applied, so the first ApplyCameraPose snaps instead of
        /// smoothing from the scene's default camera.
        /// </summary>
        private bool cameraPoseReady;
        private bool actionCameraWasActive;
        private bool cinematicCameraWasActive;
        private readonly List<MobileFeedEntry> mobileFeed = new List<MobileFeedEntry>(4);
        /// <summary>
        /// Turn clock of classic bot play, in seconds; the desktop timer bar is drawn as a fraction
        /// of it.
        /// </summary>
        private const float TurnDuration = 60f;
        private readonly PoolSimulation simulation = new PoolSimulation();
        private readonly CompetitiveRules rules = new CompetitiveRules();
        /// <summary>
        /// Ball views keyed by ball number. SyncViews looks up every simulation ball here, so each
        /// ball needs a view, and NewRack rebuilds the whole set.
        /// </summary>
        private readonly Dictionary<int, Transform> views = new Dictionary<int, Transform>();
        private Camera gameCamera;
        private SkeuoGui skin;
        private LineRenderer aimLine;
        private LineRenderer objectLine;
        private LineRenderer cueAfterLine;
        private LineRenderer highlightLine;
        private LineRenderer lagTargetLine;
        private Transform cueView;
        private Transform placementGhost;
        private Renderer placementGhostRenderer;
        private bool placementPreviewActive;
        private bool placementPreviewValid;
        private Vector2 placementPreview;
        /// <summary>
        /// Called ball number for the next shot, or -1 when none is called.
        /// </summary>
        private int calledBall = -1;
        /// <summary>
        /// Called pocket index into simulation.Pockets, or -1 when none is called; labels show it
        /// 1-based.
        /// </summary>
        private int calledPocket = -1;
        /// <summary>
        /// Consecutive drawn racks; it is added into the break parity so a replayed rack changes
        /// breaker, and it resets when a rack is won.
        /// </summary>
        private int drawReplays;
        /// <summary>
        /// Unit aim direction on the table plane: x maps to world x and y to world z, as in World.
        /// </summary>
        private Vector2 aim = Vector2.right;
        /// <summary>
        /// Cue tip offset from the ball centre in ball-radius units; every setter clamps its length
        /// to 0.82.
        /// </summary>
        private Vector2 tipOffset;
        private const float DefaultAimPower = 0.58f;
        /// <summary>
        /// Gauge fraction from 0 to 1; PoolSimulation.ShotSpeed turns it into a cue ball speed when
        /// the shot is taken.
        /// </summary>
        private float power = DefaultAimPower;
        private float cueElevation;
        /// <summary>
        /// Power saved by UiBeginStroke so UiCancelStroke can restore it.
        /// </summary>
        private float strokePowerBefore;
        private bool shotActive;
        /// <summary>
        /// Stops FixedUpdate from resolving the same settled shot twice; it is cleared again when a
        /// new shot starts.
        /// </summary>
        private bool resolved;
        /// <summary>
        /// Desktop camera switch between the top-down overview and the aiming view; UiSetCamera
        /// also sets it to whether the mobile mode is anything but Aim.
        /// </summary>
        private bool overview;
        private bool draggingAim;
        private bool pointerTracking;
        private bool tipMode;
        private bool charging;
        private bool draggingPower;
        private bool draggingTip;
        private readonly int[] matchWins = new int[2];
        private readonly int[] matchPoints = new int[2];
        private readonly int[] matchPots = new int[2];
        /// <summary>
        /// Counts only racks that have a winner, so draws never move play toward the rack-five lag.
        /// </summary>
        private int racksPlayed;
        private float botWait;
        /// <summary>
        /// Seconds left in the current turn; in local matches it is copied from each snapshot
        /// instead of counted down here.
        /// </summary>
        private float turnRemaining;
        private Vector2 previousPointer;
        private Vector2 pointerStart;
        private Vector2 chargeStart;
        private float strokeLateral;
        /// <summary>
        /// Countdown to the next trajectory recomputation. Setters set it to 0 so the preview
        /// refreshes on the next frame after any aim change.
        /// </summary>
        private float previewTimer;
        private readonly List<Vector3> previewPoints = new List<Vector3>(32);
        private Texture2D cueBallTexture;
        private Texture2D tipTexture;
        private Texture2D effectRingTexture;
        private Texture2D tipRingTexture;
        private Texture2D killfeedAtlas;
        private Texture2D skewerIcon;
        private Texture2D playerAvatar;
        private Texture2D botAvatar;
        private AudioSource effectAudio;
        private PoolAudio poolAudio;
        private AudioClip potSound;
        private AudioClip highlightSound;
        private GUIStyle heading;
        private GUIStyle small;
        private GUIStyle timerStyle;
        private GUIStyle numberStyle;
        private GUIStyle whiteNumberStyle;
        private GUIStyle effectStyle;
        private GUIStyle killfeedStyle;
        private GUIStyle statusStyle;
        private GUIStyle cardNameStyle;
        private GUIStyle cardValueStyle;
        private GUIStyle avatarStyle;
        private string effectText;
        private float effectRemaining;
        /// <summary>
        /// How many entries of simulation.Pocketed have already been announced during the current
        /// shot; it is reset to 0 when a shot starts.
        /// </summary>
        private int shownPocketCount;
        private readonly List<int> effectPockets = new List<int>(3);
        private Color effectColor;
        private bool effectsEnabled = true;
        private readonly List<KillfeedEntry> killfeed = new List<KillfeedEntry>(4);
        /// <summary>
        /// True while the rack-five lag for the break is being played instead of a rack.
        /// </summary>
        private bool lagActive;
        /// <summary>
        /// Set once the lag has decided the fifth-rack breaker, so NewRack does not start it again.
        /// </summary>
        private bool lagCompleted;
        /// <summary>
        /// Seat that won the lag; NewRack alternates the fifth rack's breaker from it.
        /// </summary>
        private int fifthBreaker;

        /// <summary>
        /// One desktop killfeed row; Remaining counts down in Update and the row is removed once it
        /// reaches zero.
        /// </summary>
        private struct KillfeedEntry
        {
            public ShotHighlightKind Kind;
            public int Count;
            public int Shooter;
            public int Award;
            public float Remaining;
        }

        /// <summary>
        /// Any value other than Beginner and Regular shows the strongest label.
        /// </summary>
        internal string UiBotDifficultyName => botDifficulty switch { BotDifficulty.Beginner => "Новичок", BotDifficulty.Regular => "Обычный", _ => "Сильный" };
        internal BotDifficulty UiBotDifficulty => botDifficulty;
        /// <summary>
        /// Saves the choice at once, so the next launch loads it through InitializeLocalProfiles.
        /// </summary>
        internal void UiSetBotDifficulty(BotDifficulty selected)
        {
            botDifficulty = selected;
            PlayerPrefs.SetInt(BotDifficultyKey, (int)botDifficulty);
            PlayerPrefs.Save();
        }
        /// <summary>
        /// Wraps the int value modulo 3, the same 0 to 2 range that InitializeLocalProfiles clamps
        /// to on load.
        /// </summary>
        internal void UiCycleBotDifficulty() =>
            UiSetBotDifficulty((BotDifficulty)(((int)botDifficulty + 1) % 3));
        /// <summary>
        /// Status text for the bot's turn in bot play; phase None falls back to the rules message.
        /// </summary>
        private string BotActionLabel => botPhase switch
        {
            BotPhase.Choosing => "Бот выбирает удар",
            BotPhase.Placing => "Бот ставит биток",
            BotPhase.Aiming => "Бот прицеливается",
            BotPhase.Stroke => "Бот отводит кий",
            _ => rules.Message
        };
        /// <summary>
        /// Steps the bot's turn once per frame. Every stage except Aiming first waits for botWait
        /// to run out, and Aiming keeps turning the visible aim while it waits. When planning,
        /// placing or shooting fails, the rotation bot waits and tries again, while the classic bot
        /// forfeits the turn through ExpireTurn.
        /// </summary>
        private void UpdateBotTurn(float deltaTime)
        {
            botWait -= deltaTime;
            if (botPhase == BotPhase.Choosing)
            {
                if (botWait > 0f) { return; }
                if (rules.BallInHand)
                {
                    // The rotation placement planner also takes the current target ball and
                    // whether placement is limited to the kitchen.
                    if (!(botRotationOpponent
                        ? BotShotPlanner.TryPlaceRotationCue(simulation, UiRotationTarget,
                            UiRotationKitchen, botDifficulty, out botPlacement)
                        : BotShotPlanner.TryPlaceCue(simulation, rules, out botPlacement)))
                    {
                        // A rotation bot must not give up its turn, so it retries after half a
                        // second; a classic bot that finds no spot forfeits the turn.
                        if (botRotationOpponent)
                        {
                            botWait = 0.5f;
                            return;
                        }
                        ExpireTurn();
                        return;
                    }
                    // Shows the ghost at the chosen spot for 0.8 s before the placement is
                    // committed, so a human can see where the ball went.
                    placementPreview = botPlacement;
                    placementPreviewActive = placementPreviewValid = true;
                    botPhase = BotPhase.Placing;
                    botWait = 0.8f;
                    return;
                }
                PrepareBotAim();
                return;
            }
            if (botPhase == BotPhase.Placing)
            {
                if (botWait > 0f) { return; }
                // The rotation bot commits its placement through the session as seat 1. A rejected
                // placement sends it back to Choosing to plan again 0.3 s later.
                if (botRotationOpponent)
                {
                    if (SendLocal(1, new MatchCommand
                    {
                        Kind = MatchCommandKind.PlaceCue,
                        CuePosition = botPlacement
                    }) != MatchCommandResult.Accepted)
                    {
                        botPhase = BotPhase.Choosing;
                        botWait = 0.3f;
                        return;
                    }
                    placementPreviewActive = false;
                    if (placementGhost) { placementGhost.gameObject.SetActive(false); }
                    PrepareBotAim();
                    return;
                }
                // Classic bot play writes the placement straight into the simulation and then
                // tells the rules the cue has been placed.
                simulation.Cue.Position = botPlacement;
                simulation.Cue.InPlay = true;
                rules.PlacedCue();
                placementPreviewActive = false;
                if (placementGhost) { placementGhost.gameObject.SetActive(false); }
                PrepareBotAim();
                return;
            }
            if (botPhase == BotPhase.Aiming)
            {
                // Turns the visible aim toward the planned direction at 220 degrees a second. At
                // 60 fps that is about 3.7 degrees a frame, so even a half-turn of 180 degrees
                // takes about 0.82 s, inside the 1.05 s wait set by PrepareBotAim.
                float current = Mathf.Atan2(aim.y, aim.x) * Mathf.Rad2Deg;
                float target = Mathf.Atan2(botDirection.y, botDirection.x) * Mathf.Rad2Deg;
                float next = Mathf.MoveTowardsAngle(current, target, 220f * deltaTime);
                aim = new Vector2(Mathf.Cos(next * Mathf.Deg2Rad), Mathf.Sin(next * Mathf.Deg2Rad));
                previewTimer = 0f;
                if (botWait > 0f) { return; }
                // The turn is rounded off by snapping to the exact planned direction, so the shot
                // never uses a partly rotated aim.
                aim = botDirection;
                // The stroke starts from a low 0.15 power with charging set, so UpdateCuePose
                // draws the cue pulling back while the gauge fills.
                power = 0.15f;
                charging = true;
                botPhase = BotPhase.Stroke;
                botWait = 0.55f;
                return;
            }
            if (botPhase == BotPhase.Stroke)
            {
                // Power rises linearly from 0.15 to botPowerTarget over the 0.55 s wait. For
                // example, with 0.275 s left the factor is 0.5, so a target of 0.75 shows 0.45.
                power = Mathf.Lerp(0.15f, botPowerTarget, Mathf.Clamp01(1f - (botWait / 0.55f)));
                previewTimer = 0f;
                if (botWait <= 0f) { BotShoot(); }
            }
        }
        /// <summary>
        /// Asks the planner for a shot, then spoils it by difficulty: the direction is turned by a
        /// random angle and the speed is scaled by a random factor. It sets up the Aiming stage, or
        /// falls back to retrying or forfeiting like UpdateBotTurn.
        /// </summary>
        private void PrepareBotAim()
        {
            BotShotPlan plan;
            if (!(botRotationOpponent
                ? BotShotPlanner.TryPlanRotation(simulation, UiRotationTarget, botDifficulty, out plan)
                : BotShotPlanner.TryPlan(simulation, rules, botDifficulty, out plan)))
            {
                if (botRotationOpponent)
                {
                    botPhase = BotPhase.Choosing;
                    botWait = 0.5f;
                    return;
                }
                ExpireTurn();
                return;
            }
            // Classic bot shots name their ball and pocket; break shots and rotation shots leave
            // both uncalled.
            calledBall = rules.Break || botRotationOpponent ? -1 : plan.Ball;
            calledPocket = rules.Break || botRotationOpponent ? -1 : plan.Pocket;
            // Maximum aim error in radians, because it is fed to Cos and Sin: about ±2.6 degrees
            // for Beginner, ±0.63 for Regular and ±0.086 for Strong, halved on the break.
            float error = botDifficulty == BotDifficulty.Beginner ? 0.046f
                : botDifficulty == BotDifficulty.Regular ? 0.011f : 0.0015f;
            if (rules.Break) { error *= 0.5f; }
            float signed = UnityEngine.Random.Range(-error, error);
            // Standard 2D rotation of the planned direction by the signed error; a unit direction
            // stays unit length.
            botDirection = new Vector2(
                plan.Direction.x * Mathf.Cos(signed) - plan.Direction.y * Mathf.Sin(signed),
                plan.Direction.x * Mathf.Sin(signed) + plan.Direction.y * Mathf.Cos(signed));
            // The break always uses 3.8. Otherwise the planner's own strength is used if it is
            // positive, or else the plan score times 1.25 clamped to 1.3 to 3.2, so a score of 2
            // gives 2.5.
            botStrength = rules.Break ? 3.8f
                : plan.Strength > 0f ? plan.Strength
                : Mathf.Clamp(plan.Score * 1.25f, 1.3f, 3.2f);
            float jitter = botDifficulty == BotDifficulty.Beginner ? 0.13f
                : botDifficulty == BotDifficulty.Regular ? 0.04f : 0.006f;
            // Scales the strength by a random 1±jitter and clamps it to 0.55 to 4.2. For example,
            // a Beginner 2.5 with +0.13 becomes 2.825.
            botStrength = Mathf.Clamp(botStrength * (1f + UnityEngine.Random.Range(-jitter, jitter)),
                0.55f, 4.2f);
            botPowerTarget = PoolSimulation.PowerForShotSpeed(botStrength);
            tipOffset = Vector2.zero; cueElevation = 0f; charging = false;
            botPhase = BotPhase.Aiming; botWait = 1.05f; previewTimer = 0f;
        }
        /// <summary>
        /// Ends the acting player's turn on the clock. In the lag it hands the fifth-rack break to
        /// the bot and racks; otherwise the rules apply a timeout and a fresh turn begins. With the
        /// ball in hand the camera drops to Top so the placement can be seen.
        /// </summary>
        private void ExpireTurn()
        {
            charging = draggingAim = pointerTracking = false;
            ClearAimSelection();
            if (lagActive)
            {
                fifthBreaker = 1;
                lagActive = false;
                lagCompleted = true;
                NewRack();
                return;
            }
            rules.TimeOut();
            if (rules.BallInHand) { actionCameraHold = 0f; UiSetCamera((int)ViewMode.Top); }
            BeginTurn();
        }
        internal bool UiLocalMatch => localMatch;
        internal bool UiBotRotationOpponent => botRotationOpponent;
        internal bool UiOpeningPending => openingPending;
        internal void UiAcceptOpening()
        {
            openingPending = false;
            previewTimer = 0f;
        }
        /// <summary>
        /// Only a local match can ask for a handoff, so a flag left over from a local match does
        /// not block bot play.
        /// </summary>
        internal bool UiLocalHandoffPending => localMatch && localHandoffPending;
        internal void UiAcceptLocalHandoff()
        {
            // Refused once the rack is finished, so the handoff screen cannot reopen play on a
            // finished rack.
            if (!UiLocalHandoffPending || rules.Finished) { return; }
            localHandoffPending = false;
            previewTimer = 0f;
        }
        /// <summary>
        /// Rotation mode counts only inside a local-session match, which includes rotation against
        /// the bot.
        /// </summary>
        internal bool UiRotationMode => localMatch && rotationMode;
        internal bool UiSelectedRotationMode => selectedRotationMode;
        /// <summary>
        /// Only the menu choice changes here; the running match keeps its mode until a new match
        /// starts.
        /// </summary>
        internal void UiSetRotationMode(bool selected) => selectedRotationMode = selected;
        internal RotationConfig UiRotationConfig => rotationConfig;
        internal void UiSetRotationConfig(RotationConfig selected) => rotationConfig = selected;
        /// <summary>
        /// Cycles 120, 180, 300, 600 seconds and back to 120; any unlisted value goes to 120.
        /// </summary>
        internal void UiCycleRotationPlayerTime() => rotationConfig.PlayerSeconds =
            rotationConfig.PlayerSeconds == 120 ? 180 :
            rotationConfig.PlayerSeconds == 180 ? 300 :
            rotationConfig.PlayerSeconds == 300 ? 600 : 120;
        /// <summary>
        /// Cycles 0, 20, 30, 45 and back to 0; any unlisted value goes to 0.
        /// </summary>
        internal void UiCycleRotationShotTime() => rotationConfig.ShotSeconds =
            rotationConfig.ShotSeconds == 0 ? 20 :
            rotationConfig.ShotSeconds == 20 ? 30 :
            rotationConfig.ShotSeconds == 30 ? 45 : 0;
        /// <summary>
        /// TenSeconds turns into NoRespot, and every other value turns into TenSeconds.
        /// </summary>
        internal void UiCycleRotationScratch() => rotationConfig.ScratchPenalty =
            rotationConfig.ScratchPenalty == RotationScratchPenalty.TenSeconds
            ? RotationScratchPenalty.NoRespot
            : RotationScratchPenalty.TenSeconds;
        /// <summary>
        /// Steps through the four starter policies by their int value, wrapping after the last.
        /// </summary>
        internal void UiCycleRotationStarter() => rotationConfig.StarterPolicy =
            (RotationStarterPolicy)(((int)rotationConfig.StarterPolicy + 1) % 4);
        /// <summary>
        /// Before the first rotation snapshot the target is ball 1.
        /// </summary>
        internal int UiRotationTarget => rotationSnapshot?.TargetBall ?? 1;
        /// <summary>
        /// Rounds up, so 0.2 s shows as 1; the configured per-player time is shown when there is no
        /// snapshot or it has no clock array.
        /// </summary>
        internal int UiRotationPlayerSeconds(int seat) => rotationSnapshot?.PlayerSeconds != null
            ? Mathf.CeilToInt(rotationSnapshot.PlayerSeconds[seat]) : rotationConfig.PlayerSeconds;
        /// <summary>
        /// Reports the shot clock fixed when the session started, not a value the menu has changed
        /// since.
        /// </summary>
        internal int UiRotationShotLimit => sessionShotSeconds;
        /// <summary>
        /// 300 s for classic local matches and 60 s for everything else, rotation included.
        /// </summary>
        internal int UiClassicTurnLimit => localMatch && !rotationMode ? Mathf.RoundToInt(LocalClassicTurnSeconds) : Mathf.RoundToInt(TurnDuration);
        internal int UiRotationNextTarget => AlternatingRotationRules.Next(UiRotationTarget);
        /// <summary>
        /// The hint is visible only while the acting player can aim and nothing is moving.
        /// </summary>
        internal bool UiRotationHintVisible => UiRotationMode && rotationHintRemaining > 0f && UiCanAct && !shotActive && !UiPaused;
        internal void UiRevealRotationTargets()
        {
            if (UiRotationMode && UiCanAct && !shotActive) { rotationHintRemaining = 5f; }
        }
        internal Vector3 UiRotationBallScreen(int number)
        {
            var ball = simulation.Balls.Find(candidate => candidate.Number == number);
            // Vector3.back (z = −1) marks "not on screen" for callers that test z, the same as a
            // point behind the camera. The ball's centre is one radius above the cloth.
            return ball != null && ball.InPlay ? gameCamera.WorldToScreenPoint(World(ball.Position, PoolSimulation.BallRadius)) : Vector3.back;
        }
        /// <summary>
        /// Kitchen placement applies only when the running session is a rotation session that
        /// reports it.
        /// </summary>
        internal bool UiRotationKitchen => UiRotationMode && localSession is AlternatingRotationSession rotation
            && rotation.KitchenPlacement;
        internal LocalProfiles UiProfiles => profiles;
        internal int UiLocalBallCount => localBallCount;
        /// <summary>
        /// Only 5, 7 and 9 are accepted; any other count throws, so callers must pass one of those.
        /// </summary>
        internal void UiSetLocalBallCount(int selected)
        {
            switch (selected)
            {
                case 5:
                case 7:
                case 9: localBallCount = selected; return;
                default: throw new ArgumentOutOfRangeException(nameof(selected));
            }
        }
        internal void UiCycleLocalBallCount() => localBallCount =
            localBallCount == 5 ? 7 : localBallCount == 7 ? 9 : 5;
        /// <summary>
        /// A seat without a selected profile gets the fixed player label for seat 0 and the bot
        /// label for seat 1.
        /// </summary>
        internal string UiPlayerName(int seat) => seat >= 0 && seat < selectedProfiles.Length
            && selectedProfiles[seat] != null ? selectedProfiles[seat].name : seat == 0 ? "Вы" : "Бот";
        /// <summary>
        /// Loads the saved difficulty, clamped to 0 to 2 so a stored value outside the enum cannot
        /// be used, then opens the profile store and publishes recordings left in the playtests
        /// folder.
        /// </summary>
        private void InitializeLocalProfiles()
        {
            botDifficulty = (BotDifficulty)Mathf.Clamp(PlayerPrefs.GetInt(BotDifficultyKey, (int)BotDifficulty.Strong), 0, 2);
            profiles = new LocalProfiles(Application.persistentDataPath);
            PlaytestRecorder.PublishExisting(System.IO.Path.Combine(Application.persistentDataPath, "playtests"));
        }
        /// <summary>
        /// Starts a two-human local match: the menu's mode is fixed as the match mode, the pair of
        /// profiles is stored, and any open recording is closed before a new recorder opens for
        /// this ruleset. NewRack(true) then resets the totals and, because localMatch is set,
        /// starts the session.
        /// </summary>
        internal void UiStartLocalMatch(string firstId, string secondId)
        {
            rotationMode = selectedRotationMode;
            profiles.RememberPair(firstId, secondId);
            selectedProfiles[0] = profiles.Find(firstId);
            selectedProfiles[1] = profiles.Find(secondId);
            playtest?.EndSession();
            playtest = new PlaytestRecorder(System.IO.Path.Combine(Application.persistentDataPath, "playtests"),
                selectedProfiles[0], selectedProfiles[1],
                rotationMode ? "FELTARIUM_ALTERNATING_ROTATION_0_1" : "FELTARIUM_COMPETITIVE_0_1");
            localMatch = true; botRotationOpponent = false; NewRack(true);
        }
        /// <summary>
        /// Starts play against the bot. Classic bot play runs the physics here with localMatch
        /// false. Rotation against the bot instead runs through a local session with the bot on
        /// seat 1, because localMatch copies botRotationOpponent. Session state is cleared before
        /// NewRack builds the rack.
        /// </summary>
        internal void UiStartBotMatch(string profileId = null)
        {
            rotationMode = selectedRotationMode;
            playtest?.EndSession();
            if (profileId != null) { profiles.RememberSolo(profileId); }
            // When no stored profile is found, a guest profile fills seat 0.
            LocalPlayerProfile guest = profiles.Find(profileId) ?? new LocalPlayerProfile { id = "local-guest", name = "Игрок" };
            LocalPlayerProfile bot = new LocalPlayerProfile { id = "computer-bot", name = "Бот" };
            selectedProfiles[0] = guest;
            selectedProfiles[1] = bot;
            botRotationOpponent = rotationMode;
            playtest = new PlaytestRecorder(System.IO.Path.Combine(Application.persistentDataPath, "playtests"),
                guest, bot, rotationMode ? "FELTARIUM_ALTERNATING_ROTATION_0_1" : "FELTARIUM_COMPETITIVE_0_1");
            localMatch = botRotationOpponent;
            localHandoffPending = false; localSession = null; rotationSnapshot = null; rotationHintRemaining = 0f;
            NewRack(true);
        }
        /// <summary>
        /// Builds a MatchSnapshot from the local simulation and rules, the same shape the session
        /// produces, so classic bot play can be recorded like local matches. Tick is real time in
        /// 10 ms units, so 12.345 s gives 1234. Phase priority is Finished, then ball in hand, then
        /// motion, then aiming. The score arrays are cloned so later rule changes cannot alter a
        /// recorded snapshot.
        /// </summary>
        private MatchSnapshot CaptureBotSnapshot()
        {
            var balls = new MatchBallState[simulation.Balls.Count];
            for (int i = 0; i < balls.Length; i++)
            {
                var ball = simulation.Balls[i];
                balls[i] = new MatchBallState { Number = ball.Number, Position = ball.Position, Velocity = ball.Velocity,
                    Height = ball.Height, InPlay = ball.InPlay };
            }
            return new MatchSnapshot { Tick = (long)(Time.realtimeSinceStartup / 0.01f),
                Phase = rules.Finished ? MatchPhase.Finished
                    : rules.BallInHand ? MatchPhase.BallInHand
                    : shotActive ? MatchPhase.ShotInMotion : MatchPhase.Aiming,
                Player = rules.Player,
                TurnSeconds = turnRemaining, Points = (int[])rules.Points.Clone(), Pots = (int[])rules.Pots.Clone(),
                Break = rules.Break, Winner = rules.Winner, Draw = rules.Draw, Message = rules.Message,
                LastAward = rules.LastAward, LastPots = rules.LastPots, LastPocket = rules.LastPocket,
                LastScoringBall = rules.LastScoringBall, Balls = balls };
        }
        /// <summary>
        /// Records the before-state only in classic bot play, outside the lag; local matches
        /// capture it in SendLocal instead.
        /// </summary>
        private void BeginBotRecordedShot(int seat, MatchCommand command)
        {
            if (playtest == null || localMatch || lagActive) { return; }
            shotBefore = CaptureBotSnapshot();
            recordedShot = command;
            recordedShooter = seat;
        }
        /// <summary>
        /// Called after the rules resolve a classic bot-play shot. It rebuilds the shot's events
        /// from the simulation's pocketed list and adds a foul when the rules granted ball in hand.
        /// For a break it notes the player who moves next as the starter, then writes the shot and,
        /// if the rack ended, closes it.
        /// </summary>
        private void FinishBotRecordedShot(int shooter)
        {
            if (playtest == null || localMatch || shotBefore == null) { return; }
            MatchSnapshot after = CaptureBotSnapshot();
            shotEvents.Clear();
            foreach (var pocketed in simulation.Pocketed)
            {
                shotEvents.Add(new MatchEvent { Kind = MatchEventKind.BallPocketed, Player = shooter,
                    Ball = pocketed.Number, Pocket = pocketed.Pocket });
            }
            if (rules.BallInHand) { shotEvents.Add(new MatchEvent { Kind = MatchEventKind.Foul, Player = shooter }); }
            if (shotBefore.Break) { playtest.NoteStarter(after.Player); }
            playtest.RecordShot(shooter, shotBefore, after, recordedShot, shotEvents);
            if (rules.Finished) { playtest.EndRack(after); }
            shotBefore = null; shotEvents.Clear();
        }
        /// <summary>
        /// Creates a fresh session with a new random id: rotation takes the rotation config,
        /// classic takes the ball count and the 300 s turn limit. The shot clock is copied so later
        /// menu edits do not affect it. Command numbers and the event cursor are reset before the
        /// first snapshot is applied, so no events from an earlier session are replayed.
        /// </summary>
        private void StartLocalSession(int breaker)
        {
            localHandoffPending = false;
            sessionShotSeconds = rotationConfig.ShotSeconds;
            localSession = rotationMode
                ? new AlternatingRotationSession(Guid.NewGuid().ToString("N"), breaker, rotationConfig)
                : new MatchSession(Guid.NewGuid().ToString("N"), breaker, localBallCount,
                    LocalClassicTurnSeconds);
            shotBefore = null; shotEvents.Clear();
            localCommandNumbers[0] = localCommandNumbers[1] = 0;
            localLastEvent = 0;
            localResultCounted = false;
            var snapshot = localSession.Snapshot();
            rotationHintRemaining = 0f;
            ApplyLocalSnapshot(snapshot);
            playtest?.BeginRack(snapshot);
        }
        /// <summary>
        /// Sends one seat's command to the session. It refuses while no session exists or a handoff
        /// is waiting. For classic shots the before-snapshot is taken first and kept only if the
        /// session accepts; rotation shots are recorded from TryTakeShot instead. Only an accepted
        /// command pulls a new snapshot.
        /// </summary>
        private MatchCommandResult SendLocal(int seat, MatchCommand command)
        {
            if (localSession == null || localHandoffPending) { return MatchCommandResult.InvalidPhase; }
            MatchSnapshot beforeShot = !rotationMode && command.Kind == MatchCommandKind.Shoot
                ? localSession.Snapshot() : null;
            var result = localSession.Apply(seat, ++localCommandNumbers[seat], command);
            if (result == MatchCommandResult.Accepted && beforeShot != null)
            {
                shotBefore = beforeShot;
                recordedShot = command;
                recordedShooter = seat;
                shotEvents.Clear();
            }
            if (result == MatchCommandResult.Accepted) { ApplyLocalSnapshot(localSession.Snapshot()); }
            return result;
        }
        /// <summary>
        /// Advances the session by one tick per FixedUpdate and applies the result; nothing moves
        /// while paused or while a prompt is open.
        /// </summary>
        private void StepLocalMatch()
        {
            if (UiPaused || openingPending || localHandoffPending || localSession == null) { return; }
            localSession.Step();
            ApplyLocalSnapshot(localSession.Snapshot());
        }
        /// <summary>
        /// Merges one session snapshot into the local state. It records the previous shot, finished
        /// and player values for comparison, consumes new events into effects, the feed and the
        /// current recording, copies the rules and ball states, drains the rotation shot reports
        /// into the feed, then handles the end of a shot, the handoff and the rack result.
        /// </summary>
        private void ApplyLocalSnapshot(MatchSnapshot snapshot)
        {
            bool wasShotActive = shotActive;
            bool wasFinished = rules.Finished;
            int previousPlayer = rules.Player;
            // A rotation turn changes when the break ends, the seat or the target ball changes, or
            // a placement finishes and aiming begins. The first snapshot after rotationSnapshot is
            // cleared never counts.
            bool rotationTurnChanged = rotationMode && rotationSnapshot != null
                && ((rotationSnapshot.Break && !snapshot.Break)
                    || rotationSnapshot.Player != snapshot.Player
                    || rotationSnapshot.TargetBall != snapshot.TargetBall
                    || (rotationSnapshot.Phase == MatchPhase.BallInHand
                        && snapshot.Phase == MatchPhase.Aiming));
            if (rotationMode) { rotationSnapshot = snapshot; }
            if (rotationTurnChanged && snapshot.Phase == MatchPhase.Aiming) { rotationHintRemaining = 5f; }
            // When the session cannot supply events after the cursor, the gap is shown as nothing
            // and the cursor jumps to the snapshot's LastEvent, so later calls continue from
            // there.
            if (!localSession.EventsSince(localLastEvent, localEvents))
            {
                localEvents.Clear();
                localLastEvent = snapshot.LastEvent;
            }
            foreach (var evt in localEvents)
            {
                localLastEvent = evt.Number;
                // Events go into shotEvents only while a shot is being recorded.
                if (shotBefore != null) { shotEvents.Add(evt); }
                if (evt.Kind == MatchEventKind.BallPocketed)
                {
                    // Each pocketing overwrites the centre announcement, so the last pocketed ball
                    // in a batch is the one shown; the cue ball gets its own text and colour.
                    effectText = evt.Ball == 0 ? "БИТОК В ЛУЗЕ" : "ШАР " + evt.Ball + " В ЛУЗЕ";
                    effectColor = evt.Ball == 0 ? new Color(1f, .52f, .36f) : new Color(.5f, .84f, .68f);
                    effectPockets.Clear(); effectPockets.Add(evt.Pocket);
                    effectRemaining = 2.2f;
                    mobileFeed.Insert(0, new MobileFeedEntry
                    {
                        Ball = evt.Ball,
                        Shooter = evt.Player,
                        Detail = "ЛУЗА " + (evt.Pocket + 1),
                        Remaining = 5.2f
                    });
                    // New rows go in at index 0, so removing index 4 drops the oldest and keeps
                    // the four newest.
                    if (mobileFeed.Count > 4) { mobileFeed.RemoveAt(4); }
                }
            }
            rules.ApplySnapshot(snapshot);
            // Balls are matched by number, and a number missing from the simulation is added so
            // every snapshot ball has a state to write into.
            for (int i = 0; i < snapshot.Balls.Length; i++)
            {
                var state = snapshot.Balls[i];
                var ball = simulation.Balls.Find(b => b.Number == state.Number);
                if (ball == null)
                {
                    ball = new PoolSimulation.Ball { Number = state.Number };
                    simulation.Balls.Add(ball);
                }
                ball.Position = state.Position; ball.Velocity = state.Velocity;
                ball.Height = state.Height; ball.InPlay = state.InPlay;
            }
            // Shot activity and the turn clock mirror the session instead of being tracked here.
            shotActive = snapshot.Phase == MatchPhase.ShotInMotion;
            turnRemaining = snapshot.TurnSeconds;
            if (rotationMode && localSession is AlternatingRotationSession rotationSession)
            {
                // Drains every queued rotation shot report, so several shots finished within one
                // tick are all recorded and shown.
                while (rotationSession.TryTakeShot(out var rotationShot))
                {
                    playtest?.RecordRotationShot(rotationShot);
                    if (rotationShot.Counted.Length > 0)
                    {
                        // Three or more counted balls get the triple prefix and two get the double
                        // prefix. Combos are checked in the order skewer, bank, kick, and only the
                        // first found is named.
                        string prefix = rotationShot.Counted.Length >= 3 ? "ТРИПЛ · "
                            : rotationShot.Counted.Length == 2 ? "ДАБЛ · " : "";
                        string bonus = Array.IndexOf(rotationShot.Combos, "skewer") >= 0 ? " · ШАМПУР"
                            : Array.IndexOf(rotationShot.Combos, "bank") >= 0 ? " · ДУПЛЕТ"
                            : Array.IndexOf(rotationShot.Combos, "kick") >= 0 ? " · ОБХОД" : "";
                        // Ball -1 marks a scoring row and -2 a foul row; real ball numbers mark
                        // ball rows.
                        mobileFeed.Insert(0, new MobileFeedEntry
                        {
                            Ball = -1,
                            Shooter = rotationShot.Shooter,
                            Detail = prefix + "+" + rotationShot.Counted.Length +
                                " · ЦЕЛЬ №" + rotationShot.TargetBefore + bonus,
                            Remaining = 5.2f
                        });
                        if (mobileFeed.Count > 4) { mobileFeed.RemoveAt(4); }
                    }
                    // One row per respotted ball; a null foul type means the ball came back for
                    // being pocketed out of order rather than for a foul.
                    foreach (int spotted in rotationShot.Respotted)
                    {
                        mobileFeed.Insert(0, new MobileFeedEntry
                        {
                            Ball = spotted,
                            Shooter = rotationShot.Shooter,
                            Detail = rotationShot.FoulType == null ? "НЕ ПО ПОРЯДКУ · ВОЗВРАЩЁН" : "ФОЛ · ВОЗВРАЩЁН",
                            Remaining = 5.2f
                        });
                        if (mobileFeed.Count > 4) { mobileFeed.RemoveAt(4); }
                    }
                    // Known foul codes map to their labels, and any other code shows the lost cue
                    // ball label.
                    if (rotationShot.FoulType != null)
                    {
                        mobileFeed.Insert(0, new MobileFeedEntry
                        {
                            Ball = -2,
                            Shooter = rotationShot.Shooter,
                            Detail = rotationShot.FoulType == "shot_timeout" ? "ВРЕМЯ НА УДАР ВЫШЛО" :
                                rotationShot.FoulType == "wrong_first" ? "НЕВЕРНАЯ ЦЕЛЬ" :
                                rotationShot.FoulType == "no_rail" ? "НЕ БЫЛО БОРТА" : "БИТОК ПОТЕРЯН",
                            Remaining = 5.2f
                        });
                        if (mobileFeed.Count > 4) { mobileFeed.RemoveAt(4); }
                    }
                }
            }
            // Runs once, on the snapshot where motion stops. It writes the recorded shot, clears
            // spin and the called target, returns the camera to Top when the cue ball is in hand,
            // and in classic local play adds a score row for the first TurnResolved event that
            // carries an award.
            if (wasShotActive && !shotActive)
            {
                if (shotBefore != null)
                {
                    if (shotBefore.Break) { playtest?.NoteStarter(snapshot.Player); }
                    playtest?.RecordShot(recordedShooter, shotBefore, snapshot, recordedShot, shotEvents);
                    shotBefore = null; shotEvents.Clear();
                }
                tipOffset = Vector2.zero;
                ClearAimSelection(); previewTimer = 0f;
                if (rules.BallInHand) { actionCameraHold = 0f; UiSetCamera((int)ViewMode.Top); }
                foreach (var evt in localEvents)
                {
                    if (evt.Kind == MatchEventKind.TurnResolved && rules.LastAward > 0)
                    {
                        // Alternating award details stay on their dedicated label above.
                        if (!rotationMode) { PushScoreFeed(evt.Player); }
                        break;
                    }
                }
            }
            // In two-human local play, any seat change outside the break, a finished rack or a
            // faulted phase waits for the next player to confirm, and the controls are reset so
            // they do not inherit the previous player's aim. Rotation against the bot never hands
            // off.
            if (!botRotationOpponent && previousPlayer != snapshot.Player && !snapshot.Break
                && snapshot.Phase != MatchPhase.Finished
                && snapshot.Phase != MatchPhase.Faulted)
            {
                localHandoffPending = true;
                ResetLocalTurnControls();
            }
            // A rack is counted once: a winner adds a win and a played rack and clears the draw
            // count, while a draw only adds to the replay count. Points and pots are added either
            // way.
            if (!wasFinished && rules.Finished && !localResultCounted)
            {
                if (rotationMode) { playtest?.RecordRotationClockLoss(snapshot); }
                playtest?.EndRack(snapshot);
                localResultCounted = true;
                if (rules.Winner >= 0)
                {
                    matchWins[rules.Winner]++; racksPlayed++; drawReplays = 0;
                }
                else if (rules.Draw) { drawReplays++; }
                for (int seat = 0; seat < 2; seat++)
                {
                    matchPoints[seat] += rules.Points[seat];
                    matchPots[seat] += rules.Pots[seat];
                }
            }
        }
        /// <summary>
        /// Returns every control to its default and drops all gestures, including any stroke the
        /// mobile HUD is holding, so nothing carries over to the next player.
        /// </summary>
        private void ResetLocalTurnControls()
        {
            charging = false;
            strokePowerBefore = power = DefaultAimPower;
            aim = Vector2.right;
            tipOffset = Vector2.zero;
            cueElevation = 0f;
            tipMode = false;
            pointerTracking = draggingAim = multiTouch = false;
            tableTouchId = -1;
            hudTouchIds.Clear();
            ClearAimSelection();
            previewTimer = 0f;
            mobileHud?.CancelStrokeForHandoff();
        }
        /// <summary>
        /// Keeps the match totals and starts the next rack; NewRack starts a new session because
        /// localMatch is still set.
        /// </summary>
        internal void UiLocalRematch() { playtest?.RematchRequested(true); NewRack(); }
        /// <summary>
        /// Leaves local play for classic bot play: the recording is closed, profiles and session
        /// state are cleared, and NewRack(true) resets totals. With no recorder left,
        /// openingPending stays false.
        /// </summary>
        internal void UiFinishLocalMatch()
        {
            playtest?.RematchRequested(false);
            playtest?.EndSession();
            playtest = null;
            selectedProfiles[0] = selectedProfiles[1] = null;
            localMatch = false; botRotationOpponent = false; openingPending = false;
            localHandoffPending = false; localSession = null; rotationSnapshot = null; rotationHintRemaining = 0f;
            NewRack(true);
        }
        internal void UiRestartLocalMatch()
        {
            // Starting again creates a new recording session instead of overwriting the finished one.
            playtest?.EndSession();
            playtest = new PlaytestRecorder(System.IO.Path.Combine(Application.persistentDataPath, "playtests"),
                selectedProfiles[0], selectedProfiles[1],
                rotationMode ? "FELTARIUM_ALTERNATING_ROTATION_0_1" : "FELTARIUM_COMPETITIVE_0_1");
            NewRack(true);
        }
        internal string UiExportPlaytestData() =>
            PlaytestRecorder.ExportLatest(System.IO.Path.Combine(Application.persistentDataPath, "playtests"));
        internal int UiLocalShotCount => playtest?.ShotCount ?? 0;
        internal int UiLocalFouls(int seat) => playtest?.Fouls(seat) ?? 0;
        /// <summary>
        /// Ticks are 10 ms each, so 6000 ticks report 60 s.
        /// </summary>
        internal int UiLocalDurationSeconds => localSession == null ? 0
            : Mathf.RoundToInt(localSession.TickNumber * 0.01f);
        private void OnApplicationQuit() => playtest?.EndSession();
        internal bool UiPaused { get; set; }
        /// <summary>
        /// In classic bot play only seat 0 may act; in two-human local play either seat may; in
        /// rotation against the bot only seat 0. Prompts, motion and a finished rack block
        /// everyone.
        /// </summary>
        internal bool UiCanAct => (localMatch || rules.Player == 0)
            && (!botRotationOpponent || rules.Player == 0)
            && !openingPending && !localHandoffPending && !shotActive && !rules.Finished;
        internal bool UiPlacing => UiCanAct && rules.BallInHand;
        internal bool UiReady => ReadyToShoot();
        internal bool UiFinished => rules.Finished;
        /// <summary>
        /// The lag also counts as a break, so ball and pocket calling stay off during it.
        /// </summary>
        internal bool UiBreak => rules.Break || lagActive;
        internal bool UiMoving => shotActive;
        internal int UiPlayer => rules.Player;
        internal int UiRound => racksPlayed + 1;
        internal int UiSeconds => Mathf.CeilToInt(turnRemaining);
        internal float UiPower => power;
        internal float UiElevation => effectiveCueElevation;
        internal Vector2 UiSpin => tipOffset;
        internal int UiCalledBall => calledBall;
        internal int UiCalledPocket => calledPocket;
        internal bool UiOverview => overview;
        /// <summary>
        /// For a human-visible state the label is chosen in order: lag, rotation break, rotation
        /// target while still, rotation message, local break with the breaker's name, then the
        /// rules message. During the bot's turn in bot play the bot action label is shown instead.
        /// </summary>
        internal string UiStatus => (localMatch && !botRotationOpponent) || rules.Player != 1 || shotActive || rules.Finished
            ? (lagActive ? "Контрольный удар за право разбития" : (UiRotationMode && rules.Break ? "Автоматическое разбитие" : (UiRotationMode && !shotActive ? "Цель №" + UiRotationTarget : (UiRotationMode ? rules.Message : (localMatch && rules.Break ? "Разбивает " + UiPlayerName(rules.Player) : rules.Message)))))
            : BotActionLabel;
        internal string UiEffect => effectsEnabled && effectRemaining > 0f ? effectText : "";
        internal int UiScore(int player) => rules.Points[player];
        internal int UiSets(int player) => matchWins[player];
        internal int UiPots(int player) => rules.Pots[player];
        /// <summary>
        /// Local matches report a draw or the winner's name. Bot play first checks whether either
        /// side has reached three rack wins, and otherwise reports the rack.
        /// </summary>
        internal string UiResult => localMatch
            ? (rules.Draw ? "Ничья" : "Победитель: " + UiPlayerName(rules.Winner))
            : matchWins[0] >= 3 || matchWins[1] >= 3
                ? (matchWins[0] >= 3 ? "Вы выиграли матч" : "Матч за соперником")
                : rules.Draw ? "Ничья"
                : rules.Winner == 0 ? "Партия ваша" : "Партия за соперником";
        internal void UiNextRack()
        {
            if (localMatch) { UiLocalRematch(); return; }
            // A new match starts, with totals reset, once either side has three rack wins.
            NewRack(matchWins[0] >= 3 || matchWins[1] >= 3);
        }
        internal void UiNewMatch()
        {
            if (localMatch) { UiRestartLocalMatch(); return; }
            NewRack(true);
        }
        internal void UiShoot()
        {
            if (!UiPaused && ReadyToShoot())
            {
                ShootPlayer();
            }
        }
        internal void UiPlace() { if (!UiPaused && !localHandoffPending) ConfirmCuePlacement(); }
        internal bool UiPlacementValid => placementPreviewValid;
        internal void UiAim(float degrees)
        {
            if (!UiCanAct || rules.BallInHand) { return; }
            RotateAim(degrees);
            previewTimer = 0f;
        }
        /// <summary>
        /// Allows down to 0.01, lower than the 0.15 floor used by keyboard and desktop power input.
        /// </summary>
        internal void UiSetPower(float value)
        {
            if (!UiCanAct) { return; }
            power = Mathf.Clamp(value, 0.01f, 1f);
            previewTimer = 0f;
        }
        /// <summary>
        /// Saves the current power so a cancelled stroke can put it back.
        /// </summary>
        internal void UiBeginStroke()
        {
            if (!UiReady || UiPaused) { return; }
            strokePowerBefore = power;
            charging = true;
        }
        internal void UiPullStroke(float amount)
        {
            // Maps the pull linearly from 0.01 to 1, so a pull of 0.5 sets 0.505.
            if (charging) { UiSetPower(Mathf.Lerp(.01f, 1f, Mathf.Clamp01(amount))); }
        }
        /// <summary>
        /// Releasing shoots through UiShoot, which checks readiness again, so a stroke released
        /// after the turn changed does nothing.
        /// </summary>
        internal void UiReleaseStroke()
        {
            if (!charging) { return; }
            charging = false;
            UiShoot();
        }
        internal void UiCancelStroke()
        {
            if (charging) { power = strokePowerBefore; previewTimer = 0f; }
            charging = false;
        }
        internal void UiSetElevation(float value)
        {
            if (!UiCanAct) { return; }
            // Elevation is in degrees, from flat to 55.
            cueElevation = Mathf.Clamp(value, 0f, 55f);
            previewTimer = 0f;
        }
        internal void UiSetSpin(Vector2 value)
        {
            if (!UiCanAct) { return; }
            tipOffset = Vector2.ClampMagnitude(value, 0.82f);
            previewTimer = 0f;
        }
        internal void UiTogglePrecision()
        {
            if (UiCanAct && !UiPaused && !UiPlacing) { precisionAim = !precisionAim; }
        }
        internal void UiCycleBall()
        {
            if (UiCanAct && !UiBreak && !UiPlacing) { CycleCalledBall(1); }
        }
        internal void UiCyclePocket()
        {
            if (UiCanAct && !UiBreak && !UiPlacing) { CycleCalledPocket(1); }
        }
        /// <summary>
        /// While placing, only Top and Orbit are in the cycle; from Aim the modulo wraps back to
        /// Top.
        /// </summary>
        internal void UiToggleView() => UiSetCamera(((int)cameraMode + 1) % (UiPlacing ? 2 : 3));
        internal Vector3 UiSelectionScreen(bool pocket)
        {
            // Returns Vector3.back when nothing is called. The pocket point is taken 0.06 above
            // the cloth and the ball point 0.07.
            if (pocket) { return calledPocket >= 0 ? gameCamera.WorldToScreenPoint(World(simulation.Pockets[calledPocket], .06f)) : Vector3.back; }
            foreach (var ball in simulation.Balls)
            {
                if (ball.Number == calledBall && ball.InPlay) { return gameCamera.WorldToScreenPoint(World(ball.Position, .07f)); }
            }
            return Vector3.back;
        }
        internal int UiFeedCount => mobileFeed.Count;
        internal MobileFeedEntry UiFeedEntry(int index) => mobileFeed[index];

        internal int UiCameraMode { get => (int)cameraMode; }
        internal struct MobileFeedEntry
        {
            public int Ball, Shooter;
            public string Detail;
            public float Remaining;
        }
        /// <summary>
        /// Describes a pocketed ball by the first rule that fits: the cue ball is a foul, a ball
        /// with a bank position was banked, a ball with an object-ball source names that source, a
        /// cue that hit a rail before contact marks a rail shot, and anything else is a direct pot.
        /// Pockets are shown 1-based.
        /// </summary>
        private void PushPocketFeed(PoolSimulation.PocketedBall p)
        {
            string detail;
            if (p.Number == 0) { detail = "БИТОК В ЛУЗЕ · ФОЛ"; }
            else if (simulation.BankPositions.ContainsKey(p.Number)) { detail = "ДУПЛЕТ · ЛУЗА " + (p.Pocket + 1); }
            else if (simulation.LastObjectSource.TryGetValue(p.Number, out int source)) { detail = "КОНТАКТ №" + source + " · ЛУЗА " + (p.Pocket + 1); }
            else if (simulation.CueRailBeforeContact) { detail = "ОТ БОРТА · ЛУЗА " + (p.Pocket + 1); }
            else { detail = "ПРЯМО · ЛУЗА " + (p.Pocket + 1); }
            mobileFeed.Insert(0, new MobileFeedEntry { Ball = p.Number, Shooter = rules.Player, Detail = detail, Remaining = 5.2f });
            if (mobileFeed.Count > 4) { mobileFeed.RemoveAt(4); }
        }
        private void PushScoreFeed(int shooter)
        {
            // Shots without an award leave no score row.
            if (rules.LastAward <= 0) { return; }
            mobileFeed.Insert(0, new MobileFeedEntry { Ball = -1, Shooter = shooter,
                Detail = "+" + rules.LastAward + " ОЧК. · " + rules.LastPots + " ШАР.",
                Remaining = 5.2f });
            if (mobileFeed.Count > 4) { mobileFeed.RemoveAt(4); }
        }
        internal bool UiActionCamera => shotActive || actionCameraHold > 0f;
        internal string UiCameraPresentationName => UiActionCamera ? "Стол"
            : rules.Finished ? "Кино" : UiCameraName;
        internal string UiCameraName => cameraMode == ViewMode.Top ? "Сверху"
            : cameraMode == ViewMode.Orbit ? "У стола" : "Прицел";
        /// <summary>
        /// Precision aiming is reported off in Orbit, where drags move the camera instead of the
        /// aim.
        /// </summary>
        internal bool UiPrecisionAiming => precisionAim
            && cameraMode != ViewMode.Orbit;
        internal int UiAimSensitivityPercent => precisionAim ? 10 : 100;
        internal bool UiCueBlocked => !cueClear;
        /// <summary>
        /// Tells the HUD when the aim view should show a cue: in mobile Aim mode UpdateCuePose
        /// hides the 3D stick, and this is true both on the player's turn and during the bot's
        /// Aiming and Stroke stages.
        /// </summary>
        internal bool UiAimCueVisible => cameraMode == ViewMode.Aim && !shotActive
            && !rules.Finished && !rules.BallInHand && simulation.Cue.InPlay
            && (ReadyToShoot() || botPhase == BotPhase.Aiming
                || botPhase == BotPhase.Stroke);
        internal Vector3 UiCueBallScreen => simulation.Cue.InPlay
            ? gameCamera.WorldToScreenPoint(World(simulation.Cue.Position,
                PoolSimulation.BallRadius)) : Vector3.back;
        internal bool UiCharging => charging;
        internal string UiCameraHint => cameraMode
            == ViewMode.Orbit ? "Ведите — обзор · щипок — масштаб"
            : "Ведите вбок — угол · щипок — масштаб";
        /// <summary>
        /// Clamps the mode so Aim cannot be chosen while placing, drops any gesture in progress so
        /// a drag does not carry into the new view, and snaps the mobile camera to the new pose at
        /// once.
        /// </summary>
        internal void UiSetCamera(int mode)
        {
            cameraMode = (ViewMode)Mathf.Clamp(mode, 0, UiPlacing ? 1 : 2);
            pointerTracking = false; multiTouch = false; tableTouchId = -1;
            overview = cameraMode != ViewMode.Aim;
            if (mobileHud != null) { UpdateMobileCamera(true); }
        }
        /// <summary>
        /// A ratio above 1 divides the zoom, bringing the view closer. For example, a 1.2 pinch
        /// takes topZoom from 1 to about 0.83. Each mode keeps its own range.
        /// </summary>
        internal void UiZoomCamera(float ratio)
        {
            if (cameraMode == ViewMode.Top) { topZoom = Mathf.Clamp(topZoom / ratio, .55f, 1.15f); }
            else if (cameraMode == ViewMode.Orbit) { orbitZoom = Mathf.Clamp(orbitZoom / ratio, .3f, 1.55f); }
            else { aimZoom = Mathf.Clamp(aimZoom / ratio, .5f, 2.4f); }
        }
        /// <summary>
        /// Returns false only when there are no balls. Otherwise it asks CueClearance whether the
        /// cue clears the balls at the requested elevation; when it does not, the effective
        /// elevation falls back to the requested one.
        /// </summary>
        private bool ResolveCueClearance()
        {
            if (simulation.Balls.Count == 0) { return false; }
            cueClear = CueClearance.Solve(simulation, aim, tipOffset, cueElevation, out effectiveCueElevation);
            if (!cueClear) { effectiveCueElevation = cueElevation; }
            return true;
        }

        /// <summary>
        /// Places the cue cylinder behind the contact point: the tip sits 1.5 cm back, plus up to
        /// 10 cm more while charging at full power. The primitive is two units tall along its y
        /// axis, so a y scale of half the length gives the full length and its centre sits half a
        /// length behind the tip. The stick is hidden below 8 cm of visible length and in the
        /// mobile aim view.
        /// </summary>
        private void UpdateCuePose()
        {
            if (!ResolveCueClearance())
            {
                cueView.gameObject.SetActive(false);
                return;
            }
            float length = CueClearance.VisibleLength(simulation, aim, tipOffset,
                effectiveCueElevation, 0.64f);
            if (length < .08f || (mobileHud != null && cameraMode == ViewMode.Aim))
            {
                cueView.gameObject.SetActive(false);
                return;
            }
            Vector3 direction = CueClearance.Direction(aim, effectiveCueElevation);
            Vector3 tip = CueClearance.Contact(simulation.Cue.Position, aim, tipOffset)
                - direction * (.015f + (charging ? power * .1f : 0f));
            cueView.position = tip - direction * (length * .5f);
            cueView.rotation = Quaternion.FromToRotation(Vector3.up, direction);
            cueView.localScale = new Vector3(.011f, length * .5f, .011f);
        }

        /// <summary>
        /// Picks the one touch that drives table gestures. Without a touchscreen the mouse stands
        /// in. Touches that start outside the table or on a cue control are marked as HUD touches
        /// and ignored until released. The current table touch keeps priority; otherwise the first
        /// held touch inside the table takes over. A change of driving finger resets the gesture so
        /// the aim does not jump.
        /// </summary>
        private void HandleMobileTableInput()
        {
            var touchscreen = Touchscreen.current;
            if (touchscreen == null)
            {
                var mouse = Mouse.current;
                if (mouse != null)
                {
                    HandleMobileTablePointer(mouse.position.ReadValue(),
                        mouse.leftButton.wasPressedThisFrame, mouse.leftButton.isPressed,
                        mouse.leftButton.wasReleasedThisFrame);
                }
                return;
            }

            // Resting the thumb on the right power gauge must not collapse a left-handed aiming
            // gesture. This loop is the touch equivalent to filtering HUD controls in the legacy
            // single-pointer mouse path.
            int selectedId = -1; int tableId = -1; bool hudHeld = false;
            for (int i = 0; i < touchscreen.touches.Count; i++)
            {
                var touch = touchscreen.touches[i];
                int id = touch.touchId.ReadValue();
                // Touch id 0 is skipped, as it marks an unused touch slot in the Input System.
                if (id == 0) { continue; }
                Vector2 point = touch.position.ReadValue();
                bool held = touch.press.isPressed;
                hudHeld |= held;
                bool released = touch.press.wasReleasedThisFrame;
                if (touch.press.wasPressedThisFrame
                    && (!mobileHud.PlayPixels.Contains(point) || mobileHud.IsCueControl(point)))
                {
                    hudTouchIds.Add(id);
                }
                if (hudTouchIds.Contains(id))
                {
                    if (released) { hudTouchIds.Remove(id); }
                }
                else if (id == tableTouchId && (held || released))
                {
                    selectedId = i;
                }
                else if (tableTouchId < 0 && tableId < 0 && held && mobileHud.PlayPixels.Contains(point))
                {
                    tableId = i;
                }
            }

            // When no touch is held at all, the HUD set is emptied, which also drops ids whose
            // release was never seen.
            if (!hudHeld) { hudTouchIds.Clear(); }

            if (selectedId < 0) { selectedId = tableId; }
            if (selectedId < 0)
            {
                tableTouchId = -1;
                pointerTracking = draggingAim = multiTouch = false;
                return;
            }
            var selected = touchscreen.touches[selectedId];
            int selectedTouchId = selected.touchId.ReadValue();
            if (selectedTouchId != tableTouchId)
            {
                tableTouchId = selectedTouchId;
                pointerTracking = draggingAim = multiTouch = false;
            }
            HandleMobileTablePointer(selected.position.ReadValue(),
                selected.press.wasPressedThisFrame, selected.press.isPressed,
                selected.press.wasReleasedThisFrame);
            // Frees the slot once the finger lifts, so the next press can become the table touch.
            if (!selected.press.isPressed) { tableTouchId = -1; }
        }

        /// <summary>
        /// Turns one pointer's state into table actions. Modal HUD screens and pause cancel
        /// tracking. A press on a cue control is ignored unless a gesture is already running. Two
        /// table fingers pinch-zoom, and after a pinch a leftover finger does nothing until every
        /// finger lifts. Otherwise a press starts tracking, and a drag moves the placement ghost,
        /// the orbit camera or the aim, depending on state and mode.
        /// </summary>
        private void HandleMobileTablePointer(Vector2 screen, bool pressed, bool held, bool released)
        {
            if (UiPaused || mobileHud.IsModal)
            {
                pointerTracking = draggingAim = false;
                multiTouch = false;
                return;
            }
            if (!pointerTracking && mobileHud.IsCueControl(screen)) { return; }

            // Mobile pinch zoom takes precedence over a single-touch placement drag.
            var touchscreen = Touchscreen.current;
            if (touchscreen != null)
            {
                int tableFingers = 0;
                Vector2 firstTouch = default, secondTouch = default;
                foreach (var contact in touchscreen.touches)
                {
                    if (!contact.press.isPressed
                        || hudTouchIds.Contains(contact.touchId.ReadValue())) { continue; }
                    Vector2 point = contact.position.ReadValue();
                    if (!mobileHud.PlayPixels.Contains(point) || mobileHud.IsCueControl(point)) { continue; }
                    if (tableFingers == 0) { firstTouch = point; }
                    else if (tableFingers == 1) { secondTouch = point; }
                    tableFingers++;
                }
                if (tableFingers >= 2)
                {
                    float distance = Vector2.Distance(firstTouch, secondTouch);
                    // The first pinch frame only records the distance; later frames zoom by the
                    // distance ratio, so spreading from 100 to 120 px passes 1.2.
                    if (multiTouch && pinchDistance > 1f) { UiZoomCamera(distance / pinchDistance); }
                    pinchDistance = distance; multiTouch = true; pointerTracking = false; return;
                }
                if (multiTouch)
                {
                    if (tableFingers == 0) { multiTouch = false; }
                    pointerTracking = false; return;
                }
            }

            bool insideTable = mobileHud.PlayPixels.Contains(screen);
            if (Mouse.current != null && insideTable)
            {
                float wheel = Mouse.current.scroll.ReadValue().y;
                if (Mathf.Abs(wheel) > .01f)
                {
                    // With Ctrl the wheel zooms by exp of the clamped reading, so a reading of 120
                    // is clamped from 0.36 to 0.3 and zooms by about 1.35; without Ctrl it adds
                    // reading times 0.0008 to power, so 120 adds 0.096.
                    if (Keyboard.current != null && (Keyboard.current.leftCtrlKey.isPressed || Keyboard.current.rightCtrlKey.isPressed))
                    { UiZoomCamera(Mathf.Exp(Mathf.Clamp(wheel * .003f, -.3f, .3f))); }
                    else { UiSetPower(power + wheel * .0008f); }
                }
            }
            // Tracking starts only for presses inside the table, so presses elsewhere never become
            // aim drags.
            if (pressed) { pointerTracking = insideTable; draggingAim = false; pointerStart = previousPointer = screen; }
            if (!pointerTracking) { return; }
            if (UiPlacing)
            {
                if ((held || released) && insideTable)
                {
                    // Dragging moves the placement preview; it is valid only where IsFree allows,
                    // restricted to the kitchen on a break or when rotation requires it.
                    if (TryScreenPoint(screen, out Vector2 point))
                    { placementPreview = point; placementPreviewActive = true; placementPreviewValid = simulation.IsFree(point, rules.Break || UiRotationKitchen); }
                }
            }
            else if (held)
            {
                // The drag threshold is 0.6% of the screen. Orbit measures total movement against
                // height, while the aim modes count only horizontal movement against width; on a
                // 1080-px-wide screen that is 6.48 px.
                float threshold = cameraMode == ViewMode.Orbit ? Screen.height * .006f : Screen.width * .006f;
                if (cameraMode == ViewMode.Orbit ? Vector2.Distance(screen, pointerStart) > threshold : Mathf.Abs(screen.x - pointerStart.x) > threshold) { draggingAim = true; }
                Vector2 delta = screen - previousPointer;
                if (draggingAim)
                {
                    if (cameraMode == ViewMode.Orbit)
                    {
                        // The first orbit drag starts from the yaw shown until then, so the view
                        // does not jump.
                        if (!orbitAdjusted) { orbitYaw = Screen.height > Screen.width ? 0f : 90f; orbitAdjusted = true; }
                        // A full-width drag turns the orbit 110 degrees and a full-height drag
                        // tilts it 55, with pitch kept between 15 and 78 degrees.
                        orbitYaw += delta.x / Screen.width * 110f;
                        orbitPitch = Mathf.Clamp(orbitPitch - delta.y / Screen.height * 55f, 15f, 78f);
                    }
                    else { UiAim(delta.x / Screen.width * 160f * (precisionAim ? .1f : 1f)); }
                }
                previousPointer = screen;
            }
            if (released) { pointerTracking = draggingAim = false; return; }
            if (!held) { pointerTracking = draggingAim = false; }
        }

        /// <summary>
        /// Positions the mobile camera inside the HUD's play rectangle. While balls move and for
        /// 2.1 s afterwards an orthographic top-down action view is used; a finished rack gets a
        /// slowly swaying cinematic view; otherwise the chosen mode applies. Any change between
        /// these three snaps the pose instead of smoothing it.
        /// </summary>
        private void UpdateMobileCamera(bool immediate)
        {
            // Aim is not allowed while placing, so the mode drops to Top.
            if (UiPlacing && cameraMode == ViewMode.Aim)
            { cameraMode = ViewMode.Top; actionCameraHold = 0f; }
            var rect = mobileHud.PlayPixels;
            gameCamera.rect = new Rect(
                rect.x / Screen.width, rect.y / Screen.height,
                rect.width / Screen.width, rect.height / Screen.height);
            float aspect = rect.width / Mathf.Max(1f, rect.height);

            if (shotActive) { actionCameraHold = 2.1f; }
            else { actionCameraHold = Mathf.Max(0f, actionCameraHold - Time.deltaTime); }
            bool actionCamera = shotActive || actionCameraHold > 0f;
            bool cinematic = rules.Finished && !actionCamera;
            bool snap = immediate || actionCamera != actionCameraWasActive
                || cinematic != cinematicCameraWasActive;
            actionCameraWasActive = actionCamera;
            cinematicCameraWasActive = cinematic;
            bool portrait = Screen.height > Screen.width;
            bool topDown = actionCamera || (cameraMode == ViewMode.Top && !cinematic);

            // Top-down yaw depends only on orientation; the cinematic view sways 6 degrees around
            // 35; orbit uses the dragged yaw once it has been set; Aim looks along the aim
            // direction from behind the cue ball.
            float yaw = topDown ? (portrait ? 0f : 90f)
                : cinematic ? 35f + Mathf.Sin(Time.unscaledTime * .22f) * 6f
                : cameraMode == ViewMode.Orbit ? (orbitAdjusted ? orbitYaw : (portrait ? 0f : 90f))
                : Mathf.Atan2(aim.y, aim.x) * Mathf.Rad2Deg;
            float pitch = topDown ? 90f : cinematic ? 28f
                : cameraMode == ViewMode.Orbit ? orbitPitch : aimPitch;
            // Forward is built from yaw around the vertical and pitch below the horizon. At pitch
            // 90 it points straight down, where world up cannot serve as the look-up vector, so
            // the top-down view uses the yaw direction as screen up.
            Vector3 forward = new Vector3(
                Mathf.Cos(yaw * Mathf.Deg2Rad) * Mathf.Cos(pitch * Mathf.Deg2Rad),
                -Mathf.Sin(pitch * Mathf.Deg2Rad),
                Mathf.Sin(yaw * Mathf.Deg2Rad) * Mathf.Cos(pitch * Mathf.Deg2Rad));
            Vector3 up = topDown
                ? new Vector3(Mathf.Cos(yaw * Mathf.Deg2Rad), 0f, Mathf.Sin(yaw * Mathf.Deg2Rad))
                : Vector3.up;
            Quaternion rotation = Quaternion.LookRotation(forward, up);

            gameCamera.nearClipPlane = 0.015f;
            gameCamera.fieldOfView = 50f;
            gameCamera.orthographic = topDown;
            if (topDown)
            {
                // The table's half extents are 1.31 by 0.75. Portrait puts the long axis
                // vertically, so the ortho size must cover the vertical extent and the horizontal
                // extent divided by aspect. In landscape at aspect 1.6 that is max(0.75, 0.819) =
                // 0.819, times 1.045 at topZoom 1, or about 0.856.
                float minimumFootprint = portrait ? 1.31f : .75f;
                float sideFootprint = portrait ? .75f : 1.31f;
                float orthoSize = Mathf.Max(minimumFootprint, sideFootprint / aspect)
                    * (actionCamera ? 1.075f : 1.045f * topZoom);
                ApplyCameraPose(-forward * 5f, rotation, orthoSize, snap);
                if (actionCamera) { EnsureActionFraming(aspect); }
                return;
            }

            Vector3 target = Vector3.zero;
            float distance = 0f;
            if (cinematic)
            {
                distance = CameraFraming.RequiredDistance(rotation, target, gameCamera.fieldOfView,
                    aspect, 1.12f);
            }
            else if (cameraMode == ViewMode.Orbit)
            {
                // The orbit zoom eases in unless the pose is snapping. As it nears 0.3 the look
                // target slides toward the cue ball: no shift at zoom 1 and 82% of the way at 0.3.
                orbitZoomShown = immediate ? orbitZoom
                    : Mathf.SmoothDamp(orbitZoomShown, orbitZoom, ref orbitZoomVelocity, .22f, 4f, Time.deltaTime);
                float framingScale = Mathf.InverseLerp(1f, .3f, orbitZoomShown) * .82f;
                target = Vector3.Lerp(Vector3.zero,
                    World(simulation.Cue.Position, PoolSimulation.BallRadius), framingScale);
                // For each table corner this finds the distance that keeps it inside the 25-degree
                // vertical half-angle of the 50-degree field of view, and inside the horizontal
                // half-angle, whose tangent is that value times aspect. The corner's depth along
                // forward is subtracted because distance is measured from the target. The widest
                // need is then scaled by zoom.
                float tangent = Mathf.Tan(25f * Mathf.Deg2Rad);
                Vector3 screenUp = rotation * Vector3.up;
                Vector3 screenRight = rotation * Vector3.right;
                for (int sx = -1; sx <= 1; sx += 2)
                {
                    for (int sz = -1; sz <= 1; sz += 2)
                    {
                        Vector3 relative = new Vector3(
                            sx * 1.31f,
                            0.08f,
                            sz * 0.75f) - target;
                        float depth = Vector3.Dot(relative, forward);
                        distance = Mathf.Max(distance,
                            Mathf.Abs(Vector3.Dot(relative, screenUp)) / tangent - depth,
                            Mathf.Abs(Vector3.Dot(relative, screenRight)) / (tangent * aspect) - depth);
                    }
                }
                distance *= orbitZoomShown;
            }
            else
            {
                // The aim view looks 0.3 to 0.55 ahead of the cue ball as aimZoom goes from 1 to
                // 2.4. Distance grows from 1.05 to 2.45 as pitch goes from 8 to 78 degrees; at the
                // default 35 degrees that is about 1.59, times aimZoom.
                target = World(simulation.Cue.Position, PoolSimulation.BallRadius)
                    + new Vector3(aim.x, 0f, aim.y)
                    * Mathf.Lerp(.3f, .55f, Mathf.InverseLerp(1f, 2.4f, aimZoom));
                distance = Mathf.Lerp(1.05f, 2.45f, Mathf.InverseLerp(8f, 78f, aimPitch)) * aimZoom;
            }
            Vector3 position = target - forward * distance;
            // Keeps the camera at least 0.2 above the cloth plane whatever pitch and distance are
            // asked for.
            position.y = Mathf.Max(position.y, .2f);
            ApplyCameraPose(position, Quaternion.LookRotation(target - position, Vector3.up), 0f, snap);
            if (!cinematic) { EnsureCueVisible(aspect); }
        }

        private void EnsureCueVisible(float aspect)
        {
            // Re-check the cue ball as a safety net so the framing can never hide it behind the HUD.
            if (!simulation.Cue.InPlay) { return; }
            // When the cue ball is behind the camera or outside the central 84% of the view, the
            // camera moves along its current facing to the framing distance around the ball, times
            // 0.82. Velocity is cleared so the smoothing does not pull it back.
            Vector3 cue = World(simulation.Cue.Position, PoolSimulation.BallRadius);
            Vector3 viewport = gameCamera.WorldToViewportPoint(cue);
            if (viewport.z > 0f && viewport.x > .08f && viewport.x < .92f
                && viewport.y > .08f && viewport.y < .92f) { return; }
            Quaternion rotation = gameCamera.transform.rotation;
            float distance = CameraFraming.RequiredDistance(rotation, cue,
                gameCamera.fieldOfView, aspect, 1.08f) * 0.82f;
            gameCamera.transform.SetPositionAndRotation(
                cue - rotation * Vector3.forward * distance, rotation);
            cameraVelocity = Vector3.zero;
        }

        /// <summary>
        /// Grows the top-down action view's ortho size until all four cushion corners fit, with an
        /// 8% margin. Vertical offsets are compared directly and horizontal ones are divided by
        /// aspect. It never shrinks the size.
        /// </summary>
        private void EnsureActionFraming(float aspect)
        {
            float needed = 0f;
            Vector3 right = gameCamera.transform.right;
            Vector3 up = gameCamera.transform.up;
            for (int sx = -1; sx <= 1; sx += 2)
            {
                for (int sz = -1; sz <= 1; sz += 2)
                {
                    Vector3 relative = new Vector3(sx * 1.3f,
                        0.04f, sz * 0.74f) - gameCamera.transform.position;
                    needed = Mathf.Max(needed, Mathf.Abs(Vector3.Dot(relative, up)),
                        Mathf.Abs(Vector3.Dot(relative, right)) / aspect);
                }
            }
            gameCamera.orthographicSize = Mathf.Max(gameCamera.orthographicSize, needed * 1.08f);
        }

        /// <summary>
        /// Snaps the pose when asked, or when no pose has been set yet, and clears the smoothing
        /// velocities. Otherwise position and ortho size ease in over about half a second, and
        /// rotation closes 1 - exp(-2.4 dt) of the gap each frame, about 3.9% at 60 fps.
        /// </summary>
        private void ApplyCameraPose(Vector3 position, Quaternion rotation, float orthoSize, bool immediate)
        {
            if (immediate || !cameraPoseReady)
            {
                gameCamera.transform.SetPositionAndRotation(position, rotation);
                if (gameCamera.orthographic) { gameCamera.orthographicSize = orthoSize; }
                cameraVelocity = Vector3.zero;
                cameraSizeVelocity = 0f;
                cameraPoseReady = true;
            }
            else
            {
                gameCamera.transform.position = Vector3.SmoothDamp(
                    gameCamera.transform.position, position, ref cameraVelocity,
                    .58f, 4f, Time.deltaTime);
                gameCamera.transform.rotation = Quaternion.Slerp(gameCamera.transform.rotation, rotation,
                    1f - Mathf.Exp(-2.4f * Time.deltaTime));
                if (gameCamera.orthographic)
                {
                    gameCamera.orthographicSize = Mathf.SmoothDamp(gameCamera.orthographicSize,
                        orthoSize, ref cameraSizeVelocity, .52f, 4f, Time.deltaTime);
                }
            }
        }

        /// <summary>
        /// Spawns the game after the first scene loads, unless the process was started with the
        /// server flag or a game object already exists.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void StartGame()
        {
            foreach (string argument in Environment.GetCommandLineArgs())
            {
                if (argument == "-feltarium-server") { return; }
            }
            if (FindAnyObjectByType<FeltariumGame>() != null) { return; }
            new GameObject("Feltarium Game").AddComponent<FeltariumGame>();
        }

        /// <summary>
        /// Sets up the process and the scene in a fixed order. The fixed step is 0.01 s, so
        /// FixedUpdate runs at 100 Hz, the same step the trajectory preview and the lag replay use.
        /// The table and lines must exist before NewRack creates ball views, and the HUD is
        /// initialised before the first camera update so the camera uses its play rectangle.
        /// </summary>
        private void Awake()
        {
            Application.targetFrameRate = 60;
            if (Application.isMobilePlatform)
            {
                Screen.autorotateToPortrait = true;
                Screen.autorotateToPortraitUpsideDown = false;
                Screen.autorotateToLandscapeLeft = true;
                Screen.autorotateToLandscapeRight = true;
                Screen.orientation = ScreenOrientation.AutoRotation;
            }
            Time.fixedDeltaTime = 0.01f;
            effectAudio = gameObject.AddComponent<AudioSource>();
            poolAudio = gameObject.AddComponent<PoolAudio>();
            effectAudio.playOnAwake = false;
            effectAudio.volume = 0.32f;
            // Both effect sounds are generated in code rather than loaded.
            potSound = MakeEffectSound("Pot", 510f, 0.2f, false);
            highlightSound = MakeEffectSound("Special pot", 590f, 0.44f, true);
            // Uses the scene's main camera when there is one, and creates a camera otherwise.
            gameCamera = Camera.main;
            if (gameCamera == null)
            {
                gameCamera = new GameObject("Game Camera").AddComponent<Camera>();
            }
            gameCamera.orthographic = false;
            gameCamera.fieldOfView = 47f;
            gameCamera.nearClipPlane = 0.01f;
            gameCamera.backgroundColor = new Color(.055f, .075f, .09f);
            gameCamera.clearFlags = CameraClearFlags.SolidColor;
            BuildTable();
            BilliardsArt.Install(gameCamera);
            skin = new SkeuoGui();
            InitializeLocalProfiles();
            NewRack(true);
            mobileHud = gameObject.AddComponent<MobilePoolHud>();
            mobileHud.Initialize(this);
            UpdateCamera(true);
        }

        /// <summary>
        /// Builds the static table from primitives in world units, centred on the origin with the
        /// long axis along x. Every collider is destroyed because PoolSimulation does all the
        /// physics. It also creates the preview lines, the cue stick, the HUD textures and the
        /// placement ghost.
        /// </summary>
        private void BuildTable()
        {
            CreateCube("Frame", new Vector3(0f, -0.08f, 0f), new Vector3(2.52f, 0.12f, 1.4f), new Color(.16f, .09f, .055f));
            CreateCube("Cloth", new Vector3(0f, -0.012f, 0f), new Vector3(2.27f, 0.025f, 1.14f), new Color(.025f, .31f, .25f));
            Color cushion = new Color(.22f, .12f, .065f);
            for (int z = -1; z <= 1; z += 2)
            {
                for (int side = -1; side <= 1; side += 2)
                {
                    // Two long cushions per side, one each side of the middle pocket at x = ±0.57,
                    // and end cushions at x = ±1.15.
                    CreateCube("Long cushion", new Vector3(side * 0.57f, 0.02f, z * 0.585f), new Vector3(.98f, .08f, .055f), cushion);
                }
                CreateCube("End cushion", new Vector3(z * 1.15f, 0.02f, 0f), new Vector3(.06f, .08f, .99f), cushion);
            }
            foreach (var pocket in simulation.Pockets)
            {
                GameObject cut = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
                cut.name = "Pocket"; cut.transform.position = new Vector3(pocket.x, 0.011f, pocket.y);
                cut.transform.localScale = new Vector3(.13f, .003f, .13f);
                Paint(cut, new Color(.01f, .015f, .018f)); Destroy(cut.GetComponent<Collider>());
            }
            CreateCube("Table pedestal", new Vector3(0f, -0.25f, 0f), new Vector3(1.55f, .32f, .75f), new Color(.13f, .075f, .05f));
            for (int x = -1; x <= 1; x += 2)
            {
                for (int z = -1; z <= 1; z += 2)
                {
                    CreateCube("Leg", new Vector3(x * 0.9f, -0.4f, z * 0.43f), new Vector3(.16f, .68f, .16f), new Color(.11f, .065f, .045f));
                }
            }
            aimLine = CreateLine("Cue preview", new Color(1f, 1f, 1f, .72f), .006f);
            objectLine = CreateLine("Object preview", new Color(1f, .82f, .25f, .7f), .005f);
            cueAfterLine = CreateLine("Cue after impact", new Color(.4f, .85f, 1f, .65f), .004f);
            highlightLine = CreateLine("Shot highlight", new Color(1f, .78f, .25f, .9f), .012f);
            highlightLine.enabled = false;
            lagTargetLine = CreateLine("Lag target", new Color(.2f, .93f, 1f, .9f), .008f);
            // The lag target line crosses the table at x = -0.9, the line that LagDistance
            // measures from.
            lagTargetLine.positionCount = 2; lagTargetLine.SetPosition(0, new Vector3(-.9f, .05f, -.43f));
            lagTargetLine.SetPosition(1, new Vector3(-.9f, .05f, .43f)); lagTargetLine.enabled = false;
            var cue = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
            cue.name = "Cue stick"; cueView = cue.transform; Paint(cue, new Color(.68f, .43f, .22f));
            Destroy(cue.GetComponent<Collider>());
            cueBallTexture = CircleTexture(128, Color.white);
            tipTexture = CircleTexture(32, new Color(.1f, .34f, .85f));
            playerAvatar = CircleTexture(64, new Color(.19f, .43f, .36f));
            botAvatar = CircleTexture(64, new Color(.45f, .25f, .19f));
            effectRingTexture = RingTexture(128);
            tipRingTexture = CueRingTexture(128);
            killfeedAtlas = Resources.Load<Texture2D>("KillfeedIcons");
            skewerIcon = Resources.Load<Texture2D>("SkewerIcon");
            var ghost = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            ghost.name = "Cue placement preview"; placementGhost = ghost.transform;
            // The ghost is 2.15 ball radii across instead of 2, so it shows slightly larger than a
            // real ball.
            placementGhost.localScale = Vector3.one * PoolSimulation.BallRadius * 2.15f;
            placementGhostRenderer = ghost.GetComponent<Renderer>();
            placementGhostRenderer.material = new Material(Shader.Find("Sprites/Default"));
            Destroy(ghost.GetComponent<Collider>()); ghost.SetActive(false);
        }

        /// <summary>
        /// Width narrows to 45% and alpha fades to 0.05 toward the end, so each line trails off in
        /// the direction of travel.
        /// </summary>
        private static LineRenderer CreateLine(string name, Color color, float width)
        {
            var line = new GameObject(name).AddComponent<LineRenderer>();
            line.positionCount = 0; line.startWidth = width; line.endWidth = width * .45f;
            line.material = new Material(Shader.Find("Sprites/Default"));
            line.startColor = color; line.endColor = new Color(color.r, color.g, color.b, .05f);
            line.useWorldSpace = true; return line;
        }


        /// <summary>
        /// Alpha rises from 0 at the rim to full within the outer twelfth of the radius, giving a
        /// soft edge; at 0.95 of the radius alpha is 0.6.
        /// </summary>
        private static Texture2D CircleTexture(int size, Color color)
        {
            var texture = new Texture2D(size, size, TextureFormat.RGBA32, false)
            { filterMode = FilterMode.Bilinear };
            Vector2 center = new Vector2((size - 1) * .5f, (size - 1) * .5f);
            for (int y = 0; y < size; y++) { for (int x = 0; x < size; x++)
            {
                float distance = Vector2.Distance(new Vector2(x, y), center) / (size * .5f);
                texture.SetPixel(x, y, new Color(color.r, color.g, color.b, Mathf.Clamp01((1f - distance) * 12f)));
            } }
            texture.Apply(); return texture;
        }

        /// <summary>
        /// The ring peaks at 72% of the radius and fades to nothing about 0.077 either side of it.
        /// </summary>
        private static Texture2D RingTexture(int size)
        {
            var texture = new Texture2D(size, size, TextureFormat.RGBA32, false) { filterMode = FilterMode.Bilinear };
            float center = (size - 1) * .5f;
            for (int y = 0; y < size; y++) { for (int x = 0; x < size; x++)
            {
                float r = Vector2.Distance(new Vector2(x, y), new Vector2(center, center)) / center;
                float alpha = Mathf.Clamp01(1f - Mathf.Abs(r - .72f) * 13f);
                texture.SetPixel(x, y, new Color(1f, 1f, 1f, alpha));
            } }
            texture.Apply(); return texture;
        }

        /// <summary>
        /// Draws a band from 82% of the radius to the edge, with sharp 1/40 ramps at both sides,
        /// shading from dark brown to gold starting at 84%.
        /// </summary>
        private static Texture2D CueRingTexture(int size)
        {
            var texture = new Texture2D(size, size, TextureFormat.RGBA32, false)
            { filterMode = FilterMode.Bilinear };
            float center = (size - 1) * .5f;
            for (int y = 0; y < size; y++) { for (int x = 0; x < size; x++)
            {
                float r = Vector2.Distance(new Vector2(x, y), new Vector2(center, center)) / center;
                float alpha = Mathf.Clamp01((r - .82f) * 40f) * Mathf.Clamp01((1f - r) * 40f);
                Color ink = Color.Lerp(new Color(.35f, .21f, .09f),
                    new Color(.96f, .78f, .42f), Mathf.Clamp01((r - .84f) * 9f));
                ink.a = alpha;
                texture.SetPixel(x, y, ink);
            } }
            texture.Apply(); return texture;
        }
        /// <summary>
        /// Mono clip at 22050 Hz, so 0.2 s gives 4410 samples. The phase is accumulated sample by
        /// sample, so the rising version sweeps smoothly to 1.45 times its frequency. A half-sine
        /// envelope with exponential decay shapes it, and a 0.22 overtone at 2.01 times the
        /// frequency is added.
        /// </summary>
        private static AudioClip MakeEffectSound(string name, float frequency, float duration, bool rising)
        {
            int samplesCount = Mathf.CeilToInt(22050f * duration);
            var samples = new float[samplesCount];
            float phase = 0f;
            for (int i = 0; i < samplesCount; i++)
            {
                float t = i / (float)samplesCount;
                phase += 2f * Mathf.PI * frequency * (rising ? 1f + .45f * t : 1f) / 22050f;
                float envelope = Mathf.Sin(Mathf.PI * t) * Mathf.Exp(-t * (rising ? 1.5f : 3f));
                samples[i] = (Mathf.Sin(phase) + .22f * Mathf.Sin(phase * 2.01f)) * envelope * .55f;
            }
            AudioClip clip = AudioClip.Create(name, samplesCount, 1, 22050, false);
            clip.SetData(samples, 0); return clip;
        }

        private static void CreateCube(string name, Vector3 position, Vector3 size, Color color)
        {
            GameObject cube = GameObject.CreatePrimitive(PrimitiveType.Cube);
            cube.name = name; cube.transform.position = position; cube.transform.localScale = size;
            Paint(cube, color); Destroy(cube.GetComponent<Collider>());
        }

        /// <summary>
        /// Prefers the URP Lit shader and falls back to Standard when URP is not present.
        /// </summary>
        private static void Paint(GameObject obj, Color color)
        {
            Shader shader = Shader.Find("Universal Render Pipeline/Lit");
            if (shader == null) { shader = Shader.Find("Standard"); }
            Material material = new Material(shader) { color = color };
            obj.GetComponent<Renderer>().material = material;
        }

        /// <summary>
        /// Resets everything to start a rack, or a whole match when newMatch is set. Old ball views
        /// and feeds are cleared, rack five of bot play is diverted to the lag, the simulation is
        /// racked, the breaker is chosen, and the rules and any local session restart. Controls are
        /// then reset, the turn begins, and new views are built and synced.
        /// </summary>
        private void NewRack(bool newMatch = false)
        {
            if (newMatch) { matchWins[0] = matchWins[1] = 0; matchPoints[0] = matchPoints[1] = matchPots[0] = matchPots[1] = 0; racksPlayed = 0; drawReplays = 0; lagCompleted = false; lagActive = false; }
            foreach (var view in views.Values) { if (view != null) { Destroy(view.gameObject); } }
            views.Clear(); killfeed.Clear(); mobileFeed.Clear();
            // After four won racks in bot play, the fifth starts with the lag unless the lag
            // already ran in this match.
            if (!localMatch && racksPlayed == 4 && !lagCompleted)
            {
                StartLag();
                return;
            }
            simulation.Rack(localMatch && !rotationMode ? localBallCount : 7);
            // Break alternates each rack. A draw replay also flips it, and rack five of a bot
            // match alternates from the lag winner.
            int firstPlayer = racksPlayed < 4 || localMatch ? (racksPlayed + drawReplays) % 2 : (fifthBreaker + drawReplays) % 2;
            if (localMatch && rotationMode)
            {
                // Rotation's starter policy can fix the breaker to a seat or pick one at random;
                // any other policy keeps the alternating choice.
                firstPlayer = rotationConfig.StarterPolicy == RotationStarterPolicy.First ? 0 :
                    rotationConfig.StarterPolicy == RotationStarterPolicy.Second ? 1 :
                    rotationConfig.StarterPolicy == RotationStarterPolicy.Random ? UnityEngine.Random.Range(0, 2) :
                    firstPlayer;
            }
            rules.Restart(firstPlayer);
            if (localMatch) { StartLocalSession(firstPlayer); }
            ClearAimSelection();
            placementPreviewActive = false;
            if (placementGhost) { placementGhost.gameObject.SetActive(false); }
            shotActive = resolved = false;
            actionCameraHold = 0f;
            tipOffset = Vector2.zero;
            cueElevation = 0f; power = DefaultAimPower; charging = false;
            tipMode = false; previewTimer = 0f;
            botWait = 0.8f; effectRemaining = 0f; shownPocketCount = 0;
            BeginTurn();
            // A rotation session can report a shot already in motion as soon as it starts, so
            // shotActive is read from it after BeginTurn.
            if (localMatch && rotationMode && localSession != null)
            {
                shotActive = localSession.Snapshot().Phase == MatchPhase.ShotInMotion;
            }
            aim = Vector2.right;
            overview = true;
            foreach (var ball in simulation.Balls)
            {
                GameObject item = GameObject.CreatePrimitive(PrimitiveType.Sphere);
                item.name = "Ball " + ball.Number;
                item.transform.localScale = Vector3.one * PoolSimulation.BallRadius * 2f;
                Paint(item, BallColor(ball.Number));
                BilliardsArt.DressBall(item, ball.Number);
                Destroy(item.GetComponent<Collider>());
                views.Add(ball.Number, item.transform);
            }
            SyncViews();
            // Classic bot racks record their opening state here; local sessions did so in
            // StartLocalSession.
            if (!localMatch) { playtest?.BeginRack(CaptureBotSnapshot()); }
            // With a recorder open, every rack waits behind the opening prompt.
            openingPending = playtest != null;
        }

        /// <summary>
        /// Replaces the rack with a single cue ball at x = -0.85 for the lag. Seat 0 shoots, and
        /// FixedUpdate hands the settled result to FinishLag instead of the rules.
        /// </summary>
        private void StartLag()
        {
            foreach (var view in views.Values) { if (view != null) { Destroy(view.gameObject); } }
            views.Clear();
            lagActive = true; simulation.Balls.Clear();
            simulation.Balls.Add(new PoolSimulation.Ball { Number = 0, Position = new Vector2(-.85f, 0f) });
            simulation.ResetShot();
            rules.Restart(0);
            ClearAimSelection(); placementPreviewActive = false;
            if (placementGhost) { placementGhost.gameObject.SetActive(false); }
            shotActive = resolved = false; aim = Vector2.right; power = DefaultAimPower; tipOffset = Vector2.zero; cueElevation = 0f; overview = true;
            BeginTurn();
            GameObject cue = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            cue.name = "Lag ball"; cue.transform.localScale = Vector3.one * PoolSimulation.BallRadius * 2f;
            Paint(cue, Color.white); BilliardsArt.DressBall(cue, 0); Destroy(cue.GetComponent<Collider>()); views.Add(0, cue.transform); SyncViews();
        }

        /// <summary>
        /// Scores a lag as its distance from the target line plus 0.4 of the sideways offset, so a
        /// ball resting at (-0.8, 0.1) scores 0.1 + 0.04 = 0.14; lower is better.
        /// </summary>
        private static float LagDistance(PoolSimulation sim)
        {
            // Only a lag that reached the far cushion counts.
            if (!sim.Cue.InPlay || !sim.CueTouchedFarRail) { return float.MaxValue; }
            return Mathf.Abs(sim.Cue.Position.x + .9f) + Mathf.Abs(sim.Cue.Position.y) * .4f;
        }
        /// <summary>
        /// Compares the player's lag with a fixed bot lag replayed in a fresh simulation: straight
        /// along x at speed 1.25, no spin, for at most 10000 steps of 10 ms. Results within 5 mm
        /// replay the lag, and so do two failed lags, whose MaxValue scores subtract to zero. The
        /// closer lag wins the fifth-rack break.
        /// </summary>
        private void FinishLag()
        {
            float playerDistance = LagDistance(simulation);
            var replay = new PoolSimulation();
            replay.Balls.Add(new PoolSimulation.Ball { Number = 0, Position = new Vector2(-.85f, 0f) });
            replay.Shoot(Vector2.right, 1.25f, Vector2.zero, 0f);
            for (int i = 0; i < 10000 && !replay.Settled; i++) { replay.Step(.01f); }
            float botDistance = LagDistance(replay);
            if (Mathf.Abs(playerDistance - botDistance) < .005f) { StartLag(); return; }
            fifthBreaker = playerDistance < botDistance ? 0 : 1;
            lagActive = false; lagCompleted = true; NewRack(false);
            if (effectsEnabled)
            {
                effectText = fifthBreaker == 0 ? "ВЫ ВЫИГРАЛИ КОНТРОЛЬНЫЙ УДАР" : "КОНТРОЛЬНЫЙ УДАР ВЫИГРАЛ БОТ";
                effectColor = fifthBreaker == 0 ? new Color(.42f, .86f, 1f) : new Color(1f, .67f, .35f);
                effectRemaining = 2.2f; effectPockets.Clear();
            }
        }

        /// <summary>
        /// Balls 1 to 7 use the palette and 8 is near-black. Numbers above 8 reuse palette entry n
        /// - 9 lightened 53% toward white, so 9 is a light yellow and 15 a light version of the
        /// last colour.
        /// </summary>
        private static Color BallColor(int n)
        {
            if (n == 0) { return Color.white; }
            if (n == 8) { return new Color(.025f, .025f, .03f); }
            Color[] colors = {
                Color.yellow, new Color(.12f, .25f, .75f), new Color(.8f, .08f, .06f),
                new Color(.43f, .12f, .65f), new Color(.96f, .43f, .05f), new Color(.05f, .48f, .2f), new Color(.43f, .07f, .06f)
            };
            return n <= 8 ? colors[(n - 1) % 7] : Color.Lerp(colors[(n - 9) % 7], Color.white, .53f);
        }

        /// <summary>
        /// A local match is stepped by its session, and bot play steps the simulation here only
        /// while a shot is moving and the menu is closed.
        /// </summary>
        private void FixedUpdate()
        {
            // Local matches only step their session here; everything below is classic bot play.
            if (localMatch)
            {
                StepLocalMatch();
                return;
            }
            if (!shotActive || UiPaused) { return; }
            simulation.Step(Time.fixedDeltaTime);
            poolAudio.PlayImpacts(simulation.ImpactEvents);
            // Announces each ball pocketed since the last step once, so several balls dropping
            // within one step are all shown.
            if (simulation.Pocketed.Count > shownPocketCount)
            {
                for (int i = shownPocketCount; i < simulation.Pocketed.Count; i++)
                {
                    var pocketed = simulation.Pocketed[i];
                    effectText = pocketed.Number == 0 ? "БИТОК В ЛУЗЕ" : "ШАР " + pocketed.Number + " В ЛУЗЕ";
                    effectColor = pocketed.Number == 0 ? new Color(1f, .52f, .36f) : new Color(.5f, .84f, .68f);
                    effectPockets.Clear(); effectPockets.Add(pocketed.Pocket);
                    effectRemaining = 2.2f;
                    PushPocketFeed(pocketed);
                }
                shownPocketCount = simulation.Pocketed.Count;
            }
            // A settled shot is resolved once; the lag goes to FinishLag instead of the rules.
            if (!simulation.Settled || resolved) { return; }
            resolved = true;
            shotActive = false;
            if (lagActive) { FinishLag(); return; }
            // The shooter is read before Resolve, which may pass the turn.
            int shooter = rules.Player;
            rules.Resolve(simulation);
            FinishBotRecordedShot(shooter);
            if (rules.BallInHand) { actionCameraHold = 0f; UiSetCamera((int)ViewMode.Top); }
            PushScoreFeed(shooter);
            if (rules.LastAward > 0) { ShowShotEffect(); }
            // Bot play adds a won rack to the totals here; a draw only adds to the replay count.
            if (rules.Winner >= 0)
            {
                matchWins[rules.Winner]++;
                matchPoints[0] += rules.Points[0]; matchPoints[1] += rules.Points[1];
                matchPots[0] += rules.Pots[0]; matchPots[1] += rules.Pots[1];
                racksPlayed++; drawReplays = 0;
            }
            if (rules.Draw) { drawReplays++; }
            ClearAimSelection();
            // A finished rack waits for the result screen, so no turn begins.
            if (!rules.Finished) { BeginTurn(); }
        }

        /// <summary>
        /// Starts a turn's clock. Power returns to default only for turns a human plays. The bot's
        /// stages start in Choosing only on its own turn, and only when nothing is moving and the
        /// rack is not over.
        /// </summary>
        private void BeginTurn()
        {
            if (localMatch || rules.Player == 0)
            {
                power = DefaultAimPower;
            }
            turnRemaining = TurnDuration;
            botPhase = (localMatch && !botRotationOpponent) || rules.Player != 1 || rules.Finished || shotActive
                ? BotPhase.None : BotPhase.Choosing;
            botWait = .45f;
        }
        /// <summary>
        /// Plays the shot's sound and fills the centre effect, killfeed and highlight line from the
        /// shot highlights. A shot counts as special when it has more than one highlight or a first
        /// highlight other than None.
        /// </summary>
        private void ShowShotEffect()
        {
            effectPockets.Clear();
            if (!effectsEnabled) { return; }
            var highlights = ShotHighlights.Collect(simulation);
            bool special = highlights.Count > 1 || highlights[0] != ShotHighlightKind.None;
            effectAudio.PlayOneShot(special ? highlightSound : potSound);
            foreach (var pocketed in simulation.Pocketed)
            {
                if (pocketed.Number != 0) { effectPockets.Add(pocketed.Pocket); }
            }
            effectRemaining = 2.2f;
            effectText = rules.LastPots > 0 ? "ЗАБИТО " + rules.LastPots + " · +" + rules.LastAward + " ОЧКОВ" : null;
            effectColor = special ? new Color(1f, .78f, .23f) : new Color(.42f, .86f, 1f);
            // Resolve has already moved the turn on, so the shooter is taken as the player not to
            // move next, or the current player once the rack is finished.
            int shooter = rules.Finished ? rules.Player : 1 - rules.Player;
            // Rows are inserted in reverse so highlight 0 ends up on top; only that row shows the
            // award.
            for (int i = highlights.Count - 1; i >= 0; i--)
            {
                killfeed.Insert(0, new KillfeedEntry { Kind = highlights[i], Count = rules.LastPots, Shooter = shooter,
                    Award = i == 0 ? rules.LastAward : 0, Remaining = 4.2f });
                if (killfeed.Count > 4) { killfeed.RemoveAt(4); }
            }
            highlightLine.enabled = false;
            foreach (var pocketed in simulation.Pocketed)
            {
                if (pocketed.Number == 0) { continue; }
                // Draws the line for the first object ball that was banked from a point more than
                // 0.1143 from its pocket, or otherwise for one with a recorded last contact point;
                // the line runs from that point to the pocket.
                if (simulation.BankPositions.TryGetValue(pocketed.Number, out Vector2 bank)
                    && Vector2.Distance(bank, simulation.Pockets[pocketed.Pocket]) > .1143f
                    || simulation.LastObjectContact.TryGetValue(pocketed.Number, out bank))
                {
                    highlightLine.positionCount = 2;
                    highlightLine.SetPosition(0, World(bank, .075f));
                    highlightLine.SetPosition(1, World(simulation.Pockets[pocketed.Pocket], .075f));
                    highlightLine.enabled = true;
                    break;
                }
            }
        }

        /// <summary>
        /// Per-frame driver. The rotation hint counts down even while paused; everything else
        /// freezes while paused or behind the opening prompt. It then syncs views, fades the
        /// effects and feeds, runs the classic turn clock, refreshes the aim preview, and passes
        /// control to human input or to the bot.
        /// </summary>
        private void Update()
        {
            if (rotationHintRemaining > 0f) { rotationHintRemaining = Mathf.Max(0f, rotationHintRemaining - Time.deltaTime); }
            if (UiPaused || openingPending) { return; }
            SyncViews();
            UpdatePlacementPreview();
            poolAudio.UpdateRolling(simulation.Balls, Time.deltaTime);
            lagTargetLine.enabled = lagActive;
            if (effectRemaining > 0f) { effectRemaining = Mathf.Max(0f, effectRemaining - Time.deltaTime); }
            for (int i = killfeed.Count - 1; i >= 0; i--)
            {
                var entry = killfeed[i];
                entry.Remaining -= Time.deltaTime;
                if (entry.Remaining <= 0f) { killfeed.RemoveAt(i); } else { killfeed[i] = entry; }
            }
            for (int i = mobileFeed.Count - 1; i >= 0; i--)
            {
                var entry = mobileFeed[i];
                entry.Remaining -= Time.deltaTime;
                if (entry.Remaining <= 0f) { mobileFeed.RemoveAt(i); }
                else { mobileFeed[i] = entry; }
            }
            if (highlightLine != null)
            {
                // The highlight line goes off with the effect and fades with it, fully opaque
                // until about 0.67 s remain.
                highlightLine.enabled = highlightLine.enabled && effectRemaining > 0f;
                if (highlightLine.enabled) { highlightLine.startColor = new Color(effectColor.r, effectColor.g, effectColor.b, Mathf.Clamp01(effectRemaining * 1.5f)); }
            }
            // Only classic bot play runs a clock here; local sessions keep their own.
            if (!localMatch && !shotActive && !rules.Finished)
            {
                turnRemaining = Mathf.Max(0f, turnRemaining - Time.deltaTime);
                if (turnRemaining <= 0f)
                {
                    ExpireTurn();
                    return;
                }
            }
            // The preview shows on any human turn and during the bot's visible aiming and stroke,
            // never while the ball is in hand or off the table.
            bool previewing = simulation.Balls.Count > 0 && (localMatch
                || rules.Player == 0 || botPhase == BotPhase.Aiming
                || botPhase == BotPhase.Stroke) && !rules.Finished && !shotActive && !rules.BallInHand
                && simulation.Cue.InPlay;
            aimLine.enabled = previewing;
            objectLine.enabled = previewing;
            cueAfterLine.enabled = previewing;
            cueView.gameObject.SetActive(previewing
                && (mobileHud == null || cameraMode != ViewMode.Aim));
            if (aimLine.enabled)
            {
                previewTimer -= Time.deltaTime;
                // The trajectory is recomputed at most every 0.08 s, while the cue pose follows
                // every frame.
                if (previewTimer <= 0f) { UpdateTrajectoryPreview(); previewTimer = .08f; }
                UpdateCuePose();
            }
            // Human-controlled frames only read input when that human may act; mobile pointer
            // input is left to LateUpdate.
            if (((localMatch && !botRotationOpponent) || rules.Player != 1) || shotActive || rules.Finished)
            {
                if ((localHandoffPending && !shotActive) || (!localMatch && rules.Player != 0)
                    || (botRotationOpponent && rules.Player != 0)
                    || localHandoffPending || shotActive || rules.Finished) { return; }
                HandleKeyboard(); if (mobileHud == null) { HandlePointer(); }
                return;
            }
            // Rotation turns arrive through snapshots without BeginTurn, so a bot turn that finds
            // its phase at None starts planning here.
            if (botPhase == BotPhase.None) { botPhase = BotPhase.Choosing; botWait = .45f; }
            UpdateBotTurn(Time.deltaTime);
        }

        private void LateUpdate()
        {
            // Mobile pointer input runs after every Update, so the camera that follows sees this
            // frame's gestures.
            if (mobileHud != null && !localHandoffPending) { HandlePointer(); }
            UpdateCamera(false);
        }

        /// <summary>
        /// Predicts the shot on a copy of the simulation. The first pass steps up to 220 times
        /// until the cue ball first touches a ball, travels 2.2 from its start or leaves play,
        /// adding a point every fourth step and at contact. The second pass steps up to 150 times,
        /// tracing the struck ball and the cue ball every fourth step and when settled. A path with
        /// fewer than two points is hidden.
        /// </summary>
        private void UpdateTrajectoryPreview()
        {
            PoolSimulation sim = simulation.Copy();
            ResolveCueClearance();
            sim.Shoot(aim, PoolSimulation.ShotSpeed(power), tipOffset, effectiveCueElevation);
            previewPoints.Clear();
            previewPoints.Add(World(sim.Cue.Position, 0.042575f));
            int contact = -1;
            for (int i = 0; i < 220; i++)
            {
                sim.Step(.01f);
                // Points are lifted 1.4 cm above the ball's top, following its height when
                // airborne, so the line is not hidden inside the balls.
                if (i % 4 == 0 || sim.FirstContact >= 0) { previewPoints.Add(World(sim.Cue.Position, PoolSimulation.BallRadius + sim.Cue.Height + .014f)); }
                if (sim.FirstContact >= 0) { contact = sim.FirstContact; break; }
                if (Vector2.Distance(sim.Cue.Position, simulation.Cue.Position) > 2.2f || !sim.Cue.InPlay) { break; }
            }
            aimLine.positionCount = previewPoints.Count;
            aimLine.SetPositions(previewPoints.ToArray());
            objectLine.positionCount = cueAfterLine.positionCount = 0;
            if (contact < 0) { return; }
            var target = sim.Balls.Find(ball => ball.Number == contact);
            var objectPath = new List<Vector3>(48); var cuePath = new List<Vector3>(48);
            if (target != null && target.InPlay) { objectPath.Add(World(target.Position, PoolSimulation.BallRadius + target.Height + .014f)); }
            if (sim.Cue.InPlay) { cuePath.Add(World(sim.Cue.Position, PoolSimulation.BallRadius + sim.Cue.Height + .014f)); }
            for (int i = 0; i < 150 && !sim.Settled; i++)
            {
                sim.Step(.01f);
                if (i % 4 != 0 && !sim.Settled) { continue; }
                if (target != null && target.InPlay) { objectPath.Add(World(target.Position, PoolSimulation.BallRadius + target.Height + .014f)); }
                if (sim.Cue.InPlay) { cuePath.Add(World(sim.Cue.Position, PoolSimulation.BallRadius + sim.Cue.Height + .014f)); }
            }
            objectLine.positionCount = objectPath.Count > 1 ? objectPath.Count : 0;
            if (objectLine.positionCount > 0) { objectLine.SetPositions(objectPath.ToArray()); }
            cueAfterLine.positionCount = cuePath.Count > 1 ? cuePath.Count : 0;
            if (cueAfterLine.positionCount > 0) { cueAfterLine.SetPositions(cuePath.ToArray()); }
        }
        /// <summary>
        /// Desktop camera. Its viewport leaves out the header, and also the dock whenever a human
        /// can act. It looks top-down in overview, during shots, on the bot's turn, after the rack
        /// and with the ball in hand, and otherwise tilts toward the aim; distance comes from the
        /// framing helper so the table fills the view.
        /// </summary>
        private void UpdateCamera(bool immediate)
        {
            if (mobileHud != null) { UpdateMobileCamera(immediate); return; }
            bool portrait = IsPortrait(); float scale = UiScale(); float header = HeaderHeight() * scale;
            float reservedBottom = (localMatch || rules.Player == 0)
                && !shotActive && !rules.Finished ? DockHeight() * scale : 0f;
            float height = Mathf.Max(1f, Screen.height - header - reservedBottom);
            gameCamera.rect = new Rect(0f, reservedBottom / Screen.height, 1f, height / Screen.height);
            gameCamera.fieldOfView = portrait ? 52f : 47f;
            bool topDown = overview || shotActive || (!localMatch && rules.Player != 0) || rules.Finished || rules.BallInHand;
            // Keep the table screen-aligned: long rails run horizontally and short ends run vertically.
            float yaw = (topDown ? 0f : Mathf.Sin(Mathf.Atan2(aim.y, aim.x)) * .3f)
                + (portrait ? 0f : 90f * Mathf.Deg2Rad);
            float pitch = (topDown ? 61f : 53f) * Mathf.Deg2Rad;
            Vector3 forward = new Vector3(Mathf.Cos(yaw) * Mathf.Cos(pitch), -Mathf.Sin(pitch), Mathf.Sin(yaw) * Mathf.Cos(pitch));
            // The aiming view shifts only a tenth of the way toward the cue ball, so the table
            // stays mostly centred.
            Vector3 target = !topDown && simulation.Balls.Count > 0 ? World(simulation.Cue.Position * 0.1f, 0f) : Vector3.zero;
            float aspect = Screen.width / height;
            gameCamera.transform.rotation = Quaternion.Slerp(gameCamera.transform.rotation,
                Quaternion.LookRotation(forward, Vector3.up), immediate ? 1f : 1f - Mathf.Exp(-Time.deltaTime * 8f));
            // Over-frame the playing bed rather than relying on the bare cloth frame to circle it.
            float requiredDistance = CameraFraming.RequiredDistance(
                gameCamera.transform.rotation, target, gameCamera.fieldOfView, aspect, 1.065f);
            gameCamera.transform.position = target - gameCamera.transform.forward * requiredDistance;
        }

        /// <summary>
        /// Desktop keys. Taps give small steps and holding keys gives steady change: aim at 42
        /// degrees a second, or 12 with Shift; power at 0.5 a second within 0.15 to 1; spin at 1 a
        /// second, clamped to 0.82. Enter confirms a placement and returns first, so the same press
        /// cannot also shoot.
        /// </summary>
        private void HandleKeyboard()
        {
            var keyboard = Keyboard.current;
            if (keyboard == null) { return; }
            if (keyboard.tabKey.wasPressedThisFrame) { overview = !overview; }
            if (keyboard.mKey.wasPressedThisFrame) { tipMode = !tipMode; }
            if (rules.BallInHand && keyboard.enterKey.wasPressedThisFrame)
            {
                ConfirmCuePlacement();
                return;
            }
            bool fine = keyboard.leftShiftKey.isPressed || keyboard.rightShiftKey.isPressed;
            float turnRate = fine ? 12f : 42f;
            float tapStep = fine ? .2f : .8f;
            if (keyboard.aKey.wasPressedThisFrame || keyboard.leftArrowKey.wasPressedThisFrame) { RotateAim(-tapStep); }
            if (keyboard.dKey.wasPressedThisFrame || keyboard.rightArrowKey.wasPressedThisFrame) { RotateAim(tapStep); }
            if (keyboard.aKey.isPressed || keyboard.leftArrowKey.isPressed) { RotateAim(-turnRate * Time.deltaTime); }
            if (keyboard.dKey.isPressed || keyboard.rightArrowKey.isPressed) { RotateAim(turnRate * Time.deltaTime); }
            if (keyboard.wKey.wasPressedThisFrame || keyboard.upArrowKey.wasPressedThisFrame) { power = Mathf.Clamp(power + .02f, .15f, 1f); }
            if (keyboard.sKey.wasPressedThisFrame || keyboard.downArrowKey.wasPressedThisFrame) { power = Mathf.Clamp(power - .02f, .15f, 1f); }
            if (keyboard.wKey.isPressed || keyboard.upArrowKey.isPressed) { power = Mathf.Clamp(power + Time.deltaTime * .5f, .15f, 1f); }
            if (keyboard.sKey.isPressed || keyboard.downArrowKey.isPressed) { power = Mathf.Clamp(power - Time.deltaTime * .5f, .15f, 1f); }
            if (keyboard.qKey.wasPressedThisFrame) { tipOffset.x -= .03f; }
            if (keyboard.eKey.wasPressedThisFrame) { tipOffset.x += .03f; }
            if (keyboard.rKey.wasPressedThisFrame) { tipOffset.y += .03f; }
            if (keyboard.fKey.wasPressedThisFrame) { tipOffset.y -= .03f; }
            if (keyboard.qKey.isPressed) { tipOffset.x -= Time.deltaTime; }
            if (keyboard.eKey.isPressed) { tipOffset.x += Time.deltaTime; }
            if (keyboard.rKey.isPressed) { tipOffset.y += Time.deltaTime; }
            if (keyboard.fKey.isPressed) { tipOffset.y -= Time.deltaTime; }
            tipOffset = Vector2.ClampMagnitude(tipOffset, .82f);
            if (keyboard.spaceKey.wasPressedThisFrame || keyboard.enterKey.wasPressedThisFrame)
            {
                if (ReadyToShoot()) { ShootPlayer(); }
            }
            if (mobileHud == null && Mouse.current != null
                && Mathf.Abs(Mouse.current.scroll.ReadValue().y) > .01f)
            {
                // A wheel reading of 120 adds 0.06 power.
                power = Mathf.Clamp(power + Mouse.current.scroll.ReadValue().y * .0005f, .15f, 1f);
            }
        }

        /// <summary>
        /// Desktop pointer handling for either the primary touch or the mouse, in GUI units with y
        /// pointing down. Checks run in order: placement, spin widget, power bar, shoot button
        /// stroke, table drag aiming, then a tap to select a target. Each stage returns, so one
        /// gesture drives only one control.
        /// </summary>
        private void HandlePointer()
        {
            if (mobileHud != null) { HandleMobileTableInput(); return; }
            bool pressed = false, held = false, released = false;
            Vector2 pos = default;
            if (Touchscreen.current != null && (Touchscreen.current.primaryTouch.press.isPressed || Touchscreen.current.primaryTouch.press.wasReleasedThisFrame))
            {
                pressed = Touchscreen.current.primaryTouch.press.wasPressedThisFrame;
                held = Touchscreen.current.primaryTouch.press.isPressed;
                released = Touchscreen.current.primaryTouch.press.wasReleasedThisFrame;
                pos = Touchscreen.current.primaryTouch.position.ReadValue();
            }
            else if (Mouse.current != null)
            {
                pressed = Mouse.current.leftButton.wasPressedThisFrame;
                held = Mouse.current.leftButton.isPressed;
                released = Mouse.current.leftButton.wasReleasedThisFrame;
                pos = Mouse.current.position.ReadValue();
            }

            float scale = UiScale(); float viewWidth = Screen.width / scale; float viewHeight = Screen.height / scale;
            Vector2 local = new Vector2(pos.x / scale, (Screen.height - pos.y) / scale);
            Rect tipArea = TipArea(viewWidth, viewHeight); Rect areaShot = ShootArea(viewWidth, viewHeight);
            Rect areaPower = PowerArea(viewWidth, viewHeight);
            // Only points between the header and the dock count as table input.
            bool playInput = local.y > HeaderHeight() && local.y < viewHeight - DockHeight();
            if (rules.BallInHand)
            {
                if ((pressed || held) && playInput && TryScreenPoint(pos, out Vector2 world))
                { placementPreview = world; placementPreviewActive = true; placementPreviewValid = simulation.IsFree(world, rules.Break || UiRotationKitchen); }
                return;
            }
            if (pressed && tipArea.Contains(local))
            {
                draggingAim = false; draggingTip = true; SetTipOffset(local, tipArea); return;
            }
            if (draggingTip)
            {
                if (held) { SetTipOffset(local, tipArea); } else { draggingTip = false; }
                return;
            }
            if (!tipMode && pressed && areaPower.Contains(local))
            {
                draggingPower = true; SetPowerAt(local, areaPower); return;
            }
            if (draggingPower)
            {
                if (held) { SetPowerAt(local, areaPower); } else { draggingPower = false; }
                return;
            }
            // A press on the shoot button starts a stroke. Dragging down more than 1.2% of the
            // height sets power to 0.15 plus the pull over 27% of the height, so a pull of 13.5%
            // gives 0.65. The widest sideways drift is kept and passed on release as an error, in
            // screen heights.
            if (pressed && areaShot.Contains(local) && ReadyToShoot())
            { charging = true; chargeStart = pos; strokeLateral = 0f; return; }
            if (charging)
            {
                float lateral = pos.x - chargeStart.x;
                if (Mathf.Abs(lateral) > Mathf.Abs(strokeLateral)) { strokeLateral = lateral; }
                if (held)
                {
                    float pull = chargeStart.y - pos.y;
                    if (pull > Screen.height * .012f) { power = Mathf.Clamp(0.15f + pull / (Screen.height * .27f), 0.15f, 1f); }
                }
                else
                {
                    charging = false;
                    if (ReadyToShoot()) ShootPlayer(strokeLateral / Mathf.Max(1, Screen.height));
                }
                return;
            }
            if (held && playInput && !pointerTracking)
            {
                pointerTracking = true; draggingAim = false; pointerStart = pos; previousPointer = pos;
            }
            if (held && pointerTracking)
            {
                // A drag starts after 0.8% of the height. In spin mode the tip moves by the drag
                // over 32% of the height; otherwise a full-width drag turns the aim 220 degrees,
                // or 55 with left Shift.
                if (Vector2.Distance(pos, pointerStart) > Screen.height * .008f) { draggingAim = true; }
                if (draggingAim && !rules.BallInHand)
                {
                    Vector2 delta = pos - previousPointer;
                    if (tipMode) { tipOffset = Vector2.ClampMagnitude(tipOffset + delta / Mathf.Max(1f, Screen.height * .32f), .82f); }
                    else { RotateAim(delta.x / Mathf.Max(1, Screen.width) * ((Keyboard.current != null && Keyboard.current.leftShiftKey.isPressed) ? 55f : 220f)); }
                }
                previousPointer = pos; return;
            }
            // Applies the last movement when a release arrives after the finger moved past the
            // threshold.
            if (released && pointerTracking && Vector2.Distance(pos, pointerStart) > Screen.height * .008f && !rules.BallInHand)
            {
                Vector2 delta = pos - previousPointer;
                if (tipMode) { tipOffset = Vector2.ClampMagnitude(tipOffset + delta / Mathf.Max(1f, Screen.height * .32f), .82f); }
                else { RotateAim(delta.x / Mathf.Max(1, Screen.width) * ((Keyboard.current != null && Keyboard.current.leftShiftKey.isPressed) ? 55f : 220f)); }
                draggingAim = true;
            }
            if (released)
            {
                // A release without any drag is a tap, which names a ball or pocket except on the
                // break.
                bool tapped = !draggingAim;
                pointerTracking = draggingAim = false;
                if (tapped && playInput && !rules.Break) { TrySelectScreen(pos); }
            }
        }

        /// <summary>
        /// Power is set across the bar with an 8-px inset at each end, so the left inset gives 0,
        /// clamped up to 0.15.
        /// </summary>
        private void SetPowerAt(Vector2 point, Rect area)
        { power = Mathf.Clamp(Mathf.InverseLerp(area.x + 8f, area.xMax - 8f, point.x), .15f, 1f); }

        private void SetTipOffset(Vector2 point, Rect area)
        {
            // Normalised to the widget's half size, with y flipped because GUI y grows downward.
            Vector2 local = new Vector2((point.x - area.center.x) / (area.width * .5f), -(point.y - area.center.y) / (area.height * .5f));
            tipOffset = Vector2.ClampMagnitude(local, .82f);
        }

        /// <summary>
        /// Intersects the screen ray with the cloth plane y = 0 and returns table x and z; rays
        /// nearly parallel to the cloth are refused.
        /// </summary>
        private bool TryScreenPoint(Vector2 screen, out Vector2 point)
        {
            Ray ray = gameCamera.ScreenPointToRay(screen); point = default;
            if (Mathf.Abs(ray.direction.y) < .001f) { return false; }
            Vector3 hit = ray.origin + ray.direction * (-ray.origin.y / ray.direction.y);
            point = new Vector2(hit.x, hit.z); return true;
        }

        /// <summary>
        /// Positive degrees turn the aim counter-clockwise in table coordinates.
        /// </summary>
        private void RotateAim(float degrees)
        {
            float angle = Mathf.Atan2(aim.y, aim.x) + degrees * Mathf.Deg2Rad;
            aim = new Vector2(Mathf.Cos(angle), Mathf.Sin(angle));
        }

        /// <summary>
        /// Stricter than UiCanAct: it also needs balls on the table, the cue ball in play and no
        /// ball in hand.
        /// </summary>
        private bool ReadyToShoot() => simulation.Balls.Count > 0 && (localMatch || rules.Player == 0)
            && !openingPending && !localHandoffPending && (!botRotationOpponent || rules.Player == 0)
            && !rules.Finished && !shotActive && !rules.BallInHand && simulation.Cue.InPlay;

        /// <summary>
        /// Takes the human's shot. The sideways stroke error becomes an angle of 0.7 times it,
        /// capped at ±0.045 rad, and reduces speed by up to 12%: an error of 0.1 costs 0.96%, never
        /// going below the speed of 0.01 power. Local matches send a command with the speed turned
        /// back into power; classic play strikes the local simulation directly.
        /// </summary>
        private void ShootPlayer(float lateralError = 0f)
        {
            float wobbleScale = .7f;
            float angularError = Mathf.Clamp(lateralError * wobbleScale, -.045f, .045f);
            float speed = Mathf.Max(PoolSimulation.ShotSpeed(.01f), PoolSimulation.ShotSpeed(power) * (1f - Mathf.Clamp01(Mathf.Abs(lateralError) * .8f) * .12f));
            Vector2 direction = new Vector2(
                aim.x * Mathf.Cos(angularError) - aim.y * Mathf.Sin(angularError),
                aim.x * Mathf.Sin(angularError) + aim.y * Mathf.Cos(angularError));
            ResolveCueClearance();
            if (!cueClear) { effectiveCueElevation = cueElevation; }
            if (localMatch)
            {
                int seat = rules.Player;
                var result = SendLocal(seat, new MatchCommand { Kind = MatchCommandKind.Shoot,
                    Direction = direction.normalized, Tip = tipOffset, Power = Mathf.Clamp(PoolSimulation.PowerForShotSpeed(speed), .01f, 1f), Elevation = cueElevation });
                // A rejected command leaves spin and preview as they were, so the player can try
                // again.
                if (result != MatchCommandResult.Accepted) { return; }
                tipOffset = Vector2.zero; previewTimer = 0f;
                poolAudio.CueStrike(speed);
                return;
            }
            // The lag bypasses the rules, since FinishLag judges it.
            if (!lagActive) { rules.BeginShot(simulation); }
            BeginBotRecordedShot(rules.Player, new MatchCommand { Kind = MatchCommandKind.Shoot,
                Direction = direction.normalized, Tip = tipOffset, Power = speed, Elevation = effectiveCueElevation });
            simulation.Shoot(direction, speed, tipOffset, effectiveCueElevation);
            tipOffset = Vector2.zero; previewTimer = 0f;
            shownPocketCount = 0; poolAudio.CueStrike(speed); shotActive = true; resolved = false;
        }

        private void ClearAimSelection() { calledBall = calledPocket = -1; }

        // Primary mouse/touch entry: the visible ball or pocket the finger is over names the shot.
        private bool TrySelectScreen(Vector2 screen)
        {
            // The pick radius is 32 px or 3.5% of the screen height, whichever is larger, so 37.8
            // px at 1080 tall.
            float maximum = Mathf.Max(32f, Screen.height * .035f);
            PoolSimulation.Ball bestBall = null; float bestBallDistance = maximum;
            foreach (var ball in simulation.Balls)
            {
                // Only balls the rules allow as a target can be picked, and points behind the
                // camera are skipped.
                if (!ball.InPlay || !rules.Eligible(ball.Number, simulation)) { continue; }
                Vector3 point = gameCamera.WorldToScreenPoint(World(ball.Position, PoolSimulation.BallRadius));
                if (point.z <= 0f) { continue; }
                float distance = Vector2.Distance(new Vector2(point.x, point.y), screen);
                if (distance < bestBallDistance) { bestBall = ball; bestBallDistance = distance; }
            }
            if (bestBall != null)
            {
                calledBall = bestBall.Number;
                // A ball picked with no pocket called also calls the pocket nearest to it on the
                // table.
                if (calledPocket < 0)
                {
                    float nearest = float.MaxValue;
                    for (int i = 0; i < simulation.Pockets.Length; i++)
                    {
                        float d = Vector2.Distance(bestBall.Position, simulation.Pockets[i]);
                        if (d < nearest) { nearest = d; calledPocket = i; }
                    }
                }
                return true;
            }

            // Without a ball in range, the nearest pocket in range is called instead.
            int bestPocket = -1; float bestPocketDistance = maximum;
            for (int i = 0; i < simulation.Pockets.Length; i++)
            {
                Vector3 point = gameCamera.WorldToScreenPoint(World(simulation.Pockets[i], 0.04f));
                if (point.z <= 0f) { continue; }
                float distance = Vector2.Distance(new Vector2(point.x, point.y), screen);
                if (distance < bestPocketDistance) { bestPocket = i; bestPocketDistance = distance; }
            }
            if (bestPocket < 0) { return false; }
            calledPocket = bestPocket;
            return true;
        }

        /// <summary>
        /// Layout helpers in GUI units, after division by UiScale; desktop input and drawing share
        /// them so hit areas match what is drawn.
        /// </summary>
        private static bool IsPortrait() => Screen.height > Screen.width;

        private static float HeaderHeight() => IsPortrait() ? 162f : 122f;
        private static float DockHeight() => IsPortrait() ? 200f : 126f;

        private static Rect TipArea(float w, float h)
        {
            if (!IsPortrait()) { return new Rect(w - 266f, h - 108f, 88f, 88f); }
            return new Rect(w - 92f, h - 186f, 72f, 72f);
        }

        private static Rect ShootArea(float w, float h)
        {
            if (!IsPortrait()) { return new Rect(w - 156f, h - 108f, 138f, 90f); }
            return new Rect(w - 112f, h - 100f, 94f, 82f);
        }

        private static Rect PowerArea(float w, float h)
        {
            if (!IsPortrait()) { return new Rect(346f, h - 34f, Mathf.Max(100f, Mathf.Min(260f, w - 660f)), 25f); }
            return new Rect(18f, h - 42f, 220f, 27f);
        }

        private static float UiScale()
        {
            // Landscape fits a 1280 by 720 reference, so 1920 by 1080 gives 1.5; portrait fits a
            // 430-wide reference, and neither goes below 0.5.
            if (!IsPortrait()) { return Mathf.Max(.5f, Mathf.Min(Screen.height / 720f, Screen.width / 1280f)); }
            // Width is the limiting dimension for a field this wide in the portrait presentation.
            return Mathf.Max(.5f, Screen.width / 430f);
        }

        private void SyncViews()
        {
            foreach (var ball in simulation.Balls)
            {
                Transform view = views[ball.Number];
                view.gameObject.SetActive(ball.InPlay);
                // Raises each view by the ball's height, so airborne balls show above the cloth.
                view.position = World(ball.Position, PoolSimulation.BallRadius + ball.Height);
            }
        }

        /// <summary>
        /// Table x maps to world x and table y to world z, with the height as world y.
        /// </summary>
        private static Vector3 World(Vector2 point, float height) => new Vector3(
            point.x, height, point.y);

        /// <summary>
        /// Sends the bot's planned shot. If the cue ball is in hand or off the table, the rotation
        /// bot goes back to planning and the classic bot forfeits. Rotation sends power as a gauge
        /// fraction through the session, while classic play strikes the simulation with the speed
        /// and records it.
        /// </summary>
        private void BotShoot()
        {
            if (rules.BallInHand || !simulation.Cue.InPlay)
            {
                if (botRotationOpponent) { botPhase = BotPhase.Choosing; botWait = .3f; return; }
                ExpireTurn();
                return;
            }
            float elevation = 0f;
            charging = false;
            if (botRotationOpponent)
            {
                if (SendLocal(1, new MatchCommand { Kind = MatchCommandKind.Shoot, Direction = botDirection.normalized,
                    Tip = Vector2.zero, Power = botPowerTarget, Elevation = elevation }) != MatchCommandResult.Accepted)
                { botPhase = BotPhase.Choosing; botWait = 0.3f; return; }
                poolAudio.CueStrike(botStrength);
                // The player's next turn starts from the default power, as in classic bot play.
                power = DefaultAimPower;
                botPhase = BotPhase.None;
                return;
            }
            rules.BeginShot(simulation);
            BeginBotRecordedShot(rules.Player, new MatchCommand { Kind = MatchCommandKind.Shoot,
                Direction = botDirection, Tip = Vector2.zero, Power = botStrength, Elevation = elevation });
            simulation.Shoot(botDirection, botStrength, Vector2.zero, elevation);
            shownPocketCount = 0; poolAudio.CueStrike(botStrength); shotActive = true; resolved = false; botPhase = BotPhase.None;
        }

        /// <summary>
        /// Shows the ghost while anyone, human or bot, is placing, and hides the real cue ball's
        /// view meanwhile. A new placement starts at (-0.56, 0). If that spot is taken, a 17 by 9
        /// grid at 0.12 spacing is scanned and the first free point is used; setting x to 9 ends
        /// the outer loop. If no grid point is free the preview stays put and shows invalid.
        /// </summary>
        private void UpdatePlacementPreview()
        {
            if (placementGhost == null) { return; }
            bool placing = simulation.Balls.Count > 0 && (localMatch || rules.Player == 0 || botPhase == BotPhase.Placing) && rules.BallInHand && !shotActive && !rules.Finished;
            placementGhost.gameObject.SetActive(placing);
            if (!placing) { placementPreviewActive = false; return; }
            views[0].gameObject.SetActive(false);
            if (!placementPreviewActive)
            {
                placementPreview = new Vector2(-0.56f, 0f);
                if (!simulation.IsFree(placementPreview, rules.Break || UiRotationKitchen))
                {
                    for (int x = -8; x <= 8; x++)
                    {
                        for (int y = -4; y <= 4; y++)
                        {
                            Vector2 candidate = new Vector2(x * .12f, y * .12f);
                            if (simulation.IsFree(candidate, rules.Break || UiRotationKitchen))
                            { placementPreview = candidate; x = 9; break; }
                        }
                    }
                }
                placementPreviewActive = true;
            }
            placementPreviewValid = simulation.IsFree(placementPreview, rules.Break || UiRotationKitchen);
            placementGhost.position = World(placementPreview, 0.034575f);
            placementGhostRenderer.material.color = placementPreviewValid
                ? new Color(.64f, 1f, .79f, .65f) : new Color(1f, .36f, .32f, .65f);
        }

        /// <summary>
        /// Commits the preview when it is valid and the acting seat is human. Local matches go
        /// through the session, which may refuse; classic play writes the cue position and tells
        /// the rules.
        /// </summary>
        private void ConfirmCuePlacement()
        {
            if (!rules.BallInHand || (!localMatch && rules.Player != 0) || !placementPreviewValid) { return; }
            if (localMatch)
            {
                if (SendLocal(rules.Player, new MatchCommand { Kind = MatchCommandKind.PlaceCue,
                    CuePosition = placementPreview }) != MatchCommandResult.Accepted) { return; }
                placementPreviewActive = false;
                if (placementGhost) { placementGhost.gameObject.SetActive(false); }
                previewTimer = 0f;
                return;
            }
            simulation.Cue.Position = placementPreview; simulation.Cue.InPlay = true; rules.PlacedCue(); placementPreviewActive = false;
            if (placementGhost) { placementGhost.gameObject.SetActive(false); } previewTimer = 0f;
        }

        /// <summary>
        /// Steps through the eligible ball numbers in ascending order, wrapping. With none called,
        /// it starts at the first for a forward step or the last for a backward one; for example,
        /// eligible {2, 5, 7} with 7 called steps forward to 2.
        /// </summary>
        private void CycleCalledBall(int step)
        {
            List<int> eligible = new List<int>();
            foreach (var ball in simulation.Balls) { if (ball.InPlay && rules.Eligible(ball.Number, simulation)) { eligible.Add(ball.Number); } }
            eligible.Sort();
            if (eligible.Count == 0) { return; }
            int index = eligible.IndexOf(calledBall);
            calledBall = index < 0 ? eligible[step < 0 ? eligible.Count - 1 : 0] : eligible[(index + step + eligible.Count) % eligible.Count];
        }
        private void CycleCalledPocket(int step)
        {
            // Same wrapping for pockets; adding the pocket count keeps the index positive when
            // stepping backward.
            calledPocket = calledPocket < 0 ? (step < 0 ? simulation.Pockets.Length - 1 : 0) : (calledPocket + step + simulation.Pockets.Length) % simulation.Pockets.Length;
        }

        /// <summary>
        /// Draws up to four killfeed rows 50 px apart, each fading out over its last 0.45 s. Icons
        /// come from a three-by-two atlas: indexes 0 to 2 are the top row and the rest the bottom,
        /// with column index % 3, so index 4 samples u 1/3, v 0. Skewer uses its own icon when
        /// loaded.
        /// </summary>
        private void DrawKillfeed(float width, float header)
        {
            if (!effectsEnabled || killfeed.Count == 0) { return; }
            float panelWidth = Mathf.Min(width < 600f ? 236f : 282f, width - 28f);
            float left = width - panelWidth - 14f;
            for (int i = 0; i < killfeed.Count; i++)
            {
                var entry = killfeed[i];
                float top = header + 11f + i * 50f;
                float visibility = Mathf.Clamp01(entry.Remaining / .45f);
                skin.LeatherPanel(new Rect(left, top, panelWidth, 44f));
                GUI.color = new Color(1f, 1f, 1f, visibility);
                Rect icon = new Rect(left + 3f, top + 2f, 40f, 40f);
                if (entry.Kind == ShotHighlightKind.Skewer && skewerIcon != null)
                { GUI.DrawTexture(icon, skewerIcon, ScaleMode.ScaleToFit, true); }
                else if (killfeedAtlas != null)
                {
                    int iconIndex = ShotHighlights.IconIndex(entry.Kind);
                    GUI.DrawTextureWithTexCoords(icon, killfeedAtlas, new Rect(iconIndex % 3 / 3f, iconIndex < 3 ? .5f : 0f, 1f / 3f, .5f));
                }
                string who = entry.Shooter == 0 ? "ВЫ" : "БОТ";
                string name = ShotHighlights.Label(entry.Kind);
                if (entry.Kind == ShotHighlightKind.Double || entry.Kind == ShotHighlightKind.Triple) { name += " ×" + entry.Count; }
                GUI.Label(new Rect(left + 48f, top + 2f, panelWidth - 52f, 21f), who + " · " + name, killfeedStyle);
                GUI.Label(new Rect(left + 48f, top + 21f, panelWidth - 52f, 21f), entry.Award > 0
                    ? "+" + entry.Award + " очк. · " + entry.Count + " шар" : "Комбинация одного удара", killfeedStyle);
            }
            GUI.color = Color.white;
        }

        /// <summary>
        /// One score card per seat, marked while that seat is to act and nothing is moving.
        /// </summary>
        private void DrawCompetitorCard(Rect card, int competitor)
        {
            skin.LeatherPanel(card);
            bool active = rules.Player == competitor && !shotActive && !rules.Finished;
            Rect avatar = new Rect(card.x + 8f, card.y + 8f, 39f, 39f);
            var portrait = competitor == 0 ? playerAvatar : botAvatar;
            if (portrait != null) { GUI.DrawTexture(avatar, portrait); }
            GUI.Label(avatar, competitor == 0 ? "Я" : "Б", avatarStyle);
            float textLeft = avatar.xMax + 7f;
            float textWidth = card.xMax - textLeft - 5f;
            GUI.Label(new Rect(textLeft, card.y + 7f, textWidth, 19f), (competitor == 0 ? "ИГРОК" : "СОПЕРНИК") + (active ? " •" : ""), cardNameStyle);
            GUI.Label(new Rect(textLeft, card.y + 26f, textWidth, 24f), rules.Points[competitor] + " очк.", cardValueStyle);
            GUI.Label(new Rect(card.x + 9f, card.y + 52f, card.width - 18f, 17f), "Сет " + matchWins[competitor] + "   •   Шары " + rules.Pots[competitor], cardNameStyle);
        }

        /// <summary>
        /// Desktop HUD; the mobile HUD replaces it whenever present. Styles are built on the first
        /// OnGUI pass because GUI.skin can only be used inside OnGUI.
        /// </summary>
        private void OnGUI()
        {
            // The mobile presentation owns the table HUD.
            if (mobileHud != null) { return; }
            if (skin == null) { skin = new SkeuoGui(); }
            if (heading == null || small == null || statusStyle == null
                || killfeedStyle == null || effectStyle == null || numberStyle == null
                || whiteNumberStyle == null || cardNameStyle == null
                || cardValueStyle == null || avatarStyle == null)
            {
                Color paper = new Color(.97f, .92f, .79f);
                heading = new GUIStyle(GUI.skin.label) { fontSize = 22, fontStyle = FontStyle.Bold, normal = { textColor = paper } };
                small = new GUIStyle(GUI.skin.label) { fontSize = 16, wordWrap = true, normal = { textColor = paper } };
                timerStyle = new GUIStyle(heading) { fontSize = 19, alignment = TextAnchor.MiddleRight };
                numberStyle = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleCenter, fontSize = 13, fontStyle = FontStyle.Bold, normal = { textColor = Color.black } };
                whiteNumberStyle = new GUIStyle(numberStyle) { normal = { textColor = Color.white } };
                effectStyle = new GUIStyle(heading) { alignment = TextAnchor.MiddleCenter, fontSize = 32 };
                killfeedStyle = new GUIStyle(small) { fontSize = 13, wordWrap = false };
                statusStyle = new GUIStyle(small) { fontSize = 14, wordWrap = true };
                cardNameStyle = new GUIStyle(small) { fontSize = 13, fontStyle = FontStyle.Bold, wordWrap = false };
                cardValueStyle = new GUIStyle(heading) { fontSize = 19, alignment = TextAnchor.MiddleLeft };
                avatarStyle = new GUIStyle(heading) { fontSize = 17, alignment = TextAnchor.MiddleCenter };
            }
            float scale = UiScale();
            // Everything below is laid out in reference units, and the matrix scales it to the
            // screen.
            GUI.matrix = Matrix4x4.Scale(new Vector3(scale, scale, 1f));
            float width = Screen.width / scale; float height = Screen.height / scale;
            bool portrait = IsPortrait();
            float header = HeaderHeight();
            float dock = DockHeight();
            Color oldColor = GUI.color;
            skin.WoodPanel(new Rect(0, 0, width, header));
            string activeText = rules.Player == 0 ? "Ваш ход" : "Ход бота";
            string turnLine = lagActive ? "Контрольный удар: от дальнего борта к стартовой линии" : activeText + " · " + rules.Message;
            GUI.Label(new Rect(14, 2, width - 122f, 31f), "FELTARIUM", heading);
            skin.TitleLine(new Rect(14, 32, Mathf.Min(185f, width - 135f), 2f));
            if (skin.Button(new Rect(width - 106f, 7f, 94f, 31f), overview ? "Прицел" : "Обзор", false, false)) { overview = !overview; }
            if (portrait)
            {
                float compactCardWidth = (width - 108f) * .5f;
                DrawCompetitorCard(new Rect(12f, 42f, compactCardWidth, 70f), 0);
                DrawCompetitorCard(new Rect(width - 12f - compactCardWidth, 42f, compactCardWidth, 70f), 1);
                var compactRackStyle = new GUIStyle(cardNameStyle) { alignment = TextAnchor.MiddleCenter };
                GUI.Label(new Rect(width * .5f - 33f, 44f, 66f, 18f), (racksPlayed + 1) + "/5", compactRackStyle);
                skin.LeatherPanel(new Rect(12f, 117f, width - 24f, 39f));
                GUI.Label(new Rect(21f, 119f, width - 42f, 34f), turnLine, statusStyle);
            }
            else
            {
                float cardWidth = Mathf.Min(275f, width * .27f);
                DrawCompetitorCard(new Rect(12f, 42f, cardWidth, 70f), 0);
                DrawCompetitorCard(new Rect(width - 12f - cardWidth, 42f, cardWidth, 70f), 1);
                GUI.Label(new Rect(cardWidth + 26f, 53f, width - cardWidth * 2f - 52f, 25f), "ПАРТИЯ " + (racksPlayed + 1) + "/5", new GUIStyle(small) { alignment = TextAnchor.MiddleCenter });
                GUI.Label(new Rect(cardWidth + 26f, 82f, width - cardWidth * 2f - 52f, 28f), turnLine, new GUIStyle(small) { alignment = TextAnchor.MiddleCenter });
            }

            if (!shotActive && !rules.Finished)
            {
                // Shows the clock as minutes and seconds, highlighted in its last 10 s; the bar
                // under the header shrinks as a fraction of TurnDuration.
                int seconds = Mathf.CeilToInt(turnRemaining);
                skin.Timer(portrait ? new Rect(width * .5f - 35f, 69f, 70f, 37f) : new Rect(width * .5f - 43f, 6f, 86f, 34f),
                    (seconds / 60).ToString("00") + ":" + (seconds % 60).ToString("00"), seconds <= 10);
                GUI.color = turnRemaining <= 10f ? new Color(.95f, .35f, .24f) : new Color(.88f, .71f, .37f);
                GUI.DrawTexture(new Rect(0, header - 4, width * Mathf.Clamp01(turnRemaining / TurnDuration), 4), Texture2D.whiteTexture);
                GUI.color = oldColor;
            }

            // Numbered object-ball tags keep the side-on view unambiguous after perspective.
            foreach (var ball in simulation.Balls)
            {
                if (!ball.InPlay || ball.Number == 0) { continue; }
                Vector3 point = gameCamera.WorldToScreenPoint(World(ball.Position, 0.04f));
                float x = point.x / scale, y = (Screen.height - point.y) / scale;
                // Tags falling under the header or the dock are skipped, so labels never draw over
                // the HUD.
                if (point.z <= 0f || y < header || y > height - (rules.Player == 0 && !shotActive ? dock : 0f)) { continue; }
                if (ball.Number == calledBall)
                {
                    Color oldTarget = GUI.color;
                    GUI.color = new Color(1f, .85f, .2f, .75f);
                    GUI.DrawTexture(new Rect(x - 17, y - 17, 34, 34), cueBallTexture);
                    GUI.color = oldTarget;
                }
                GUI.Label(new Rect(x - 12f, y - 10f, 24f, 20f), ball.Number.ToString(),
                    ball.Number == 8 ? whiteNumberStyle : numberStyle);
            }

            for (int i = 0; i < simulation.Pockets.Length; i++)
            {
                Vector3 point = gameCamera.WorldToScreenPoint(World(simulation.Pockets[i], 0.04f));
                float x = point.x / scale, y = (Screen.height - point.y) / scale;
                if (point.z <= 0f || y < header || y > height - (rules.Player == 0 && !shotActive ? dock : 0f)) { continue; }
                GUI.Label(new Rect(x - 11f, y - 10f, 22f, 20f), (i + 1).ToString(), small);
            }

            if (effectRemaining > 0f && effectsEnabled)
            {
                float alpha = Mathf.Clamp01(effectRemaining * 1.6f);
                GUI.color = new Color(effectColor.r, effectColor.g, effectColor.b, alpha);
                foreach (int pocket in effectPockets)
                {
                    Vector3 point = gameCamera.WorldToScreenPoint(World(simulation.Pockets[pocket], 0.06f));
                    if (point.z > 0f)
                    {
                        // The ring grows as the effect fades: 42 px at 1.7 s left, about 107 px at
                        // the end.
                        float size = 42f + (1.7f - effectRemaining) * 38f;
                        GUI.DrawTexture(new Rect(point.x / scale - size * .5f, (Screen.height - point.y) / scale - size * .5f, size, size), effectRingTexture);
                    }
                }
                effectStyle.normal.textColor = GUI.color;
                if (!string.IsNullOrEmpty(effectText)) { GUI.Label(new Rect(0f, header + 12f, width, 52f), effectText, effectStyle); }
                GUI.color = oldColor;
            }
            DrawKillfeed(width, header);

            if (rules.Player == 0 && rules.BallInHand && placementPreviewActive)
            {
                Vector3 point = gameCamera.WorldToScreenPoint(World(placementPreview, .05f));
                if (point.z > 0f)
                {
                    GUI.color = placementPreviewValid ? new Color(.45f, 1f, .61f, .9f) : new Color(1f, .30f, .28f, .9f);
                    GUI.DrawTexture(new Rect(point.x / scale - 25, (Screen.height - point.y) / scale - 25, 50, 50), effectRingTexture);
                    GUI.color = oldColor;
                }
            }

            // Three rack wins end the match and the button starts a new one; otherwise the button
            // replays a draw or starts the next rack.
            if (rules.Finished)
            {
                bool matchFinished = matchWins[0] >= 3 || matchWins[1] >= 3;
                string result = matchFinished
                    ? (matchWins[0] >= 3 ? "Вы выиграли матч" : "Бот выиграл матч")
                    : rules.Draw ? "Ничья · переигровка партии"
                    : (rules.Winner == 0 ? "Партия ваша" : "Партию выиграл бот") + " · " + rules.Message;
                float panelWidth = Mathf.Min(380f, width - 24f);
                skin.LeatherPanel(new Rect(width / 2f - panelWidth / 2f, height / 2f - 68f, panelWidth, 136f));
                GUI.Label(new Rect(width / 2f - panelWidth / 2f + 16f, height / 2f - 55f, panelWidth - 32f, 50f), result, small);
                if (skin.Button(new Rect(width / 2f - 100f, height / 2f + 4f, 200f, 48f), matchFinished ? "Новый матч" : rules.Draw ? "Переиграть" : "Следующая партия", true, false)) { NewRack(matchFinished); }
            }
            else if (rules.Player == 0 && !shotActive)
            {
                skin.WoodPanel(new Rect(0, height - dock, width, dock));
                if (rules.BallInHand)
                {
                    var hand = portrait ? new Rect(12f, height - dock + 6f, width - 24f, 37f)
                        : new Rect(12f, height - dock + 6f, width - 210f, 37f);
                    skin.LeatherPanel(hand);
                    GUI.Label(new Rect(20f, height - dock + 8f, hand.width - 12f, 31f), "БИТОК С РУКИ", heading);
                    GUI.Label(new Rect(18f, height - dock + 49f, portrait ? width - 36f : width - 220f, portrait ? 50f : 28f), "Передвиньте биток по столу и подтвердите позицию.", small);
                    GUI.Label(new Rect(18f, height - dock + (portrait ? 109 : 79), width - 220f, 28f), placementPreviewValid ? "Место свободно" : "Здесь поставить нельзя", small);
                    if (skin.Button(portrait ? new Rect(width - 190f, height - dock + 137f, 172f, 48f) : new Rect(width - 190f, height - dock + 33f, 172f, 65f), placementPreviewValid ? "ПОСТАВИТЬ" : "МЕСТО ЗАНЯТО", true, false)) { ConfirmCuePlacement(); }
                }
                else
                {
                    // The prompt shows the lag, the break, or the called ball and pocket, and a
                    // generic line when nothing is called.
                    string called = lagActive ? "5-я партия: контрольный удар за право разбития" : (rules.Break ? "Разбой" : (calledBall >= 0 ? "Цель: шар " + calledBall + (calledPocket >= 0 ? " → луза " + (calledPocket + 1) : "") : "Цель: любой допустимый шар"));
                    skin.LeatherPanel(new Rect(12f, height - dock + 6f, width - 24f, 30f));
                    GUI.Label(new Rect(18f, height - dock + 8f, width - 36f, 27f), called, small);
                    float buttonY = portrait ? height - 160f : height - 86f;
                    if (skin.Button(new Rect(18, buttonY, portrait ? 124f : 150f, 48f), "Направление", false, !tipMode)) { tipMode = false; draggingAim = pointerTracking = false; }
                    if (skin.Button(new Rect(portrait ? 150f : 178f, buttonY, portrait ? 124f : 150f, 48f), "Точка удара", false, tipMode)) { tipMode = true; draggingAim = pointerTracking = false; }
                    if (portrait)
                    {
                        GUI.Label(new Rect(18f, height - 105f, width - 140f, 28f), tipMode ? "Сдвигайте метку на битке" : "Проведите по сукну: направление", small);
                        GUI.Label(new Rect(18f, height - 75f, width - 140f, 25f), tipMode ? "Наклон кия" : "Сила удара", small);
                        if (tipMode) { cueElevation = GUI.HorizontalSlider(new Rect(18f, height - 43f, 220f, 24f), cueElevation, 0f, 55f); }
                        else { skin.PowerTrack(new Rect(18f, height - 42f, 220f, 27f), power); }
                    }
                    else
                    {
                        GUI.Label(new Rect(346f, height - 83f, width - 635f, 30f), tipMode ? "Сдвигайте метку на битке" : "Проведите по сукну: направление", small);
                        GUI.Label(new Rect(346f, height - 50f, width - 635f, 28f), tipMode ? "Наклон кия" : "Сила удара", small);
                        if (tipMode) { cueElevation = GUI.HorizontalSlider(new Rect(454f, height - 38f, Mathf.Min(220f, width - 780f), 24f), cueElevation, 0f, 55f); }
                        else { skin.PowerTrack(new Rect(346f, height - 34f, Mathf.Max(100f, Mathf.Min(260f, width - 660f)), 25f), power); }
                    }

                    Rect tip = TipArea(width, height);
                    GUI.DrawTexture(new Rect(tip.x - 5f, tip.y - 5f, tip.width + 10f, tip.height + 10f), tipRingTexture);
                    GUI.DrawTexture(tip, cueBallTexture);
                    float radius = tip.width * .5f;
                    // The tip marker moves with the spin; y is subtracted because GUI y grows
                    // downward.
                    GUI.DrawTexture(new Rect(tip.center.x + tipOffset.x * radius - 7f, tip.center.y - tipOffset.y * radius - 7f, 14f, 14f), tipTexture);
                    Rect area = ShootArea(width, height);
                    skin.ActionFace(area, charging ? "ПУСК" : "УДАР", ReadyToShoot() ? "↓ " + Mathf.RoundToInt(power * 100f) + "%" : "цель");
                }
            }
        }
    }
}
