// Stand-in for the host game's session, HUD, text and input classes (Game, Hud, EnemyHud,
// InventoryGui, MessageHud, Chat, Localization, ZInput, ZoneSystem): only the members the plug-in
// calls, in plain working form. Game.Start, EnemyHud.TestShow and EnemyHud.UpdateHuds are real,
// non-inlined methods for the plug-in's patches.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.UI;

/// <summary>The running game session; the engine calls Start on its first frame.</summary>
public class Game : MonoBehaviour
{
    public static Game instance;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Start() { instance = this; }
}

/// <summary>The player's HUD; hiding its root hides everything on it.</summary>
public class Hud : MonoBehaviour
{
    public static Hud instance;
    GameObject m_rootObject;

    void Awake()
    {
        instance = this;
        m_rootObject = new GameObject("HudRoot");
        m_rootObject.transform.parent = transform;
    }
}

/// <summary>Health bars over the characters near the local player.</summary>
public class EnemyHud : MonoBehaviour
{
    public class HudData
    {
        public Character m_character;
        public GameObject m_gui;
        public Text m_name;
        public RectTransform m_healthFast;
    }

    public static EnemyHud instance;
    public float m_maxShowDistance = 30f;
    readonly Dictionary<Character, HudData> m_huds = new Dictionary<Character, HudData>();

    void Awake() { instance = this; }

    void LateUpdate()
    {
        if (Player.m_localPlayer != null) UpdateHuds(Player.m_localPlayer, Time.deltaTime);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    bool TestShow(Character c, bool isVisible)
    {
        return isVisible && !c.IsDead() && Vector3.Distance(c.transform.position, Player.m_localPlayer.transform.position) <= m_maxShowDistance;
    }

    /// <summary>Adds a bar for each character that may show, drops the others and sets each bar's length to its health.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateHuds(Player player, float dt)
    {
        foreach (Character c in Character.GetAllCharacters().ToList())
        {
            if (c == player) continue;
            bool show = TestShow(c, true);
            if (show && !m_huds.ContainsKey(c)) m_huds[c] = CreateHud(c);
            else if (!show && m_huds.TryGetValue(c, out HudData gone)) { Object.Destroy(gone.m_gui); m_huds.Remove(c); }
        }
        foreach (Character gone in m_huds.Keys.Where(c => c == null).ToList()) { Object.Destroy(m_huds[gone].m_gui); m_huds.Remove(gone); }
        foreach (HudData hud in m_huds.Values)
        {
            hud.m_name.text = hud.m_character.GetHoverName();
            hud.m_healthFast.size.x = 100f * hud.m_character.GetHealth() / hud.m_character.GetMaxHealth();
        }
    }

    HudData CreateHud(Character c)
    {
        var hud = new HudData { m_character = c, m_gui = new GameObject("EnemyHud", typeof(RectTransform)) };
        hud.m_gui.transform.parent = transform;
        hud.m_name = new GameObject("Name", typeof(RectTransform), typeof(Text)).GetComponent<Text>();
        hud.m_name.transform.parent = hud.m_gui.transform;
        hud.m_healthFast = (RectTransform)new GameObject("HealthFast", typeof(RectTransform), typeof(Image)).transform;
        hud.m_healthFast.parent = hud.m_gui.transform;
        hud.m_healthFast.localPosition = new Vector3(0f, -20f, 0f);
        return hud;
    }
}

/// <summary>The inventory window.</summary>
public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;
    public bool m_open;

    void Awake() { instance = this; }

    public static bool IsVisible() { return instance != null && instance.m_open; }
}

/// <summary>Messages shown to the local player.</summary>
public class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center = 2 }

    public static MessageHud instance;
    /// <summary>What is shown in the middle of the screen.</summary>
    public string m_centerText = "";
    public readonly List<string> m_topLeftMessages = new List<string>();

    void Awake() { instance = this; }

    public void ShowMessage(MessageType type, string text)
    {
        if (type == MessageType.Center) m_centerText = text;
        else m_topLeftMessages.Add(text);
    }
}

/// <summary>Chat, with texts that float over the one who says them.</summary>
public class Chat : MonoBehaviour
{
    public static Chat instance;
    public readonly Dictionary<GameObject, string> m_npcTexts = new Dictionary<GameObject, string>();

    void Awake() { instance = this; }

    void SetNpcText(GameObject talker, Vector3 offset, float cullDistance, float ttl, string topic, string text, bool large)
    {
        m_npcTexts[talker] = text;
    }
}

/// <summary>Puts the words of the chosen language in for $-keys.</summary>
public class Localization
{
    public static Localization instance { get; } = new Localization();
    public string m_language = "English";
    public readonly Dictionary<string, string> m_translations = new Dictionary<string, string>
    {
        ["hud_tame"] = "Tame", ["hud_tamefollow"] = "Follow", ["hud_tamestay"] = "Stay", ["KEY_Use"] = "E"
    };

    public string GetSelectedLanguage() { return m_language; }

    /// <summary>A key without a word stays as it is.</summary>
    public string Localize(string text)
    {
        return Regex.Replace(text, @"\$(\w+)", m => m_translations.TryGetValue(m.Groups[1].Value, out string w) ? w : m.Value);
    }
}

/// <summary>Keyboard input by button name, for the buttons registered with the mod loader's helper library.</summary>
public static class ZInput
{
    static readonly Dictionary<KeyCode, int> s_downFrame = new Dictionary<KeyCode, int>();

    /// <summary>Presses a key; it counts as pressed down in the next frame.</summary>
    public static void PressKey(KeyCode key) { s_downFrame[key] = Time.frameCount + 1; }

    public static bool GetButtonDown(string name)
    {
        return Jotunn.Managers.InputManager.Instance.Buttons.TryGetValue(name, out var button)
            && s_downFrame.TryGetValue(button.Key, out int frame) && frame == Time.frameCount;
    }

    public static bool IsGamepadActive() { return UnityEngine.InputSystem.Gamepad.current != null; }
}

/// <summary>The terrain: flat ground at height 0.</summary>
public class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;

    void Awake() { instance = this; }

    public float GetGroundHeight(Vector3 p) { return 0f; }
}
