/*
 * Runs timed co-op math quiz rounds inside a Risk of Rain 2 run. The host schedules each round in
 * Update, builds a question, and broadcasts question, status and result messages; every client
 * shows the question in an IMGUI panel and sends one answer back. The first correct answer closes
 * the round and grants barrier to living player bodies, while a timeout resets the team streak.
 * The host also drives its own panel by calling DisplayIncomingQuestion and ApplyResult directly,
 * because every message handler ignores messages when the server is active. Practice questions
 * stay on the local machine and never touch the server state.
 */
using System;
using BepInEx;
using BepInEx.Configuration;
using R2API.Networking;
using R2API.Networking.Interfaces;
using R2API.Utils;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace Mathstorm
{
    /// <summary>
    /// Every player needs the same plugin version, because the four message types below are
    /// exchanged between host and clients.
    /// </summary>
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    [BepInDependency("com.bepis.r2api.networking", BepInDependency.DependencyFlags.HardDependency)]
    [NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.EveryoneNeedSameModVersion)]
    public sealed class MathstormPlugin : BaseUnityPlugin
    {
        public const string PluginGuid = "com.mathstormcoopexams.ror2";
        public const string PluginName = "Mathstorm Co-op Exams";
        public const string PluginVersion = "1.0.0";

        /// <summary>
        /// Lets the message OnReceived handlers reach the live plugin; it is cleared in OnDestroy,
        /// so those handlers use null-conditional calls.
        /// </summary>
        internal static MathstormPlugin Instance { get; private set; }

        // Host-controlled rules.
        private ConfigEntry<bool> automaticExams;
        private ConfigEntry<float> firstExamDelay;
        private ConfigEntry<float> intervalSeconds;
        private ConfigEntry<float> timeLimitSeconds;
        private ConfigEntry<float> barrierFraction;
        private ConfigEntry<KeyCode> practiceKey;
        /// <summary>
        /// Calculus and LinearAlgebra lock the subject; Mixed alternates team rounds and picks
        /// practice subjects at random.
        /// </summary>
        private ConfigEntry<SubjectMode> subjectMode;
        private ConfigEntry<bool> showHud;

        // Client view state.
        private RoR2.Run activeRun;
        /// <summary>
        /// The question in the panel; null hides the panel and shows the HUD instead.
        /// </summary>
        private MathQuestion displayedQuestion;
        private bool displayedIsPractice;
        /// <summary>
        /// True while the question can still be answered; false during the review period after a
        /// result, until dismissAt.
        /// </summary>
        private bool displayedOpen;
        /// <summary>
        /// Set as soon as an answer is chosen, which limits each client to one answer per question.
        /// </summary>
        private bool submitted;
        /// <summary>
        /// Matched against incoming question and result ids so repeats and stale packets are
        /// recognised.
        /// </summary>
        private int displayedRoundId;
        /// <summary>
        /// Times in this class are Time.unscaledTime seconds on the local machine.
        /// </summary>
        private float displayedDeadline;
        /// <summary>
        /// The panel hides itself at this time, 8 seconds after a result.
        /// </summary>
        private float dismissAt;
        private string resultLine = "";

        // Server round state.
        private MathQuestion serverQuestion;
        private bool serverRoundOpen;
        /// <summary>
        /// Starts at 0 after a reset, so the first round of a run is #1.
        /// </summary>
        private int serverRoundId;
        private float serverDeadline;
        /// <summary>
        /// Held at PositiveInfinity while a round is open, so no second round can start.
        /// </summary>
        private float nextServerExamAt;
        /// <summary>
        /// The next periodic rebroadcast of status and the open question, every 5 seconds.
        /// </summary>
        private float nextSyncAt;
        /// <summary>
        /// Alternation flag for Mixed mode; it resets to true, so each run begins with calculus.
        /// </summary>
        private bool nextCalculus = true;
        private int teamStreak;
        private int teamCorrect;
        private int teamAttempts;

        // Client copy of the host's schedule.
        private float nextExamAtClient;
        /// <summary>
        /// Host's AutomaticExams value as last received through a status message.
        /// </summary>
        private bool hostAutomaticEnabled = true;

        // GUI styling is kept alive for the Unity lifetime of this plugin.
        private Texture2D darkBackground;
        /// <summary>
        /// Also acts as the "styles built" flag checked by InitializeStyles.
        /// </summary>
        private GUIStyle panelStyle;
        private GUIStyle headerStyle;
        private GUIStyle promptStyle;
        private GUIStyle optionStyle;
        private GUIStyle smallStyle;
        private GUIStyle resultStyle;

        /// <summary>
        /// Binds the config entries and registers all four message types. The minimums given in the
        /// descriptions are applied where the values are used, not here.
        /// </summary>
        private void Awake()
        {
            Instance = this;

            automaticExams = Config.Bind("Host Rules", "AutomaticExams", true, "HOST SETTING: Enable timed shared team challenges in runs.");
            firstExamDelay = Config.Bind("Host Rules", "FirstExamDelaySeconds", 45f, "HOST SETTING: Delay after the start of a run before the first challenge (minimum 10s).");
            intervalSeconds = Config.Bind("Host Rules", "IntervalSeconds", 90f, "HOST SETTING: Delay between completed challenges (minimum 20s).");
            timeLimitSeconds = Config.Bind("Host Rules", "TimeLimitSeconds", 25f, "HOST SETTING: Seconds everyone has to solve each team question (minimum 5s).");
            subjectMode = Config.Bind("Host Rules", "Subject", SubjectMode.Mixed, "HOST SETTING: Mixed alternates calculus/linear algebra. Other modes lock the subject.");
            barrierFraction = Config.Bind("Host Rules", "BaseBarrierFraction", 0.20f, "HOST SETTING: Each living teammate gets this fraction of max combined health as barrier on success. Streaks increase reward to 1.75x.");

            practiceKey = Config.Bind("Local Controls", "PracticeKey", KeyCode.F7, "Open a local, unrewarded practice question when no team question is open.");
            showHud = Config.Bind("Local Display", "ShowExamHud", true, "Show the Mathstorm information panel.");

            NetworkingAPI.RegisterMessageType<TeamQuestionMessage>();
            NetworkingAPI.RegisterMessageType<TeamAnswerMessage>();
            NetworkingAPI.RegisterMessageType<TeamResultMessage>();
            NetworkingAPI.RegisterMessageType<TeamStatusMessage>();

            Logger.LogInfo("Mathstorm multiplayer loaded. Shared team challenges; LeftAlt+1/2/3/4 to answer, F7 to practice.");
        }

        /// <summary>
        /// Per-frame driver: it detects run changes, runs the host schedule, expires practice
        /// questions, dismisses finished panels, and reads the practice key and Alt+digit answers.
        /// </summary>
        private void Update()
        {
            RoR2.Run run = RoR2.Run.instance;
            if (run == null)
            {
                // Leaving a run clears every piece of round and view state once.
                if (activeRun != null)
                {
                    ResetRun();
                }
                return;
            }

            // A new run instance resets everything. On the host it also schedules the first round,
            // for example FirstExamDelaySeconds 5 gives Max(10, 5) = 10 seconds.
            if (activeRun != run)
            {
                ResetRun();
                activeRun = run;
                if (NetworkServer.active)
                {
                    nextServerExamAt = Time.unscaledTime + Mathf.Max(10f, firstExamDelay.Value);
                }
            }

            // The host runs server logic and then its own client view in the same frame.
            if (NetworkServer.active)
            {
                ServerUpdate();
            }

            if (displayedQuestion != null)
            {
                // Only practice questions expire locally. A team question stays open with input
                // blocked after its deadline until the host's result closes it.
                if (displayedOpen && displayedIsPractice && Time.unscaledTime >= displayedDeadline)
                {
                    FinishLocalPractice(-1);
                }
                else if (!displayedOpen && Time.unscaledTime >= dismissAt)
                {
                    // Ends the 8-second review and returns to the HUD.
                    displayedQuestion = null;
                }
            }

            // Practice can only start when no panel is shown; returning skips answer input on the
            // frame the question appears.
            if (displayedQuestion == null && Input.GetKeyDown(practiceKey.Value))
            {
                BeginLocalPractice();
                return;
            }

            // Keyboard answering for the current team round or local practice.
            if (displayedOpen && !submitted && Time.unscaledTime < displayedDeadline && (Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt)))
            {
                // Digits 1-4 on the top row or keypad map to choices 0-3. If several are pressed
                // in the same frame, the last check wins, so the highest index is used.
                int idx = -1;
                if (Input.GetKeyDown(KeyCode.Alpha1) || Input.GetKeyDown(KeyCode.Keypad1)) idx = 0;
                if (Input.GetKeyDown(KeyCode.Alpha2) || Input.GetKeyDown(KeyCode.Keypad2)) idx = 1;
                if (Input.GetKeyDown(KeyCode.Alpha3) || Input.GetKeyDown(KeyCode.Keypad3)) idx = 2;
                if (Input.GetKeyDown(KeyCode.Alpha4) || Input.GetKeyDown(KeyCode.Keypad4)) idx = 3;
                if (idx >= 0)
                {
                    SubmitAnswer(idx);
                }
            }
        }

        /// <summary>
        /// Clears both the client view and the server round state. Leaving nextExamAtClient at 0
        /// with hostAutomaticEnabled true makes a client's HUD show "syncing" until the first
        /// status message arrives.
        /// </summary>
        private void ResetRun()
        {
            activeRun = null;
            displayedQuestion = null;
            displayedOpen = false;
            displayedIsPractice = false;
            submitted = false;
            displayedRoundId = 0;
            resultLine = "";
            serverQuestion = null;
            serverRoundOpen = false;
            serverRoundId = 0;
            serverDeadline = 0f;
            nextServerExamAt = 0f;
            nextSyncAt = 0f;
            nextExamAtClient = 0f;
            nextCalculus = true;
            teamStreak = 0;
            teamCorrect = 0;
            teamAttempts = 0;
            hostAutomaticEnabled = true;
        }

        /// <summary>
        /// Closes an expired round before checking the schedule. Because FinishServerRound pushes
        /// nextServerExamAt at least 20 seconds ahead, a round never restarts in the same frame.
        /// Turning AutomaticExams off stops new rounds but lets an open one finish.
        /// </summary>
        private void ServerUpdate()
        {
            float now = Time.unscaledTime;
            if (serverRoundOpen && now >= serverDeadline)
            {
                FinishServerRound(false);
            }

            if (!serverRoundOpen && automaticExams.Value && now >= nextServerExamAt)
            {
                StartServerRound();
            }

            if (now >= nextSyncAt)
            {
                // The periodic resend lets clients that missed a packet or joined mid-round catch
                // up; repeated question packets are absorbed by DisplayIncomingQuestion.
                nextSyncAt = now + 5f;
                BroadcastStatus();
                if (serverRoundOpen)
                {
                    BroadcastQuestion();
                }
            }
        }

        private void StartServerRound()
        {
            bool calc;
            // Subject choice: locked modes always use their subject, and Mixed takes nextCalculus
            // and then flips it, giving calculus, linear algebra, calculus and so on.
            if (subjectMode.Value == SubjectMode.Calculus)
            {
                calc = true;
            }
            else if (subjectMode.Value == SubjectMode.LinearAlgebra)
            {
                calc = false;
            }
            else
            {
                calc = nextCalculus;
                nextCalculus = !nextCalculus;
            }

            serverQuestion = calc ? QuestionFactory.CreateCalculus() : QuestionFactory.CreateLinearAlgebra();
            serverRoundId += 1;
            serverRoundOpen = true;
            // TimeLimitSeconds has a 5-second floor, so 25 gives 25 seconds and 3 gives 5.
            serverDeadline = Time.unscaledTime + Mathf.Max(5f, timeLimitSeconds.Value);
            // FinishServerRound replaces this with the real next start time.
            nextServerExamAt = float.PositiveInfinity;

            // The host shows the question directly, since TeamQuestionMessage.OnReceived does
            // nothing on the server.
            DisplayIncomingQuestion(serverRoundId, serverQuestion.Subject, serverQuestion.Category, serverQuestion.Prompt, serverQuestion.Choices, serverDeadline - Time.unscaledTime);
            BroadcastQuestion();
            BroadcastStatus();
        }

        private void BroadcastQuestion()
        {
            if (!NetworkServer.active || !serverRoundOpen || serverQuestion == null) return;

            // Sends the time left as a duration rather than a timestamp, because each machine has
            // its own unscaledTime; the receiver adds it to its own clock.
            new TeamQuestionMessage(serverRoundId, serverQuestion, Mathf.Max(0f, serverDeadline - Time.unscaledTime)).Send(NetworkDestination.Clients);
        }

        private void BroadcastStatus()
        {
            if (!NetworkServer.active || activeRun == null) return;

            // -1 tells clients there is no countdown, either because a round is open or because
            // automatic rounds are off.
            float wait = (automaticExams.Value && !serverRoundOpen) ? Mathf.Max(0f, nextServerExamAt - Time.unscaledTime) : -1f;
            new TeamStatusMessage(wait, automaticExams.Value, teamStreak, teamCorrect, teamAttempts).Send(NetworkDestination.Clients);
        }

        // Server-only. Called with the client's current serverRoundId; stale/duplicate answers are ignored.
        internal void TryServerAnswer(int roundId, int choice)
        {
            // Rejects answers for another round, after the deadline or outside 0-3. A wrong answer
            // is simply ignored, so the round stays open for other teammates until someone answers
            // correctly or time runs out.
            if (!NetworkServer.active || activeRun == null || !serverRoundOpen || roundId != serverRoundId || Time.unscaledTime >= serverDeadline || choice < 0 || choice > 3)
            {
                return;
            }

            if (choice == serverQuestion.CorrectIndex)
            {
                FinishServerRound(true);
            }
        }

        /// <summary>
        /// The guard makes this run once per round, whether a correct answer or the deadline closes
        /// it.
        /// </summary>
        private void FinishServerRound(bool solved)
        {
            if (!NetworkServer.active || !serverRoundOpen || serverQuestion == null) return;

            serverRoundOpen = false;
            teamAttempts += 1;
            float multiplier = 1f;
            if (solved)
            {
                teamStreak += 1;
                teamCorrect += 1;
                // The reward grows 0.15 per consecutive solve and is capped at 1.75: streak 1
                // gives 1.00, 3 gives 1.30, and 6 or more gives 1.75.
                multiplier = Mathf.Min(1.75f, 1f + 0.15f * (teamStreak - 1));
                GiveTeamBarrier(multiplier);
            }
            else
            {
                teamStreak = 0;
            }

            // IntervalSeconds has a 20-second floor and is counted from the end of the round, not
            // from its start.
            nextServerExamAt = Time.unscaledTime + Mathf.Max(20f, intervalSeconds.Value);
            string summary = solved
                ? "Solved! Every living teammate gained barrier (x" + multiplier.ToString("0.00") + "). Team streak: " + teamStreak
                : "Time expired. No team barrier this round; team streak reset.";

            // The host updates its own view directly, then sends the same values to clients and
            // refreshes their countdown.
            ApplyResult(serverRoundId, solved, serverQuestion.CorrectIndex, summary, serverQuestion.Explanation, teamStreak, teamCorrect, teamAttempts);
            new TeamResultMessage(serverRoundId, solved, serverQuestion.CorrectIndex, summary, serverQuestion.Explanation, teamStreak, teamCorrect, teamAttempts).Send(NetworkDestination.Clients);
            BroadcastStatus();
            Logger.LogInfo("Team question #" + serverRoundId + ": " + summary);
        }

        /// <summary>
        /// Each user's current body that is alive and on the player team gets fullCombinedHealth ×
        /// fraction × multiplier as barrier. For example, 500 × 0.20 × 1.30 = 130. The fraction is
        /// clamped to 0-1.
        /// </summary>
        private void GiveTeamBarrier(float multiplier)
        {
            float fraction = Mathf.Clamp(barrierFraction.Value, 0f, 1f);
            foreach (NetworkUser user in NetworkUser.readOnlyInstancesList)
            {
                if (user == null) continue;
                CharacterBody body = user.GetCurrentBody();
                if (body == null || body.healthComponent == null || !body.healthComponent.alive || body.teamComponent == null || body.teamComponent.teamIndex != TeamIndex.Player)
                {
                    continue;
                }
                body.healthComponent.AddBarrier(body.healthComponent.fullCombinedHealth * fraction * multiplier);
            }
        }

        /// <summary>
        /// Shows a team question, whether it comes from the host's own call or from a
        /// TeamQuestionMessage. A new round id replaces whatever is displayed, including a practice
        /// question in progress. Anything without exactly four choices is ignored.
        /// </summary>
        internal void DisplayIncomingQuestion(int id, string subject, string category, string prompt, string[] choices, float remainingSeconds)
        {
            if (activeRun == null || choices == null || choices.Length != 4) return;

            // A repeated packet for the team round already shown only tightens its deadline.
            if (!displayedIsPractice && displayedQuestion != null && displayedRoundId == id)
            {
                if (displayedOpen)
                {
                    // Taking the minimum means a late resend can never extend the time already
                    // shown.
                    displayedDeadline = Mathf.Min(displayedDeadline, Time.unscaledTime + Mathf.Max(0f, remainingSeconds));
                }
                return;
            }

            displayedRoundId = id;
            // Clones the array so the panel does not share the server's choices array on the host.
            // Index -1 and an empty explanation keep the answer out of the panel until the result
            // arrives.
            displayedQuestion = new MathQuestion(subject, category, prompt, (string[])choices.Clone(), -1, "");
            displayedIsPractice = false;
            displayedOpen = true;
            submitted = false;
            displayedDeadline = Time.unscaledTime + Mathf.Max(0f, remainingSeconds);
            resultLine = "";
        }

        /// <summary>
        /// The team counters are always updated, even when the panel shows practice or nothing. The
        /// displayed question is only closed when it is the matching team round.
        /// </summary>
        internal void ApplyResult(int id, bool solved, int correctIndex, string summary, string explanation, int streak, int correct, int attempts)
        {
            if (activeRun == null) return;

            teamStreak = streak;
            teamCorrect = correct;
            teamAttempts = attempts;

            // Private practice remains local-only.
            if (displayedQuestion == null || displayedIsPractice || displayedRoundId != id) return;
            // Rebuilds the question with the real correct index and explanation, so the panel can
            // mark the answer and explain it.
            displayedQuestion = new MathQuestion(displayedQuestion.Subject, displayedQuestion.Category, displayedQuestion.Prompt, displayedQuestion.Choices, correctIndex, explanation);
            displayedOpen = false;
            submitted = true;
            dismissAt = Time.unscaledTime + 8f;
            resultLine = summary;
        }

        /// <summary>
        /// A negative remaining time is kept as the -1 "no countdown" marker. Otherwise it becomes
        /// a local absolute time, for example 30 seconds received at local time 100 gives 130.
        /// </summary>
        internal void ApplyStatus(float remainingToNext, bool enabled, int streak, int correct, int attempts)
        {
            if (activeRun == null) return;
            hostAutomaticEnabled = enabled;
            teamStreak = streak;
            teamCorrect = correct;
            teamAttempts = attempts;
            nextExamAtClient = remainingToNext < 0f ? -1f : (Time.unscaledTime + remainingToNext);
        }

        /// <summary>
        /// Marks the answer as submitted before sending, so a second click or key press is ignored
        /// even if the answer was wrong.
        /// </summary>
        private void SubmitAnswer(int selectedIndex)
        {
            if (displayedQuestion == null || !displayedOpen || submitted || Time.unscaledTime >= displayedDeadline || selectedIndex < 0 || selectedIndex >= 4)
            {
                return;
            }

            submitted = true;
            if (displayedIsPractice)
            {
                FinishLocalPractice(selectedIndex);
                return;
            }

            resultLine = "Answer submitted. Waiting for the team or the timer...";
            // The host checks the answer in-process; a client sends its round id and choice to the
            // server.
            if (NetworkServer.active)
            {
                TryServerAnswer(displayedRoundId, selectedIndex);
            }
            else
            {
                new TeamAnswerMessage(displayedRoundId, selectedIndex).Send(NetworkDestination.Server);
            }
        }

        /// <summary>
        /// Builds a calculus question and replaces it with linear algebra in LinearAlgebra mode, or
        /// half the time in Mixed mode. It uses the same time limit with a 5-second floor and
        /// leaves displayedRoundId alone.
        /// </summary>
        private void BeginLocalPractice()
        {
            displayedIsPractice = true;
            displayedQuestion = QuestionFactory.CreateCalculus();
            if (subjectMode.Value == SubjectMode.LinearAlgebra || (subjectMode.Value == SubjectMode.Mixed && UnityEngine.Random.value < 0.5f))
            {
                displayedQuestion = QuestionFactory.CreateLinearAlgebra();
            }
            displayedOpen = true;
            submitted = false;
            displayedDeadline = Time.unscaledTime + Mathf.Max(5f, timeLimitSeconds.Value);
            resultLine = "";
        }

        /// <summary>
        /// -1 stands for a timeout. Practice sets the same 8-second review as a team result but
        /// changes no team counters.
        /// </summary>
        private void FinishLocalPractice(int selectedIndex)
        {
            if (displayedQuestion == null || !displayedIsPractice || !displayedOpen) return;
            bool correct = selectedIndex == displayedQuestion.CorrectIndex;
            displayedOpen = false;
            submitted = true;
            dismissAt = Time.unscaledTime + 8f;
            resultLine = selectedIndex < 0 ? "Practice timed out." : (correct ? "Correct! Practice only: no reward." : "Not quite. Practice only: no penalty.");
        }

        /// <summary>
        /// Styles are built here because GUI.skin is only available inside OnGUI. Only the HUD is
        /// shown while no question is displayed.
        /// </summary>
        private void OnGUI()
        {
            if (activeRun == null) return;
            InitializeStyles();
            if (displayedQuestion == null)
            {
                if (showHud.Value) DrawHud();
                return;
            }

            float width = Mathf.Min(590f, Screen.width - 24f);
            float height = Mathf.Min(455f, Screen.height - 32f);
            float x = 12f;
            float y = 38f;
            GUI.Box(new Rect(x, y, width, height), GUIContent.none, panelStyle);

            float pad = 15f;
            float innerWidth = width - pad * 2f;
            GUI.Label(new Rect(x + pad, y + 7f, innerWidth, 28f), "MATHSTORM  |  " + displayedQuestion.Subject, headerStyle);
            GUI.Label(new Rect(x + pad, y + 36f, innerWidth, 27f), displayedQuestion.Category + (displayedIsPractice ? "  |  LOCAL PRACTICE" : "  |  CO-OP TEAM CHALLENGE"), smallStyle);
            GUI.Label(new Rect(x + pad, y + 70f, innerWidth, 71f), displayedQuestion.Prompt, promptStyle);

            float buttonY = y + 145f;
            // Button height is (height − 260) / 4 clamped to 27-43. A 455 panel gives 48.75, so
            // 43; a 352 panel gives 23, so 27.
            float buttonH = Mathf.Min(43f, Mathf.Max(27f, (height - 260f) / 4f));
            for (int i = 0; i < displayedQuestion.Choices.Length; i++)
            {
                string txt = (i + 1) + ". " + displayedQuestion.Choices[i];
                // Team questions carry -1 as their correct index while open, so the marker can
                // only appear after the result.
                if (!displayedOpen && i == displayedQuestion.CorrectIndex) txt += "  [CORRECT]";
                bool prevEnabled = GUI.enabled;
                // Buttons are enabled only while an answer is still accepted; the previous
                // GUI.enabled is restored after each one.
                GUI.enabled = displayedOpen && !submitted && Time.unscaledTime < displayedDeadline;
                if (GUI.Button(new Rect(x + pad, buttonY, innerWidth, buttonH), txt, optionStyle))
                {
                    SubmitAnswer(i);
                }
                GUI.enabled = prevEnabled;
                buttonY += buttonH + 4f;
            }

            if (displayedOpen)
            {
                // Countdown rounds up, so 0.2 seconds left shows "1s".
                GUI.Label(new Rect(x + pad, buttonY + 1f, innerWidth, 23f), (submitted ? "Submitted | " : "LeftAlt + 1/2/3/4 to answer | ") + "Time: " + Mathf.CeilToInt(Mathf.Max(0f, displayedDeadline - Time.unscaledTime)) + "s", smallStyle);
                if (submitted) GUI.Label(new Rect(x + pad, buttonY + 24f, innerWidth, 24f), resultLine, smallStyle);
            }
            else
            {
                GUI.Label(new Rect(x + pad, buttonY, innerWidth, 43f), resultLine, resultStyle);
                // The explanation fills the rest of the panel below the buttons, with at least 38
                // pixels of height.
                GUI.Label(new Rect(x + pad, buttonY + 42f, innerWidth, Mathf.Max(38f, height - (buttonY - y) - 45f)), displayedQuestion.Explanation, smallStyle);
            }
        }

        /// <summary>
        /// Draws the top-right HUD. The host reads its own server schedule, while clients rely on
        /// status messages, where -1 means a round is open and 0 means no status has arrived yet.
        /// </summary>
        private void DrawHud()
        {
            float width = Mathf.Min(365f, Screen.width - 24f);
            float x = Screen.width - width - 12f;
            string wait;
            if (NetworkServer.active)
            {
                wait = !automaticExams.Value ? "off" : (serverRoundOpen ? "in progress" : Mathf.CeilToInt(Mathf.Max(0f, nextServerExamAt - Time.unscaledTime)) + "s");
            }
            else
            {
                wait = !hostAutomaticEnabled ? "off" : (nextExamAtClient < 0f ? "in progress / waiting" : (nextExamAtClient == 0f ? "syncing" : Mathf.CeilToInt(Mathf.Max(0f, nextExamAtClient - Time.unscaledTime)) + "s"));
            }
            GUI.Box(new Rect(x, 12f, width, 68f), GUIContent.none, panelStyle);
            GUI.Label(new Rect(x + 9f, 15f, width - 18f, 24f), "MATHSTORM CO-OP  |  Next: " + wait, smallStyle);
            GUI.Label(new Rect(x + 9f, 39f, width - 18f, 29f), "Team " + teamCorrect + "/" + teamAttempts + "  |  Streak " + teamStreak + "  |  " + practiceKey.Value + " practice", smallStyle);
        }

        /// <summary>
        /// The check on panelStyle makes this run once; the 1×1 texture is stretched as the panel
        /// background.
        /// </summary>
        private void InitializeStyles()
        {
            if (panelStyle != null) return;
            darkBackground = new Texture2D(1, 1, TextureFormat.RGBA32, false);
            darkBackground.SetPixel(0, 0, new Color(0.06f, 0.09f, 0.14f, 0.94f));
            darkBackground.Apply();

            panelStyle = new GUIStyle(GUI.skin.box)
            {
                normal = { background = darkBackground, textColor = Color.white },
                padding = new RectOffset(9, 9, 6, 6)
            };
            headerStyle = new GUIStyle(GUI.skin.label)
            {
                fontSize = 20,
                fontStyle = FontStyle.Bold,
                alignment = TextAnchor.MiddleLeft,
                normal = { textColor = new Color(.50f, .91f, 1f) }
            };
            promptStyle = new GUIStyle(GUI.skin.label)
            {
                fontSize = 18,
                wordWrap = true,
                alignment = TextAnchor.MiddleLeft,
                normal = { textColor = Color.white }
            };
            optionStyle = new GUIStyle(GUI.skin.button)
            {
                fontSize = 16,
                wordWrap = true,
                alignment = TextAnchor.MiddleLeft,
                padding = new RectOffset(11, 8, 3, 3)
            };
            smallStyle = new GUIStyle(GUI.skin.label)
            {
                fontSize = 13,
                wordWrap = true,
                alignment = TextAnchor.MiddleLeft,
                normal = { textColor = Color.white }
            };
            resultStyle = new GUIStyle(GUI.skin.label)
            {
                fontSize = 15,
                fontStyle = FontStyle.Bold,
                wordWrap = true,
                normal = { textColor = new Color(.45f, 1f, .66f) }
            };
        }

        /// <summary>
        /// The runtime-created texture is destroyed explicitly when the plugin goes away.
        /// </summary>
        private void OnDestroy()
        {
            if (Instance == this) Instance = null;
            if (darkBackground != null) Destroy(darkBackground);
        }
    }

    // ---------- Network messages ----------
    public sealed class TeamQuestionMessage : INetMessage, ISerializableObject
    {
        private int roundId;
        /// <summary>
        /// Seconds left at send time, not an absolute deadline.
        /// </summary>
        private float remaining;
        private string subject;
        private string category;
        private string prompt;
        private string[] choices;

        /// <summary>
        /// The empty constructor leaves the fields for Deserialize to fill.
        /// </summary>
        public TeamQuestionMessage() { }

        internal TeamQuestionMessage(int id, MathQuestion q, float timeLeft)
        {
            roundId = id;
            remaining = timeLeft;
            subject = q.Subject;
            category = q.Category;
            prompt = q.Prompt;
            // Shares the question's array; Serialize writes exactly four entries, so the question
            // must have at least four choices.
            choices = q.Choices;
        }

        /// <summary>
        /// The write order must match Deserialize field for field.
        /// </summary>
        public void Serialize(NetworkWriter writer)
        {
            writer.Write(roundId);
            writer.Write(remaining);
            writer.Write(subject);
            writer.Write(category);
            writer.Write(prompt);
            for (int i = 0; i < 4; i++)
            {
                writer.Write(choices[i]);
            }
        }

        public void Deserialize(NetworkReader reader)
        {
            roundId = reader.ReadInt32();
            remaining = reader.ReadSingle();
            subject = reader.ReadString();
            category = reader.ReadString();
            prompt = reader.ReadString();
            // Always four choices, which satisfies the length check in DisplayIncomingQuestion.
            choices = new string[4];
            for (int i = 0; i < 4; i++)
            {
                choices[i] = reader.ReadString();
            }
        }

        public void OnReceived()
        {
            // The host skips its own broadcast, because it already showed the question directly.
            if (!NetworkServer.active)
            {
                MathstormPlugin.Instance?.DisplayIncomingQuestion(roundId, subject, category, prompt, choices, remaining);
            }
        }
    }

    public sealed class TeamAnswerMessage : INetMessage, ISerializableObject
    {
        private int roundId;
        private int choice;

        public TeamAnswerMessage() { }

        public TeamAnswerMessage(int id, int index)
        {
            roundId = id;
            choice = index;
        }

        public void Serialize(NetworkWriter writer)
        {
            writer.Write(roundId);
            writer.Write(choice);
        }

        public void Deserialize(NetworkReader reader)
        {
            roundId = reader.ReadInt32();
            choice = reader.ReadInt32();
        }

        public void OnReceived()
        {
            // All validation of round id, deadline and choice range happens in TryServerAnswer.
            if (NetworkServer.active)
            {
                MathstormPlugin.Instance?.TryServerAnswer(roundId, choice);
            }
        }
    }

    public sealed class TeamResultMessage : INetMessage, ISerializableObject
    {
        private int id;
        private bool solved;
        private int correctIndex;
        private string summary;
        private string explanation;
        private int streak;
        private int correct;
        private int attempts;

        public TeamResultMessage() { }

        public TeamResultMessage(int id, bool solved, int correctIndex, string summary, string explanation, int streak, int correct, int attempts)
        {
            this.id = id;
            this.solved = solved;
            this.correctIndex = correctIndex;
            this.summary = summary;
            this.explanation = explanation;
            this.streak = streak;
            this.correct = correct;
            this.attempts = attempts;
        }

        /// <summary>
        /// Field order must match Deserialize.
        /// </summary>
        public void Serialize(NetworkWriter w)
        {
            w.Write(id);
            w.Write(solved);
            w.Write(correctIndex);
            w.Write(summary);
            w.Write(explanation);
            w.Write(streak);
            w.Write(correct);
            w.Write(attempts);
        }

        public void Deserialize(NetworkReader r)
        {
            id = r.ReadInt32();
            solved = r.ReadBoolean();
            correctIndex = r.ReadInt32();
            summary = r.ReadString();
            explanation = r.ReadString();
            streak = r.ReadInt32();
            correct = r.ReadInt32();
            attempts = r.ReadInt32();
        }

        public void OnReceived()
        {
            // The host already applied this result before sending it.
            if (!NetworkServer.active)
            {
                MathstormPlugin.Instance?.ApplyResult(id, solved, correctIndex, summary, explanation, streak, correct, attempts);
            }
        }
    }

    public sealed class TeamStatusMessage : INetMessage, ISerializableObject
    {
        /// <summary>
        /// -1 means no countdown, either because a round is open or because automatic rounds are
        /// off.
        /// </summary>
        private float remaining;
        private bool enabled;
        private int streak;
        private int correct;
        private int attempts;

        public TeamStatusMessage() { }

        public TeamStatusMessage(float remaining, bool enabled, int streak, int correct, int attempts)
        {
            this.remaining = remaining;
            this.enabled = enabled;
            this.streak = streak;
            this.correct = correct;
            this.attempts = attempts;
        }

        public void Serialize(NetworkWriter w)
        {
            w.Write(remaining);
            w.Write(enabled);
            w.Write(streak);
            w.Write(correct);
            w.Write(attempts);
        }

        public void Deserialize(NetworkReader r)
        {
            remaining = r.ReadSingle();
            enabled = r.ReadBoolean();
            streak = r.ReadInt32();
            correct = r.ReadInt32();
            attempts = r.ReadInt32();
        }

        public void OnReceived()
        {
            // Only clients apply status; the host's HUD reads its server fields directly.
            if (!NetworkServer.active)
            {
                MathstormPlugin.Instance?.ApplyStatus(remaining, enabled, streak, correct, attempts);
            }
        }
    }
}
