// Builds each test's scene as the host game does and loads the plug-in into it as the mod loader
// does. The stand-ins keep static state, so the tests run one after another.
using System.Linq;
using HarmonyLib;
using TameCompanions;
using UnityEngine;
using UnityEngine.InputSystem;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

static class Scene
{
    public static TameCompanionsPlugin Plugin;

    /// <summary>
    /// Unloads the last scene and takes the last plug-in's patches off, then builds a world with
    /// the local player at the origin and loads a new plug-in (Awake binds a fresh config).
    /// </summary>
    public static Player Fresh()
    {
        new Harmony(TameCompanionsPlugin.Guid).UnpatchAll(TameCompanionsPlugin.Guid);
        Engine.Reset();
        Gamepad.current = null;
        Localization.instance.m_language = "English";
        new GameObject("World", typeof(ZNet), typeof(Game), typeof(Hud), typeof(EnemyHud), typeof(MessageHud),
            typeof(InventoryGui), typeof(Chat), typeof(ZoneSystem));
        var player = new GameObject("Player", typeof(ZNetView), typeof(Collider)).AddComponent<Player>();
        player.m_playerID = 7;
        player.m_playerName = "Player";
        Player.m_localPlayer = player;
        Plugin = new GameObject("Plugin").AddComponent<TameCompanionsPlugin>();
        return player;
    }

    /// <summary>Sets a config entry as a user editing the config file would.</summary>
    public static void Set(string key, object value) { Plugin.Config.Entries.First(e => e.Key == key).BoxedValue = value; }

    /// <summary>A tamed, commandable creature with a collider and position sync, as the host spawns one.</summary>
    public static Character Tame(string name, Vector3 at, bool commandable = true)
    {
        var go = new GameObject(name, typeof(ZNetView), typeof(Collider), typeof(ZSyncTransform));
        go.transform.position = at;
        var character = go.AddComponent<Character>();
        character.m_name = name;
        character.SetTamed(true);
        go.AddComponent<MonsterAI>();
        go.AddComponent<Tameable>().m_commandable = commandable;
        return character;
    }

    /// <summary>A tap on the tame's Interact by the player, as the host's use key gives it.</summary>
    public static void Tap(Character tame, Player player) { tame.GetComponent<Tameable>().Interact(player, false, false); }

    /// <summary>A tame the player told to follow by a tap.</summary>
    public static Character Follower(Player player, Vector3 at)
    {
        var wolf = Tame("Wolf", at);
        Tap(wolf, player);
        return wolf;
    }

    /// <summary>Presses the command-all key once the group command's debounce has passed.</summary>
    public static void CommandAll()
    {
        Run(20);
        ZInput.PressKey(KeyCode.H);
        Engine.Frame();
    }

    public static void Run(int frames) { for (int i = 0; i < frames; i++) Engine.Frame(); }

    public static GameObject FollowTarget(Character c) { return c.GetComponent<MonsterAI>().GetFollowTarget(); }
}
