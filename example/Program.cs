// The host's part on a console: what BepInEx, Unity, the game and UNet do for the plugin.
// Usage: host [port] | join [port] [address]. Commands on standard input, one a line:
// a key or keys joined with + (F7, LeftAlt+Alpha2), click N, screen, players (host), newrun, quit.
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using Mathstorm;
using R2API.Networking;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

bool host = args.Length == 0 || args[0] == "host";
int port = args.Length > 1 ? int.Parse(args[1]) : 7777;
string address = args.Length > 2 ? args[2] : "localhost";

if (host) NetworkServer.Listen(port);
else NetworkClient.Connect(address, port);
Console.WriteLine(host ? "Hosting on loopback port " + port + "." : "Joined " + address + ":" + port + ".");

var plugin = new MathstormPlugin();
plugin.SendMessage("Awake");
Run.instance = new Run();

var commands = new BlockingCollection<string>();
new Thread(() =>
{
    string line;
    while ((line = Console.ReadLine()) != null) commands.Add(line.Trim());
    commands.Add("quit");
}) { IsBackground = true }.Start();

var clock = Stopwatch.StartNew();
string[] lastScreen = new string[0];

void Frame()
{
    Time.unscaledTime = (float)clock.Elapsed.TotalSeconds;
    // The host holds one player for itself and one for each client that has joined.
    while (host && NetworkUser.instancesList.Count < 1 + NetworkServer.connectionCount)
    {
        NetworkUser.instancesList.Add(new NetworkUser { body = new CharacterBody { healthComponent = new HealthComponent { fullCombinedHealth = 100f }, teamComponent = new TeamComponent { teamIndex = TeamIndex.Player } } });
    }
    NetworkingAPI.ReceivePending();
    plugin.SendMessage("Update");
    Input.pressed.Clear();
    GUI.BeginFrame();
    plugin.SendMessage("OnGUI");
    GUI.clickedButton = 0;
    lastScreen = GUI.drawn.ToArray();
}

while (true)
{
    if (commands.TryTake(out string command, 50))
    {
        string[] words = command.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0) continue;
        if (command == "quit") break;
        else if (command == "screen") Console.WriteLine(lastScreen.Length == 0 ? "(nothing drawn)" : string.Join(Environment.NewLine, lastScreen));
        else if (command == "newrun") Run.instance = new Run();
        else if (command == "players")
        {
            for (int i = 0; i < NetworkUser.instancesList.Count; i++)
            {
                HealthComponent health = NetworkUser.instancesList[i].body.healthComponent;
                Console.WriteLine("Player " + (i + 1) + ": full combined health " + health.fullCombinedHealth + ", barrier " + health.barrier.ToString("0.##"));
            }
        }
        else if (words[0] == "click" && words.Length == 2 && int.TryParse(words[1], out int button)) GUI.clickedButton = button;
        else if (words[0].Split('+') is var keys && keys.All(k => Enum.IsDefined(typeof(KeyCode), k))) Input.pressed.UnionWith(keys.Select(Enum.Parse<KeyCode>));
        else Console.WriteLine("Unknown command: " + command);
    }
    Frame();
}

Run.instance = null;
Frame();
plugin.SendMessage("OnDestroy");
