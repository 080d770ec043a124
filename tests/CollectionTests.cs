/*
 * Several DatastoreRoom clients join one room on a local ObnoroServer, each with its own
 * Collections model, and the tests check that edits to synced sets, arrays and dictionaries come
 * out the same on every client. Join creates a room and a model, adds them to _rooms and _models
 * in join order (so index 0 is client a), and pumps frames until that room is connected. Pump
 * steps the engine and ticks rooms until a condition holds or ten seconds pass. JoinAndCheck adds
 * a late client, then compares every model's sorted contents and the engine's error count.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Normal.Realtime;
using Normal.Realtime.Collections;
using Normal.Realtime.Serialization;
using UnityEngine;
using Xunit;

/// <summary>
/// The synced collections through the server stand-in: clients a and b change one collection of their room model,
/// c joins afterwards, and all three end with the same contents and no error logged.
/// </summary>
public sealed class CollectionTests : IDisposable
{
    /// <summary>
    /// A model with one reliable int property (ID 1, default 0); the setter calls
    /// InvalidateReliableLength after each change, and Read sends every property ID it meets to
    /// that one property, discarding the ID.
    /// </summary>
    sealed class Item : RealtimeModel
    {
        readonly ReliableProperty<int> _value = new(1, 0);
        public int value { get => _value.value; set { _value.value = value; InvalidateReliableLength(); } }
        protected override int WriteLength(StreamContext c) => _value.WriteLength(c);
        protected override void Write(WriteStream s, StreamContext c) => _value.Write(s, c);
        protected override void Read(ReadStream s, StreamContext c) { while (s.ReadNextPropertyID(out _)) _value.Read(s, c); }
    }

    /// <summary>The room model: one collection of each kind, properties 1 to 4.</summary>
    sealed class Collections : RealtimeModel
    {
        public readonly RealtimeSet<Item> set = new();
        public readonly RealtimeArray<Item> array = new();
        public readonly RealtimeDictionary<Item> dictionary = new();
        public readonly StringKeyDictionary<Item> strings = new();
        /// <summary>
        /// Builds a new array on each call; index i holds the collection with property ID i + 1,
        /// the same order used by SetChildren, WriteLength, Write and Read.
        /// </summary>
        ICollection[] All => new ICollection[] { set, array, dictionary, strings };
        public Collections() => SetChildren(new RealtimeModel[] { set, array, dictionary, strings });
        /// <summary>
        /// Must add up to exactly what Write emits, so it sums the per-collection lengths with the
        /// same IDs: set as 1, array as 2, dictionary as 3, strings as 4.
        /// </summary>
        protected override int WriteLength(StreamContext c) => All.Select((x, i) => WriteStream.WriteCollectionLength((uint)i + 1, x, c)).Sum();
        protected override void Write(WriteStream s, StreamContext c) { for (uint i = 0; i < 4; i++) s.WriteCollection(i + 1, All[i], c); }
        /// <summary>
        /// Maps a property ID back to its collection with id - 1; an ID outside 1 to 4 falls
        /// outside All and throws.
        /// </summary>
        protected override void Read(ReadStream s, StreamContext c) { while (s.ReadNextPropertyID(out var id)) s.ReadCollection(All[id - 1], c); }
    }

    /// <summary>
    /// Port 0 lets the server take a free port, which Join reads back through _server.Port.
    /// </summary>
    readonly ObnoroServer.Server _server = ObnoroServer.Server.Start(0);
    readonly List<DatastoreRoom> _rooms = new();
    readonly List<Collections> _models = new();
    /// <summary>
    /// Runs on each new model before its room connects, so a test can attach handlers that also see
    /// the contents the model first reads from the room; by default it does nothing.
    /// </summary>
    Action<Collections> _onJoin = _ => { };

    public CollectionTests()
    {
        Engine.Reset();
        Engine.Step(0); // the library's awaits continue on the engine's main-thread context
    }

    public void Dispose()
    {
        // Rooms are disposed before the engine reset and the server shutdown.
        _rooms.ForEach(room => room.Dispose());
        Engine.Reset();
        _server.Dispose();
    }

    /// <summary>Runs frames, ticking the first rooms, until done (at most 10 s).</summary>
    void Pump(Func<bool> done, int rooms = 3)
    {
        // Checks done before every frame and sleeps 2 ms between frames; on timeout it just
        // returns, so callers assert afterwards.
        for (var end = DateTime.UtcNow.AddSeconds(10); !done() && DateTime.UtcNow < end; Thread.Sleep(2))
        {
            Engine.Step(0.02f);
            // Only the first rooms clients are ticked; passing 1 leaves the other rooms unticked,
            // so they process nothing in those frames.
            foreach (var room in _rooms.Take(rooms)) room.Tick(0.02);
        }
    }

    Collections Join()
    {
        var room = new DatastoreRoom();
        _rooms.Add(room);
        _models.Add(new Collections());
        _onJoin(_models[^1]);
        // Every client uses the room name "collections", so all of them share one room, and each
        // passes its own new model as the room model.
        room.Connect("collections", new Room.ConnectOptions { appKey = "key", matcherURL = "ws://127.0.0.1:" + _server.Port, roomModel = _models[^1] });
        Pump(() => room.connected);
        Assert.True(room.connected);
        return _models[^1];
    }

    /// <summary>Lets c join, then checks every client's contents and that nothing logged an error.</summary>
    void JoinAndCheck(Func<Collections, IEnumerable<string>> contents, params string[] expected)
    {
        Join();
        // Expected values must be given in sorted order, because each model's contents are sorted
        // before the element-by-element comparison.
        Pump(() => _models.All(m => contents(m).OrderBy(s => s).SequenceEqual(expected)));
        // Pump only stops waiting, so each model is asserted on its own.
        foreach (var model in _models) Assert.Equal(expected, contents(model).OrderBy(s => s));
        Assert.Equal(0, Engine.ErrorCount);
    }

    [Fact]
    public void RealtimeSetEndsAlikeOnEveryClient()
    {
        Collections a = Join(), b = Join();
        var one = new Item { value = 1 };
        a.set.Add(one);
        a.set.Add(new Item { value = 2 });
        _rooms[0].Tick(1); // sends the adds; their answer is not read yet
        Assert.True(a.set.Remove(one));
        Assert.True(a.set.Add(one)); // put back before the server answers
        // b ends with two items, so removing one and adding it back before the answer leaves it in
        // the set.
        Pump(() => b.set.Count == 2);
        b.set.Add(new Item { value = 3 });
        Pump(() => a.set.Count == 3);
        Assert.True(a.set.Remove(one));
        Pump(() => b.set.Count == 2);
        JoinAndCheck(m => m.set.Select(i => i.value.ToString()), "2", "3");
    }

    [Fact]
    public void RealtimeArrayEndsAlikeOnEveryClient()
    {
        Collections a = Join(), b = Join();
        a.array.Add(new Item { value = 1 });
        a.array.Add(new Item { value = 2 });
        Pump(() => b.array.Count == 2);
        b.array.Add(new Item { value = 3 });
        Pump(() => a.array.Count == 3);
        var remote = new List<bool>();
        // Set only now, so only c records the remote flag of each model added to its array.
        _onJoin = c => c.array.modelAdded += (_, _, r) => remote.Add(r);
        JoinAndCheck(m => m.array.Select(i => i.value.ToString()), "1", "2", "3");
        Assert.Equal(new[] { true, true, true }, remote); // c reads them from the room's full model
    }

    [Fact]
    public void RealtimeDictionaryEndsAlikeOnEveryClient()
    {
        Collections a = Join(), b = Join();
        a.dictionary.Add(10, new Item { value = 1 });
        a.dictionary.Add(11, new Item { value = 4 });
        a.dictionary[11] = new Item { value = 2 }; // in the same unsent batch
        Assert.Equal(2, a.dictionary[11].value);
        _rooms[0].Tick(1); // sends the batch; its answer is not read yet
        // Key 10 is replaced after the batch was sent and before its answer is read; a local read
        // already returns 5.
        a.dictionary[10] = new Item { value = 5 };
        Assert.Equal(5, a.dictionary[10].value);
        Pump(() => b.dictionary.ContainsKey(11));
        b.dictionary.Add(12, new Item { value = 3 });
        Pump(() => a.dictionary.ContainsKey(12));
        a.dictionary.Remove(10);
        // Returns false because key 10 was already removed locally by the line before.
        Assert.False(a.dictionary.Remove(10));
        Pump(() => !b.dictionary.ContainsKey(10));
        JoinAndCheck(m => m.dictionary.Select(p => p.Key + ":" + p.Value.value), "11:2", "12:3");
    }

    [Fact]
    public void StringKeyDictionaryEndsAlikeOnEveryClientAndRejectsAnInsertOfAKeyTakenMeanwhile()
    {
        Collections a = Join(), b = Join();
        var events = new List<string>();
        // Records each key a sees inserted, with " remote" added when the insert came from another
        // client.
        a.strings.didInsertModelForKey += (_, key, _, remote) => events.Add(key + (remote ? " remote" : ""));
        bool? inserted = null;
        a.strings.Insert("x", new Item { value = 1 }, null);
        a.strings.Insert("y", new Item { value = 2 }, null);
        // Ticks only room 0, so b has not read a's "x" when it inserts its own "x" below.
        Pump(() => a.strings.ContainsKey("y"), rooms: 1);
        // Races with a's "x"; the callback gets false, and neither b's value 5 nor an event for it
        // reaches a.
        b.strings.Insert("x", new Item { value = 5 }, ok => inserted = ok); // b has not read a's "x" yet
        b.strings.Insert("z", new Item { value = 3 }, null);
        Pump(() => a.strings.ContainsKey("z"));
        a.strings.Remove("x", null);
        Pump(() => !b.strings.ContainsKey("x"));
        JoinAndCheck(m => m.strings.Select(p => p.Key + ":" + p.Value.value), "y:2", "z:3");
        Assert.False(inserted);
        Assert.Equal(new[] { "x", "y", "z remote" }, events);
    }
}
