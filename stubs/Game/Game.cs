// Stand-in for the game's Game, PlayerProfile, ZoneSystem (GlobalKeys), Localization and Tutorial.
using System.Collections.Generic;
using System.Text.RegularExpressions;
using UnityEngine;

public class PlayerProfile
{
    public string m_playerName = "Player";
    public string GetName() => m_playerName;
}

public class Game : MonoBehaviour
{
    public static Game instance;
    private PlayerProfile m_playerProfile = new PlayerProfile();

    private void Awake() => instance = this;
    public PlayerProfile GetPlayerProfile() => m_playerProfile;
}

public enum GlobalKeys { PassiveMobs }

public class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;
    private readonly HashSet<GlobalKeys> m_globalKeys = new HashSet<GlobalKeys>();

    private void Awake() => instance = this;

    public bool GetGlobalKey(GlobalKeys key) => m_globalKeys.Contains(key);
    public void SetGlobalKey(GlobalKeys key) => m_globalKeys.Add(key);

    // The height of what is solid under the point: ground and pieces, not bodies (the flat ground at 0 where nothing is hit).
    public bool GetSolidHeight(Vector3 p, out float height, int heightMargin = 1000)
    {
        height = Physics.Raycast(p + Vector3.up * heightMargin, Vector3.down, out RaycastHit hit, heightMargin + 1000f, LayerMask.GetMask("Default", "terrain", "piece")) ? Mathf.Max(0f, hit.point.y) : 0f;
        return true;
    }
}

// Texts keep their $tokens, but $KEY_<button> becomes the key the button is bound to.
public class Localization
{
    private static Localization m_instance;
    public static Localization instance => m_instance ??= new Localization();

    public string Localize(string text)
        => text == null ? null : Regex.Replace(text, @"\$KEY_(\w+)", m => ZInput.instance.GetBoundKeyString(m.Groups[1].Value));
}

public class Tutorial : MonoBehaviour
{
    public static Tutorial instance;
    public GameObject m_ravenPrefab;

    private void Awake() => instance = this;
}
