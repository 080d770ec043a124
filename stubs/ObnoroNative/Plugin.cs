// Stand-in for the Obnoro native plugin (Normal.Realtime.Native.Plugin, compiled into Normal.Realtime): the members
// Matcher, MediaClient, LocalMediaDevices and Client call, done in managed code. Each Matcher, Client and
// MediaClient holds one TCP connection to the server stand-in (stubs/ObnoroServer) at the host and port of the
// matcher URL (e.g. "ws://127.0.0.1:PORT"); the matcher's server answer names the room to join the same way
// ("obnoro://127.0.0.1:PORT/ROOMID"). Frames are [int32 length][op byte][fields] as ObnoroServer/Server.cs reads them.
// Background threads only read sockets and queue frames; MatcherTick, ClientReceiveIncomingMessages and
// MediaClientProcessIncomingMessages drain the queues on the caller's (main) thread. Handles are GCHandles; task
// handles complete (WrapTask) when the server has answered. Audio hardware is a stand-in device pair, levels are 0;
// a client's audio streams are only announced through the room server (no samples travel).
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

namespace Normal.Realtime.Native
{
    /// <summary>
    /// Every native object lives behind a GCHandle: each Create or Make allocates one, each Delete
    /// frees it, and Get casts its target, so a handle must not be used after its Delete. Reading a
    /// client message takes a fixed order: ClientReceiveIncomingMessages fills the queue,
    /// ClientGetNextMessageType makes one entry current, and then the matching Get…MessageEvent and
    /// ClientCopyMessageData read that entry, copying as many bytes as the caller's buffer holds.
    /// Media events follow the same next-then-read pattern through
    /// MediaClientGetNextAvailableEventType. Media requests are numbered, and an OpTaskDone frame
    /// completes the matching task with a string result. End fails every pending task. Matcher
    /// queries for a GUID that is not known return a failed request instead of throwing.
    /// </summary>
    internal static class Plugin
    {
        // Frame ops, as in ObnoroServer/Server.cs.
        const byte OpMatch = 1, OpJoin = 2, OpJoined = 3, OpPersistence = 4, OpRPC = 5, OpProduce = 6,
            OpCloseProducer = 7, OpTaskDone = 8, OpConsumerCreated = 9, OpConsumerClosed = 10, OpError = 11,
            OpAudioStreamOpened = 12, OpAudioStreamClosed = 13;

        static IntPtr Alloc(object o) => GCHandle.ToIntPtr(GCHandle.Alloc(o));
        static T Get<T>(IntPtr handle) => (T)GCHandle.FromIntPtr(handle).Target;
        static void Free(IntPtr handle) => GCHandle.FromIntPtr(handle).Free();

        /// <summary>One TCP connection. received gets each frame's payload, then null when the connection ends.</summary>
        sealed class Link
        {
            public readonly ConcurrentQueue<byte[]> received = new ConcurrentQueue<byte[]>();
            public volatile string error;
            readonly TcpClient _tcp = new TcpClient();
            readonly List<byte[]> _unsent = new List<byte[]>();
            NetworkStream _stream;

            public Link(Uri uri)
            {
                Task.Run(async () =>
                {
                    try
                    {
                        await _tcp.ConnectAsync(uri.Host, uri.Port);
                        _tcp.NoDelay = true;
                        lock (_unsent)
                        {
                            _stream = _tcp.GetStream();
                            foreach (var frame in _unsent) _stream.Write(frame);
                        }
                        var header = new byte[4];
                        while (true)
                        {
                            await _stream.ReadExactlyAsync(header);
                            var payload = new byte[BitConverter.ToInt32(header)];
                            await _stream.ReadExactlyAsync(payload);
                            received.Enqueue(payload);
                        }
                    }
                    catch (EndOfStreamException) { }
                    catch (Exception e) { error = e.Message; }
                    received.Enqueue(null);
                });
            }

            public void Send(params object[] fields)
            {
                var frame = ObnoroStandIn.Frame.Encode(fields);
                lock (_unsent)
                {
                    try
                    {
                        if (_stream != null) _stream.Write(frame);
                        else _unsent.Add(frame);
                    }
                    catch (Exception) { } // The reading side reports the broken connection.
                }
            }

            /// <summary>Returns the next frame (null once the connection ended) or false when none is queued.</summary>
            public bool Next(out BinaryReader frame)
            {
                frame = null;
                if (!received.TryDequeue(out var payload)) return false;
                if (payload != null) frame = new BinaryReader(new MemoryStream(payload));
                return true;
            }

            public void Close() => _tcp.Dispose();
        }

        /// <summary>A task handle's object; done completes with the handle itself.</summary>
        sealed class NativeTask
        {
            public readonly TaskCompletionSource<IntPtr> done = new TaskCompletionSource<IntPtr>(TaskCreationOptions.RunContinuationsAsynchronously);
            public IntPtr handle;
            public object result;

            public static IntPtr Make(out NativeTask task)
            {
                task = new NativeTask();
                return task.handle = Alloc(task);
            }

            public void Complete(object value)
            {
                result = value;
                done.TrySetResult(handle);
            }
        }

        public static Task<IntPtr> WrapTask(IntPtr task) => Get<NativeTask>(task).done.Task;

        public static void TaskDeleteTask(IntPtr task) => Free(task);

        #region Matcher
        sealed class NativeMatcher
        {
            public Uri uri;
            public Link link;
            public string linkError;
            public readonly Dictionary<string, Request> requests = new Dictionary<string, Request>();
        }

        sealed class Request
        {
            public Matcher.RequestState state = Matcher.RequestState.RequestSent;
            public string message, responseType, serverAnswer;
            public List<(string name, string address)> clusters;
        }

        /// <summary>Throws UriFormatException for an address that is no absolute URL.</summary>
        public static IntPtr MatcherCreate(string address) => Alloc(new NativeMatcher { uri = new Uri(address) });

        public static void MatcherDelete(IntPtr matcher)
        {
            Get<NativeMatcher>(matcher).link?.Close();
            Free(matcher);
        }

        public static void MatcherConnect(IntPtr matcher)
        {
            var m = Get<NativeMatcher>(matcher);
            m.link?.Close();
            m.link = new Link(m.uri);
            m.linkError = null;
        }

        public static void MatcherDisconnect(IntPtr matcher)
        {
            var m = Get<NativeMatcher>(matcher);
            m.link?.Close();
            m.link = null;
            FailRequests(m, "Matcher disconnected.");
        }

        static void FailRequests(NativeMatcher m, string message)
        {
            m.linkError = message;
            foreach (var request in m.requests.Values)
            {
                if (request.state == Matcher.RequestState.RequestSent)
                {
                    request.state = Matcher.RequestState.RequestFailed;
                    request.message = message;
                }
            }
        }

        public static void MatcherTick(IntPtr matcher)
        {
            var m = Get<NativeMatcher>(matcher);
            while (m.link != null && m.link.Next(out var frame))
            {
                if (frame == null)
                {
                    FailRequests(m, "Connection to matcher at " + m.uri + " ended: " + (m.link.error ?? "closed by the server."));
                    m.link = null;
                    break;
                }
                frame.ReadByte(); // OpMatch
                string guid = frame.ReadString();
                bool ok = frame.ReadBoolean();
                string typeOrError = frame.ReadString();
                string answer = frame.ReadString();
                var clusters = new List<(string, string)>();
                for (int count = frame.ReadInt32(); count > 0; count--) clusters.Add((frame.ReadString(), frame.ReadString()));
                if (!m.requests.TryGetValue(guid, out var request)) continue;
                request.state = ok ? Matcher.RequestState.RequestReceivedSuccess : Matcher.RequestState.RequestReceivedError;
                (request.responseType, request.serverAnswer, request.message) = ok ? (typeOrError, answer, (string)null) : (null, null, typeOrError);
                request.clusters = typeOrError == "PingClusters" ? clusters : null;
            }
        }

        static Request GetRequest(IntPtr matcher, string requestGUID)
        {
            return Get<NativeMatcher>(matcher).requests.TryGetValue(requestGUID, out var request) ? request
                : new Request { state = Matcher.RequestState.RequestFailed, message = "Unknown request." };
        }

        public static int MatcherGetRequestState(IntPtr matcher, string requestGUID) => (int)GetRequest(matcher, requestGUID).state;

        public static string MatcherGetRequestErrorMessage(IntPtr matcher, string requestGUID) => GetRequest(matcher, requestGUID).message;

        public static string MatcherGetRequestFailMessage(IntPtr matcher, string requestGUID) => GetRequest(matcher, requestGUID).message;

        public static void MatcherClearRequest(IntPtr matcher, string requestGUID) => Get<NativeMatcher>(matcher).requests.Remove(requestGUID);

        public static string MatcherConnectToRoom(IntPtr matcher, string requestType, string appKey, string roomName, string clientOffer, string webhookContext,
                                                  Cluster[] clusterPingResults, int clusterPingResultsCount, Region[] preferredRegions, int preferredRegionsCount)
        {
            var m = Get<NativeMatcher>(matcher);
            string guid = Guid.NewGuid().ToString();
            var request = new Request();
            m.requests.Add(guid, request);
            if (m.link == null)
            {
                request.state = Matcher.RequestState.RequestFailed;
                request.message = m.linkError ?? "Matcher is not connected.";
                return guid;
            }
            var fields = new List<object> { OpMatch, guid, requestType, appKey, roomName, clientOffer, webhookContext, clusterPingResultsCount };
            for (int i = 0; i < clusterPingResultsCount; i++)
            {
                fields.AddRange(new object[] { clusterPingResults[i].name, clusterPingResults[i].address, clusterPingResults[i].ping });
            }
            m.link.Send(fields.ToArray());
            return guid;
        }

        public static string MatcherGetConnectToRoomRequestResponseType(IntPtr matcher, string requestGUID) => GetRequest(matcher, requestGUID).responseType;

        public static int MatcherGetConnectToRoomRequestClustersToPingCount(IntPtr matcher, string requestGUID) => GetRequest(matcher, requestGUID).clusters?.Count ?? -1;

        public static string MatcherGetConnectToRoomRequestClustersToPingNameAtIndex(IntPtr matcher, string requestGUID, int index) => GetRequest(matcher, requestGUID).clusters[index].name;

        public static string MatcherGetConnectToRoomRequestClustersToPingAddressAtIndex(IntPtr matcher, string requestGUID, int index) => GetRequest(matcher, requestGUID).clusters[index].address;

        public static string MatcherGetConnectToRoomRequestServerAnswer(IntPtr matcher, string requestGUID) => GetRequest(matcher, requestGUID).serverAnswer ?? "";
        #endregion

        #region Client
        sealed class NativeClient
        {
            public Client.ClientState state = Client.ClientState.New;
            public Link link;
            public int clientID = -1, streamCount;
            public double roomTimeAtJoin;
            public readonly Stopwatch sinceJoin = new Stopwatch();
            public readonly Queue<(int type, int sender, bool reliable, byte[] data)> messages = new Queue<(int, int, bool, byte[])>();
            public (int type, int sender, bool reliable, byte[] data) current;
            public readonly HashSet<(int clientID, int streamID)> audioStreams = new HashSet<(int, int)>();
        }

        public static IntPtr ClientCreate() => Alloc(new NativeClient());

        public static void ClientDelete(IntPtr client)
        {
            Get<NativeClient>(client).link?.Close();
            Free(client);
        }

        public static string ClientStartConnection(IntPtr client) => "offer:" + Guid.NewGuid();

        /// <summary>Throws UriFormatException for an answer that is no absolute URL.</summary>
        public static void ClientConnect(IntPtr client, string serverAnswer)
        {
            var c = Get<NativeClient>(client);
            var uri = new Uri(serverAnswer);
            c.link?.Close();
            c.link = new Link(uri);
            c.link.Send(OpJoin, uri.AbsolutePath.Trim('/'));
            c.state = Client.ClientState.Connecting;
        }

        public static void ClientDisconnect(IntPtr client)
        {
            var c = Get<NativeClient>(client);
            c.link?.Close();
            c.link = null;
            c.audioStreams.Clear();
            c.state = Client.ClientState.Disconnected;
        }

        public static int ClientGetClientID(IntPtr client) => Get<NativeClient>(client).clientID;

        public static int ClientGetState(IntPtr client) => (int)Get<NativeClient>(client).state;

        public static double ClientGetRoomTime(IntPtr client)
        {
            var c = Get<NativeClient>(client);
            return c.clientID < 0 ? 0 : c.roomTimeAtJoin + c.sinceJoin.Elapsed.TotalSeconds;
        }

        public static void ClientReceiveIncomingMessages(IntPtr client)
        {
            var c = Get<NativeClient>(client);
            while (c.link != null && c.link.Next(out var frame))
            {
                if (frame == null)
                {
                    c.state = c.link.error != null || c.state == Client.ClientState.Connecting ? Client.ClientState.Failed : Client.ClientState.Closed;
                    c.link = null;
                    c.audioStreams.Clear();
                    break;
                }
                byte op = frame.ReadByte();
                if (op == OpJoined)
                {
                    c.clientID = frame.ReadInt32();
                    c.roomTimeAtJoin = frame.ReadDouble();
                    c.sinceJoin.Restart();
                    c.state = Client.ClientState.Connected;
                    break; // The connection is reported alone, a call before its first messages.
                }
                else if (op == OpPersistence || op == OpRPC)
                {
                    int sender = frame.ReadInt32();
                    bool reliable = frame.ReadBoolean();
                    c.messages.Enqueue((op == OpPersistence ? 0 : 1, sender, reliable, frame.ReadBytes(frame.ReadInt32())));
                }
                else if (op == OpAudioStreamOpened || op == OpAudioStreamClosed)
                {
                    var stream = (frame.ReadInt32(), frame.ReadInt32());
                    if (op == OpAudioStreamOpened) c.audioStreams.Add(stream);
                    else c.audioStreams.Remove(stream);
                }
                else if (op == OpError)
                {
                    UnityEngine.Debug.LogError("Room server: " + frame.ReadString());
                }
            }
        }

        /// <summary>Makes the next received message current: 0 persistence, 1 RPC, -1 none left.</summary>
        public static int ClientGetNextMessageType(IntPtr client)
        {
            var c = Get<NativeClient>(client);
            if (c.messages.Count == 0) return -1;
            c.current = c.messages.Dequeue();
            return c.current.type;
        }

        public static void ClientGetPersistenceMessageEvent(IntPtr client, out PersistenceMessageEvent messageEvent)
        {
            var m = Get<NativeClient>(client).current;
            messageEvent = new PersistenceMessageEvent { clientID = m.sender, messageLength = (UIntPtr)m.data.Length, reliable = (byte)(m.reliable ? 1 : 0) };
        }

        public static void ClientGetRPCMessageEvent(IntPtr client, out RPCMessageEvent messageEvent)
        {
            var m = Get<NativeClient>(client).current;
            messageEvent = new RPCMessageEvent { clientID = m.sender, messageLength = (UIntPtr)m.data.Length, reliable = (byte)(m.reliable ? 1 : 0) };
        }

        public static void ClientCopyMessageData(IntPtr client, byte[] buffer) => Buffer.BlockCopy(Get<NativeClient>(client).current.data, 0, buffer, 0, buffer.Length);

        public static void ClientSendPersistenceMessage(IntPtr client, byte[] data, int length, bool reliable)
        {
            Get<NativeClient>(client).link?.Send(OpPersistence, reliable, data.AsSpan(0, length).ToArray());
        }

        public static bool ClientSendRPCMessage(IntPtr client, byte[] data, int length, bool reliable)
        {
            var c = Get<NativeClient>(client);
            if (c.state != Client.ClientState.Connected) return false;
            c.link.Send(OpRPC, reliable, data.AsSpan(0, length).ToArray());
            return true;
        }

        /// <summary>Audio samples are not carried by the stand-in: a stream gets an ID, and the room server tells the room's other clients of it.</summary>
        public static int ClientCreateAudioInputStream(IntPtr client, bool voice, int sampleRate, int channels)
        {
            var c = Get<NativeClient>(client);
            int streamID = ++c.streamCount;
            if (c.state == Client.ClientState.Connected) c.link.Send(OpAudioStreamOpened, streamID);
            return streamID;
        }

        /// <summary>True for a stream another client of the room opened and has not dropped.</summary>
        public static bool ClientHasAudioOutputStream(IntPtr client, int clientID, int streamID) => Get<NativeClient>(client).audioStreams.Contains((clientID, streamID));
        #endregion

        #region MediaClient
        sealed class NativeMediaClient
        {
            public Link link;
            public readonly Queue<(int type, object value)> events = new Queue<(int, object)>();
            public (int type, object value) current;
            public readonly Dictionary<int, NativeTask> tasks = new Dictionary<int, NativeTask>();
            public int taskCount;
            public readonly Dictionary<string, bool> producerMute = new Dictionary<string, bool>(), consumerMute = new Dictionary<string, bool>();

            /// <summary>Queues a StateChanged event (MediaClient.EventType 0) with a MediaClient.State value.</summary>
            public void State(MediaClient.State state) => events.Enqueue((0, (int)state));

            public void End(MediaClient.State state, string message)
            {
                link?.Close();
                link = null;
                State(state);
                foreach (var task in tasks.Values) task.done.TrySetException(new Exception(message));
                tasks.Clear();
            }

            public IntPtr Request(byte op, string id)
            {
                var handle = NativeTask.Make(out var task);
                if (link == null)
                {
                    task.done.SetException(new Exception("MediaClient is not connected."));
                    return handle;
                }
                tasks.Add(++taskCount, task);
                link.Send(op, taskCount, id);
                return handle;
            }
        }

        public static IntPtr MediaClientCreate(string serverAnswer)
        {
            var uri = new Uri(serverAnswer);
            var c = new NativeMediaClient { link = new Link(uri) };
            c.link.Send(OpJoin, uri.AbsolutePath.Trim('/'));
            c.State(MediaClient.State.Connecting);
            return Alloc(c);
        }

        public static void MediaClientDelete(IntPtr mediaClient)
        {
            Get<NativeMediaClient>(mediaClient).link?.Close();
            Free(mediaClient);
        }

        public static void MediaClientDisconnect(IntPtr mediaClient) => Get<NativeMediaClient>(mediaClient).End(MediaClient.State.Disconnected, "MediaClient disconnected.");

        public static void MediaClientProcessIncomingMessages(IntPtr mediaClient)
        {
            var c = Get<NativeMediaClient>(mediaClient);
            while (c.link != null && c.link.Next(out var frame))
            {
                if (frame == null)
                {
                    string error = c.link.error;
                    c.End(error != null ? MediaClient.State.Error : MediaClient.State.Disconnected, error ?? "Media server closed the connection.");
                    break;
                }
                switch (frame.ReadByte())
                {
                    case OpJoined:
                        c.State(MediaClient.State.Connected);
                        break;
                    case OpTaskDone:
                        if (c.tasks.Remove(frame.ReadInt32(), out var task)) task.Complete(frame.ReadString());
                        break;
                    case OpConsumerCreated:
                        c.events.Enqueue(((int)MediaClient.EventType.AudioConsumerCreated, frame.ReadString()));
                        break;
                    case OpConsumerClosed:
                        string id = frame.ReadString();
                        c.consumerMute.Remove(id);
                        c.events.Enqueue(((int)MediaClient.EventType.AudioConsumerClosed, id));
                        break;
                    case OpError:
                        c.End(MediaClient.State.Error, frame.ReadString());
                        break;
                }
            }
        }

        /// <summary>Makes the next event current and returns its MediaClient.EventType, or -1 when none is left.</summary>
        public static int MediaClientGetNextAvailableEventType(IntPtr mediaClient)
        {
            var c = Get<NativeMediaClient>(mediaClient);
            if (c.events.Count == 0) return -1;
            c.current = c.events.Dequeue();
            return c.current.type;
        }

        public static int MediaClientGetStateChangedEventState(IntPtr mediaClient) => (int)Get<NativeMediaClient>(mediaClient).current.value;

        public static string MediaClientGetAudioConsumerCreatedEventStreamID(IntPtr mediaClient) => (string)Get<NativeMediaClient>(mediaClient).current.value;

        public static string MediaClientGetAudioConsumerClosedEventStreamID(IntPtr mediaClient) => (string)Get<NativeMediaClient>(mediaClient).current.value;

        // The stand-in audio hardware: one input and one output device; device tasks are done at once.
        static IntPtr DevicesTask(string label, string deviceID)
        {
            var handle = NativeTask.Make(out var task);
            task.Complete(new[] { (label, deviceID) });
            return handle;
        }

        static (string label, string deviceID) Device(IntPtr task, int index) => ((ValueTuple<string, string>[])Get<NativeTask>(task).result)[index];

        public static IntPtr MediaClientGetAudioInputDevicesTask() => DevicesTask("Stand-in Microphone", "stand-in-microphone");

        public static int MediaClientGetAudioInputDevicesCountTaskResult(IntPtr task) => ((Array)Get<NativeTask>(task).result).Length;

        public static string MediaClientGetAudioInputDevicesLabelTaskResult(IntPtr task, int index) => Device(task, index).label;

        public static string MediaClientGetAudioInputDevicesDeviceIDTaskResult(IntPtr task, int index) => Device(task, index).deviceID;

        public static IntPtr MediaClientGetAudioOutputDevicesTask() => DevicesTask("Stand-in Speakers", "stand-in-speakers");

        public static int MediaClientGetAudioOutputDevicesCountTaskResult(IntPtr task) => ((Array)Get<NativeTask>(task).result).Length;

        public static string MediaClientGetAudioOutputDevicesLabelTaskResult(IntPtr task, int index) => Device(task, index).label;

        public static string MediaClientGetAudioOutputDevicesDeviceIDTaskResult(IntPtr task, int index) => Device(task, index).deviceID;

        public static IntPtr MediaClientCreateMicrophoneAudioProducerTask(IntPtr mediaClient, string deviceID) => Get<NativeMediaClient>(mediaClient).Request(OpProduce, deviceID);

        public static string MediaClientCreateMicrophoneAudioProducerTaskResult(IntPtr task) => (string)Get<NativeTask>(task).result;

        public static IntPtr MediaClientCloseAudioProducerTask(IntPtr mediaClient, string producerID)
        {
            var c = Get<NativeMediaClient>(mediaClient);
            c.producerMute.Remove(producerID);
            return c.Request(OpCloseProducer, producerID);
        }

        public static void MediaClientSetProducerMute(IntPtr mediaClient, string producerID, bool mute) => Get<NativeMediaClient>(mediaClient).producerMute[producerID] = mute;

        public static bool MediaClientGetProducerMute(IntPtr mediaClient, string producerID) => Get<NativeMediaClient>(mediaClient).producerMute.GetValueOrDefault(producerID);

        public static void MediaClientSetConsumerMute(IntPtr mediaClient, string consumerID, bool mute) => Get<NativeMediaClient>(mediaClient).consumerMute[consumerID] = mute;

        public static bool MediaClientGetConsumerMute(IntPtr mediaClient, string consumerID) => Get<NativeMediaClient>(mediaClient).consumerMute.GetValueOrDefault(consumerID);

        public static float MediaClientGetProducerAudioLevel(IntPtr mediaClient, string producerID) => 0f;

        public static float MediaClientGetConsumerAudioLevel(IntPtr mediaClient, string consumerID) => 0f;
        #endregion
    }
}
