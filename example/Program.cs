// The start: does the mod loader's and the game's part, so the plug-in runs as it does in the
// game. Reads commands from standard input, one a line:
//   hit <HitType> <damage>   the local player takes a hit through Character.ApplyDamage
//   heal <amount>            raises health, at most to the maximum
//   frames <n>               runs n engine frames of 1/60 s and prints what the plug-in did
using System;
using System.Globalization;
using System.Linq;
using JaldeRen;
using UnityEngine;
using UnityEngine.Audio;

CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;

// As the loader: the manager object that holds the plug-in.
var manager = new GameObject("BepInEx_Manager");
manager.AddComponent<Plugin>();

// As the game: the camera, the audio manager and the local player at full health.
var cameraObject = new GameObject("Main Camera");
cameraObject.AddComponent<Camera>();
cameraObject.AddComponent<GameCamera>();
new GameObject("_AudioMan").AddComponent<AudioMan>().m_guiMixer = new AudioMixerGroup();
Player player = new GameObject("Player").AddComponent<Player>();
player.m_maxHealth = player.m_health = 100f;
Player.m_localPlayer = player;

string line;
while ((line = Console.ReadLine()) != null)
{
    string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    switch (words.FirstOrDefault())
    {
        case null:
            break;
        case "hit" when words.Length == 3:
            if (!Enum.TryParse(words[1], out HitData.HitType type) || !Enum.IsDefined(type)) Console.WriteLine("Unknown hit type: " + words[1]);
            else if (!float.TryParse(words[2], out float damage)) Console.WriteLine("Not a number: " + words[2]);
            else player.ApplyDamage(new HitData { m_hitType = type, m_damage = damage }, true);
            break;
        case "heal" when words.Length == 2:
            if (!float.TryParse(words[1], out float amount)) Console.WriteLine("Not a number: " + words[1]);
            else player.m_health = Mathf.Min(player.m_maxHealth, player.m_health + amount);
            break;
        case "frames" when words.Length == 2:
            if (!int.TryParse(words[1], out int frames)) Console.WriteLine("Not a number: " + words[1]);
            else Report(frames);
            break;
        default:
            Console.WriteLine("Unknown command: " + line + " (hit <HitType> <damage>, heal <amount>, frames <n>)");
            break;
    }
}

// As the loader at the game's exit: the plug-in unpatches and the heartbeat stops.
UnityEngine.Object.Destroy(manager);

void Report(int frames)
{
    for (int i = 0; i < frames; i++) Engine.RunFrame(1f / 60f);
    string vignette = GL.Vertices.Count == 0
        ? "nothing drawn"
        : $"max alpha {GL.Vertices.Max(v => v.Color.a):F3}, centre alpha {GL.Vertices.Where(v => v.X == 0.5f && v.Y == 0.5f).Max(v => v.Color.a):F3}";
    AudioSource heartbeat = manager.GetComponent<AudioSource>();
    Console.WriteLine($"health {100f * player.GetHealth() / player.GetMaxHealth():F0}% | vignette: {vignette} | heartbeat: "
        + (heartbeat.isPlaying ? $"playing, volume {heartbeat.volume:F2}, pitch {heartbeat.pitch:F2}" : "silent"));
}
