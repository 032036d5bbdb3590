// Stand-in för Photon PUN 2: ett rum där den lokala spelaren är master (aktör 1). Andra klienter kör inte här: det som
// skickas till dem sparas och skrivs ut, deras händelser lämnas in av värden.
using System;
using System.Collections.Generic;
using System.Linq;
using ExitGames.Client.Photon;
using Photon.Realtime;
using UnityEngine;
using Object = UnityEngine.Object;

namespace ExitGames.Client.Photon
{
    public sealed class EventData { public byte Code; public object CustomData; public int Sender; }

    public struct SendOptions { public static readonly SendOptions SendReliable; }
}

namespace Photon.Realtime
{
    public sealed class Player(int actorNumber) { public int ActorNumber { get; } = actorNumber; }

    public enum ReceiverGroup { Others }

    public sealed class RaiseEventOptions { public ReceiverGroup Receivers; }

    public sealed class LoadBalancingClient
    {
        public event Action<EventData> EventReceived;

        // En annan klients händelse.
        public void Receive(EventData data) => EventReceived?.Invoke(data);
    }
}

namespace Photon.Pun
{
    public struct PhotonMessageInfo { }
    public sealed class PhotonTransformView : MonoBehaviour { }

    public sealed class PhotonView : MonoBehaviour
    {
        public int ViewID;
        public Player Owner;
        public object[] InstantiationData;
        public List<Component> ObservedComponents = new();

        public bool IsMine => !PhotonNetwork.InRoom || Owner == PhotonNetwork.LocalPlayer;
        public static PhotonView Find(int viewID) => Object.FindObjectsOfType<PhotonView>().FirstOrDefault(v => v.ViewID == viewID);
    }

    public sealed class DefaultPool { public readonly Dictionary<string, GameObject> ResourceCache = new(); }

    public static class PhotonNetwork
    {
        private static int lastViewID;
        public static readonly List<(byte Code, object Content, ReceiverGroup Receivers)> Sent = new();

        public static LoadBalancingClient NetworkingClient { get; } = new();
        public static Player LocalPlayer { get; } = new(1);
        public static bool InRoom { get; set; }
        public static bool IsMasterClient => InRoom;
        public static DefaultPool PrefabPool { get; set; }

        public static int AllocateViewID(Player owner) => owner.ActorNumber * 1000 + ++lastViewID;

        /// <summary>
        /// This records and returns true even outside a room, where PUN refuses the event and
        /// returns false.
        /// </summary>
        public static bool RaiseEvent(byte eventCode, object eventContent, RaiseEventOptions options, SendOptions sendOptions)
        {
            Sent.Add((eventCode, eventContent, options.Receivers));
            Console.WriteLine($"Photon: event {eventCode} ({eventContent}) sent to {options.Receivers}");
            return true;
        }

        // Inaktiv tills ViewID och data är satta, så att Awake ser dem.
        public static GameObject Instantiate(string prefabName, Vector3 position, Quaternion rotation, byte group = 0, object[] data = null)
        {
            // This works outside a room too, where PUN logs an error and returns null; a name
            // missing from ResourceCache throws KeyNotFoundException.
            var prefab = PrefabPool.ResourceCache[prefabName];
            var wasActive = prefab.activeSelf;
            prefab.SetActive(false);
            var instance = Object.Instantiate(prefab, position, rotation);
            prefab.SetActive(wasActive);
            var view = instance.GetComponent<PhotonView>();
            (view.Owner, view.ViewID, view.InstantiationData) = (LocalPlayer, AllocateViewID(LocalPlayer), data);
            instance.SetActive(true);
            return instance;
        }
    }
}
