// Stand-in for the game's characters and players, what the player is shown, and the game's own start:
// the local player is spawned once the session is up (not on a dedicated server).
using System.Collections.Generic;
using UnityEngine;

public partial class Character
{
    public string m_name = "";
    protected ZNetView m_nview;

    protected virtual void Awake() => m_nview = GetComponent<ZNetView>();

    /// <summary>What the player is shown on screen, printed by the stand-in.</summary>
    public virtual void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null, bool priority = false)
    {
        if (this == Player.m_localPlayer) MessageHud.Show(Localization.instance.Localize(msg));
    }
}

public partial class Player
{
    public static Player m_localPlayer;
    private static readonly List<Player> s_players = new List<Player>();
    private static readonly int NameKey = "playerName".GetStableHashCode(), IdKey = "playerID".GetStableHashCode();

    protected override void Awake()
    {
        base.Awake();
        s_players.Add(this);
    }

    private void OnDestroy()
    {
        s_players.Remove(this);
        if (m_localPlayer == this) m_localPlayer = null;
    }

    public static List<Player> GetAllPlayers() => s_players;

    public string GetPlayerName() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetString(NameKey, "") : "";
    public long GetPlayerID() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetLong(IdKey) : 0L;

    /// <summary>Names the player; the id stays the same for the same name, as a character's profile does.</summary>
    internal void SetNameAndId(string name)
    {
        m_nview.GetZDO().Set(NameKey, name);
        m_nview.GetZDO().Set(IdKey, (long)(uint)("player:" + name).GetStableHashCode());
        m_nview.GetZDO().Persistent = false;
    }
}

public partial class MessageHud
{
    public static MessageHud instance;

    private void Awake() => instance = this;

    internal static void Show(string text) => Terminal.Print("[screen] " + text);

    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null, bool priority = false) => Show(Localization.instance.Localize(text));
}

public partial class Game
{
    public static Game instance;
    /// <summary>The character name the host starts with, and where it spawns.</summary>
    public static string StandInPlayerName = "Player";
    public static Vector3 StandInSpawn = Vector3.zero;

    private void Awake()
    {
        instance = this;
        ZRoutedRpc.instance?.Register<int, string>("ShowMessage", (sender, type, text) =>
        {
            if (Player.m_localPlayer != null) MessageHud.Show(Localization.instance.Localize(text));
        });
    }

    private void Update()
    {
        var net = ZNet.instance;
        if (Player.m_localPlayer != null || net == null || net.IsDedicated() || (!net.IsServer() && net.GetServerPeer() == null)) return;
        var player = Object.Instantiate(ZNetScene.instance.GetPrefab("Player"), StandInSpawn, Quaternion.identity).GetComponent<Player>();
        player.SetNameAndId(StandInPlayerName);
        Player.m_localPlayer = player;
        Debug.Log($"Spawned {StandInPlayerName} ({player.GetPlayerID()}) at {StandInSpawn}");
    }
}
