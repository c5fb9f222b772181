/*
 * One xUnit fact per job. Each builds a Game from a config text, moves the clock and presses keys,
 * then checks the drawn lines, captured frames, log and private plugin fields. Messages the test
 * sends itself are captured in Sent like the plugin's own and fed back through
 * NetworkingAPI.Receive, so one Game can also play the other side of the network. Solve recomputes
 * each generated question from its prompt, so answers are checked against independent arithmetic.
 */
using System;
using System.IO;
using System.Linq;
using R2API.Networking;
using R2API.Networking.Interfaces;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;
using Xunit;

namespace Mathstorm.Tests
{
    /// <summary>One test a job of JOBS.md, through the plugin as the host game drives it.</summary>
    public class JobTests
    {
        [Fact]
        public void Job1_LoadBindsSettingsFromTheConfigFileAndLogs()
        {
            // Only PracticeKey is set. Binding rewrites the file with every setting, so the
            // defaults appear alongside F9, and the HUD names F9 as the practice key.
            using (var game = new Game(config: "[Local Controls]\nPracticeKey = F9\n"))
            {
                string file = File.ReadAllText(Game.ConfigPath);
                foreach (string line in new[] { "AutomaticExams = true", "FirstExamDelaySeconds = 45", "IntervalSeconds = 90", "TimeLimitSeconds = 25", "Subject = Mixed", "BaseBarrierFraction = 0.2", "PracticeKey = F9", "ShowExamHud = true" })
                {
                    Assert.Contains(line, file);
                }
                Assert.Contains("Team 0/0  |  Streak 0  |  F9 practice", game.Screen);
                Assert.Contains("Mathstorm multiplayer loaded.", game.Log.ToString());
            }
        }

        [Fact]
        public void Job2_HostOpensAlternatingRoundsAndSyncsThem()
        {
            using (var game = new Game(config: "[Host Rules]\nFirstExamDelaySeconds = 12\nIntervalSeconds = 20\nTimeLimitSeconds = 6\n"))
            {
                // The countdown still reads 1s at 12 s. The 0.1 s step after it opens the first
                // round, which is Calculus under the default Mixed subject.
                game.RunUntil(12f);
                Assert.Contains("Next: 1s", game.Text);
                game.Sent.Clear();
                game.Frame(0.1f);
                Assert.Contains("MATHSTORM  |  Calculus", game.Screen);
                // Opening a round sends the question and then the status to all clients.
                Assert.Equal(new[] { "Clients TeamQuestionMessage", "Clients TeamStatusMessage" }, game.SentTypes());
                game.Sent.Clear();
                game.RunUntil(17.1f);
                // When the 6 s limit runs out, the host sends the status first and then another
                // question frame.
                Assert.Equal(new[] { "Clients TeamStatusMessage", "Clients TeamQuestionMessage" }, game.SentTypes());
                // The second round opens 20 s after the first one ended and switches to Linear
                // Algebra.
                game.RunUntil(18.2f + 20f);
                Assert.Contains("MATHSTORM  |  Linear Algebra", game.Screen);
            }
        }

        [Fact]
        public void Job3_OneAnswerPerPlayerAndTheFirstRightOneCloses()
        {
            using (var game = new Game(config: "[Host Rules]\nFirstExamDelaySeconds = 10\n"))
            {
                game.RunUntil(10.1f);
                // (right + 1) % 4 is always a different choice; for example, right = 3 gives 0.
                int right = game.Correct, wrong = (right + 1) % 4;
                // RightAlt with keypad digits also answers. That wrong pick is this player's one
                // answer, so the LeftAlt answer after it changes nothing and no [CORRECT] mark
                // appears.
                game.Press(KeyCode.RightAlt, KeyCode.Keypad1 + wrong);
                game.Answer(right);
                Assert.Contains("Submitted | Time: 25s", game.Screen);
                Assert.DoesNotContain(game.Screen, s => s.Contains("[CORRECT]"));

                // A second player's right answer for round 1 is routed to the server and looped
                // back, which closes the round.
                new TeamAnswerMessage(1, right).Send(NetworkDestination.Server);
                NetworkingAPI.Receive(game.Sent.Last().Frame);
                game.Frame();
                Assert.Contains("[button " + (right + 1) + ", disabled] " + (right + 1) + ". ", game.Screen[3 + right]);
                Assert.EndsWith("[CORRECT]", game.Screen[3 + right]);
            }
        }

        [Fact]
        public void Job4_SolvedRoundGivesLivingPlayersBarrierAndTimeoutResetsStreak()
        {
            using (var game = new Game(config: "[Host Rules]\nFirstExamDelaySeconds = 10\nIntervalSeconds = 20\n"))
            {
                // Only the living player on the Player team should gain barrier, so the dead
                // player and the monster must stay at 0.
                HealthComponent living = game.AddPlayer(), dead = game.AddPlayer(alive: false), monster = game.AddPlayer(team: TeamIndex.Monster);
                // A user with no body is in the list as well and must not stop the reward.
                NetworkUser.instancesList.Add(new NetworkUser());
                game.RunUntil(10.1f);
                int right = game.Correct;
                // Click numbers are 1-based, so right + 1 clicks the correct button.
                game.Frame(0.05f, click: right + 1);
                game.Frame();
                // 20 = default BaseBarrierFraction 0.2 × fullCombinedHealth 100 × streak
                // multiplier 1.00.
                Assert.Equal(20f, living.barrier, 3);
                Assert.Equal(0f, dead.barrier);
                Assert.Equal(0f, monster.barrier);
                Assert.EndsWith("[CORRECT]", game.Screen[3 + right]);
                Assert.Contains("Solved! Every living teammate gained barrier (x1.00). Team streak: 1", game.Screen);
                // The last line is the explanation, which ends with the right choice's text and a
                // period. That text is cut from the button line between "N. " and "  [CORRECT]".
                Assert.EndsWith(game.Screen[3 + right].Split(". ", 2)[1].Replace("  [CORRECT]", "."), game.Screen.Last());
                Assert.Contains("Team question #1: Solved!", game.Log.ToString());

                game.RunUntil(18.2f);
                Assert.Contains("Team 1/1  |  Streak 1  |  F7 practice", game.Screen);
                // 12 s left at 18.2 puts the next round at about 30.2, 20 s after the first was
                // solved. With the default 25 s limit, that round expires by 55.3.
                Assert.Contains("Next: 12s", game.Text);
                game.RunUntil(30.2f + 25.1f);
                Assert.Contains("Time expired. No team barrier this round; team streak reset.", game.Screen);
                Assert.Contains("Team question #2: Time expired.", game.Log.ToString());
                game.RunUntil(64f);
                // The timeout counts as an asked round, so the score reads 1/2, the streak is back
                // to 0 and the barrier stays at 20.
                Assert.Contains("Team 1/2  |  Streak 0  |  F7 practice", game.Screen);
                Assert.Equal(20f, living.barrier, 3);
            }
        }

        [Fact]
        public void Job5_ClientShowsHostQuestionSendsAnswerAndFollowsStatus()
        {
            // As a client, nothing opens rounds locally, and the countdown reads "syncing" until a
            // status arrives.
            using (var game = new Game(server: false))
            {
                Assert.Contains("MATHSTORM CO-OP  |  Next: syncing", game.Screen);
                var question = new MathQuestion("Calculus", "Limit", "Prompt?", new[] { "a", "b", "c", "d" }, 2, "Because c.");
                // Frames are queued into Sent in order, indexes 0 to 4, and received one at a time
                // to control what the client sees.
                new TeamStatusMessage(30f, true, 0, 0, 0).Send(NetworkDestination.Clients);
                new TeamQuestionMessage(4, question, 20f).Send(NetworkDestination.Clients);
                new TeamQuestionMessage(4, question, 25f).Send(NetworkDestination.Clients);
                new TeamQuestionMessage(4, question, 10f).Send(NetworkDestination.Clients);
                // This is a result for round 3, arriving while round 4 is shown.
                new TeamResultMessage(3, true, 0, "Old round.", "", 5, 6, 7).Send(NetworkDestination.Clients);
                NetworkingAPI.Receive(game.Sent[0].Frame);
                Assert.Contains("MATHSTORM CO-OP  |  Next: 30s", game.Frame());
                NetworkingAPI.Receive(game.Sent[1].Frame);
                NetworkingAPI.Receive(game.Sent[2].Frame);
                // Round 4 resent with 25 s keeps the 20 s clock, while the later 10 s copy lowers
                // it.
                Assert.Contains("LeftAlt + 1/2/3/4 to answer | Time: 20s", game.Frame());
                NetworkingAPI.Receive(game.Sent[3].Frame);
                NetworkingAPI.Receive(game.Sent[4].Frame);
                Assert.Contains("LeftAlt + 1/2/3/4 to answer | Time: 10s", game.Frame());
                // The result for the old round 3 left round 4 unmarked.
                Assert.DoesNotContain(game.Screen, s => s.Contains("[CORRECT]"));

                game.Sent.Clear();
                game.Answer(1);
                var answer = new NetworkReader(game.Sent.Single(s => s.Destination == NetworkDestination.Server).Frame);
                // The answer frame carries the type name, round 4 and choice 1.
                Assert.Equal(("Mathstorm.TeamAnswerMessage", 4, 1), (answer.ReadString(), answer.ReadInt32(), answer.ReadInt32()));

                new TeamResultMessage(4, true, 2, "Solved!", "Because c.", 1, 1, 1).Send(NetworkDestination.Clients);
                new TeamStatusMessage(-1f, true, 1, 1, 1).Send(NetworkDestination.Clients);
                new TeamStatusMessage(-1f, false, 1, 1, 1).Send(NetworkDestination.Clients);
                // After the Clear, Sent[0] is the answer, so the result and the two statuses are
                // indexes 1 to 3.
                NetworkingAPI.Receive(game.Sent[1].Frame);
                game.Frame();
                // Skip(5) drops the header and choices 1 and 2, leaving choices 3 and 4, the
                // result and the explanation.
                Assert.Equal(new[] { "[button 3, disabled] 3. c  [CORRECT]", "[button 4, disabled] 4. d", "Solved!", "Because c." }, game.Screen.Skip(5).ToArray());
                NetworkingAPI.Receive(game.Sent[2].Frame);
                // A status of -1 with true reads "in progress / waiting", and the 8 s frame also
                // clears the result panel, leaving only the HUD.
                game.Frame(8f);
                Assert.Equal(new[] { "MATHSTORM CO-OP  |  Next: in progress / waiting", "Team 1/1  |  Streak 1  |  F7 practice" }, game.Screen);
                NetworkingAPI.Receive(game.Sent[3].Frame);
                // The same status with false turns the countdown to "off".
                Assert.Contains("MATHSTORM CO-OP  |  Next: off", game.Frame());
            }
        }

        [Fact]
        public void Job6_PracticeEndsLocallyAndATeamRoundReplacesIt()
        {
            using (var game = new Game(server: false))
            {
                // Each pass opens practice with F7 and ends it one way: a right answer, a wrong
                // one, or a 25 s frame that reaches the default limit.
                foreach (string expected in new[] { "Correct! Practice only: no reward.", "Not quite. Practice only: no penalty.", "Practice timed out." })
                {
                    Assert.Contains("LOCAL PRACTICE", game.Press(KeyCode.F7)[1]);
                    // The practice question exists only in displayedQuestion, since no host state
                    // holds it.
                    int right = game.Field<MathQuestion>("displayedQuestion").CorrectIndex;
                    if (expected.StartsWith("Correct")) game.Answer(right);
                    else if (expected.StartsWith("Not")) game.Answer((right + 1) % 4);
                    else game.Frame(25f);
                    Assert.Contains(expected, game.Screen);
                    Assert.EndsWith("[CORRECT]", game.Screen[3 + right]);
                    // 8 s lets the practice result close before the next pass.
                    game.Frame(8f);
                }
                // Practice leaves the team score untouched.
                Assert.Contains("Team 0/0  |  Streak 0  |  F7 practice", game.Screen);

                game.Press(KeyCode.F7);
                // A team question for round 1 that arrives while practice is open takes its place.
                new TeamQuestionMessage(1, QuestionFactory.CreateCalculus(), 20f).Send(NetworkDestination.Clients);
                NetworkingAPI.Receive(game.Sent.Last().Frame);
                Assert.EndsWith("CO-OP TEAM CHALLENGE", game.Frame()[1]);
            }
        }

        [Fact]
        public void Job7_HudShowsCountdownAndTeamScoreUnlessHidden()
        {
            using (var game = new Game())
            {
                // This is the default first delay of 45 s with an empty score.
                Assert.Equal(new[] { "MATHSTORM CO-OP  |  Next: 45s", "Team 0/0  |  Streak 0  |  F7 practice" }, game.Screen);
            }
            using (var game = new Game(config: "[Local Display]\nShowExamHud = false\n"))
            {
                // With ShowExamHud off, nothing is drawn at all.
                Assert.Empty(game.Screen);
            }
        }

        [Fact]
        public void Job8_QuestionsAreWellFormedAndComputedForReal()
        {
            // 400 draws alternate subjects, which is enough to reach every form many times.
            for (int i = 0; i < 400; i++)
            {
                MathQuestion q = i % 2 == 0 ? QuestionFactory.CreateCalculus() : QuestionFactory.CreateLinearAlgebra();
                Assert.Equal(i % 2 == 0 ? "Calculus" : "Linear Algebra", q.Subject);
                Assert.Equal(4, q.Choices.Distinct().Count());
                Assert.InRange(q.CorrectIndex, 0, 3);
                // The marked choice must match an independent computation, and the explanation
                // must end with it.
                Assert.Equal(Solve(q), q.Choices[q.CorrectIndex]);
                Assert.EndsWith(q.Choices[q.CorrectIndex] + ".", q.Explanation);
            }
        }

        /// <summary>Works a question out again from the numbers in its prompt.</summary>
        private static string Solve(MathQuestion q)
        {
            // This takes every signed integer in reading order. A minus belongs to a number only
            // when it touches the digit, so "x^2 - 9" yields 2 and 9. For "f(x) = 2x^3 + 3x^2 + 4x
            // + 5. What is f'(-1)?" the numbers are 2, 3, 3, 2, 4, 5, -1, so n[0], n[2], n[4] and
            // n[6] are a, b, c and k.
            int[] n = System.Text.RegularExpressions.Regex.Matches(q.Prompt, @"-?\d+").Select(m => int.Parse(m.Value)).ToArray();
            switch (q.Category)
            {
                case "Derivative at a point": return (3 * n[0] * n[6] * n[6] + 2 * n[2] * n[6] + n[4]).ToString();
                // The prompt shows 3a, an exponent 2, 2b and c, then 0 and n, so n[0]/3 and n[2]/2
                // are exact and n[5] is the upper limit.
                case "Definite integral": return (n[0] / 3 * n[5] * n[5] * n[5] + n[2] / 2 * n[5] * n[5] + n[3] * n[5]).ToString();
                // The numbers are 2, a^2, a and a, so n[3] is a.
                case "Limit": return (2 * n[3]).ToString();
                case "2x2 determinant": return (n[0] * n[3] - n[1] * n[2]).ToString();
                case "Dot product": return (n[0] * n[3] + n[1] * n[4] + n[2] * n[5]).ToString();
                case "Matrix-vector product": return "(" + (n[0] * n[4] + n[1] * n[5]) + ", " + (n[2] * n[4] + n[3] * n[5]) + ")";
                // The lower-left 0 is n[2], so the diagonal entries are n[0] and n[3].
                case "Eigenvalues": return Math.Min(n[0], n[3]) + " and " + Math.Max(n[0], n[3]);
                default: throw new InvalidOperationException(q.Category);
            }
        }

        [Fact]
        public void Job9_LeavingOrStartingARunClearsItAndDestroyClearsThePlugin()
        {
            // There is no using block: Dispose is called by hand so its effects can be checked.
            var game = new Game(config: "[Host Rules]\nFirstExamDelaySeconds = 10\n");
            game.RunUntil(10.1f);
            game.Answer(game.Correct);
            Run.instance = null;
            // Without a run, nothing is drawn.
            Assert.Empty(game.Frame());
            Run.instance = new Run();
            game.Frame();
            // A new run resets the countdown to the first delay and clears the score and streak.
            Assert.Equal(new[] { "MATHSTORM CO-OP  |  Next: 10s", "Team 0/0  |  Streak 0  |  F7 practice" }, game.Screen);
            game.RunUntil(25.2f);
            Run.instance = new Run();
            // Replacing the run midway resets the countdown again.
            Assert.Equal("MATHSTORM CO-OP  |  Next: 10s", game.Frame()[0]);

            var texture = game.Field<UnityEngine.Object>("darkBackground");
            // This compares with ==, which for UnityEngine.Object reports a destroyed object as
            // null.
            Assert.False(texture == null);
            game.Dispose();
            // Dispose runs OnDestroy, which clears the static instance and destroys the texture.
            Assert.Null(MathstormPlugin.Instance);
            Assert.True(texture == null);
        }
    }
}
