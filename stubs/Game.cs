// Stand-in for the game's own classes that the plugins use: the avatar visuals, the avatar, the death
// head (each Start empty, for the plugins' postfixes) and the game manager's multiplayer flag, which the
// host sets.
using Photon.Pun;
using UnityEngine;

public class PlayerAvatarVisuals : MonoBehaviour
{
    public Transform meshParent;
    public bool isMenuAvatar;
    public PlayerAvatar playerAvatar;

    private void Start() { }
}

public class PlayerAvatar : MonoBehaviour
{
    public PhotonView photonView;
}

public class PlayerDeathHead : MonoBehaviour
{
    public Renderer headRenderer;
    public Renderer[] eyeRenderers;

    private void Start() { }
}

public class GameManager : MonoBehaviour
{
    public static bool multiplayer;

    public static bool Multiplayer() => multiplayer;
}
