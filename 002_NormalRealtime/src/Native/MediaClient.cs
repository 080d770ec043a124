using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Normal.Realtime.Native
{
    internal class MediaClient : IDisposable
    {
        // Moments in the life cycle of a MediaClient.
        public enum State
        {
            New = 0,          // Not yet tried to connect to a room.
            Connecting = 1,   // Trying to connect to the room.
            Connected = 2,    // Successfully connected to the room.
            Disconnected = 3, // Disconnected after having been connected.
            Error = 4,        // Errored.
        };

        public delegate void StateChanged(MediaClient client, State currentState, State previousState);
        public event StateChanged stateChanged;
        /// <summary>
        /// Updated only while ProcessEvents drains StateChanged events, so it lags the native side
        /// until polled.
        /// </summary>
        public State state { get; private set; } = State.New;

        // Audio producers for this client. These are the audio streams produced by this client and
        // are available to everybody connected to the same room.
        public IReadOnlyDictionary<string, AudioProducer> producers { get { return _producers; } }
        private Dictionary<string, AudioProducer> _producers = new Dictionary<string, AudioProducer>();

        // Audio consumers for this client. These are all the audio streams of all the other
        // clients connected to the same room.
        public IReadOnlyDictionary<string, AudioConsumer> consumers { get { return _consumers; } }
        private Dictionary<string, AudioConsumer> _consumers = new Dictionary<string, AudioConsumer>();

        public delegate void AudioConsumerCreated(MediaClient client, AudioConsumer audioConsumer);
        public event AudioConsumerCreated audioConsumerCreated;
        public delegate void AudioConsumerClosed(MediaClient client, AudioConsumer audioConsumer);
        public event AudioConsumerClosed audioConsumerClosed;

        // Native pointer to the media client
        private IntPtr _native;

        // Always return the same weak reference to this object (for native calls).
        private WeakReference<MediaClient> _weakThis;

        // Synchronous main constructor that takes the server answer (text) as argument.
        public MediaClient(string serverAnswer)
        {
            // One weak reference is shared by every producer and consumer, so they can reach this
            // client without keeping it alive.
            _weakThis = new WeakReference<MediaClient>(this);
            _native = Plugin.MediaClientCreate(serverAnswer);
        }

        ~MediaClient()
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
            // The handle is zeroed after deletion, so repeated Dispose calls do nothing and later
            // native calls throw instead of passing a freed pointer.
            if (_native != IntPtr.Zero)
            {
                Plugin.MediaClientDelete(_native);
                _native = IntPtr.Zero;
            }
        }

        // Disconnect from the room.
        public void Disconnect()
        {
            // Every native call checks the handle first, so after Dispose each one throws instead
            // of reaching the plugin.
            if (_native == IntPtr.Zero)
            {
                throw RealtimeNativeException.NativePointerIsNull("MediaClient");
            }

            Plugin.MediaClientDisconnect(_native);
        }

        // Process the incoming messages.
        public void ProcessIncomingMessages()
        {
            if (_native == IntPtr.Zero)
            {
                throw RealtimeNativeException.NativePointerIsNull("MediaClient");
            }

            Plugin.MediaClientProcessIncomingMessages(_native);
        }

        // Types of events the client can receive on each "tick."
        public enum EventType
        {
            /// <summary>
            /// Values must match the codes the plugin returns. 1 has no case, so receiving it, or
            /// any unlisted code, throws out of ProcessEvents.
            /// </summary>
            StateChanged = 0,
            AudioConsumerCreated = 2,
            AudioConsumerClosed = 3,
        }

        public void ProcessEvents()
        {
            if (_native == IntPtr.Zero)
            {
                throw RealtimeNativeException.NativePointerIsNull("MediaClient");
            }

            // Poll for more work here
            var eventType = -1;
            // Drains every queued event in one call, and a negative type means the queue is empty.
            // Each event's payload is read right after its type and before the next type is
            // fetched. A handler that disposes the client ends the loop.
            while (_native != IntPtr.Zero && (eventType = Plugin.MediaClientGetNextAvailableEventType(_native)) >= 0)
            {
                switch (eventType)
                {
                    case (int)EventType.StateChanged:
                    {
                        var currentState = (State)Plugin.MediaClientGetStateChangedEventState(_native);
                        ReceiveStateChangedEvent(currentState);
                        break;
                    }

                    case (int)EventType.AudioConsumerCreated:
                    {
                        var streamID = Plugin.MediaClientGetAudioConsumerCreatedEventStreamID(_native);
                        ReceiveAudioConsumerCreatedEvent(streamID);
                        break;
                    }

                    case (int)EventType.AudioConsumerClosed:
                    {
                        var streamID = Plugin.MediaClientGetAudioConsumerClosedEventStreamID(_native);
                        ReceiveAudioConsumerClosedEvent(streamID);
                        break;
                    }

                    default:
                        throw new Exception($"Unknown MediaClient event type received. This is a bug! ({eventType})");
                }
            }
        }

        // Pending event: [Client is entering state = <state>]
        private void ReceiveStateChangedEvent(State currentState)
        {
            // Handlers receive (current, previous), the reverse of the argument order in
            // MediaRoom.StateChanged.
            var previousState = this.state;
            this.state = currentState;

            if (stateChanged != null)
            {
                try
                {
                    stateChanged(this, currentState, previousState);
                }
                catch (Exception e)
                {
                    UnityEngine.Debug.LogException(e);
                }
            }
        }

        // Return the list of audio devices that can be used to produce audio.
        public static async Task<AudioInputDevice[]> GetAudioInputDevices()
        {
            // Label and ID at the same index describe one device. A count of zero yields an empty
            // array. The native task is deleted only after all results are read.
            var task = await Plugin.WrapTask(Plugin.MediaClientGetAudioInputDevicesTask());

            var deviceCount = Plugin.MediaClientGetAudioInputDevicesCountTaskResult(task);

            var devices = new AudioInputDevice[deviceCount];

            for (var i = 0; i < deviceCount; i++)
            {
                var label = Plugin.MediaClientGetAudioInputDevicesLabelTaskResult(task, i);
                var id = Plugin.MediaClientGetAudioInputDevicesDeviceIDTaskResult(task, i);

                devices[i] = new AudioInputDevice(label, id);
            }

            Plugin.TaskDeleteTask(task);

            return devices;
        }

        // Return the list of audio devices that can be used to consume audio.
        public static async Task<AudioOutputDevice[]> GetAudioOutputDevices()
        {
            // Same sequence as for input devices: read every index, then delete the task.
            var task = await Plugin.WrapTask(Plugin.MediaClientGetAudioOutputDevicesTask());

            var deviceCount = Plugin.MediaClientGetAudioOutputDevicesCountTaskResult(task);

            var devices = new AudioOutputDevice[deviceCount];

            for (var i = 0; i < deviceCount; i++)
            {
                var label = Plugin.MediaClientGetAudioOutputDevicesLabelTaskResult(task, i);
                var id = Plugin.MediaClientGetAudioOutputDevicesDeviceIDTaskResult(task, i);

                devices[i] = new AudioOutputDevice(label, id);
            }

            Plugin.TaskDeleteTask(task);

            return devices;
        }

        public async Task<AudioProducer> CreateMicrophoneAudioProducer(string deviceID)
        {
            if (_native == IntPtr.Zero)
            {
                throw RealtimeNativeException.NativePointerIsNull("MediaClient");
            }

            var task = await Plugin.WrapTask(Plugin.MediaClientCreateMicrophoneAudioProducerTask(_native, deviceID));

            var id = Plugin.MediaClientCreateMicrophoneAudioProducerTaskResult(task);

            Plugin.TaskDeleteTask(task);

            var producer = new AudioProducer(_weakThis, id);
            // The stream ID returned by the plugin is the key. Add throws ArgumentException if
            // that ID is already present.
            _producers.Add(id, producer);

            return producer;
        }

        // Close an audio producer.
        public async Task CloseAudioProducer(AudioProducer audioProducer)
        {
            if (_native == IntPtr.Zero)
            {
                throw RealtimeNativeException.NativePointerIsNull("MediaClient");
            }

            var task = await Plugin.WrapTask(Plugin.MediaClientCloseAudioProducerTask(_native, audioProducer.id));

            Plugin.TaskDeleteTask(task);

            // Removed only after the native close completes. If the close throws, the entry stays.
            _producers.Remove(audioProducer.id);
        }

        // Pending event: [an audio consumer was created on the client]
        private void ReceiveAudioConsumerCreatedEvent(string streamID)
        {
            // Consumers are created only from plugin events and keyed by stream ID. A repeated ID
            // makes Add throw out of ProcessEvents before handlers run.
            var audioConsumer = new AudioConsumer(_weakThis, streamID);
            _consumers.Add(streamID, audioConsumer);

            if (audioConsumerCreated != null)
            {
                try
                {
                    audioConsumerCreated(this, audioConsumer);
                }
                catch (Exception e)
                {
                    UnityEngine.Debug.LogException(e);
                }
            }
        }

        // Pending event: [an audio consumer was closed on the client]
        private void ReceiveAudioConsumerClosedEvent(string streamID)
        {
            // A close for an unknown stream is logged and ignored rather than thrown.
            if (!_consumers.TryGetValue(streamID, out var audioConsumer))
            {
                UnityEngine.Debug.LogError("MediaClient: Received AudioConsumerClosed event but could not find corresponding consumer.");
                return;
            }

            // Removed before handlers run, so handlers already see the collection without this
            // stream.
            _consumers.Remove(streamID);

            if (audioConsumerClosed != null)
            {
                try
                {
                    audioConsumerClosed(this, audioConsumer);
                }
                catch (Exception e)
                {
                    UnityEngine.Debug.LogException(e);
                }
            }
        }

        // Mute the given audio producer.
        public void AudioProducerSetMute(AudioProducer audioProducer, bool mute)
        {
            if (_native == IntPtr.Zero)
            {
                throw RealtimeNativeException.NativePointerIsNull("MediaClient");
            }

            // Mute and level calls address the plugin by ID only, without checking _producers or
            // _consumers.
            Plugin.MediaClientSetProducerMute(_native, audioProducer.id, mute);
        }

        // Return whether the given audio producer is muted (true) or not (false).
        public bool AudioProducerGetMute(AudioProducer audioProducer)
        {
            if (_native == IntPtr.Zero)
            {
                throw RealtimeNativeException.NativePointerIsNull("MediaClient");
            }

            return Plugin.MediaClientGetProducerMute(_native, audioProducer.id);
        }

        // Mute the given audio consumer.
        public void AudioConsumerSetMute(AudioConsumer audioConsumer, bool mute)
        {
            if (_native == IntPtr.Zero)
            {
                throw RealtimeNativeException.NativePointerIsNull("MediaClient");
            }

            Plugin.MediaClientSetConsumerMute(_native, audioConsumer.id, mute);
        }

        // Return whether the given audio consumer is muted (true) or not (false).
        public bool AudioConsumerGetMute(AudioConsumer audioConsumer)
        {
            if (_native == IntPtr.Zero)
            {
                throw RealtimeNativeException.NativePointerIsNull("MediaClient");
            }

            return Plugin.MediaClientGetConsumerMute(_native, audioConsumer.id);
        }

        // Return the audio level of the given audio producer.
        public float AudioProducerGetAudioLevel(AudioProducer audioProducer)
        {
            if (_native == IntPtr.Zero)
            {
                throw RealtimeNativeException.NativePointerIsNull("MediaClient");
            }

            return Plugin.MediaClientGetProducerAudioLevel(_native, audioProducer.id);
        }

        // Return the audio level of the given audio consumer.
        public float AudioConsumerGetAudioLevel(AudioConsumer audioConsumer)
        {
            if (_native == IntPtr.Zero)
            {
                throw RealtimeNativeException.NativePointerIsNull("MediaClient");
            }

            return Plugin.MediaClientGetConsumerAudioLevel(_native, audioConsumer.id);
        }
    }
}
