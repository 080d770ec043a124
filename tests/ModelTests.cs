/*
 * Exercises the serialization and model layer without a network: each test writes a model through
 * a WriteStream into bytes and reads them into another instance under a chosen StreamContext. The
 * shared dispatcher and notifier go into every context, so a write made under an update ID can be
 * confirmed later through InvokeCallbacksForUpdateID or AckUpdateID. Ctx chooses full or delta,
 * reliable or unreliable channel, update ID and room time. Props and Lying are small hand-written
 * writers for the property-channel and length-check tests.
 */
using System;
using System.Collections.Generic;
using Normal.Realtime;
using Normal.Realtime.Serialization;
using Xunit;

public class ModelTests
{
    readonly StreamEventDispatcher _dispatcher = new();
    readonly InflightUpdateNotifier _notifier = new();

    /// <summary>
    /// Full is a reliable full-model context; Unreliable a delta on the unreliable channel; Delta a
    /// reliable delta with the given update ID, which the tests later confirm by that ID.
    /// </summary>
    StreamContext Ctx(bool full, bool reliable = true, uint id = 1, double time = 0) => new(_dispatcher, _notifier, full, reliable, id, time);
    StreamContext Full => Ctx(true);
    StreamContext Unreliable => Ctx(false, false);
    StreamContext Delta(uint id = 1) => Ctx(false, true, id);

    static byte[] Write(IStreamWriter m, StreamContext c)
    {
        var b = new WriteBuffer();
        new WriteStream(b).SerializeModel(m, c);
        // The buffer can be larger than what was written, so only the first bytesWritten bytes are
        // returned.
        return b.GetBuffer()[..b.bytesWritten];
    }

    // As Datastore reads a frame: a delta starts with the update ID (reliable only) and the room time.
    static void Read(IStreamReader m, byte[] data, StreamContext c)
    {
        var b = new ReadBuffer(data);
        // Both header values are read and discarded so the stream starts at the model's
        // properties.
        if (c.deltaUpdatesOnly) { if (c.reliableChannel) b.ReadVarint32(); b.ReadVarint32(); }
        new ReadStream(b).DeserializeModel(m, c);
    }

    /// <summary>
    /// The same context is used for writing and reading, so the header that Read skips matches the
    /// one written.
    /// </summary>
    void Send(IStreamWriter from, IStreamReader to, StreamContext c) => Read(to, Write(from, c), c);

    sealed class Props : IStreamReader, IStreamWriter
    {
        public readonly ReliableProperty<int> r = new(1, 0);
        public readonly UnreliableProperty<int> u = new(2, 0);
        public bool changed;
        public int WriteLength(StreamContext c) => r.WriteLength(c) + u.WriteLength(c);
        public void Write(WriteStream s, StreamContext c) { r.Write(s, c); u.Write(s, c); }
        /// <summary>
        /// changed is reset on each Read and ORs together every property's Read result; ID 1 goes
        /// to r, any other ID to u.
        /// </summary>
        public void Read(ReadStream s, StreamContext c) { changed = false; while (s.ReadNextPropertyID(out var id)) changed |= id == 1 ? r.Read(s, c) : u.Read(s, c); }
    }

    // Claims one byte more than it writes.
    sealed class Lying(Action<WriteStream> write) : IStreamWriter
    {
        /// <summary>
        /// Runs write into a scratch buffer to measure it, then reports one byte more than it
        /// produced.
        /// </summary>
        public int WriteLength(StreamContext c) { var b = new WriteBuffer(); write(new WriteStream(b)); return b.bytesWritten + 1; }
        public void Write(WriteStream s, StreamContext c) => write(s);
    }

    [Fact]
    public void GameStateReliableDeltaReachesAnotherInstance()
    {
        GameState a = new() { firstPlayerSpawned = true }, b = new();
        // GameState holds only reliable properties, so an unreliable write is empty.
        Assert.Empty(Write(a, Unreliable));
        var frame = Write(a, Ctx(false, true, 7, 3.25));
        var header = new ReadBuffer(frame);
        Assert.Equal(7u, header.ReadVarint32());
        // The header holds update ID 7, then the encoded room time, which decodes back to 3.25
        // against a reference of 3.3.
        Assert.Equal(3.25, StreamContextRoomTime.DecodeRoomTime(3.3, header.ReadVarint32()));
        Read(b, frame, Delta(7));
        Assert.Equal((true, false), (b.firstPlayerSpawned, b.secondPlayerSpawned));
        // Nothing changed since update 7 was written, so the next delta is empty.
        Assert.Empty(Write(a, Delta(8)));
    }

    [Fact]
    public void GameStateNewestInflightValueShadowsReadsUntilConfirmed()
    {
        var a = new GameState { firstPlayerSpawned = true };
        Write(a, Delta());
        a.firstPlayerSpawned = false;
        // Now true is in flight under update 1 and false under update 2.
        Write(a, Delta(2));
        Send(new GameState { firstPlayerSpawned = true }, a, Full);
        // The remote full model carries true, but a keeps reporting false, its newest in-flight
        // value; confirming update 1 alone does not change that, and confirming update 2 does.
        Assert.False(a.firstPlayerSpawned);
        _dispatcher.InvokeCallbacksForUpdateID(1);
        Assert.False(a.firstPlayerSpawned);
        _dispatcher.InvokeCallbacksForUpdateID(2);
        Assert.True(a.firstPlayerSpawned);
    }

    [Fact]
    public void GameStateFullModelCarriesEveryPropertyAndFlushesPendingChanges()
    {
        GameState a = new() { secondPlayerSpawned = true }, b = new();
        // b first takes firstPlayerSpawned = true from another instance; the full model from a
        // then sets both properties, including the unchanged false.
        Send(new GameState { firstPlayerSpawned = true }, b, Delta());
        Send(a, b, Full);
        Assert.Equal((false, true), (b.firstPlayerSpawned, b.secondPlayerSpawned));
        // The full write sent a's pending change, so a later delta has nothing left.
        Assert.Empty(Write(a, Delta(2)));
    }

    [Theory]
    [InlineData(2u, 0, new[] { 30, 40, 50 })]
    [InlineData(4u, 40, new[] { 50 })]
    [InlineData(9u, 50, new int[0])]
    public void LocalChangeCacheAckRemovesInflightEntriesUpToItsID(uint ack, int returned, int[] left)
    {
        var cache = new LocalChangeCache<int>();
        // Values 30, 40 and 50 go in flight under IDs 3, 4 and 5. Acking 2 removes nothing and
        // returns 0; acking 4 removes IDs 3 and 4 and returns 40; acking 9 removes all three and
        // returns 50.
        for (uint id = 3; id <= 5; id++) { cache.UpdateLocalCache(_ => (int)id * 10); cache.PushLocalCacheToInflight(id); }
        Assert.Equal(returned, cache.RemoveUpdateFromInflight(ack));
        var rest = new List<int>();
        cache.IterateThroughCacheOldestFirst(e => { rest.Add(e); return false; }, inflightOnly: true);
        Assert.Equal(left, rest);
    }

    [Fact]
    public void DispatcherRunsCallbacksOnceAndSurvivesThrowingOrReentrantOnes()
    {
        var d = new StreamEventDispatcher();
        var calls = new List<uint>();
        StreamEventDispatcher.StreamUpdateCallback ok = calls.Add;
        d.AddStreamCallback(1, ok);
        d.AddStreamCallback(1, ok);
        d.AddStreamCallback(1, _ => d.AddStreamCallback(2, ok));
        d.AddStreamCallback(1, _ => throw new InvalidOperationException());
        // The expected calls fix the outcome: ok runs once for the first invoke of 1, not for the
        // repeated 1, and not for 2, and the throwing callback stops nothing.
        foreach (var id in new uint[] { 1, 1, 2 }) d.InvokeCallbacksForUpdateID(id);
        d.AddStreamCallback(4, ok);
        d.RemoveStreamCallback(ok);
        d.AddStreamCallback(3, ok);
        // After RemoveStreamCallback, ok is registered only under 3, so invoking 4 adds nothing.
        foreach (var id in new uint[] { 3, 4 }) d.InvokeCallbacksForUpdateID(id);
        Assert.Equal(new uint[] { 1, 3 }, calls);
    }

    [Fact]
    public void PropertiesTravelOnlyOnTheirOwnChannel()
    {
        Props a = new(), b = new();
        a.r.value = 5;
        a.u.value = 6;
        // The unreliable write carries only u; r stays 0 on b until a reliable delta is sent.
        Send(a, b, Unreliable);
        Assert.Equal((0, 6), (b.r.value, b.u.value));
        Send(a, b, Delta());
        Assert.Equal((5, 6), (b.r.value, b.u.value));
        Assert.Empty(Write(a, Delta(2)));
        // Both channels were written once, so neither has anything left to send.
        Assert.Empty(Write(a, Unreliable));
    }

    [Theory]
    [InlineData(false, 5)]
    [InlineData(true, 7)]
    public void ReliableReadWaitsForConfirmationOfALocalDeltaOnly(bool fullWrite, int seen)
    {
        Props a = new(), remote = new();
        a.r.value = 5;
        Write(a, Ctx(fullWrite, true, 1));
        remote.r.value = 7;
        Send(remote, a, Full);
        // With a delta under ID 1 in flight, a keeps 5 and reports no change; after a full write
        // the remote 7 is read at once and changed is true. Acking ID 1 brings 7 in both cases.
        Assert.Equal((seen, fullWrite), (a.r.value, a.changed));
        _notifier.AckUpdateID(1);
        Assert.Equal(7, a.r.value);
    }

    [Fact]
    public void ReliableConfirmationMatchesTheLatestWriteAndKeepsALaterChange()
    {
        Props a = new(), remote = new(), b = new();
        a.r.value = 5;
        Write(a, Delta());
        a.r.value = 6;
        Write(a, Delta(2));
        // Confirming only the older write leaves 6 in flight, so the remote 7 read next is
        // shadowed.
        a.r.Confirm(1);
        remote.r.value = 7;
        Send(remote, a, Full);
        Assert.Equal(6, a.r.value);
        a.r.value = 8;
        // The ack matches write 2, yet the later unsent 8 is kept and goes out in delta 3.
        _notifier.AckUpdateID(2);
        Assert.Equal(8, a.r.value);
        Send(a, b, Delta(3));
        Assert.Equal(8, b.r.value);
    }

    [Fact]
    public void UnreliableReadReplacesAPendingLocalChange()
    {
        Props a = new(), remote = new();
        a.u.value = 5;
        remote.u.value = 7;
        Send(remote, a, Unreliable);
        // The remote value replaces the unsent local 5 and drops it, so nothing remains to send.
        Assert.Equal((7, true), (a.u.value, a.changed));
        Assert.Empty(Write(a, Unreliable));
    }

    [Fact]
    public void MetaModelOwnershipAndFlagsReachAnotherInstance()
    {
        RealtimeTransformModel a = new(), b = new();
        var seen = new List<int>();
        b.ownerIDSelfDidChange += (_, id) => seen.Add(id);
        a.SetOwnership(2);
        a.preventOwnershipTakeover = true;
        Send(a, b, Delta());
        Assert.Equal((2, true), (b.ownerIDSelf, b.preventOwnershipTakeover));
        a.ClearOwnership();
        Send(a, b, Delta(2));
        Send(a, b, Full);
        Assert.True(b.isUnownedSelf);
        // The full model sent after delta 2 brings no change, so the handler fired only for 2 and
        // then -1.
        Assert.Equal(new[] { 2, -1 }, seen);
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void SetOwnershipToTheSameOwnerSendsOnlyWhenRedundant(bool redundant)
    {
        var a = new RealtimeTransformModel();
        a.SetOwnership(2);
        Write(a, Delta());
        a.SetOwnership(2, redundant);
        // Setting the same owner again leaves nothing to send unless the redundant flag is true.
        Assert.Equal(redundant, Write(a, Delta(2)).Length > 0);
    }

    [Theory]
    [InlineData(-1, 3, 3)]
    [InlineData(1, -1, 1)]
    [InlineData(1, 3, 1)]
    public void ParentOwnerOverridesChildOwner(int parentOwner, int childOwner, int expected)
    {
        RealtimeTransformModel parent = new(), child = new();
        parent.SetOwnership(parentOwner);
        child.SetOwnership(childOwner);
        child.SetParent(parent);
        // An unowned parent (-1) leaves the child's own owner; a parent owner of 1 wins over both
        // -1 and 3, while ownerIDSelf keeps the child's value.
        Assert.Equal((childOwner, expected), (child.ownerIDSelf, child.ownerIDInHierarchy));
    }

    [Fact]
    public void ReadBufferRejectsASkipPastItsEnd()
    {
        var b = new ReadBuffer(new byte[] { 1, 2 });
        b.ReadByte();
        // With one of two bytes left, a skip of int.MaxValue throws SerializationException.
        Assert.Throws<SerializationException>(() => b.SkipBytes(int.MaxValue));
    }

    [Fact]
    public void WriteStreamRejectsAModelWhoseLengthDoesNotMatchItsBytes()
        => Assert.Throws<SerializationException>(() => Write(new Lying(s => s.WriteVarint32(1, 1)), Full));
}
