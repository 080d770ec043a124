using Normal.Realtime.Serialization;
using Normal.Realtime.Native;
using System;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;

namespace Normal.Realtime
{
    /// <summary>
    /// A DatastoreRoom represents a connection to a Obnoro room. It provides data streaming and
    /// Realtime stateful replica management systems. It can be connected and disconnected.
    /// </summary>
    public class DatastoreRoom : IDisposable
    {
        /// <summary>
        /// Various connection states used by the Room class and provided by stateChanged.
        /// </summary>
        public enum State
        {
            /// <summary>
            /// The Room is not connected.
            /// </summary>
            Disconnected = 0,
            /// <summary>
            /// The Room is requesting a connection from the matcher.
            /// </summary>
            RequestingRoom = 1,
            /// <summary>
            /// The Room was granted a connection, but is running the last steps of 
            /// connectivity checks.
            /// </summary>
            ConnectingToRoom = 2,
            /// <summary>
            /// The Room was connected to the server, but we have not been sent any information
            /// about ourselves or other clients.
            /// </summary>
            ConnectedToRoom = 3,
            /// <summary>
            /// The Room was connected to the server and has included into the connection all
            /// information about clients and peers in the room.
            /// </summary>
            Ready = 4,
            /// <summary>
            /// The Room was disconnected due to an error.
            /// </summary>
            Error = 5
        }

        /// <summary>
        /// Delegate called when the connection state of the Room changes.
        /// </summary>
        /// <param name="room">The room that has undergone a connection state change.</param>
        /// <param name="previousState">The previous connection state.</param>
        /// <param name="state">The new connection state.</param>
        public delegate void StateChanged(DatastoreRoom room, State previousState, State state);

        /// <summary>
        /// A general purpose delegate to dispatch Datastore events.
        /// </summary>
        /// <param name="sender">The room that caused the event.</param>
        public delegate void EventHandler(DatastoreRoom sender);

        /// <summary>
        /// Delegate called when an RPC message is received.
        /// </summary>
        /// <param name="room">The room that this notification is for.</param>
        /// <param name="senderID">Instance ID of the client sending the message</param>
        /// <param name="data">Data array containing message</param>
        /// <param name="reliable">If true the message was sent reliably</param>
        public delegate void RPCMessageReceived(DatastoreRoom room, int senderID, byte[] data, bool reliable);
        
        // State
        public State state { get; private set; } = State.Disconnected;
        /// <summary>
        /// Backing field that the connecting, connected, disconnected and error properties read.
        /// SetState writes it together with the public state, so the two always match.
        /// </summary>
        State _state = State.Disconnected;

        public event StateChanged stateChanged;

        /// <summary>
        /// True if the room is connecting (but not connected) to the backend.
        /// </summary>
        public bool connecting { get => _state == State.RequestingRoom ||
                                        _state == State.ConnectingToRoom ||
                                        _state == State.ConnectedToRoom; }

        /// <summary>
        /// True if the room is connected to the backend and reading and writing data.
        /// </summary>
        public bool connected { get => _state == State.Ready; }

        /// <summary>
        /// True if any error has occured and the room is no longer connected.
        /// </summary>
        public bool disconnected { get => _state == State.Disconnected || _state == State.Error; }

        /// <summary>
        /// True if the room was disconnected due to an error.
        /// </summary>
        public bool error { get => _state == State.Error; }

        /// <summary>
        /// ID of the local client in this room. A value of -1 indicates the client is not connected to the room.
        /// </summary>
        public int clientID { get => _client?.ClientID() ?? -1; }

        /// <summary>
        /// The time as perceived by the room. This is a synchronized time base: it is aligned
        /// across all clients.
        /// </summary>
        public double time { get => _time; }

        // Task that is currently running a request to the matcher
        Task _activeRequestRoomOperation;
        /// <summary>
        /// Paired with _activeRequestRoomOperation. Both are set together in Connect and cleared
        /// together when it finishes, so the source exists whenever a request task is present.
        /// </summary>
        CancellationTokenSource _activeRequestRoomOperationCancellationTokenSource;

        // Datastore
        public Datastore datastore { get => _datastore; }
        Datastore _datastore = new Datastore();
        /// <summary>
        /// Starts at 1 and goes up only after a reliable frame is actually sent. Unreliable frames
        /// are serialized with ID 0.
        /// </summary>
        uint _nextUpdateID = 1;

        /// <summary>
        /// Callback dispatched before a datastore write frame.
        /// </summary>
        public event EventHandler onWillWrite;
        /// <summary>
        /// Callback dispatched before a datastore read frame.
        /// </summary>
        public event EventHandler onWillRead;
        /// <summary>
        /// Callback dispatched after a datastore write frame.
        /// </summary>
        public event EventHandler onDidWrite;
        /// <summary>
        /// Callback dispatched after a datastore read frame.
        /// </summary>
        public event EventHandler onDidRead;

        /// <summary>
        /// Frame duration of datastore writes. Controls the rate at which datastore updates are written.
        /// </summary>
        public double datastoreFrameDuration { get; set; } = 0.05;

        // Realtime prefabs
        internal IRealtimePrefabLoadDelegate prefabLoadDelegate { get; private set; }
        internal IRealtimePrefabInstantiateDelegate prefabInstantiateDelegate { get; private set; }

        /// <summary>
        /// Called when a new RPC message is received from any client in the room, including the local
        /// client.
        /// </summary>
        public event RPCMessageReceived rpcMessageReceived;

        bool _debugLogging;
        public bool debugLogging { get => _debugLogging; set => _debugLogging = value; }

        // Backend
        Normal.Realtime.Native.Client _client;
        
        // Time
        double _time = 0;
        /// <summary>
        /// Time gathered toward the next datastore write frame. It only grows while Ready and is
        /// reset to 0 when the initial state is received.
        /// </summary>
        double _deltaTime = 0;

        /// <summary>
        /// Constructor
        /// </summary>
        public DatastoreRoom()
        {
        }

        /// <summary>
        /// The finalizer does not cancel a pending request or dispose the client. It only unhooks
        /// this room's handlers from the client.
        /// </summary>
        ~DatastoreRoom()
        {
            Dispose(false);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        private void Dispose(bool disposing)
        {
            // A request is cancelled only on an explicit Dispose, never from the finalizer.
            if (disposing && _activeRequestRoomOperation != null)
            {
                _activeRequestRoomOperationCancellationTokenSource.Cancel();
            }

            // The client is disposed only when disposing is true.
            SetClient(null, disposing);
        }

        /// <summary>
        /// Connect this room. Attempts to connect to a room, creating the room and
        /// joining the first client if required. An exception is thrown here if the
        /// connection fails.
        /// </summary>
        public async Task Connect(string roomName, Room.ConnectOptions connectOptions)
        {
            // A bad room name or bad options moves the room to Error before the exception reaches
            // the caller.
            try
            {
                Room.ValidateRoomNameAndConnectOptions(roomName, connectOptions);
            }
            catch (Exception)
            {
                SetState(State.Error);
                throw;
            }

            // Stop any ongoing connection request
            if (_activeRequestRoomOperation != null)
            {
                // The old request is cancelled but not dropped. The new request below waits for it
                // to finish before it does anything.
                _activeRequestRoomOperationCancellationTokenSource.Cancel();
            }

            // Create a new connection request. Queue it up after any previous existing request.
            _activeRequestRoomOperationCancellationTokenSource = new CancellationTokenSource();
            CancellationToken connectionCancellationToken = _activeRequestRoomOperationCancellationTokenSource.Token;
            // Passing the previous task chains the requests, so the datastore reset and client
            // swap never overlap with an older request.
            Task requestRoomOperation = _activeRequestRoomOperation = RequestRoom(roomName, connectOptions, connectionCancellationToken, _activeRequestRoomOperation);

            // Wait to connect
            try
            {
                // Reaching the next line means the native client exists. From here ClientTick
                // drives the state toward ConnectedToRoom and Ready.
                await requestRoomOperation;

                // Create a default prefab delegate if either of the passed in delegates are missing
                DefaultRealtimePrefabDelegate defaultPrefabDelegate = (
                    connectOptions.prefabLoadDelegate == null ||
                    connectOptions.prefabInstantiateDelegate == null) ? new DefaultRealtimePrefabDelegate() : null;

                // Pick user-provided delegates if non-null.
                prefabLoadDelegate = connectOptions.prefabLoadDelegate ?? defaultPrefabDelegate;
                // One default instance serves whichever delegate was left null. A delegate the
                // caller supplied is always kept.
                prefabInstantiateDelegate = connectOptions.prefabInstantiateDelegate ?? defaultPrefabDelegate;

                // We're done. Change the connection state and bail out
                SetState(State.ConnectingToRoom);
            }
            catch (Exception operationException) when (_activeRequestRoomOperation == requestRoomOperation)
            {
                _activeRequestRoomOperation = null;
                _activeRequestRoomOperationCancellationTokenSource = null;

                // Cancellation ends in Disconnected and rethrows the original exception. Any other
                // failure ends in Error and is wrapped with the matcher message.
                bool cancelled = operationException is OperationCanceledException;
                SetState(cancelled ? State.Disconnected : State.Error);

                if (cancelled)
                {
                    throw;
                }
                else
                {
                    throw new Exception("Failed to request room from the matcher.", operationException);
                }
            }
            finally
            {
                // A request that a newer Connect replaced leaves that one's fields and state alone.
                if (_activeRequestRoomOperation == requestRoomOperation)
                {
                    _activeRequestRoomOperation = null;
                    _activeRequestRoomOperationCancellationTokenSource = null;
                }
            }
        }

        /// <summary>
        /// Disconnect the datastore room.
        /// </summary>
        public async Task Disconnect()
        {
            // An in-flight request is cancelled and awaited, with its exception ignored, before
            // the client is disconnected. This stops it from installing a client afterwards.
            if (_activeRequestRoomOperation != null)
            {
                _activeRequestRoomOperationCancellationTokenSource.Cancel();
                
                try
                {
                    if (_activeRequestRoomOperation != null)
                    {
                        await _activeRequestRoomOperation;
                    }
                }
                catch { }
            }

            _client?.Disconnect();

            // An existing Error state is kept rather than overwritten with Disconnected.
            if (state != State.Disconnected && state != State.Error)
            {
                SetState(State.Disconnected);
            }
        }

        async Task RequestRoom(string roomName, Room.ConnectOptions connectOptions, CancellationToken cancellationToken, Task previousTask = null)
        {
            // If a previous connection task is present, wait for it to complete.
            try
            {
                // The earlier request's failure or cancellation is ignored. Only this request's
                // own token decides whether it continues.
                if (previousTask != null)
                {
                    await previousTask;
                }
            }
            catch { }

            // Stops here if a newer Connect, Disconnect or Dispose cancelled this request while it
            // waited.
            cancellationToken.ThrowIfCancellationRequested();

            // Reset the datastore and close any existing client connection (e.g., if we're doing a room switch)
            _datastore.Reset(this, connectOptions.roomModel);
            // Disposes the previous client before a new room is requested. For example, this
            // applies when switching rooms.
            SetClient(null);

            // Request a room
            SetState(State.RequestingRoom);

            // Request a built-in client
            Normal.Realtime.Native.Client client = await MatcherRequests.RequestRoomAndCreateDatastoreClient(
                    connectOptions.appKey,
                    roomName,
                    connectOptions.matcherURL,
                    connectOptions.webhookContext,
                    cancellationToken,
                    _debugLogging);

            // Check for cancellation
            if (cancellationToken.IsCancellationRequested)
            {
                // A client created after cancellation would otherwise stay open with nothing
                // referencing it.
                client.Dispose();
                cancellationToken.ThrowIfCancellationRequested();
            }

            // Back on main thread. Make sure we weren't destroyed during the download.
            if (this == null)
            {
                throw new Exception("Room object destroyed while connecting to a room");
            }

            // Install the new client
            SetClient(client);
        }

        /// <summary>
        /// Does nothing when the state is unchanged, so stateChanged fires only on real
        /// transitions. Exceptions thrown by handlers are logged and not passed on.
        /// </summary>
        void SetState(State state)
        {
            if (state == _state)
            {
                return;
            }

            State previousState = _state;
            _state = state;
            this.state = state;

            if (stateChanged != null)
            {
                try
                {
                    stateChanged(this, previousState, state);
                }
                catch (Exception exception)
                {
                    Debug.LogException(exception);
                }
            }

            if (disconnected)
            {
                // Runs after the handlers, so they are called before the datastore is cleared on
                // Disconnected or Error.
                _datastore.Reset(null, null);
            }
        }

        /// <summary>
        /// Handlers are removed from the old client before the swap, so its later messages no
        /// longer reach this room. Passing false leaves the old client undisposed.
        /// </summary>
        void SetClient(Normal.Realtime.Native.Client client, bool disposePreviousClient = true)
        {
            if (_client != null)
            {
                _client.persistenceMessageReceived -= ReceivedPersistenceMessage;
                _client.rpcMessageReceived -= ReceivedRPCMessage;

                if (disposePreviousClient)
                {
                    _client.Dispose();
                }
            }

            _client = client;

            if (_client != null)
            {
                _client.persistenceMessageReceived += ReceivedPersistenceMessage;
                _client.rpcMessageReceived += ReceivedRPCMessage;
            }
        }

        #region Tick
        /// <summary>
        /// Process incoming and outgoing messages. Must be called on main thread each frame to make new messages
        /// available for read and release old messages.
        /// </summary>
        public void Tick(double deltaTime)
        {
            // With no client, room time is not updated and no messages are processed.
            if (_client == null)
            {
                return;
            }

            // Time
            _time = _client.RoomTime();

            // Incoming messages and state changes, including the move to Ready, are applied before
            // the write frame is timed.
            ClientTick();
            PersistenceTick(deltaTime);
        }

        /// <summary>
        /// Tick the built-in persistence client. Tick() must be called on this object once per frame
        /// for messages to be sent and received.
        /// </summary>
        void ClientTick()
        {
            // Polls only while connecting or Ready. Once in Disconnected or Error, the client
            // state is no longer read.
            if (_state != State.ConnectingToRoom && _state != State.ConnectedToRoom && _state != State.Ready)
            {
                return;
            }

            // Receive messages
            Normal.Realtime.Native.Client client = _client;
            // Messages are received before the client state is read.
            client.ReceiveIncomingMessages();

            // State transitions
            Normal.Realtime.Native.Client.ClientState state = client.State();
            switch (state)
            {
                case Normal.Realtime.Native.Client.ClientState.Connecting:
                    SetState(State.ConnectingToRoom);
                    break;
                case Normal.Realtime.Native.Client.ClientState.Connected:
                    // Connected must not move Ready back to ConnectedToRoom. Ready is set only
                    // when the first reliable persistence message arrives.
                    if (_state != State.Ready)
                    {
                        SetState(State.ConnectedToRoom);
                    }
                    break;
                case Normal.Realtime.Native.Client.ClientState.Disconnected:
                    SetState(State.Disconnected);
                    break;
                case Normal.Realtime.Native.Client.ClientState.Failed:
                    SetState(State.Error);
                    break;
                case Normal.Realtime.Native.Client.ClientState.Closed:
                    // A Closed client keeps an Error state instead of replacing it with
                    // Disconnected.
                    if (_state != State.Disconnected && _state != State.Error)
                    {
                        SetState(State.Disconnected);
                    }
                    break;
                case Normal.Realtime.Native.Client.ClientState.New:
                    // New changes nothing.
                    break;
                default:
                    Debug.LogError(string.Format("DatastoreRoom: Client returned unknown client state: {0}. This is a bug.", state));
                    break;
            }
        }

        /// <summary>
        /// Time datastore messages to fit the configured frame rate.
        /// </summary>
        void PersistenceTick(double deltaTime)
        {
            if (_state != State.Ready)
            {
                return;
            }

            // The time accumulates across ticks, and the remainder carries over. With a duration
            // of 0.05 and ticks of 0.03, the totals run 0.03, then 0.06, which writes and leaves
            // 0.01.
            _deltaTime += deltaTime;
            if (_deltaTime >= datastoreFrameDuration)
            {
                // At most one frame is written per tick. For example, a tick of 0.12 writes once
                // and leaves 0.07, so the next tick writes again.
                _deltaTime -= datastoreFrameDuration;

                try
                {
                    // The same buffer serves both serializations. bytesWritten is checked after
                    // each call to decide whether anything is sent.
                    WriteBuffer writeBuffer = _datastore.writeBuffer;
                    SafeDispatchOnWillWrite();

                    // Unreliable model
                    _datastore.SerializeDeltaUpdates(false, 0, _time);

                    // If no unreliable changes were serialized, nothing is sent.
                    if (writeBuffer.bytesWritten > 0)
                    {
                        _client.SendPersistenceMessage(writeBuffer.GetBuffer(), writeBuffer.bytesWritten, false);
                    }

                    // Reliable model
                    _datastore.SerializeDeltaUpdates(true, _nextUpdateID, _time);

                    if (writeBuffer.bytesWritten > 0)
                    {
                        _client.SendPersistenceMessage(writeBuffer.GetBuffer(), writeBuffer.bytesWritten, true);
                        // Only sent reliable frames take an ID, so the IDs of sent frames are
                        // consecutive.
                        _nextUpdateID++;
                    }
                    
                    SafeDispatchOnDidWrite();
                }
                catch (Exception exception)
                {
                    Debug.LogException(exception);
                    Debug.LogError("Failed to serialize datastore message. Disconnecting.");
                    // The returned task is not awaited. The state change from Disconnect still
                    // happens before this call returns, unless a request is in flight.
                    Disconnect();
                }
            }
        }

        void ReceivedPersistenceMessage(Normal.Realtime.Native.Client client, int sender, byte[] data, bool reliable)
        {
            // Messages that arrive outside the connecting or Ready states are logged and dropped.
            if (_state != State.ConnectingToRoom && _state != State.ConnectedToRoom && _state != State.Ready)
            {
                Debug.LogError(string.Format("Room received persistence message while not in a connection state where it would be expecting one ({0}). This is a bug! Ignoring.", _state));
                return;
            }

            // Tells DeserializeDeltaUpdates whether this update came from the local client.
            bool fromSelf = (sender == clientID);
            // True while not yet Ready, meaning the message arrived during setup.
            bool receivedBeforeReady = !(_state == State.Ready);

            try
            {
                // Before Ready, unreliable messages are ignored. The first reliable message holds
                // the full datastore and moves the room to Ready.
                if (_state != State.Ready)
                {
                    // If we're still negotiating the datastore options, do that.
                    if (reliable)
                    {
                        // Room time is refreshed before the initial state is deserialized.
                        _time = _client.RoomTime();

                        // When receiving a reliable update, deserialize the options and move forward
                        _datastore.Deserialize(data);

                        // Since this initial deserialization can take a while and might even be longer than
                        // datastoreFrameDuration in the default case, always make sure we send a datastore
                        // update at least one frame after deserializing the initial state.
                        _deltaTime = 0;

                        SetState(State.Ready);
                    }
                }
                else
                {
                    // Normal messages past this point.
                    SafeDispatchOnWillRead();

                    _datastore.DeserializeDeltaUpdates(data, reliable, fromSelf, _time);

                    SafeDispatchOnDidRead();
                }
            }
            catch (Exception exception)
            {
                // A failure during setup is analyzed as non-reliable whatever the transport flag
                // was.
                bool reliableForAnalysis = reliable;
                if (receivedBeforeReady)
                {
                    reliableForAnalysis = false;
                }

                Debug.LogException(exception);
                BufferAnalyzer bufferAnalyzer = new BufferAnalyzer();
                Debug.LogError("Failed to deserialize incoming datastore message. Disconnecting. (" + receivedBeforeReady.ToString() + ") (" + reliable.ToString() + "): " + bufferAnalyzer.AnalyzeBuffer(new ReadBuffer(data), reliableForAnalysis, true));
                // Any deserialize failure ends the connection. The Disconnect task is not awaited.
                Disconnect();
            }
        }

        /// <summary>
        /// Each Safe dispatch catches and logs an exception from a handler. A multicast invoke
        /// stops at the first handler that throws, so later handlers for that event do not run.
        /// </summary>
        void SafeDispatchOnWillWrite()
        {
            try
            {
                onWillWrite?.Invoke(this);
            }
            catch (Exception exception)
            {
                Debug.LogError("Caught exception while dispatching onWillWrite; some handlers may not have fired.");
                Debug.LogException(exception);
            }
        }

        void SafeDispatchOnWillRead()
        {
            try
            {
                onWillRead?.Invoke(this);
            }
            catch (Exception exception)
            {
                Debug.LogError("Caught exception while dispatching onWillRead; some handlers may not have fired.");
                Debug.LogException(exception);
            }
        }

        void SafeDispatchOnDidWrite()
        {
            try
            {
                onDidWrite?.Invoke(this);
            }
            catch (Exception exception)
            {
                Debug.LogError("Caught exception while dispatching onDidWrite; some handlers may not have fired.");
                Debug.LogException(exception);
            }
        }

        void SafeDispatchOnDidRead()
        {
            try
            {
                onDidRead?.Invoke(this);
            }
            catch (Exception exception)
            {
                Debug.LogError("Caught exception while dispatching onDidRead; some handlers may not have fired.");
                Debug.LogException(exception);
            }
        }
        #endregion

        #region RPC
        /// <summary>
        /// Sends a message this room. The message will be delivered to remote clients in this room by
        /// the rpcMessageReceived event.
        /// </summary>
        /// <param name="data">Binary data, up to 1170 bytes in length if reliable is false or
        /// 1142 bytes in length if reliable is true.</param>
        /// <param name="dataLength">Length of valid bytes in the data array.</param>
        /// <param name="reliable">If true the message is sent using a reliable transport. If false
        /// the message is sent using an unreliable transport.</param>
        /// <returns>True if message was queued to send.</returns>
        public bool SendRPCMessage(byte[] data, int dataLength, bool reliable)
        {
            // Throws unless the room is Ready. The audio methods below instead return null when
            // there is no client.
            if (_client == null || !connected)
            {
                throw new InvalidOperationException("Unable to send RPC. Not connected to a room.");
            }

            return _client.SendRPCMessage(data, dataLength, reliable);
        }

        void ReceivedRPCMessage(Normal.Realtime.Native.Client client, int senderID, byte[] data, bool reliable)
        {
            try
            {
                if (rpcMessageReceived != null)
                {
                    // An exception thrown by a handler is logged and does not reach the native
                    // client.
                    rpcMessageReceived(this, senderID, data, reliable);
                }
            }
            catch (System.Exception exception)
            {
                Debug.LogException(exception);
            }
        }
        #endregion

        #region Utilities
        /// <summary>
        /// Create a new audio input stream.
        /// </summary>
        /// <param name="voice">If true audio processing (echo cancellation, frequency domain filters, peak limiters) are applied before CompressedAudio() is called and the
        /// compressor is configured for voice.</param>
        /// <param name="sampleRate">The sample rate of the stream. Must be 8khz, 16khz, 24khz, 32khz, 44.1khz or 48khz.</param>
        /// <param name="channels">The number of channels in the stream. Must be 1 or 2.</param>
        /// <returns>A new audio input stream.</returns>
        public AudioInputStream CreateAudioInputStream(bool voice, int sampleRate, int channels)
        {
            // Returns null when there is no client, including before Connect finishes.
            if (_client == null)
            {
                return null;
            }
            return _client.CreateAudioInputStream(voice, sampleRate, channels);
        }

        /// <summary>
        /// Get an audio output stream given the clientID and streamID provided with an RPC.
        /// </summary>
        /// <param name="clientID">The sender's client ID (i.e., senderID as provided to RPC()).</param>
        /// <param name="streamID">The sender's stream ID.</param>
        /// <returns>An audio output stream.</returns>
        public AudioOutputStream GetAudioOutputStream(int clientID, int streamID)
        {
            if (_client == null)
            {
                return null;
            }
            return _client.GetAudioOutputStream(clientID, streamID);
        }
        #endregion
    }
}
