/*
 * Connects to a media room in two phases: Connect checks the options and then runs RequestRoom,
 * which asks the matcher for a room and installs the returned native client. Connect calls are
 * serialized. Each new call cancels the previous call's token and then waits for that call's task
 * before it replaces the client. After that, the client's own state events are turned into
 * MediaRoom states and raised through stateChanged. Tick must be called repeatedly, because client
 * messages and events are processed only inside it. Disconnect cancels any pending request, waits
 * for it to finish and then disconnects the client.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Normal.Realtime
{
    public class MediaRoom : IDisposable
    {
        public enum State
        {
            Disconnected,
            RequestingRoom,
            ConnectingToRoom,
            Connected,
            Error
        }

        /// <summary>
        /// This value and _state are always assigned together in SetState. The derived flags below
        /// read _state.
        /// </summary>
        public State state { get; private set; } = State.Disconnected;
        public delegate void StateChanged(MediaRoom room, State previousState, State state);
        public event StateChanged stateChanged;
        public bool connecting => _state == State.RequestingRoom || _state == State.ConnectingToRoom;
        public bool connected => _state == State.Connected;
        /// <summary>
        /// This flag is true for Error as well, so an errored room counts as disconnected.
        /// </summary>
        public bool disconnected => _state == State.Disconnected || _state == State.Error;
        public bool error => _state == State.Error;

        private State _state = State.Disconnected;

        // Asynchronous request to connect to a room, if one is in progress
        private Task _activeRequestRoomOperation;
        /// <summary>
        /// A new source is created on every Connect call. Only the call whose task is still active
        /// clears it.
        /// </summary>
        private CancellationTokenSource _activeRequestRoomOperationCancellationTokenSource;

        public bool debugLogging { get { return _debugLogging; } set { _debugLogging = value; } }

        /// <summary>
        /// These two properties dereference _client without a null check. Read them only while a
        /// client is installed.
        /// </summary>
        public IReadOnlyDictionary<string, Native.AudioProducer> producers { get { return _client.producers; } }
        public IReadOnlyDictionary<string, Native.AudioConsumer> consumers { get { return _client.consumers; } }

        private Native.MediaClient _client;
        private bool _debugLogging = false;

        public MediaRoom()
        {
        }

        ~MediaRoom()
        {
            Dispose(false);
        }

        public void Dispose()
        {
            Dispose(true);

            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// When called from the finalizer, the cancellation source is left alone. The client is
        /// detached without being disposed, and it is released later by its own finalizer.
        /// </summary>
        private void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (_activeRequestRoomOperation != null)
                {
                    _activeRequestRoomOperationCancellationTokenSource.Cancel();
                }
            }

            SetClient(null, disposing);
        }

        /// <summary>
        /// If validation fails, the state becomes Error and the original validation exception is
        /// rethrown unchanged.
        /// </summary>
        public async Task Connect(string roomName, Room.ConnectOptions connectOptions)
        {
            try
            {
                Room.ValidateRoomNameAndConnectOptions(roomName, connectOptions);
            }
            catch (Exception)
            {
                SetState(State.Error);
                throw;
            }

            // Cancel any previous ConnectToRoom() attempt that is still waiting
            if (_activeRequestRoomOperation != null)
            {
                _activeRequestRoomOperationCancellationTokenSource.Cancel();
            }

            _activeRequestRoomOperationCancellationTokenSource = new CancellationTokenSource();
            var cancellationToken = _activeRequestRoomOperationCancellationTokenSource.Token;
            // The previous task is passed in so that the new request waits for the old one to end.
            // For example, Connect("a") is pending and Connect("b") is called: b cancels a's
            // token, and b's RequestRoom awaits a's task before it disposes any client.
            Task requestRoomOperation = _activeRequestRoomOperation = RequestRoom(roomName, connectOptions, cancellationToken, _activeRequestRoomOperation);

            try
            {
                await requestRoomOperation;
                // The state reaches ConnectingToRoom only after a client has been installed. This
                // state is what lets ClientTick start processing that client's events.
                SetState(State.ConnectingToRoom);
            }
            // Don't let a cancelled connect request complete any potentially in-progress later request
            catch (Exception e) when (_activeRequestRoomOperation == requestRoomOperation)
            {
                _activeRequestRoomOperation = null;
                _activeRequestRoomOperationCancellationTokenSource = null;

                // Cancellation leaves the room Disconnected and rethrows the
                // OperationCanceledException. Any other failure sets Error and is wrapped with the
                // matcher message.
                var cancelled = e is OperationCanceledException;
                SetState(cancelled ? State.Disconnected : State.Error);

                if (cancelled)
                {
                    throw;
                }
                else
                {
                    throw new Exception("Failed to request room from the matcher.", e);
                }
            }
            finally
            {
                // The fields are cleared only by the call that still owns them, so a finished
                // older call cannot erase a newer request's task and token.
                if (_activeRequestRoomOperation == requestRoomOperation)
                {
                    _activeRequestRoomOperation = null;
                    _activeRequestRoomOperationCancellationTokenSource = null;
                }
            }
        }

        public async Task Disconnect()
        {
            // The pending request is cancelled and awaited, and any exception from it is
            // swallowed. This keeps a later RequestRoom step from installing a client after
            // Disconnect has run.
            if (_activeRequestRoomOperation != null)
            {
                _activeRequestRoomOperationCancellationTokenSource.Cancel();

                try
                {
                    // Wait for any in-progress process to request room to be cancelled.
                    if (_activeRequestRoomOperation != null)
                    {
                        await _activeRequestRoomOperation;
                    }
                }
                catch { }
            }

            // The null check matters because a cancelled request may already have set the client
            // to null.
            _client?.Disconnect();

            // Set the state to Disconnected immediately since calling Disconnect shouldn't do anything else
            if (state != State.Disconnected && state != State.Error)
            {
                SetState(State.Disconnected);
            }
        }

        private async Task RequestRoom(string roomName, Room.ConnectOptions connectOptions, CancellationToken cancellationToken, Task previousTask = null)
        {
            // Wait for a previously cancelled RequestRoom() call to finish before we start
            try
            {
                if (previousTask != null)
                {
                    await previousTask;
                }
            }
            catch { }

            // Cancellation is checked only after the previous request has finished, so a cancelled
            // call never disposes a client that a newer call depends on.
            cancellationToken.ThrowIfCancellationRequested();

            // The old client is disposed before the matcher request, so no client exists during
            // RequestingRoom.
            SetClient(null);

            SetState(State.RequestingRoom);

            var client = await MatcherRequests.RequestMediaRoomAndCreateMediaClient(connectOptions.appKey, roomName, connectOptions.matcherURL, connectOptions.webhookContext, cancellationToken, _debugLogging);

            // If the request was cancelled after the matcher returned, the new client is disposed
            // so it is not kept, and then OperationCanceledException is thrown.
            if (cancellationToken.IsCancellationRequested)
            {
                client.Dispose();
                cancellationToken.ThrowIfCancellationRequested();
            }

            if (this == null)
            {
                throw new Exception("Room object destroyed while connecting to a room");
            }

            SetClient(client);
        }

        /// <summary>
        /// Setting the same state again does nothing, so no event is raised twice. Exceptions from
        /// handlers are logged and not propagated.
        /// </summary>
        private void SetState(State state)
        {
            if (state == _state)
            {
                return;
            }

            var previousState = _state;
            _state = state;
            this.state = state;

            if (stateChanged != null)
            {
                try
                {
                    stateChanged(this, previousState, state);
                }
                catch (Exception e)
                {
                    UnityEngine.Debug.LogException(e);
                }
            }
        }

        /// <summary>
        /// Handlers are removed from the old client before the field is replaced, so events from a
        /// discarded client no longer reach this room.
        /// </summary>
        private void SetClient(Native.MediaClient client, bool disposePreviousClient = true)
        {
            if (_client != null)
            {
                _client.stateChanged -= HandleStateChanged;
                _client.audioConsumerCreated -= HandleAudioConsumerCreated;
                _client.audioConsumerClosed -= HandleAudioConsumerClosed;
                if (disposePreviousClient)
                {
                    _client.Dispose();
                }
            }

            _client = client;

            if (_client != null)
            {
                _client.stateChanged += HandleStateChanged;
                _client.audioConsumerCreated += HandleAudioConsumerCreated;
                _client.audioConsumerClosed += HandleAudioConsumerClosed;
            }
        }

        public void Tick()
        {
            if (_client == null)
            {
                return;
            }

            // Without a client there is nothing to process. Otherwise ClientTick also checks the
            // room state.
            ClientTick();
        }

        private void ClientTick()
        {
            // During Disconnected, RequestingRoom or Error, nothing is processed. Events queued by
            // the client wait until the state is ConnectingToRoom.
            if (_state != State.ConnectingToRoom && _state != State.Connected)
            {
                return;
            }

            _client.ProcessIncomingMessages();
            _client.ProcessEvents();
        }

        /// <summary>
        /// The parameters arrive in the order current state, then previous state, matching
        /// MediaClient's delegate. The client's New state causes no change.
        /// </summary>
        private void HandleStateChanged(Native.MediaClient client, Native.MediaClient.State currentState, Native.MediaClient.State previousState)
        {
            switch(currentState)
            {
                case Native.MediaClient.State.Connecting:
                    SetState(State.ConnectingToRoom);
                    break;
                case Native.MediaClient.State.Connected:
                    SetState(State.Connected);
                    break;
                case Native.MediaClient.State.Disconnected:
                    SetState(State.Disconnected);
                    break;
                case Native.MediaClient.State.Error:
                    SetState(State.Error);
                    break;
                case Native.MediaClient.State.New:
                    break;
                default:
                    UnityEngine.Debug.LogError($"MediaRoom: MediaClient state changed to unknown client state: {currentState}. This is a bug.");
                    break;
            }
        }

        /// <summary>
        /// When no client is installed, this returns null rather than a faulted task, so callers
        /// must check for null before awaiting.
        /// </summary>
        public Task<Native.AudioProducer> CreateMicrophoneAudioProducer(string deviceID)
        {
            return _client?.CreateMicrophoneAudioProducer(deviceID);
        }

        /// <summary>
        /// These handlers are subscribed in SetClient. The consumer itself is already added to or
        /// removed from the client's dictionary, which the consumers property exposes.
        /// </summary>
        private void HandleAudioConsumerCreated(Native.MediaClient client, Native.AudioConsumer consumer)
        {
        }

        private void HandleAudioConsumerClosed(Native.MediaClient client, Native.AudioConsumer consumer)
        {
        }
    }
}
