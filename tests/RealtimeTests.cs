using System;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using Normal.Realtime;
using UnityEngine;
using Xunit;

// The engine stand-in's scene and loop are static, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Two or three Realtime clients in one process share the engine stand-in and talk through the
// server stand-in on 127.0.0.1.
[Collection("Engine")]
public class RealtimeTests : IDisposable
{
    readonly ObnoroServer.Server _server;

    public RealtimeTests()
    {
        Engine.Reset();
        // Port 0 is passed, and the port the server actually uses is read back from _server.Port
        // when each client builds its matcher URL.
        _server = ObnoroServer.Server.Start(0);
        // Objects created in this scope are registered as prefab assets. Only Ball gets a
        // Rigidbody, so the tests that take a prefab name cover both the plain-transform path and
        // the physics path.
        using (Engine.BuildingAsset())
        {
            var cube = new GameObject("Cube");
            cube.AddComponent<RealtimeView>();
            cube.AddComponent<RealtimeTransform>();
            Resources.Register("Cube", cube);
            var ball = new GameObject("Ball");
            ball.AddComponent<Rigidbody>();
            ball.AddComponent<RealtimeView>();
            ball.AddComponent<RealtimeTransform>();
            Resources.Register("Ball", ball);
        }
    }

    public void Dispose()
    {
        // The count is read before Reset. The assertion waits until the server is disposed, so a
        // failing check still leaves the engine reset and the server released.
        var errors = Engine.ErrorCount;
        Engine.Reset();
        _server.Dispose();
        Assert.Equal(0, errors);
    }

    /// <summary>
    /// Steps the engine at 60 frames a second of game time until the condition holds, and fails
    /// once the given wall-clock seconds pass. The short sleep gives the server and network threads
    /// time between frames. A condition that is already true returns without any step.
    /// </summary>
    static void Pump(Func<bool> done, double seconds = 10)
    {
        var watch = Stopwatch.StartNew();
        while (!done())
        {
            Assert.True(watch.Elapsed.TotalSeconds < seconds, "timed out");
            Engine.Step(1 / 60f);
            Thread.Sleep(2);
        }
    }

    /// <summary>
    /// A client with a GameState scene view, connected to the room.
    /// </summary>
    (Realtime realtime, RealtimeView view, GameStateComponent gameState) Connect(string name)
    {
        var realtime = new GameObject(name).AddComponent<Realtime>();
        realtime.appKey = "test";
        realtime.matcherURL = "ws://127.0.0.1:" + _server.Port;
        var sceneObject = new GameObject(name + " GameState");
        var view = sceneObject.AddComponent<RealtimeView>();
        // Every client gives its GameState object the same scene view ID, so the objects in all
        // three clients bind to one shared model.
        view.sceneViewID = 1;
        var gameState = sceneObject.AddComponent<GameStateComponent>();
        bool didConnect = false;
        realtime.didConnectToRoom += r => didConnect = true;
        Engine.Step(0); // the library's awaits continue on the engine's main-thread context
        realtime.Connect("shared-room");
        Pump(() => didConnect);
        return (realtime, view, gameState);
    }

    /// <summary>
    /// Returns null when the client has no view of that prefab yet. The null-conditional skips
    /// views that have no model.
    /// </summary>
    static RealtimeView ViewOf(Realtime realtime, string prefabName) =>
        UnityEngine.Object.FindObjectsOfType<RealtimeView>().FirstOrDefault(v => v.realtime == realtime && v.model?.prefabName == prefabName);

    [Fact]
    public void SceneViewStateAndOwnershipReachOtherClientsAndLateJoiners()
    {
        var a = Connect("A");
        var b = Connect("B");
        Assert.Equal(1, b.realtime.room.clientID);

        // As CharacterManager does: take the view, set the flag, let go.
        a.view.RequestOwnership();
        a.gameState.GameState.firstPlayerSpawned = true;
        // Owner 0 is A's client ID, so B must see both the flag and A's ownership before A lets
        // go.
        Pump(() => b.gameState.GameState.firstPlayerSpawned && b.view.ownerIDSelf == 0);
        a.view.ClearOwnership();
        // B sees -1 once A's release arrives, which leaves the view free for B to write.
        Pump(() => b.view.ownerIDSelf == -1);
        // A's own change was confirmed by the server's echo, so a later change from B shows on A.
        b.gameState.GameState.firstPlayerSpawned = false;
        Pump(() => !a.gameState.GameState.firstPlayerSpawned);
        b.gameState.GameState.firstPlayerSpawned = true;
        Pump(() => a.gameState.GameState.firstPlayerSpawned);

        var c = Connect("C");
        // The late joiner already has the flag from the room's stored state when Connect returns,
        // so no pump is needed.
        Assert.True(c.gameState.GameState.firstPlayerSpawned);
        Assert.False(c.gameState.GameState.secondPlayerSpawned);

        c.realtime.room.Disconnect();
        Pump(() => !c.realtime.connected);
        // After leaving, the local model is detached from the room and no local ownership remains.
        Assert.Null(c.view.model.room);
        Assert.False(c.view.isOwnedLocallyInHierarchy);
    }

    [Theory]
    [InlineData("Cube")]
    [InlineData("Ball")]
    public void InstantiatedPrefabAppearsOnOtherClientAndFollowsItsOwner(string prefabName)
    {
        var a = Connect("A");
        var b = Connect("B");

        // All three flags are true here. The protected-prefab test uses false for the Ball, which
        // B can take and which outlives A.
        var instance = Realtime.Instantiate(prefabName, true, true, true, a.realtime);
        var local = instance.GetComponent<RealtimeView>();
        RealtimeView remote = null;
        Pump(() => (remote = ViewOf(b.realtime, prefabName)) != null);
        Assert.True(local.isOwnedLocallyInHierarchy);
        Assert.False(remote.isOwnedLocallyInHierarchy);
        Assert.Equal(0, remote.ownerIDSelf);
        Assert.True(remote.model.preventOwnershipTakeover);

        instance.GetComponent<RealtimeTransform>().RequestOwnership();
        var rigidbody = instance.GetComponent<Rigidbody>();
        // The Ball is moved by velocity, so its position has to come from simulation, while the
        // Cube is placed directly at x = 3. Either way the remote copy passes x = 1 only through
        // synced transform updates; for the Ball that takes about half a second at 2 units per
        // second.
        if (rigidbody != null)
            rigidbody.velocity = new Vector3(2, 0, 0);
        else
            instance.transform.position = new Vector3(3, 0, 0);
        Pump(() => remote.transform.position.x > 1);

        var c = Connect("C");
        Assert.NotNull(ViewOf(c.realtime, prefabName));
    }

    [Fact]
    public void OwnerKeepsAProtectedPrefabAndItsLeaveDestroysIt()
    {
        var a = Connect("A");
        var b = Connect("B");
        var protectedView = Realtime.Instantiate("Cube", true, true, true, a.realtime).GetComponent<RealtimeView>();
        var plainView = Realtime.Instantiate("Ball", true, false, false, a.realtime).GetComponent<RealtimeView>();
        RealtimeView bProtected = null, bPlain = null;
        Pump(() => (bProtected = ViewOf(b.realtime, "Cube")) != null && (bPlain = ViewOf(b.realtime, "Ball")) != null);

        bProtected.RequestOwnership();
        bPlain.RequestOwnership();
        // B's requests split: on A's side the plain Ball passes to client 1, while on B's side the
        // protected Cube stays with owner 0.
        Pump(() => plainView.ownerIDSelf == 1 && bProtected.ownerIDSelf == 0);
        Assert.Equal(0, protectedView.ownerIDSelf);

        a.realtime.room.Disconnect();
        // When A leaves, the Cube it owned disappears from B, but the Ball, now owned by B, stays.
        Pump(() => ViewOf(b.realtime, "Cube") == null);
        Assert.NotNull(ViewOf(b.realtime, "Ball"));

        var c = Connect("C");
        // C sees the room as it stands after A has left.
        Assert.Null(ViewOf(c.realtime, "Cube"));
        Assert.NotNull(ViewOf(c.realtime, "Ball"));
    }
}
