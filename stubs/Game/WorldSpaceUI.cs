// Stand-in for the game's world-space UI (the parent canvas and the player name plates), and for the
// TextMeshPro text a name plate shows (TMPro.TextMeshProUGUI). Only what the mod uses; the game's
// own code is not available here.
using UnityEngine;

/// <summary>The canvas the name plates are laid on.</summary>
public partial class WorldSpaceUIParent : MonoBehaviour
{
    public static WorldSpaceUIParent instance;

    public GameObject playerNamePrefab;

    private void Awake() => instance = this;
}

/// <summary>A player's name plate.</summary>
public partial class WorldSpaceUIPlayerName : MonoBehaviour
{
    public PlayerAvatar playerAvatar;
    public TMPro.TextMeshProUGUI text;
}

namespace TMPro
{
    /// <summary>A line of UI text; nothing is drawn.</summary>
    public partial class TextMeshProUGUI : MonoBehaviour
    {
        public string text = "";
        public Color color = Color.white;
        public float fontSize = 36f;
    }
}
