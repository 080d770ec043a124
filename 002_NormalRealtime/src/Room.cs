using System;
using System.Threading.Tasks;

namespace Normal.Realtime
{
    /// <summary>
    /// A Room is the game's view of a connection to a Obnoro room. It wraps a DatastoreRoom and
    /// raises its own events around each datastore write and read frame, so that model callbacks
    /// fire. Every model in its datastore sees this Room.
    /// </summary>
    public class Room : IDisposable
    {
        /// <summary>
        /// Everything needed to connect to a room besides its name.
        /// </summary>
        public struct ConnectOptions
        {
            public string appKey;
            public string matcherURL;
            public string webhookContext;
            /// <summary>
            /// Optional model kept at the root of the datastore and synced with the room.
            /// </summary>
            public RealtimeModel roomModel;
            /// <summary>
            /// Either delegate may be null, in which case the default delegate (Resources) is used.
            /// </summary>
            public IRealtimePrefabLoadDelegate prefabLoadDelegate;
            public IRealtimePrefabInstantiateDelegate prefabInstantiateDelegate;
        }

        public delegate void EventHandler(Room room);
        public delegate void RPCMessageReceived(Room room, int senderID, byte[] data, bool reliable);

        /// <summary>
        /// Dispatched before and after each datastore write and read frame.
        /// </summary>
        public event EventHandler onWillWrite;
        public event EventHandler onDidWrite;
        public event EventHandler onWillRead;
        public event EventHandler onDidRead;

        /// <summary>
        /// Called when an RPC message is received from any client in the room, including this one.
        /// </summary>
        public event RPCMessageReceived rpcMessageReceived;

        readonly DatastoreRoom _datastoreRoom = new DatastoreRoom();

        public bool connecting => _datastoreRoom.connecting;
        public bool connected => _datastoreRoom.connected;
        public int clientID => _datastoreRoom.clientID;
        public double time => _datastoreRoom.time;
        public double datastoreFrameDuration => _datastoreRoom.datastoreFrameDuration;

        public Datastore datastore => _datastoreRoom.datastore;

        /// <summary>
        /// The Realtime instance that owns this room, handed to the views its datastore creates.
        /// </summary>
        internal Realtime realtime { get; set; }

        internal IRealtimePrefabLoadDelegate prefabLoadDelegate => _datastoreRoom.prefabLoadDelegate;
        internal IRealtimePrefabInstantiateDelegate prefabInstantiateDelegate => _datastoreRoom.prefabInstantiateDelegate;

        public Room()
        {
            _datastoreRoom.datastore.room = this;
            _datastoreRoom.onWillWrite += _ => onWillWrite?.Invoke(this);
            _datastoreRoom.onDidWrite += _ => onDidWrite?.Invoke(this);
            _datastoreRoom.onWillRead += _ => onWillRead?.Invoke(this);
            _datastoreRoom.onDidRead += _ => onDidRead?.Invoke(this);
            _datastoreRoom.rpcMessageReceived += (_, senderID, data, reliable) => rpcMessageReceived?.Invoke(this, senderID, data, reliable);
        }

        /// <summary>
        /// Throws an ArgumentException when the room name, the app key or the matcher URL is empty.
        /// </summary>
        public static void ValidateRoomNameAndConnectOptions(string roomName, ConnectOptions connectOptions)
        {
            if (string.IsNullOrEmpty(roomName))
            {
                throw new ArgumentException("Room name is null or empty.", nameof(roomName));
            }
            if (string.IsNullOrEmpty(connectOptions.appKey))
            {
                throw new ArgumentException("App key is null or empty.", nameof(connectOptions));
            }
            if (string.IsNullOrEmpty(connectOptions.matcherURL))
            {
                throw new ArgumentException("Matcher URL is null or empty.", nameof(connectOptions));
            }
        }

        public Task Connect(string roomName, ConnectOptions connectOptions) => _datastoreRoom.Connect(roomName, connectOptions);

        public Task Disconnect() => _datastoreRoom.Disconnect();

        /// <summary>
        /// Must be called on the main thread each frame.
        /// </summary>
        public void Tick(double deltaTime) => _datastoreRoom.Tick(deltaTime);

        public bool SendRPCMessage(byte[] data, int dataLength, bool reliable) => _datastoreRoom.SendRPCMessage(data, dataLength, reliable);

        public void Dispose() => _datastoreRoom.Dispose();
    }
}
