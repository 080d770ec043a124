/*
 * Drives the library's networking against a local ObnoroServer: DatastoreRoom connects and errors,
 * cancelling a connect that replaced an earlier one, RPC, audio streams, MediaRoom producers and
 * consumers, device lists, matcher retries and MatcherManager sharing. Everything runs from the
 * test thread: Pump steps the engine in 0.02 s frames and calls a tick action, usually the rooms'
 * Tick, until a condition holds, and fails after ten seconds. Await pumps until a task completes.
 * Engine.Reset runs in both the constructor and Dispose, so no engine state carries from one test
 * to the next.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Normal.Realtime;
using Normal.Realtime.Native;
using UnityEngine;
using Xunit;

/// <summary>
/// The library's rooms, matcher requests and media against the server stand-in on 127.0.0.1 (a free port per test).
/// Each test first runs a frame: that installs the engine's main-thread context in place of xunit's, so the
/// library's awaits (and MatcherManager's async void) continue in the frames the test runs.
/// </summary>
public sealed class NativeTests : IDisposable
{
    readonly ObnoroServer.Server _server = ObnoroServer.Server.Start(0);
    string URL => "ws://127.0.0.1:" + _server.Port;
    Room.ConnectOptions Options => new Room.ConnectOptions { appKey = "key", matcherURL = URL };

    public NativeTests() => Engine.Reset();

    public void Dispose()
    {
        Engine.Reset();
        _server.Dispose();
    }

    /// <summary>Runs frames, calling tick after each, until done (at most 10 s).</summary>
    static void Pump(Func<bool> done, Action tick = null)
    {
        for (var end = DateTime.UtcNow.AddSeconds(10); !done() && DateTime.UtcNow < end; Thread.Sleep(2))
        {
            Engine.Step(0.02f);
            tick?.Invoke();
        }
        // This Pump asserts on timeout itself, unlike the collection tests' Pump, which leaves
        // that to its callers.
        Assert.True(done(), "timed out");
    }

    static T Await<T>(Task<T> task, Action tick = null)
    {
        Pump(() => task.IsCompleted, tick);
        // Read only after completion; a faulted task throws here.
        return task.Result;
    }

    [Fact]
    public void DatastoreRoomConnectsThroughPingClustersAndGetsReady()
    {
        Engine.Step(0);
        using var room = new DatastoreRoom();
        var states = new List<DatastoreRoom.State>();
        room.stateChanged += (_, previous, state) => states.Add(state);
        room.Connect("lobby", Options);
        // Waits for either outcome, so a failed connect ends the loop early instead of running
        // until the timeout.
        Pump(() => room.connected || room.error, () => room.Tick(0.02));
        Assert.Equal(2, _server.MatcherRequestCount); // PingClusters, then FoundRoom
        Assert.Equal(new[] { DatastoreRoom.State.RequestingRoom, DatastoreRoom.State.ConnectingToRoom,
            DatastoreRoom.State.ConnectedToRoom, DatastoreRoom.State.Ready }, states);
        // The only client in a fresh room gets client ID 0.
        Assert.Equal(0, room.clientID);
    }

    [Fact]
    public void BadRoomNameOrMatcherURLEndsInError()
    {
        Engine.Step(0);
        // Each case pairs a room name and matcher URL with a fragment expected in the error: empty
        // name, empty URL, and a name of one space.
        foreach (var (name, url, message) in new[] { ("", URL, "Room name"), ("lobby", "", "Matcher URL"), (" ", URL, "Invalid room name") })
        {
            using var room = new DatastoreRoom();
            var connect = room.Connect(name, new Room.ConnectOptions { appKey = "key", matcherURL = url });
            Pump(() => connect.IsCompleted);
            Assert.Equal(DatastoreRoom.State.Error, room.state);
            // The faulted task wraps the error, so the message is taken from the innermost base
            // exception.
            Assert.Contains(message, connect.Exception.InnerException.GetBaseException().Message); // " ": the matcher's error reply
        }
    }

    [Fact]
    public void DisconnectCancelsAConnectThatReplacedAnEarlierOne()
    {
        Engine.Step(0);
        using var room = new DatastoreRoom();
        // The second Connect replaces the first, so the first finishes without the room
        // connecting.
        Task first = room.Connect("lobby", Options), second = room.Connect("lobby", Options);
        Pump(() => first.IsCompleted);
        room.Disconnect();
        Pump(() => second.IsCompleted, () => room.Tick(0.02));
        using var media = new MediaRoom();
        Task firstMedia = media.Connect("voice", Options), secondMedia = media.Connect("voice", Options);
        Pump(() => firstMedia.IsCompleted);
        media.Disconnect();
        Pump(() => secondMedia.IsCompleted, media.Tick);
        // Disconnect during the replacing connect cancels that task, both for the datastore room
        // and for the media room.
        Assert.True(second.IsCanceled && secondMedia.IsCanceled);
        Assert.Equal((DatastoreRoom.State.Disconnected, MediaRoom.State.Disconnected), (room.state, media.state));
    }

    [Fact]
    public void RPCReachesBothRoomsWithTheSenderID()
    {
        Engine.Step(0);
        using DatastoreRoom a = new DatastoreRoom(), b = new DatastoreRoom();
        var received = new List<(DatastoreRoom, int, byte, bool)>();
        // The handler takes data.Single(), so each received message must hold exactly one byte;
        // the assertions expect byte 7 from the two bytes sent with 1.
        a.rpcMessageReceived += (room, sender, data, reliable) => received.Add((room, sender, data.Single(), reliable));
        b.rpcMessageReceived += (room, sender, data, reliable) => received.Add((room, sender, data.Single(), reliable));
        a.Connect("rpc", Options);
        b.Connect("rpc", Options);
        Action tick = () => { a.Tick(0.02); b.Tick(0.02); };
        Pump(() => a.connected && b.connected, tick);
        Assert.True(b.SendRPCMessage(new byte[] { 7, 8 }, 1, true));
        Pump(() => received.Count == 2, tick);
        Assert.Contains((a, b.clientID, (byte)7, true), received);
        // The sender b also receives its own message, tagged with its own client ID.
        Assert.Contains((b, b.clientID, (byte)7, true), received);
    }

    [Fact]
    public void AudioStreamOfOneClientIsFoundByTheOtherUntilItLeaves()
    {
        Engine.Step(0);
        using DatastoreRoom a = new DatastoreRoom(), b = new DatastoreRoom();
        a.Connect("audio", Options);
        b.Connect("audio", Options);
        Action tick = () => { a.Tick(0.02); b.Tick(0.02); };
        Pump(() => a.connected && b.connected, tick);
        var input = a.CreateAudioInputStream(true, 48000, 1);
        Assert.Equal(a.clientID, input.clientID);
        Pump(() => b.GetAudioOutputStream(a.clientID, input.streamID) != null, tick);
        var output = b.GetAudioOutputStream(a.clientID, input.streamID);
        Assert.Equal((a.clientID, input.streamID), (output.clientID, output.streamID));
        // Only the exact stream ID is found; one higher returns null.
        Assert.Null(b.GetAudioOutputStream(a.clientID, input.streamID + 1));
        // Saved before Disconnect, so the later lookup uses the ID a had while connected.
        int clientID = a.clientID;
        a.Disconnect();
        Pump(() => b.GetAudioOutputStream(clientID, input.streamID) == null, tick);
    }

    /// <summary>Connects two media rooms and makes a microphone producer in the first.</summary>
    (MediaRoom a, MediaRoom b, AudioProducer producer, Action tick) MediaPair()
    {
        MediaRoom a = new MediaRoom(), b = new MediaRoom();
        Action tick = () => { a.Tick(); b.Tick(); };
        a.Connect("voice", Options);
        b.Connect("voice", Options);
        Pump(() => a.connected && b.connected, tick);
        var device = Await(AudioInputDevice.GetAudioInputDevices())[0];
        // The producer task completes only while both rooms are ticked.
        return (a, b, Await(a.CreateMicrophoneAudioProducer(device.deviceID), tick), tick);
    }

    [Fact]
    public void MicrophoneProducerShowsAsConsumerOnTheOtherClientAndCloses()
    {
        Engine.Step(0);
        var (a, b, producer, tick) = MediaPair();
        Pump(() => b.consumers.Count == 1, tick);
        Assert.Empty(a.consumers);
        // The producer shows in a.producers under its id, and only b gets a consumer for it.
        Assert.Equal(producer.id, a.producers.Keys.Single());
        producer.close();
        Pump(() => b.consumers.Count == 0 && a.producers.Count == 0, tick);
        a.Dispose();
        b.Dispose();
    }

    [Fact]
    public void MediaRoomDisposedByItsOwnStateHandlerStopsQuietly()
    {
        Engine.Step(0);
        var room = new MediaRoom();
        bool disposed = false;
        // Disposes the room inside its own handler when it reaches Connected; Pump stops once the
        // flag is set, and no exception may escape the Tick that raised the event.
        room.stateChanged += (r, previous, state) => { if (state == MediaRoom.State.Connected) { r.Dispose(); disposed = true; } };
        room.Connect("voice", Options);
        Pump(() => disposed, room.Tick);
    }

    [Fact]
    public void MuteIsSetAndRead()
    {
        Engine.Step(0);
        var (a, b, producer, tick) = MediaPair();
        Pump(() => b.consumers.Count == 1, tick);
        var consumer = b.consumers.Values.Single();
        producer.SetMute(true);
        Assert.True(producer.mute);
        Assert.False(consumer.mute);
        consumer.SetMute(true);
        producer.SetMute(false);
        // Producer and consumer mute are separate: setting one side leaves the other unchanged.
        Assert.True(consumer.mute);
        Assert.False(producer.mute);
        a.Dispose();
        b.Dispose();
    }

    [Fact]
    public void DeviceListsHoldTheStandInPair()
    {
        Engine.Step(0);
        var input = Await(AudioInputDevice.GetAudioInputDevices()).Single();
        var output = Await(AudioOutputDevice.GetAudioOutputDevices()).Single();
        // One input and one output device are listed, and their labels and IDs are four non-empty
        // strings, all different.
        Assert.Equal(4, new[] { input.label, input.deviceID, output.label, output.deviceID }.Where(s => !string.IsNullOrEmpty(s)).Distinct().Count());
    }

    [Fact]
    public void AThirdPingClustersReplyFailsTheRequest()
    {
        Engine.Step(0);
        _server.AlwaysPingClusters = true;
        var request = MatcherRequests.RequestRoomAndCreateDatastoreClient("key", "lobby", URL, null, CancellationToken.None);
        Pump(() => request.IsCompleted);
        Assert.Contains("repeatedly asking to ping", request.Exception.GetBaseException().Message);
        // With the server always asking to ping, the third such reply fails the request, after
        // three matcher requests in total.
        Assert.Equal(3, _server.MatcherRequestCount);
    }

    [Fact]
    public void MatcherManagerSharesOneMatcherPerURLUntilTheLastRelease()
    {
        Engine.Step(0);
        var matcher = MatcherManager.ReserveMatcher(URL);
        // Matchers are shared by exact URL string, so a trailing slash gets its own matcher.
        var other = MatcherManager.ReserveMatcher(URL + "/");
        Assert.NotSame(matcher, other);
        Assert.Same(matcher, MatcherManager.ReserveMatcher(URL));
        // Releasing a matcher under a URL it was not reserved for throws ArgumentException.
        Assert.Throws<ArgumentException>(() => MatcherManager.ReleaseMatcher(URL, other));
        MatcherManager.ReleaseMatcher(URL + "/", other);
        MatcherManager.ReleaseMatcher(URL, matcher);
        matcher.Tick(); // still held once
        var request = matcher.ConnectToRoom("ConnectToRoom", "key", "lobby", "", null);
        MatcherManager.ReleaseMatcher(URL, matcher);
        Assert.Equal(Matcher.RequestState.RequestSent, matcher.GetRequestState(request)); // not closed before the delay
        var next = MatcherManager.ReserveMatcher(URL);
        // After the last release, reserving the same URL returns a new matcher.
        Assert.NotSame(matcher, next);
        MatcherManager.ReleaseMatcher(URL, next);
        Pump(() => Record.Exception(matcher.Tick) is RealtimeNativeException); // disposed a second after release
    }
}
