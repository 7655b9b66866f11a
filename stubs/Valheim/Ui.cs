// Stand-in for the game (Valheim): HUD messages, localization, the map, the camera, input (ZInput) and chat.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using static System.Runtime.CompilerServices.MethodImplOptions;
using System.Text.RegularExpressions;
using UnityEngine;
using Splatform;

// Keeps every message shown and tells the host through MessageShown.
public class MessageHud : MonoBehaviour
{
    public enum MessageType
    {
        TopLeft = 1,
        Center = 2,
    }

    public static MessageHud instance;
    public static event Action<MessageType, string> MessageShown;

    // "TopLeft: text", oldest first (the last 100).
    public readonly List<string> m_messages = new List<string>();

    private void Awake()
    {
        instance = this;
    }

    /// <summary>
    /// The icon is ignored in this stub, and the message is only recorded and announced through
    /// MessageShown; the game shows TopLeft messages on its HUD with the icon beside the text.
    /// </summary>
    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null)
    {
        string shown = (Localization.instance != null ? Localization.instance.Localize(text) : text) + (amount > 0 ? " x" + amount : "");
        m_messages.Add(type + ": " + shown);
        if (m_messages.Count > 100)
        {
            m_messages.RemoveAt(0);
        }
        MessageShown?.Invoke(type, shown);
    }
}

// English texts of the $tokens.
public class Localization
{
    public static Localization instance;
    private static readonly Regex s_token = new Regex(@"\$[A-Za-z0-9_]+");
    private readonly Dictionary<string, string> m_translations = new Dictionary<string, string>(StringComparer.Ordinal);

    /// <summary>
    /// Always gives English in this stub, while the game gives the language picked in its settings.
    /// </summary>
    public string GetSelectedLanguage() => "English";

    public void AddWord(string key, string text) => m_translations[key.TrimStart('$')] = text;

    // Each known $token becomes its text; unknown ones stay as they are.
    public string Localize(string text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return text ?? "";
        }
        return s_token.Replace(text, m => m_translations.TryGetValue(m.Value.Substring(1), out string t) ? t : m.Value);
    }
}

// Explored cells around the player, and the small / large map.
public class Minimap : MonoBehaviour
{
    public enum MapMode
    {
        None,
        Small,
        Large,
    }

    public static Minimap instance;

    public MapMode m_mode = MapMode.Small;
    public int m_textureSize = 256;
    public float m_pixelSize = 84f;
    public float m_exploreRadius = 100f;
    public float m_largeZoom = 8f;
    private bool[] m_explored;
    private Vector3 m_largeCenter;

    private void Awake()
    {
        instance = this;
        m_explored = new bool[m_textureSize * m_textureSize];
    }

    private void Update()
    {
        if (Game.m_noMap)
        {
            m_mode = MapMode.None;
            return;
        }
        if (m_mode == MapMode.None)
        {
            SetMapMode(MapMode.Small);
        }
        Player p = Player.m_localPlayer;
        if (p == null)
        {
            return;
        }
        Explore(p.transform.position, m_exploreRadius);
        if (ZInput.GetButtonDown("Map"))
        {
            SetMapMode(m_mode == MapMode.Large ? MapMode.Small : MapMode.Large);
        }
        else if (m_mode == MapMode.Large && ZInput.GetKeyDown(KeyCode.Escape))
        {
            SetMapMode(MapMode.Small);
        }
    }

    // The large map opens centred on the player.
    public void SetMapMode(MapMode mode)
    {
        m_mode = Game.m_noMap ? MapMode.None : mode;
        if (m_mode == MapMode.Large && Player.m_localPlayer != null)
        {
            m_largeCenter = Player.m_localPlayer.transform.position;
        }
    }

    private int Cell(float world) => Mathf.FloorToInt(world / m_pixelSize) + m_textureSize / 2;

    public void Explore(Vector3 p, float radius)
    {
        int r = Mathf.CeilToInt(radius / m_pixelSize);
        int cx = Cell(p.x), cy = Cell(p.z);
        for (int y = cy - r; y <= cy + r; y++)
        {
            for (int x = cx - r; x <= cx + r; x++)
            {
                if (x >= 0 && y >= 0 && x < m_textureSize && y < m_textureSize && (x - cx) * (x - cx) + (y - cy) * (y - cy) <= r * r)
                {
                    m_explored[y * m_textureSize + x] = true;
                }
            }
        }
    }

    public void ExploreAll()
    {
        for (int i = 0; i < m_explored.Length; i++)
        {
            m_explored[i] = true;
        }
    }

    public void Reset() => Array.Clear(m_explored, 0, m_explored.Length);
    public float GetExploredFraction() => Array.FindAll(m_explored, e => e).Length / (float)m_explored.Length;

    // The world point under a screen point of the large map.
    private Vector3 ScreenToWorldPoint(Vector3 mousePos)
    {
        float x = m_largeCenter.x + (mousePos.x - Screen.width / 2f) * m_largeZoom;
        float z = m_largeCenter.z + (mousePos.y - Screen.height / 2f) * m_largeZoom;
        return new Vector3(x, 0f, z);
    }
}

// Follows the local player unless free (detached); captures the mouse while playing.
public class GameCamera : MonoBehaviour
{
    public static GameCamera instance;
    private bool m_freeFly;

    private void Awake()
    {
        instance = this;
    }

    public static bool InFreeFly() => instance != null && instance.m_freeFly;

    public void ToggleFreeFly()
    {
        m_freeFly = !m_freeFly;
        Player p = Player.m_localPlayer;
        if (p != null)
        {
            p.Message(MessageHud.MessageType.TopLeft, "Free fly: " + m_freeFly);
        }
    }

    private void Update()
    {
        ZInput.Sample();
        UpdateMouseCapture();
        Player p = Player.m_localPlayer;
        if (!m_freeFly && p != null)
        {
            // The camera sits 2 units up and 4 units behind, turned with the player, with no zoom
            // or obstacle check, unlike the game's camera.
            transform.position = p.transform.position + p.transform.rotation * new Vector3(0f, 2f, -4f);
        }
    }

    [MethodImpl(NoInlining)]
    private void UpdateMouseCapture()
    {
        bool capture = Player.m_localPlayer != null && (Minimap.instance == null || Minimap.instance.m_mode != Minimap.MapMode.Large);
        Cursor.lockState = capture ? CursorLockMode.Locked : CursorLockMode.None;
        Cursor.visible = !capture;
    }
}

// The game's input queries: named buttons, keys, mouse, and a gamepad emulated on the arrow keys and keypad.
public static class ZInput
{
    /// <summary>
    /// These are fixed bindings with no rebinding, unlike the game's ZInput, where the player can
    /// change the key for each button.
    /// </summary>
    private static readonly Dictionary<string, KeyCode> s_buttons = new Dictionary<string, KeyCode>(StringComparer.Ordinal)
    {
        { "Forward", KeyCode.W },
        { "Backward", KeyCode.S },
        { "Left", KeyCode.A },
        { "Right", KeyCode.D },
        { "Jump", KeyCode.Space },
        { "Crouch", KeyCode.LeftControl },
        { "Run", KeyCode.LeftShift },
        { "Attack", KeyCode.Mouse0 },
        { "Block", KeyCode.Mouse1 },
        { "Use", KeyCode.E },
        { "Map", KeyCode.M },
        { "Inventory", KeyCode.Tab },
        { "Chat", KeyCode.Return },
    };

    private static int s_frame = -1;
    private static Vector3 s_prevMouse;
    private static Vector3 s_mouse;

    internal static void Reset()
    {
        s_frame = -1;
        s_prevMouse = s_mouse = Input.mousePosition;
    }

    // Once a frame: the mouse position this frame and last frame.
    internal static void Sample()
    {
        if (s_frame != Time.frameCount)
        {
            s_frame = Time.frameCount;
            s_prevMouse = s_mouse;
            s_mouse = Input.mousePosition;
        }
    }

    private static KeyCode Button(string name) => name != null && s_buttons.TryGetValue(name, out KeyCode k) ? k : KeyCode.None;

    private static float Axis(KeyCode negative, KeyCode positive) => (Input.GetKey(positive) ? 1f : 0f) - (Input.GetKey(negative) ? 1f : 0f);

    [MethodImpl(NoInlining)]
    public static bool GetButton(string name) => Input.GetKey(Button(name));

    [MethodImpl(NoInlining)]
    public static bool GetButtonDown(string name) => Input.GetKeyDown(Button(name));

    [MethodImpl(NoInlining)]
    public static bool GetButtonUp(string name) => Input.GetKeyUp(Button(name));

    [MethodImpl(NoInlining)]
    public static bool GetMouseButton(int button) => Input.GetMouseButton(button);

    [MethodImpl(NoInlining)]
    public static bool GetMouseButtonDown(int button) => Input.GetMouseButtonDown(button);

    [MethodImpl(NoInlining)]
    public static bool GetMouseButtonUp(int button) => Input.GetMouseButtonUp(button);

    [MethodImpl(NoInlining)]
    public static bool GetKey(KeyCode key) => Input.GetKey(key);

    [MethodImpl(NoInlining)]
    public static bool GetKeyDown(KeyCode key) => Input.GetKeyDown(key);

    [MethodImpl(NoInlining)]
    public static bool GetKeyUp(KeyCode key) => Input.GetKeyUp(key);

    // No scroll wheel in the engine stand-in's input: Page Up / Page Down scroll.
    [MethodImpl(NoInlining)]
    public static float GetMouseScrollWheel() => Axis(KeyCode.PageDown, KeyCode.PageUp);

    [MethodImpl(NoInlining)]
    public static float GetJoyLeftStickX() => Axis(KeyCode.LeftArrow, KeyCode.RightArrow);

    [MethodImpl(NoInlining)]
    public static float GetJoyLeftStickY() => Axis(KeyCode.DownArrow, KeyCode.UpArrow);

    [MethodImpl(NoInlining)]
    public static float GetJoyRightStickX() => Axis(KeyCode.Keypad4, KeyCode.Keypad6);

    [MethodImpl(NoInlining)]
    public static float GetJoyRightStickY() => Axis(KeyCode.Keypad2, KeyCode.Keypad8);

    [MethodImpl(NoInlining)]
    public static float GetJoyLTrigger() => Input.GetKey(KeyCode.Keypad7) ? 1f : 0f;

    [MethodImpl(NoInlining)]
    public static float GetJoyRTrigger() => Input.GetKey(KeyCode.Keypad9) ? 1f : 0f;

    // How far the mouse moved since last frame.
    [MethodImpl(NoInlining)]
    public static Vector2 GetMouseDelta()
    {
        Sample();
        return new Vector2(s_mouse.x - s_prevMouse.x, s_mouse.y - s_prevMouse.y);
    }
}

public class Talker : MonoBehaviour
{
    public enum Type
    {
        Whisper,
        Normal,
        Shout,
        Ping,
    }
}

public class UserInfo
{
    public string Name = "";
    public PlatformUserID UserId;

    public string GetDisplayName() => Name;
}

// The chat log: each line names the speaker as "<color=orange>NAME</color>".
public class Terminal : MonoBehaviour
{
    public int m_maxVisibleBufferLength = 15;
    public string m_chatText = "";
    protected readonly Dictionary<string, string> m_userNames = new Dictionary<string, string>(StringComparer.Ordinal);
    private readonly List<string> m_chatBuffer = new List<string>();

    [MethodImpl(NoInlining)]
    public void AddString(PlatformUserID user, string text, Talker.Type type, bool timestamp = false)
    {
        string name = m_userNames.TryGetValue(user.ToString(), out string known) ? known
            : ZNet.TryGetPlayerByPlatformUserID(user, out ZNet.PlayerInfo info) ? info.m_name : user.ToString();
        string body = type == Talker.Type.Shout ? "<color=yellow>" + text + "</color>" : text;
        string stamp = timestamp ? "[" + DateTime.Now.ToString("HH:mm:ss") + "] " : "";
        m_chatBuffer.Add(stamp + "<color=orange>" + name + "</color>: " + body);
        while (m_chatBuffer.Count > m_maxVisibleBufferLength)
        {
            m_chatBuffer.RemoveAt(0);
        }
        UpdateChat();
    }

    // Rebuilds the visible chat text from the buffer.
    private void UpdateChat()
    {
        m_chatText = string.Join("\n", m_chatBuffer);
    }
}

// Say and shout; a shout also shows a text bubble over the speaker for a few seconds.
public class Chat : Terminal
{
    public class ChatMessage
    {
        public Talker.Type m_type;
        public string m_text = "";
        public Vector3 m_position;
        public UserInfo m_user;
    }

    public class TextField
    {
        public string text { get; set; } = "";
    }

    public class WorldTextInstance
    {
        public UserInfo m_userInfo;
        public Talker.Type m_type;
        public string m_text = "";
        public Vector3 m_position;
        public float m_timer;
        public TextField m_textMeshField = new TextField();
    }

    public static Chat instance;
    public float m_worldTextTTL = 5f;
    public readonly List<WorldTextInstance> m_worldTexts = new List<WorldTextInstance>();

    private void Awake()
    {
        instance = this;
    }

    // Chat as the local player; it reaches every player through the server.
    public void SendText(Talker.Type type, string text)
    {
        Player p = Player.m_localPlayer;
        if (p == null || ZNet.instance == null || string.IsNullOrEmpty(text))
        {
            return;
        }
        var user = new UserInfo { Name = p.GetPlayerName(), UserId = PlatformManager.DistributionPlatform?.LocalUser?.PlatformUserID ?? default };
        ZNet.instance.SendChat(type, text, p.transform.position, user);
    }

    public void OnNewChatMessage(ChatMessage msg)
    {
        m_userNames[msg.m_user.UserId.ToString()] = msg.m_user.Name;
        AddString(msg.m_user.UserId, msg.m_text, msg.m_type);
        if (msg.m_type == Talker.Type.Shout || msg.m_type == Talker.Type.Ping)
        {
            m_worldTexts.RemoveAll(w => w.m_userInfo.UserId == msg.m_user.UserId);
            var wt = new WorldTextInstance { m_userInfo = msg.m_user, m_type = msg.m_type, m_text = msg.m_text, m_position = msg.m_position };
            m_worldTexts.Add(wt);
            UpdateWorldTextField(wt);
        }
    }

    // Sets the bubble's text; runs every frame while the bubble shows.
    [MethodImpl(NoInlining)]
    private void UpdateWorldTextField(WorldTextInstance wt)
    {
        wt.m_textMeshField.text = wt.m_text;
    }

    private void Update()
    {
        foreach (WorldTextInstance wt in m_worldTexts.ToArray())
        {
            wt.m_timer += Time.deltaTime;
            if (wt.m_timer > m_worldTextTTL)
            {
                m_worldTexts.Remove(wt);
            }
            else
            {
                UpdateWorldTextField(wt);
            }
        }
    }
}
