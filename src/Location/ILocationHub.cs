using System.Threading.Tasks;
using MagicOnion;

namespace DralaZo.Location
{
    /// <summary>
    /// Client -> Server calls of the location hub.
    /// </summary>
    public interface ILocationHub : IStreamingHub<ILocationHub, ILocationHubReceiver>
    {
        ValueTask<JoinResult> JoinAsync(string roomName, string playerName, string loginUserId);
        ValueTask LeaveAsync();
        ValueTask UpdateLocationAsync(Location location);
        ValueTask StokeAsync(float flameSize);
        ValueTask SkyStateAsync(int state);
        ValueTask ItemLocationAsync(ItemLocation itemLocation);
        ValueTask FaceAngleAsync(FaceAngle angle);
        ValueTask SendMessageAsync(string message);
        ValueTask<string> GetForceEjectPlayerId(string roomId);
        ValueTask LightAsync(int mode);
    }

    /// <summary>
    /// Server -> Client broadcasts of the location hub.
    /// </summary>
    public interface ILocationHubReceiver
    {
        void OnRecieveMessage(string playerId, string message);
        void OnSkyState(int state);
        void OnLight(string playerId, int mode);
        void OnStoke(float flameSize);
        void OnFaceAngle(FaceAngle angle);
        void OnItemLocation(ItemLocation itemLocation);
        void OnPlayerLeft(string playerId);
        void OnPlayerJoined(Location location);
        void OnUpdateLocation(Location location);
    }

    /// <summary>
    /// State of an item carried in ItemLocation.State.
    /// </summary>
    public enum ItemState
    {
        Pickup,
        Release,
        Stoke,
        Repop,
    }
}
