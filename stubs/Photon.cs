// Stand-in for Photon PUN's network view: only whether the local client owns the object.
using UnityEngine;

namespace Photon.Pun
{
    public class PhotonView : MonoBehaviour
    {
        public bool IsMine { get; set; }
    }
}
