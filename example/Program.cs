// Plays the host game's and the mod loader's part: builds a scene from the stand-ins in stubs/,
// creates the plug-in as the mod loader would (Awake binds the config, adds the buttons and
// applies the Harmony patches), drives frames while pressing the plug-in's keys and calling the
// host methods its patches hook, and prints what the plug-in did after each step.
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

// The World object carries the host singletons that later code reaches through static instances
// such as EnemyHud.instance and MessageHud.instance, so it is created before anything else. The
// player is registered as Player.m_localPlayer before the plug-in object is created, and every
// later step acts on or reports about that one player. The two tames and the Troll share the same
// scene and are printed by Report in a fixed order. Most actions are followed by Run so per-frame
// code gets time to react before the state is printed. The two wall hits are printed straight
// away, without running frames.
new GameObject("World", typeof(ZNet), typeof(Game), typeof(Hud), typeof(EnemyHud), typeof(MessageHud), typeof(ZoneSystem));
var playerObject = new GameObject("Player", typeof(ZNetView));
var player = playerObject.AddComponent<Player>();
player.m_playerID = 42; player.m_playerName = "Player";
Player.m_localPlayer = player;

new GameObject("Plugin").AddComponent<TameCompanions.TameCompanionsPlugin>();

// Only a tamed creature gets a Tameable, and that Tameable is marked commandable. The untamed
// Troll therefore has just a Character, a ZNetView and a MonsterAI.
Character Creature(string name, Vector3 at, bool tamed)
{
    var go = new GameObject(name, typeof(ZNetView));
    go.transform.position = at;
    var character = go.AddComponent<Character>();
    character.m_name = name;
    character.SetTamed(tamed);
    go.AddComponent<MonsterAI>();
    if (tamed) go.AddComponent<Tameable>().m_commandable = true;
    return character;
}
var tames = new[] { Creature("Wolf", new Vector3(5, 0, 0), true), Creature("Boar", new Vector3(-4, 0, 3), true) };
var enemy = Creature("Troll", new Vector3(0, 0, -28), false);
var wall = new GameObject("Wall", typeof(Piece), typeof(WearNTear)).GetComponent<WearNTear>();
wall.transform.position = new Vector3(8, 0, 0);

void Run(int frames) { for (int i = 0; i < frames; i++) Engine.Frame(); }
string Bar(Character c)
{
    var huds = (System.Collections.IDictionary)typeof(EnemyHud).GetField("m_huds", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(EnemyHud.instance);
    var hud = huds.Contains(c) ? (EnemyHud.HudData)huds[c] : null;
    return hud == null ? "no bar" : "bar " + hud.m_healthFast.GetComponent<Image>().color;
}
void Report(string step)
{
    Console.WriteLine("== " + step);
    foreach (var c in tames.Append(enemy))
        Console.WriteLine($"  {c.m_name}: follows {(c.GetComponent<MonsterAI>().GetFollowTarget()?.name ?? "nobody")}, at {c.transform.position}, health {c.GetHealth()}, dead {c.IsDead()}, {Bar(c)}");
    // Repeated overlay texts are listed once, so the same label drawn on several frames does not
    // fill the line.
    Console.WriteLine($"  message: \"{MessageHud.instance.m_centerText}\", overlay: \"{string.Join(" | ", GUI.Drawn.Select(d => d.Text).Distinct())}\"");
}

Run(20);
Report("scene loaded, plug-in started");

ZInput.PressKey(KeyCode.H);
Run(20);
Report("command-all key H pressed");

// Both buttons are held together for exactly one frame and then released. This matches the default
// GroupModifier LeftTrigger plus GroupButton ButtonSouth.
var pad = Gamepad.current = new Gamepad();
pad.leftTrigger.Press(); pad.buttonSouth.Press();
Run(1);
pad.leftTrigger.Release(); pad.buttonSouth.Release();
Run(10);
Report("gamepad combo LeftTrigger + ButtonSouth pressed");

tames[0].GetComponent<Tameable>().Interact(player, false, false);
Run(10);
// Line breaks in the hover text are replaced by " / " so it fits on the single heading line.
Report("Wolf interacted with (" + tames[0].GetComponent<Tameable>().GetHoverText().Replace("\n", " / ") + ")");

// The same 30 damage is dealt once by a tame and once by the player. The two printed wall healths
// can then be compared, since TamesIgnoreStructures defaults to true.
wall.Damage(new HitData { m_damage = 30f, m_attacker = tames[0] });
Console.WriteLine($"== Wolf hits the wall for 30: wall health {wall.m_health}");
wall.Damage(new HitData { m_damage = 30f, m_attacker = player });
Console.WriteLine($"== Player hits the wall for 30: wall health {wall.m_health}");

// The target lies far beyond the default TeleportDistance of 40 m. The 60 frames that follow let
// the printed positions show where the followers ended up.
player.TeleportTo(new Vector3(500, 0, 500), Quaternion.identity, true);
Run(60);
Report("player teleported to (500, 0, 500)");

// A 1000-point hit is dealt with Immortal and OnlyButcherKnifeKills both on by default. Report's
// dead flag and the hover text read afterwards show how the plug-in handled it.
tames[1].Damage(new HitData { m_damage = 1000f, m_attacker = enemy });
Run(5);
Report("Troll hits the Boar for 1000 (" + tames[1].GetComponent<Tameable>().GetHoverText().Replace("\n", " / ") + ")");
