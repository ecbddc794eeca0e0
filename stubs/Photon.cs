// Stand-in for Photon PUN, the lobby's network: the room state, which the host sets, its
// players and the network views on the game's objects.
using System.Linq;
using UnityEngine;

namespace Photon.Realtime
{
    public class Player
    {
        public Player(int actorNumber, string nickName)
        {
            ActorNumber = actorNumber; NickName = nickName;
        }

        public int ActorNumber { get; }
        public string NickName { get; set; }
    }

    public class Room
    {
        public Room(string name) { Name = name; }

        public string Name { get; }
    }
}

namespace Photon.Pun
{
    public static class PhotonNetwork
    {
        public static bool OfflineMode { get; set; }
        /// <summary>
        /// These are settable here, and the host sets them; in PUN they are read-only and follow
        /// the connection.
        /// </summary>
        public static bool InRoom { get; set; }
        public static bool IsMasterClient { get; set; }
        public static Realtime.Player? LocalPlayer { get; set; }
        public static Realtime.Player? MasterClient { get; set; }
        public static Realtime.Player[] PlayerList { get; set; } = new Realtime.Player[0];
        public static Realtime.Room? CurrentRoom { get; set; }

        public static PhotonView? GetPhotonView(int viewID)
        {
            return Resources.FindObjectsOfTypeAll<PhotonView>().FirstOrDefault(v => v.ViewID == viewID);
        }
    }

    public class PhotonView : MonoBehaviour
    {
        public int ViewID;
        public bool IsMine;
        public Realtime.Player? Owner;
    }
}
