/*
 * Stand-in for the Photon PUN network layer (Photon.Pun, Photon.Realtime): the connection flags the
 * host sets, and photon views found by their view id. No network is used; a view is "mine" offline
 * or when its owner is the local player.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Photon.Realtime
{
    public class Player
    {
        public string NickName;
        public bool IsLocal;
    }
}

namespace Photon.Pun
{
    public static class PhotonNetwork
    {
        internal static readonly Dictionary<int, PhotonView> Views = new Dictionary<int, PhotonView>();

        public static bool IsMasterClient { get; set; }
        public static bool IsConnected { get; set; }
        public static bool OfflineMode { get; set; }

        public static PhotonView GetPhotonView(int viewID)
        {
            return Views.TryGetValue(viewID, out var view) ? view : null;
        }
    }

    public class PhotonView : MonoBehaviour
    {
        private int viewID;

        /// <summary>Setting the id registers the view for GetPhotonView.</summary>
        public int ViewID
        {
            get { return viewID; }
            set
            {
                PhotonNetwork.Views.Remove(viewID);
                viewID = value;
                PhotonNetwork.Views[value] = this;
            }
        }

        public Realtime.Player Owner { get; set; }

        public bool IsMine => PhotonNetwork.OfflineMode || (Owner != null && Owner.IsLocal);
    }
}
