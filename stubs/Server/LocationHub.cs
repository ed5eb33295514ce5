// Stand-in for the game's location server (the MagicOnion hub behind ILocationHub), written for this project.
// One duplex gRPC call per client, written by hand: POST /ILocationHub/Connect, application/grpc, each message
// a 0 flag byte, a 4-byte big-endian length and a frame of the MagicOnion stand-in's framing:
//   [0, messageId, methodId, payload] request, answered [2, messageId, methodId, payload] or [3, messageId, methodId, error]
//   [1, methodId, payload] fire-and-forget request, [4, methodId, payload] broadcast
using System;
using System.Buffers;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Channels;
using System.Threading.Tasks;
using MessagePack;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Server.Kestrel.Core.Features;

namespace Server
{
    public class LocationHub
    {
        [MessagePackObject]
        public struct Location
        {
            [Key(0)] public string PlayerId;
            [Key(1)] public float PositionX;
            [Key(2)] public float PositionY;
            [Key(3)] public float PositionZ;
            [Key(4)] public float RotationX;
            [Key(5)] public float RotationY;
            [Key(6)] public float RotationZ;
            [Key(7)] public float MoveSpeed;
            [Key(8)] public string Name;
            [Key(9)] public string Avatar;
        }

        [MessagePackObject]
        public struct ItemLocation
        {
            [Key(0)] public string PlayerId;
            [Key(1)] public float PositionX;
            [Key(2)] public float PositionY;
            [Key(3)] public float PositionZ;
            [Key(4)] public float RotationX;
            [Key(5)] public float RotationY;
            [Key(6)] public float RotationZ;
            [Key(7)] public string Name;
            [Key(8)] public int State;
        }

        [MessagePackObject]
        public struct FaceAngle
        {
            [Key(0)] public string PlayerId;
            [Key(1)] public float Yaw;
            [Key(2)] public float Pitch;
        }

        [MessagePackObject]
        public class JoinResult
        {
            [Key(0)] public List<Location> ExistingPlayers;
            [Key(1)] public List<ItemLocation> ExistingItems;
            [Key(2)] public string PlayerId;
            [Key(3)] public string RoomId;
            [Key(4)] public int SkyState;
            [Key(5)] public float FlameSize;
        }

        class Room
        {
            public string Name, Id = Guid.NewGuid().ToString("N");
            public readonly List<Player> Players = new List<Player>(); // in order of joining
            public readonly Dictionary<string, ItemLocation> Items = new Dictionary<string, ItemLocation>();
            public int SkyState = 1;
            public float FlameSize = 0.3f;
        }

        class Player
        {
            public Room Room;
            public Location Location;
            public bool Located;
            public readonly Channel<byte[]> Out = Channel.CreateUnbounded<byte[]>();
        }

        const int Join = -733403293, Leave = 1368362116, UpdateLocation = 61643813, Stoke = 398134149, SkyState = -329956067,
            ItemLoc = 1328021767, Face = -482404567, SendMessage = -601690414, ForceEject = 1098155747, Light = 834495585;
        const int OnRecieveMessage = -1601169308, OnSkyState = -238446818, OnLight = -2083464732, OnStoke = -64129836, OnFaceAngle = -1037428420,
            OnItemLocation = -1164249480, OnPlayerLeft = 1545173296, OnPlayerJoined = -1406432752, OnUpdateLocation = -1349751766;
        static readonly byte[] Nil = { 0xc0 };

        readonly object _lock = new object();
        readonly Dictionary<string, Room> _rooms = new Dictionary<string, Room>();

        public void Map(WebApplication app) => app.MapPost("/ILocationHub/Connect", Connect);

        async Task Connect(HttpContext http)
        {
            http.Features.Get<IHttpMinRequestBodyDataRateFeature>().MinDataRate = null;
            http.Features.Get<IHttpMaxRequestBodySizeFeature>().MaxRequestBodySize = null;
            http.Response.ContentType = "application/grpc";
            await http.Response.Body.FlushAsync();
            var player = new Player();
            var writing = WriteMessagesAsync(player.Out.Reader, http.Response.Body);
            var body = http.Request.Body;
            var head = new byte[5];
            try
            {
                while (await body.ReadAtLeastAsync(head, 5, false) == 5)
                {
                    // The head's first byte, gRPC's compressed flag, is never looked at here, so
                    // every message is read as an uncompressed frame; a gRPC server instead
                    // decompresses a message whose flag is 1, using the algorithm named in the
                    // call's grpc-encoding header.
                    var frame = new byte[BinaryPrimitives.ReadInt32BigEndian(head.AsSpan(1))];
                    await body.ReadExactlyAsync(frame);
                    lock (_lock)
                    {
                        Handle(player, frame);
                    }
                }
            }
            catch (Exception e) when (e is IOException || e is OperationCanceledException)
            {
                // a dropped connection counts as leaving
            }
            lock (_lock)
            {
                if (player.Room != null)
                {
                    Console.WriteLine($"hub disconnected player={player.Location.PlayerId}");
                }
                LeaveRoom(player);
            }
            player.Out.Writer.Complete();
            await writing;
            if (!http.RequestAborted.IsCancellationRequested)
            {
                http.Response.AppendTrailer("grpc-status", "0");
            }
        }

        static async Task WriteMessagesAsync(ChannelReader<byte[]> frames, Stream output)
        {
            var head = new byte[5];
            try
            {
                await foreach (var frame in frames.ReadAllAsync())
                {
                    BinaryPrimitives.WriteInt32BigEndian(head.AsSpan(1), frame.Length);
                    await output.WriteAsync(head);
                    await output.WriteAsync(frame);
                    await output.FlushAsync();
                }
            }
            catch (Exception e) when (e is IOException || e is OperationCanceledException || e is InvalidOperationException)
            {
                // the client is gone: its reading side ends the call
            }
        }

        void Handle(Player player, byte[] data)
        {
            var reader = new MessagePackReader(data);
            int count = reader.ReadArrayHeader();
            int kind = reader.ReadInt32();
            int messageId = count == 4 ? reader.ReadInt32() : 0;
            int methodId = reader.ReadInt32();
            var payload = reader.ReadBytes().Value.ToArray();
            try
            {
                var answer = Call(player, methodId, payload);
                if (kind == 0)
                {
                    player.Out.Writer.TryWrite(Frame(2, messageId, methodId, answer));
                }
            }
            catch (Exception e)
            {
                Console.WriteLine($"hub error method={methodId}: {e.Message}");
                if (kind == 0)
                {
                    player.Out.Writer.TryWrite(Frame(3, messageId, methodId, null, e.Message));
                }
            }
        }

        // Runs one hub call; answers its serialized result.
        byte[] Call(Player player, int methodId, byte[] payload)
        {
            if (methodId == Join)
            {
                var args = MessagePackSerializer.Deserialize<string[]>(payload);
                Console.WriteLine($"hub JoinAsync room={args[0]} player={args[1]} login={args[2]}");
                LeaveRoom(player);
                if (!_rooms.TryGetValue(args[0], out var room))
                {
                    _rooms[args[0]] = room = new Room { Name = args[0] };
                }
                var result = new JoinResult
                {
                    ExistingPlayers = room.Players.Where(p => p.Located).Select(p => p.Location).ToList(),
                    ExistingItems = room.Items.Values.ToList(),
                    PlayerId = Guid.NewGuid().ToString("N"),
                    RoomId = room.Id,
                    SkyState = room.SkyState,
                    FlameSize = room.FlameSize,
                };
                player.Location = new Location { PlayerId = result.PlayerId, Name = args[1] };
                player.Located = false;
                player.Room = room;
                room.Players.Add(player);
                Broadcast(player, false, OnPlayerJoined, player.Location);
                return MessagePackSerializer.Serialize(result);
            }
            if (methodId == ForceEject)
            {
                var roomId = MessagePackSerializer.Deserialize<string>(payload);
                Console.WriteLine($"hub GetForceEjectPlayerId room={roomId}");
                var room = _rooms.Values.FirstOrDefault(r => r.Id == roomId);
                return MessagePackSerializer.Serialize(room?.Players[0].Location.PlayerId);
            }
            var room2 = player.Room ?? throw new InvalidOperationException("The player has not joined a room.");
            var id = player.Location.PlayerId;
            switch (methodId)
            {
                case Leave:
                    Console.WriteLine($"hub LeaveAsync player={id}");
                    LeaveRoom(player);
                    break;
                case UpdateLocation:
                    var location = MessagePackSerializer.Deserialize<Location>(payload);
                    location.PlayerId = id;
                    Console.WriteLine($"hub UpdateLocationAsync player={id} at {location.PositionX},{location.PositionY},{location.PositionZ} action={location.MoveSpeed}");
                    player.Location = location;
                    player.Located = true;
                    Broadcast(player, false, OnUpdateLocation, location);
                    break;
                case Stoke:
                    room2.FlameSize = MessagePackSerializer.Deserialize<float>(payload);
                    Console.WriteLine($"hub StokeAsync player={id} flame={room2.FlameSize}");
                    Broadcast(player, true, OnStoke, room2.FlameSize);
                    break;
                case SkyState:
                    room2.SkyState = MessagePackSerializer.Deserialize<int>(payload);
                    Console.WriteLine($"hub SkyStateAsync player={id} state={room2.SkyState}");
                    Broadcast(player, false, OnSkyState, room2.SkyState);
                    break;
                case ItemLoc:
                    var item = MessagePackSerializer.Deserialize<ItemLocation>(payload);
                    item.PlayerId = id;
                    Console.WriteLine($"hub ItemLocationAsync player={id} item={item.Name} state={item.State}");
                    room2.Items[item.Name] = item;
                    Broadcast(player, true, OnItemLocation, item);
                    break;
                case Face:
                    var angle = MessagePackSerializer.Deserialize<FaceAngle>(payload);
                    angle.PlayerId = id;
                    Console.WriteLine($"hub FaceAngleAsync player={id} yaw={angle.Yaw} pitch={angle.Pitch}");
                    Broadcast(player, false, OnFaceAngle, angle);
                    break;
                case SendMessage:
                    var message = MessagePackSerializer.Deserialize<string>(payload);
                    Console.WriteLine($"hub SendMessageAsync player={id} message={message}");
                    Broadcast(player, true, OnRecieveMessage, new object[] { id, message });
                    break;
                case Light:
                    var mode = MessagePackSerializer.Deserialize<int>(payload);
                    Console.WriteLine($"hub LightAsync player={id} mode={mode}");
                    Broadcast(player, true, OnLight, new object[] { id, mode });
                    break;
                default:
                    throw new InvalidOperationException($"Unknown hub method {methodId}.");
            }
            return Nil;
        }

        // Takes the player out of its room (an empty room is forgotten) and tells the others.
        void LeaveRoom(Player player)
        {
            var room = player.Room;
            if (room == null)
            {
                return;
            }
            Broadcast(player, false, OnPlayerLeft, player.Location.PlayerId);
            room.Players.Remove(player);
            player.Room = null;
            if (room.Players.Count == 0)
            {
                _rooms.Remove(room.Name);
            }
        }

        static void Broadcast<T>(Player sender, bool toSender, int methodId, T value)
        {
            var frame = Frame(4, 0, methodId, MessagePackSerializer.Serialize(value));
            foreach (var p in sender.Room.Players)
            {
                if (toSender || p != sender)
                {
                    p.Out.Writer.TryWrite(frame);
                }
            }
        }

        static byte[] Frame(int kind, int messageId, int methodId, byte[] payload, string error = null)
        {
            var buffer = new ArrayBufferWriter<byte>();
            var writer = new MessagePackWriter(buffer);
            writer.WriteArrayHeader(kind == 4 ? 3 : 4);
            writer.Write(kind);
            if (kind != 4)
            {
                writer.Write(messageId);
            }
            writer.Write(methodId);
            if (error == null)
            {
                writer.Write(payload);
            }
            else
            {
                writer.Write(error);
            }
            writer.Flush();
            return buffer.WrittenSpan.ToArray();
        }
    }
}
