// Stand-in for the Obnoro matcher, room server and media server: one TCP listener on 127.0.0.1 speaking the frame
// protocol of stubs/ObnoroNative/Plugin.cs (frames [int32 length][op byte][fields written with BinaryWriter]).
// Matcher: ConnectToRoom / ConnectToMediaRoom get PingClusters (one cluster "local" at 127.0.0.1) while the request
// carries no ping results, then FoundRoom with the answer "obnoro://127.0.0.1:PORT/ROOMID"; an unknown request
// type, an empty app key or an empty room name gets an error reply.
// Room: client IDs 0,1,2.. in join order; the room clock counts seconds since the room was made; RPC messages go to
// every client of the room, the sender included; persistence frames merge into the room's PersistenceTree, which
// answers a reliable one with an echo for the sender and a frame for the others (update ID 0) and passes an
// unreliable one to the others; a joining client first gets the full state. A client's leave drops the models that go
// with it (DestroyWhenOwnerLeaves, DestroyWhenOwnerOrLastClientLeaves; with the last client also
// DestroyWhenLastClientLeaves and unowned DestroyWhenOwnerOrLastClientLeaves) and sends the others a Null for each. An
// audio stream a client opens is announced to the room's other clients and to those that join later, until its client
// leaves.
// Media room: a producer is announced to the room's other clients as a consumer; closing the producer, or its
// client leaving, closes those consumers. Rooms live as long as the server.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace ObnoroServer
{
    public sealed class Server : IDisposable
    {
        // Frame ops, as in Plugin.cs.
        const byte OpMatch = 1, OpJoin = 2, OpJoined = 3, OpPersistence = 4, OpRPC = 5, OpProduce = 6,
            OpCloseProducer = 7, OpTaskDone = 8, OpConsumerCreated = 9, OpConsumerClosed = 10, OpError = 11,
            OpAudioStreamOpened = 12, OpAudioStreamClosed = 13;
        // Lifetime flags of a model's meta-model, as in MetaModel.cs.
        const uint DestroyWhenOwnerOrLastClientLeaves = 1 << 0, DestroyWhenLastClientLeaves = 1 << 2, DestroyWhenOwnerLeaves = 1 << 3;

        /// <summary>The port listened on (the free one picked when Start got 0). The matcher URL is ws://127.0.0.1:Port.</summary>
        public int Port { get; }

        /// <summary>When set, the matcher answers every request with PingClusters, even one carrying ping results.</summary>
        public bool AlwaysPingClusters { get; set; }

        /// <summary>The number of ConnectToRoom / ConnectToMediaRoom requests received.</summary>
        public int MatcherRequestCount { get; private set; }

        sealed class Room
        {
            public int id, clientCount;
            public bool media;
            public readonly Stopwatch clock = Stopwatch.StartNew();
            public readonly List<Peer> peers = new List<Peer>();
            public readonly PersistenceTree tree = new PersistenceTree();
            public readonly List<Producer> producers = new List<Producer>();
            public readonly List<(Peer peer, int streamID)> audioStreams = new List<(Peer, int)>();
        }

        sealed class Producer
        {
            public string id;
            public Peer owner;
            public readonly List<(Peer peer, string consumerID)> consumers = new List<(Peer, string)>();
        }

        sealed class Peer
        {
            public TcpClient tcp;
            public Room room;
            public int clientID = -1;

            public void Send(params object[] fields)
            {
                var frame = ObnoroStandIn.Frame.Encode(fields);
                try { tcp.GetStream().Write(frame); }
                catch (Exception) { } // The reading side ends the peer.
            }
        }

        readonly TcpListener _listener;
        readonly object _lock = new object();
        readonly List<Room> _rooms = new List<Room>(); // index = room ID
        readonly Dictionary<string, Room> _roomsByName = new Dictionary<string, Room>();
        readonly List<Peer> _peers = new List<Peer>();
        int _streamCount;
        bool _stopped;

        /// <summary>Listens on 127.0.0.1:port (0 picks a free port) until Dispose.</summary>
        public static Server Start(int port) => new Server(port);

        Server(int port)
        {
            _listener = new TcpListener(IPAddress.Loopback, port);
            _listener.Start();
            Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
            Task.Run(Accept);
        }

        public void Dispose()
        {
            lock (_lock)
            {
                _stopped = true;
                _listener.Stop();
                foreach (var peer in _peers) peer.tcp.Dispose();
            }
        }

        async Task Accept()
        {
            while (true)
            {
                var peer = new Peer();
                try { peer.tcp = await _listener.AcceptTcpClientAsync(); }
                catch (Exception) { return; }
                lock (_lock)
                {
                    if (_stopped) { peer.tcp.Dispose(); return; }
                    _peers.Add(peer);
                }
                _ = Task.Run(() => Serve(peer));
            }
        }

        async Task Serve(Peer peer)
        {
            try
            {
                peer.tcp.NoDelay = true;
                var stream = peer.tcp.GetStream();
                var header = new byte[4];
                while (true)
                {
                    await stream.ReadExactlyAsync(header);
                    var payload = new byte[BitConverter.ToInt32(header)];
                    await stream.ReadExactlyAsync(payload);
                    lock (_lock) Handle(peer, new BinaryReader(new MemoryStream(payload)));
                }
            }
            catch (Exception) { }
            lock (_lock) Leave(peer);
            peer.tcp.Dispose();
        }

        void Handle(Peer peer, BinaryReader frame)
        {
            Room room = peer.room;
            switch (frame.ReadByte())
            {
                case OpMatch:
                    Match(peer, frame);
                    break;
                case OpJoin:
                    Join(peer, frame.ReadString());
                    break;
                case OpPersistence:
                {
                    bool reliable = frame.ReadBoolean();
                    var data = frame.ReadBytes(frame.ReadInt32());
                    if (room == null) break;
                    byte[] echo, others;
                    try { (echo, others) = room.tree.MergeFrame(data, reliable, peer.clientID); }
                    catch (InvalidDataException e)
                    {
                        Console.Error.WriteLine($"ObnoroServer: room {room.id}: dropped a persistence frame of client {peer.clientID}: {e.Message}");
                        break;
                    }
                    foreach (var other in room.peers) if ((other == peer ? echo : others) is byte[] answer) other.Send(OpPersistence, peer.clientID, reliable, answer);
                    break;
                }
                case OpRPC:
                {
                    bool reliable = frame.ReadBoolean();
                    var data = frame.ReadBytes(frame.ReadInt32());
                    if (room == null) break;
                    foreach (var other in room.peers) other.Send(OpRPC, peer.clientID, reliable, data);
                    break;
                }
                case OpAudioStreamOpened:
                {
                    int streamID = frame.ReadInt32();
                    if (room == null) break;
                    room.audioStreams.Add((peer, streamID));
                    foreach (var other in room.peers) if (other != peer) other.Send(OpAudioStreamOpened, peer.clientID, streamID);
                    break;
                }
                case OpProduce:
                {
                    int task = frame.ReadInt32();
                    if (room == null) break;
                    var producer = new Producer { id = "producer-" + ++_streamCount, owner = peer };
                    room.producers.Add(producer);
                    peer.Send(OpTaskDone, task, producer.id);
                    foreach (var other in room.peers) if (other != peer) Consume(producer, other);
                    break;
                }
                case OpCloseProducer:
                {
                    int task = frame.ReadInt32();
                    string id = frame.ReadString();
                    var producer = room?.producers.Find(p => p.id == id && p.owner == peer);
                    if (producer != null) Close(producer);
                    peer.Send(OpTaskDone, task, "");
                    break;
                }
            }
        }

        void Match(Peer peer, BinaryReader frame)
        {
            string guid = frame.ReadString(), type = frame.ReadString(), appKey = frame.ReadString(), roomName = frame.ReadString();
            frame.ReadString(); // client offer
            frame.ReadString(); // webhook context
            int pingResults = frame.ReadInt32();
            MatcherRequestCount++;

            bool media = type == "ConnectToMediaRoom";
            string error = !media && type != "ConnectToRoom" ? $"Unknown request type '{type}'."
                : string.IsNullOrWhiteSpace(appKey) ? "Invalid app key."
                : string.IsNullOrWhiteSpace(roomName) ? "Invalid room name." : null;
            if (error != null)
            {
                peer.Send(OpMatch, guid, false, error, "", 0);
            }
            else if (pingResults == 0 || AlwaysPingClusters)
            {
                peer.Send(OpMatch, guid, true, "PingClusters", "", 1, "local", "127.0.0.1");
            }
            else
            {
                string key = type + "\n" + appKey + "\n" + roomName;
                if (!_roomsByName.TryGetValue(key, out var room))
                {
                    _roomsByName.Add(key, room = new Room { id = _rooms.Count, media = media });
                    _rooms.Add(room);
                }
                peer.Send(OpMatch, guid, true, "FoundRoom", $"obnoro://127.0.0.1:{Port}/{room.id}", 0);
            }
        }

        void Join(Peer peer, string roomID)
        {
            if (peer.room != null || !int.TryParse(roomID, out int id) || id < 0 || id >= _rooms.Count)
            {
                peer.Send(OpError, $"Unknown room '{roomID}'.");
                throw new IOException("Join refused."); // ends the connection
            }
            var room = peer.room = _rooms[id];
            peer.clientID = room.clientCount++;
            peer.Send(OpJoined, peer.clientID, room.clock.Elapsed.TotalSeconds);
            if (room.media) foreach (var producer in room.producers) Consume(producer, peer);
            else peer.Send(OpPersistence, -1, true, room.tree.FullState());
            foreach (var (owner, streamID) in room.audioStreams) peer.Send(OpAudioStreamOpened, owner.clientID, streamID);
            room.peers.Add(peer);
            Console.WriteLine($"ObnoroServer: room {room.id}: client {peer.clientID} joined.");
        }

        void Leave(Peer peer)
        {
            _peers.Remove(peer);
            var room = peer.room;
            if (room == null || !room.peers.Remove(peer)) return;
            foreach (var producer in room.producers.FindAll(p => p.owner == peer)) Close(producer);
            foreach (var producer in room.producers) producer.consumers.RemoveAll(c => c.peer == peer);
            foreach (var (owner, streamID) in room.audioStreams.FindAll(s => s.peer == peer))
                foreach (var other in room.peers) other.Send(OpAudioStreamClosed, owner.clientID, streamID);
            room.audioStreams.RemoveAll(s => s.peer == peer);
            bool last = room.peers.Count == 0;
            var dropped = room.tree.DropModels((owner, flags) => owner == peer.clientID && (flags & (DestroyWhenOwnerOrLastClientLeaves | DestroyWhenOwnerLeaves)) != 0
                || last && ((flags & DestroyWhenLastClientLeaves) != 0 || owner == -1 && (flags & DestroyWhenOwnerOrLastClientLeaves) != 0));
            if (dropped != null) foreach (var other in room.peers) other.Send(OpPersistence, peer.clientID, true, dropped);
            Console.WriteLine($"ObnoroServer: room {room.id}: client {peer.clientID} left.");
        }

        void Consume(Producer producer, Peer peer)
        {
            string consumerID = "consumer-" + ++_streamCount;
            producer.consumers.Add((peer, consumerID));
            peer.Send(OpConsumerCreated, consumerID);
        }

        void Close(Producer producer)
        {
            producer.owner.room.producers.Remove(producer);
            foreach (var (peer, consumerID) in producer.consumers) peer.Send(OpConsumerClosed, consumerID);
        }
    }
}
