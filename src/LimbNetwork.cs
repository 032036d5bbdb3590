/*
 * Shares the local player's lost-limb flags with the other players through Photon raise events.
 * Broadcast sends the whole Local value as an int. OnEvent stores the received value for the
 * sender through LimbState.SetRemote. EnsureRegistered must have run after the Photon client
 * exists, otherwise incoming events are never seen.
 */
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;

namespace RepoLimbMod;

internal static class LimbNetwork
{
    /// <summary>
    /// Events carrying any other code are ignored in OnEvent.
    /// </summary>
    private const byte EventCode = 151;
    private static bool registered;

    internal static void EnsureRegistered()
    {
        // The flag stops a second subscription. When the client is still null, the call does
        // nothing and a later call can register.
        if (registered || PhotonNetwork.NetworkingClient == null) return;
        PhotonNetwork.NetworkingClient.EventReceived += OnEvent;
        registered = true;
    }

    internal static void Broadcast()
    {
        // Does nothing in singleplayer or outside a room. ReceiverGroup.Others leaves out the
        // sender, whose own state is already in Local.
        if (!SemiFunc.IsMultiplayer() || !PhotonNetwork.InRoom) return;
        PhotonNetwork.RaiseEvent(EventCode, (int)LimbState.Local,
            new RaiseEventOptions { Receivers = ReceiverGroup.Others },
            SendOptions.SendReliable);
    }

    private static void OnEvent(EventData e)
    {
        // The payload must be a boxed int. Anything else is dropped silently.
        if (e.Code != EventCode || e.CustomData is not int lost) return;
        LimbState.SetRemote(e.Sender, (Limb)lost);
    }
}
