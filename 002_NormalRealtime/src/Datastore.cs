using System;
using System.Collections.Generic;
using Normal.Realtime.Serialization;
using UnityEngine;

namespace Normal.Realtime
{
    /// <summary>
    /// Keeps the room's model tree: the room model, the scene views keyed by their scene view ID and
    /// the prefab views keyed by an ID that the creating client makes unique. Each frame is the tree
    /// written by WriteStream.SerializeModel; the room server merges frames by this layout.
    /// </summary>
    public class Datastore
    {
        /// <summary>
        /// Property IDs of the tree's root model.
        /// </summary>
        private enum PropertyID : uint
        {
            RoomModel = 1,
            SceneViews = 2,
            PrefabViews = 3,
        }

        public WriteBuffer writeBuffer { get; } = new WriteBuffer();

        readonly StreamEventDispatcher _dispatcher = new StreamEventDispatcher();
        readonly InflightUpdateNotifier _inflightUpdateNotifier = new InflightUpdateNotifier();

        DatastoreRoom _datastoreRoom;
        Room _room;
        RootModel _root;
        /// <summary>
        /// Bytes of scene views that no scene object has bound yet, in the order they arrived.
        /// </summary>
        readonly Dictionary<uint, List<ReadBuffer>> _unboundSceneViewData = new Dictionary<uint, List<ReadBuffer>>();
        readonly List<RealtimeView> _boundViews = new List<RealtimeView>();
        uint _prefabViewCounter;

        public Datastore()
        {
            _root = new RootModel(this, null);
        }

        /// <summary>
        /// The Room that every model of the tree sees. It is set once by the Room that owns this datastore.
        /// </summary>
        internal Room room
        {
            get => _room;
            set
            {
                _room = value;
                _root.SetRoom(value);
            }
        }

        int clientID => _datastoreRoom?.clientID ?? -1;
        double roomTime => _datastoreRoom?.time ?? 0;

        /// <summary>
        /// Clears the tree and unbinds every view. A disconnect resets with (null, null).
        /// </summary>
        public void Reset(DatastoreRoom datastoreRoom, RealtimeModel roomModel)
        {
            _root.Detach();
            foreach (var view in _boundViews)
            {
                if (view != null) view.Unbind();
            }
            _boundViews.Clear();
            _unboundSceneViewData.Clear();
            _prefabViewCounter = 0;

            _datastoreRoom = datastoreRoom;
            _root = new RootModel(this, roomModel);
            _root.SetRoom(_room);
        }

        #region Serialization

        public void SerializeDeltaUpdates(bool reliable, uint updateID, double roomTime)
        {
            writeBuffer.Reset();
            var context = new StreamContext(_dispatcher, _inflightUpdateNotifier, false, reliable, updateID, roomTime);
            new WriteStream(writeBuffer).SerializeModel(_root, context);
        }

        /// <summary>
        /// Reads the full state that the server sends before any delta frame.
        /// </summary>
        public void Deserialize(byte[] data)
        {
            var context = new StreamContext(_dispatcher, _inflightUpdateNotifier, true, true, 0, roomTime);
            new ReadStream(new ReadBuffer(data)).DeserializeModel(_root, context);
        }

        public void DeserializeDeltaUpdates(byte[] data, bool reliable, bool fromSelf, double roomTime)
        {
            var buffer = new ReadBuffer(data);
            uint updateID = reliable ? buffer.ReadVarint32() : 0;
            double packetRoomTime = StreamContextRoomTime.DecodeRoomTime(roomTime, buffer.ReadVarint32());
            var context = new StreamContext(_dispatcher, _inflightUpdateNotifier, false, reliable, updateID, packetRoomTime);
            new ReadStream(buffer).DeserializeModel(_root, context);

            // The server echoes our own reliable frames: that echo confirms them.
            if (reliable && fromSelf)
            {
                _dispatcher.InvokeCallbacksForUpdateID(updateID);
                _inflightUpdateNotifier.AckUpdateID(updateID);
            }
        }

        #endregion

        #region Views

        /// <summary>
        /// Binds a scene view to its model and applies the data that arrived for it before.
        /// </summary>
        internal void BindSceneView(RealtimeView view, uint sceneViewID)
        {
            var model = new RealtimeViewModel();
            _root.sceneViews.Add(sceneViewID, model, false);
            _unboundSceneViewData.Remove(sceneViewID, out var data);
            var context = new StreamContext(_dispatcher, _inflightUpdateNotifier, false, true, 0, roomTime);
            Bind(view, model, () => data?.ForEach(buffer => new ReadStream(buffer).DeserializeModel(model, context)));
        }

        /// <summary>
        /// Instantiates a prefab through the room's prefab delegates and adds its view to the
        /// datastore. The view is sent in full on the next reliable frame.
        /// </summary>
        internal GameObject InstantiateRealtimePrefab(string prefabName, bool ownedByClient, bool preventOwnershipTakeover, bool destroyWhenOwnerOrLastClientLeaves)
        {
            var lifetimeFlags = MetaModel.LifetimeFlags.Default;
            if (preventOwnershipTakeover) lifetimeFlags |= MetaModel.LifetimeFlags.PreventOwnershipTakeover;
            if (destroyWhenOwnerOrLastClientLeaves) lifetimeFlags |= MetaModel.LifetimeFlags.DestroyWhenOwnerOrLastClientLeaves;

            var model = new RealtimeViewModel(prefabName, ownedByClient ? clientID : -1, lifetimeFlags);
            var view = InstantiatePrefabView(prefabName);
            _root.prefabViews.Add(((uint)(clientID + 1) << 16) | ++_prefabViewCounter, model, true);
            Bind(view, model);
            return view.gameObject;
        }

        RealtimeView InstantiatePrefabView(string prefabName)
        {
            var prefab = _datastoreRoom.prefabLoadDelegate.LoadRealtimePrefab(prefabName);
            if (prefab == null)
            {
                throw new Exception("Realtime: Failed to load prefab \"" + prefabName + "\".");
            }

            var view = _datastoreRoom.prefabInstantiateDelegate.InstantiateRealtimePrefab(prefab).GetComponent<RealtimeView>();
            if (view == null)
            {
                throw new Exception("Realtime: Prefab \"" + prefabName + "\" has no RealtimeView on its root.");
            }
            return view;
        }

        void Bind(RealtimeView view, RealtimeViewModel model, Action readModel = null)
        {
            _boundViews.Add(view);
            view.Bind(model, _room?.realtime, readModel);
        }

        /// <summary>
        /// A prefab view made by another client: its prefab name is read first, the prefab is
        /// instantiated, then the whole view is read into the models of its components before the
        /// components take them.
        /// </summary>
        void ReadNewPrefabView(uint viewID, ReadBuffer buffer, StreamContext context)
        {
            var model = new RealtimeViewModel();
            new ReadStream(buffer.Copy()).DeserializeModel(model, context);

            var view = InstantiatePrefabView(model.prefabName);
            _root.prefabViews.Add(viewID, model, false);
            Bind(view, model, () => new ReadStream(buffer).DeserializeModel(model, context));
        }

        /// <summary>
        /// A prefab view that the server dropped: its model leaves the room and its GameObject goes to the prefab
        /// instantiate delegate.
        /// </summary>
        void DestroyPrefabView(RealtimeViewModel model)
        {
            var view = _boundViews.Find(v => v.model == model);
            _boundViews.Remove(view);
            view.Unbind();
            _datastoreRoom.prefabInstantiateDelegate.DestroyRealtimePrefab(view.gameObject);
        }

        void KeepUnboundSceneViewData(uint sceneViewID, ReadBuffer buffer, StreamContext context)
        {
            if (!_unboundSceneViewData.TryGetValue(sceneViewID, out var data))
            {
                _unboundSceneViewData.Add(sceneViewID, data = new List<ReadBuffer>());
            }
            data.Add(buffer);
        }

        #endregion

        #region Tree models

        /// <summary>
        /// The root of the tree: the optional room model, the scene views and the prefab views.
        /// </summary>
        class RootModel : RealtimeModel
        {
            readonly RealtimeModel _roomModel;
            public readonly ViewCollection sceneViews;
            public readonly ViewCollection prefabViews;

            public RootModel(Datastore datastore, RealtimeModel roomModel)
            {
                _roomModel = roomModel;
                sceneViews = new ViewCollection(datastore.KeepUnboundSceneViewData);
                prefabViews = new ViewCollection(datastore.ReadNewPrefabView, datastore.DestroyPrefabView);
                SetChildren(roomModel != null ? new[] { roomModel, sceneViews, prefabViews } : new RealtimeModel[] { sceneViews, prefabViews });
            }

            /// <summary>
            /// Releases the room model and the views' models, so they leave the room.
            /// </summary>
            public void Detach()
            {
                _roomModel?.SetParent(null);
                sceneViews.Detach();
                prefabViews.Detach();
            }

            protected override int WriteLength(StreamContext context)
            {
                var length = 0;
                if (_roomModel != null) length += WriteStream.WriteModelLength((uint)PropertyID.RoomModel, _roomModel, context);
                length += WriteStream.WriteModelLength((uint)PropertyID.SceneViews, sceneViews, context);
                length += WriteStream.WriteModelLength((uint)PropertyID.PrefabViews, prefabViews, context);
                return length;
            }

            protected override void Write(WriteStream stream, StreamContext context)
            {
                if (_roomModel != null) stream.WriteModel((uint)PropertyID.RoomModel, _roomModel, context);
                stream.WriteModel((uint)PropertyID.SceneViews, sceneViews, context);
                stream.WriteModel((uint)PropertyID.PrefabViews, prefabViews, context);
            }

            protected override void Read(ReadStream stream, StreamContext context)
            {
                while (stream.ReadNextPropertyID(out uint propertyID))
                {
                    switch (propertyID)
                    {
                        case (uint)PropertyID.RoomModel when _roomModel != null:
                            stream.ReadModel(_roomModel, context);
                            break;
                        case (uint)PropertyID.SceneViews:
                            stream.ReadModel(sceneViews, context);
                            break;
                        case (uint)PropertyID.PrefabViews:
                            stream.ReadModel(prefabViews, context);
                            break;
                        default:
                            stream.SkipProperty();
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// View models keyed by view ID. A view added with sendFull is written in full on the next
        /// reliable frame and left out of unreliable frames until then.
        /// </summary>
        class ViewCollection : RealtimeModel
        {
            readonly Dictionary<uint, RealtimeViewModel> _views = new Dictionary<uint, RealtimeViewModel>();
            readonly HashSet<uint> _unsentViews = new HashSet<uint>();
            readonly Action<uint, ReadBuffer, StreamContext> _readUnknownView;
            readonly Action<RealtimeViewModel> _removedView;

            public ViewCollection(Action<uint, ReadBuffer, StreamContext> readUnknownView, Action<RealtimeViewModel> removedView = null)
            {
                _readUnknownView = readUnknownView;
                _removedView = removedView;
            }

            public void Add(uint viewID, RealtimeViewModel model, bool sendFull)
            {
                _views.Add(viewID, model);
                if (sendFull) _unsentViews.Add(viewID);
                SetChildren(_views.Values);
                InvalidateCachedLength();
            }

            public void Detach()
            {
                foreach (var model in _views.Values)
                {
                    model.SetParent(null);
                }
            }

            protected override int WriteLength(StreamContext context)
            {
                var length = 0;
                foreach (var (viewID, model) in _views)
                {
                    bool unsent = _unsentViews.Contains(viewID);
                    if (unsent && context.unreliableChannel) continue;
                    length += WriteStream.WriteModelLength(viewID, model, context, forceWriteFullModel: unsent);
                }
                return length;
            }

            protected override void Write(WriteStream stream, StreamContext context)
            {
                foreach (var (viewID, model) in _views)
                {
                    bool unsent = _unsentViews.Contains(viewID);
                    if (unsent && context.unreliableChannel) continue;
                    stream.WriteModel(viewID, model, context, forceWriteFullModel: unsent);
                }

                if (context.reliableChannel && _unsentViews.Count > 0)
                {
                    _unsentViews.Clear();
                    InvalidateCachedLength();
                }
            }

            protected override void Read(ReadStream stream, StreamContext context)
            {
                while (stream.ReadNextPropertyID(out uint viewID, out var wireType))
                {
                    if (wireType == Serialization.Serialization.WireType.Null)
                    {
                        // The server dropped the view: a known one leaves the collection.
                        stream.ReadNull();
                        if (!_views.Remove(viewID, out var removed)) continue;
                        SetChildren(_views.Values);
                        InvalidateCachedLength();
                        _removedView?.Invoke(removed);
                    }
                    else if (_views.TryGetValue(viewID, out var model))
                    {
                        stream.ReadModel(model, context);
                    }
                    else
                    {
                        _readUnknownView(viewID, stream.ReadModelAsReadBuffer(), context);
                    }
                }
            }
        }

        #endregion
    }
}
