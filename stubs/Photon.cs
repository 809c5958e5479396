// Plain stand-in for Photon's PhotonView (namespace Photon.Pun), written for this repository from
// what src/ calls; the network library itself cannot be had here. Offline play: the view is this
// client's own unless a caller says otherwise.
using UnityEngine;

namespace Photon.Pun
{
    public class PhotonView : MonoBehaviour
    {
        public bool IsMine { get; set; } = true;
    }
}
