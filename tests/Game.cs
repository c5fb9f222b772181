/*
 * Hosts the plugin for one test. It writes the config text, sets host or client mode, and empties
 * the player list and the clock. It records every outgoing network frame in Sent and routes
 * console output to Log. Then it builds the plugin, runs Awake, starts a Run and draws a first
 * frame. Each Frame moves the clock, holds the given keys through one Update, then runs OnGUI with
 * an optional click and keeps the drawn lines in Screen. Clock, players and console are static, so
 * tests run one at a time and each Game must be disposed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using R2API.Networking;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Mathstorm.Tests
{
    /// <summary>Drives the plugin as BepInEx, Unity and the game do: config file, Awake, then frames on a moved clock.</summary>
    internal sealed class Game : IDisposable
    {
        public const string ConfigPath = "BepInEx/config/" + MathstormPlugin.PluginGuid + ".cfg";
        public readonly MathstormPlugin Plugin;
        public readonly List<(NetworkDestination Destination, byte[] Frame)> Sent = new List<(NetworkDestination, byte[])>();
        public readonly StringWriter Log = new StringWriter();
        public string[] Screen = new string[0];
        private readonly TextWriter console = Console.Out;

        public Game(bool server = true, string config = "")
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath));
            // The file is written before the plugin is built because its ConfigFile reads the file
            // in its constructor; an empty text leaves every setting at its default.
            File.WriteAllText(ConfigPath, config);
            NetworkServer.active = server;
            NetworkUser.instancesList.Clear();
            Time.unscaledTime = 0f;
            // Frames are recorded rather than delivered, and tests feed chosen ones back through
            // NetworkingAPI.Receive.
            NetworkingAPI.deliver = (destination, frame) => Sent.Add((destination, frame));
            Console.SetOut(Log);
            Plugin = new MathstormPlugin();
            Plugin.SendMessage("Awake");
            Run.instance = new Run();
            Frame();
        }

        public string Text => string.Join("\n", Screen);

        /// <summary>The open round's right answer, which only the host's state holds.</summary>
        public int Correct => Field<MathQuestion>("serverQuestion").CorrectIndex;

        /// <summary>A private field of the plugin, for what the screen does not show.</summary>
        public T Field<T>(string name) => (T)typeof(MathstormPlugin).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(Plugin);

        public HealthComponent AddPlayer(bool alive = true, TeamIndex team = TeamIndex.Player)
        {
            var health = new HealthComponent { alive = alive, fullCombinedHealth = 100f };
            NetworkUser.instancesList.Add(new NetworkUser { body = new CharacterBody { healthComponent = health, teamComponent = new TeamComponent { teamIndex = team } } });
            return health;
        }

        /// <summary>
        /// Keys are cleared before OnGUI, so only Update sees a press. click is the 1-based number
        /// drawn as "[button N", and 0 clicks nothing.
        /// </summary>
        public string[] Frame(float seconds = 0.05f, int click = 0, params KeyCode[] keys)
        {
            Time.unscaledTime += seconds;
            Input.pressed.UnionWith(keys);
            Plugin.SendMessage("Update");
            Input.pressed.Clear();
            GUI.BeginFrame();
            GUI.clickedButton = click;
            Plugin.SendMessage("OnGUI");
            GUI.clickedButton = 0;
            return Screen = GUI.drawn.ToArray();
        }

        public string[] Press(params KeyCode[] keys) => Frame(0.05f, 0, keys);

        /// <summary>
        /// A choice of 0..3 maps to the keys 1..4.
        /// </summary>
        public string[] Answer(int choice) => Press(KeyCode.LeftAlt, KeyCode.Alpha1 + choice);

        /// <summary>
        /// Each step is at most half a second, so timers fire close to their deadline, and the last
        /// step lands exactly on time.
        /// </summary>
        public void RunUntil(float time)
        {
            while (Time.unscaledTime < time) Frame(Math.Min(0.5f, time - Time.unscaledTime));
        }

        public List<string> SentTypes()
        {
            // Each frame starts with its message type name; dropping the namespace gives entries
            // such as "Clients TeamQuestionMessage".
            return Sent.ConvertAll(s => s.Destination + " " + new NetworkReader(s.Frame).ReadString().Replace("Mathstorm.", ""));
        }

        public void Dispose()
        {
            // Console.Out is restored only after OnDestroy, so anything logged during teardown
            // still lands in Log.
            Run.instance = null;
            Plugin.SendMessage("OnDestroy");
            Console.SetOut(console);
        }
    }
}
