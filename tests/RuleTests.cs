/*
 * Checks host rules through Game: answers for a closed round are ignored, the streak scales
 * barrier, automatic rounds can be turned off, settings have minimums, and a locked subject holds.
 * Each test sets the rule in the config text and reads the outcome off the screen, the sent frames
 * or a player's barrier.
 */
using System.Linq;
using R2API.Networking;
using R2API.Networking.Interfaces;
using RoR2;
using UnityEngine;
using Xunit;

namespace Mathstorm.Tests
{
    /// <summary>The host's rules that the jobs rest on.</summary>
    public class RuleTests
    {
        [Fact]
        public void AnswerForAnOldRoundIsIgnored()
        {
            using (var game = new Game(config: "[Host Rules]\nFirstExamDelaySeconds = 10\nIntervalSeconds = 20\n"))
            {
                game.RunUntil(10.1f);
                game.Answer(game.Correct);
                // By 30.2 round 2 is open, and a late right answer tagged round 1 must leave it
                // running with its full 25 s.
                game.RunUntil(30.2f);
                new TeamAnswerMessage(1, game.Correct).Send(NetworkDestination.Server);
                NetworkingAPI.Receive(game.Sent.Last().Frame);
                Assert.Contains("LeftAlt + 1/2/3/4 to answer | Time: 25s", game.Frame());
            }
        }

        [Fact]
        public void StreakRaisesBarrierUpTo175PercentAndFractionIsClampedToOne()
        {
            // A fraction of 1.5 is clamped to 1, so a solve at multiplier 1.00 gives the full 100
            // health as barrier.
            using (var game = new Game(config: "[Host Rules]\nFirstExamDelaySeconds = 10\nIntervalSeconds = 20\nBaseBarrierFraction = 1.5\n"))
            {
                HealthComponent player = game.AddPlayer();
                // Each solve in a row adds 15%, up to 175%: 1.00, 1.15, and so on to 1.75, after
                // which the multiplier stays at 1.75.
                float[] gains = { 100f, 115f, 130f, 145f, 160f, 175f, 175f };
                foreach (float gain in gains)
                {
                    float before = player.barrier;
                    // 21 s is longer than the 20 s interval, so a new round is open each time.
                    game.RunUntil(Time.unscaledTime + 21f);
                    game.Answer(game.Correct);
                    Assert.Equal(gain, player.barrier - before, 2);
                }
                // 46 s lets one round open and time out unanswered, which resets the streak, so
                // the next solve is back to 100.
                game.RunUntil(Time.unscaledTime + 46f);
                game.RunUntil(Time.unscaledTime + 21f);
                float last = player.barrier;
                game.Answer(game.Correct);
                Assert.Equal(100f, player.barrier - last, 2);
            }
        }

        [Fact]
        public void AutomaticExamsOffOpensNoRoundAndSaysOff()
        {
            using (var game = new Game(config: "[Host Rules]\nAutomaticExams = false\nFirstExamDelaySeconds = 10\n"))
            {
                // Two minutes pass with no round opened and no question sent.
                game.RunUntil(120f);
                Assert.Equal("MATHSTORM CO-OP  |  Next: off", game.Screen[0]);
                Assert.DoesNotContain("Clients TeamQuestionMessage", game.SentTypes());
            }
        }

        [Fact]
        public void DelaysHaveTheirMinimums()
        {
            // Each setting asks for 1 s, and the screen shows the minimums: the first round at 10
            // s, a 5 s limit, and 20 s between a round's end (about 15.1) and the next round
            // (about 35.1).
            using (var game = new Game(config: "[Host Rules]\nFirstExamDelaySeconds = 1\nIntervalSeconds = 1\nTimeLimitSeconds = 1\n"))
            {
                game.RunUntil(10f);
                Assert.Contains("Next: 1s", game.Text);
                game.RunUntil(10.1f);
                Assert.Contains("LeftAlt + 1/2/3/4 to answer | Time: 5s", game.Screen);
                game.RunUntil(15.1f);
                Assert.Contains("Time expired. No team barrier this round; team streak reset.", game.Screen);
                game.RunUntil(23.1f);
                Assert.Contains("MATHSTORM CO-OP  |  Next: 12s", game.Screen);
            }
        }

        [Fact]
        public void LockedSubjectHoldsForRoundsAndPractice()
        {
            // The subject is read into the enum by name, and both practice and the rounds then use
            // Linear Algebra.
            using (var game = new Game(config: "[Host Rules]\nSubject = LinearAlgebra\nFirstExamDelaySeconds = 10\nIntervalSeconds = 20\n"))
            {
                Assert.Equal("MATHSTORM  |  Linear Algebra", game.Press(KeyCode.F7)[0]);
                game.RunUntil(10.1f);
                Assert.Equal("MATHSTORM  |  Linear Algebra", game.Screen[0]);
                game.Answer(game.Correct);
                game.RunUntil(30.2f);
                Assert.Equal("MATHSTORM  |  Linear Algebra", game.Screen[0]);
            }
        }
    }
}
