/*
 * Base for synchronized models that form a parent/child tree. An optional meta-model carries the
 * owner ID and lifetime flags and is serialized under a reserved property ID. Setting a parent
 * passes the room down to the subtree and marks cached lengths dirty up the chain. Ownership is
 * resolved by walking toward the root, where an owned ancestor overrides its descendants. Handlers
 * subscribed per model event are attached to the room's read and write events only while at least
 * one handler exists. Write lengths are cached separately for the reliable and unreliable
 * channels.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Normal.Realtime.Serialization;
using Normal.Realtime.Utility;

namespace Normal.Realtime {
	public abstract class RealtimeModel : IModel {
		/// <summary>
		/// Null means ownership and lifetime flags are unavailable: getters report false or -1, and
		/// setters log an error instead of changing anything.
		/// </summary>
		private MetaModel _metaModel;
		private RealtimeModel _parent;
		private RealtimeModel[] _children;
		private Room _room;
		/// <summary>
		/// Created lazily on the first subscription; each event maps to its handler list.
		/// </summary>
		private Dictionary<RealtimeModelEvent, List<Action>> _callbacks;

		/// <summary>
		/// Stays true until IStreamReader.Read runs for the first time.
		/// </summary>
		public bool isFreshModel { get; private set; } = true;

		protected RealtimeModel(MetaModel metaModel = null, RealtimeModel parent = null) {
			SetMetaModel(metaModel);
			SetParent(parent);
		}

		public bool hasMetaModel => _metaModel != null;

		protected void SetMetaModel(MetaModel metaModel) {
			_metaModel = metaModel;
		}

		public bool preventOwnershipTakeover {
			get => GetLifetimeFlag(MetaModel.LifetimeFlags.PreventOwnershipTakeover);
			set => SetLifetimeFlag(MetaModel.LifetimeFlags.PreventOwnershipTakeover, value);
		}

		[Obsolete("destroyWhenOwnerOrLastClientLeaves has been split into destroyWhenOwnerLeaves and destroyWhenLastClientLeaves.")]
		public bool destroyWhenOwnerOrLastClientLeaves {
			get => GetLifetimeFlag(MetaModel.LifetimeFlags.DestroyWhenOwnerOrLastClientLeaves);
			set => SetLifetimeFlag(MetaModel.LifetimeFlags.DestroyWhenOwnerOrLastClientLeaves, value);
		}

		/// <summary>
		/// Picks the flag by hierarchy ownership. Example: an unowned tree with
		/// destroyWhenLastClientLeaves set gives false, and an owned tree with
		/// destroyWhenOwnerLeaves clear gives true.
		/// </summary>
		public bool isPersistent => !(isUnownedInHierarchy ? destroyWhenLastClientLeaves : destroyWhenOwnerLeaves);

		public bool destroyWhenLastClientLeaves {
			get => GetLifetimeFlag(MetaModel.LifetimeFlags.DestroyWhenLastClientLeaves);
			set => SetLifetimeFlag(MetaModel.LifetimeFlags.DestroyWhenLastClientLeaves, value);
		}

		public bool destroyWhenOwnerLeaves {
			get => GetLifetimeFlag(MetaModel.LifetimeFlags.DestroyWhenOwnerLeaves);
			set => SetLifetimeFlag(MetaModel.LifetimeFlags.DestroyWhenOwnerLeaves, value);
		}

		/// <summary>
		/// True only when every bit of the flag is set, and always false without a meta-model.
		/// </summary>
		private bool GetLifetimeFlag(MetaModel.LifetimeFlags flag) => hasMetaModel && (this._metaModel.lifetimeFlags & flag) == flag;

		private void SetLifetimeFlag(MetaModel.LifetimeFlags flag, bool value) {
			if (hasMetaModel) {
				// OR sets the bits and AND with the complement clears them, so other lifetime
				// flags keep their values.
				this._metaModel.lifetimeFlags = value ? this._metaModel.lifetimeFlags | flag : this._metaModel.lifetimeFlags & ~flag;
			} else {
				UnityEngine.Debug.LogError("Attempting to modify the lifetime flags on a RealtimeModel that has no meta-model. Recompile your model with [RealtimeModel(createMetaModel: true)] in order to use this feature.");
			}
		}

		protected void WriteMetaModel(WriteStream stream, StreamContext context) {
			if (hasMetaModel) {
				stream.WriteModel(MetaModel.ReservedPropertyID, _metaModel, context);
			}
		}

		/// <summary>
		/// The owner ID is compared before and after the read so ownerIDSelfDidChange fires only on
		/// a real change. Without a meta-model the property is skipped rather than read.
		/// </summary>
		protected void ReadMetaModel(ReadStream stream, StreamContext context) {
			if (hasMetaModel) {
				var ownerIDSelfBefore = this.ownerIDSelf;
				stream.ReadModel(_metaModel, context);
				var ownerIDSelfAfter = this.ownerIDSelf;
				if (ownerIDSelfBefore != ownerIDSelfAfter) {
					FireOwnerIDSelfDidChangeEvent(ownerIDSelfAfter);
				}
			} else {
				stream.SkipProperty();
			}
		}

		protected int MetaModelWriteLength(StreamContext context) {
			// Returns 0 without a meta-model, matching WriteMetaModel, which writes nothing in
			// that case.
			return hasMetaModel ? WriteStream.WriteModelLength(MetaModel.ReservedPropertyID, _metaModel, context) : 0;
		}

		#region Tree management

		internal RealtimeModel parent => _parent;

		/// <summary>
		/// A model has at most one parent; assigning the same parent does nothing, and moving to a
		/// different parent requires clearing it to null first. Both the old and the new parent are
		/// invalidated because this child's length counts toward theirs. The room comes from the
		/// new parent, or becomes null when detached.
		/// </summary>
		internal void SetParent(RealtimeModel parent) {
			if (parent == _parent)
				return;
			if (_parent != null && parent != null)
				throw new ArgumentException("RealtimeModels cannot be set as children of multiple RealtimeModel objects.");

			var previousParent = _parent;

			_parent?.InvalidateCachedLength();
			_parent = parent;
			_parent?.InvalidateCachedLength();

			SetRoom(_parent?._room);
			OnParentReplaced(previousParent, _parent);
		}

		/// <summary>
		/// The sequence is copied to an array; each child's SetParent throws if that child already
		/// belongs to another parent.
		/// </summary>
		protected void SetChildren(IEnumerable<RealtimeModel> children) {
			_children = children.ToArray();
			foreach (var child in _children) {
				child.SetParent(this);
			}
		}

		protected virtual void OnParentReplaced(RealtimeModel previousParent, RealtimeModel currentParent) {
		}

		#endregion
		#region Room management

		public Room room => _room;
		public bool isRoomConnected => _room?.connected == true;

		/// <summary>
		/// Moves the room event subscriptions from the old room to the new one, then recurses into
		/// the children so the whole subtree shares one room.
		/// </summary>
		internal void SetRoom(Room room) {
			if (room == _room)
				return;

			// Deregister events from the old room
			if (_room != null) {
				DetachAllCallbacks(_room);
			}

			_room = room;

			// Register events from the new room
			if (_room != null) {
				AttachAllCallbacks(_room);
			}

			// Propagate change to children
			if (_children != null) {
				foreach (var child in _children) {
					child.SetRoom(room);
				}
			}
		}

		#endregion
		#region Model Event Callbacks

		private List<Action> GetCallbackListForRealtimeModelEvent(RealtimeModelEvent @event) {
			return _callbacks.TryGetValue(@event, out var list) ? list : null;
		}

		private void AttachAllCallbacks(Room room) {
			if (room == null || _callbacks == null)
				return;
			// Only events that currently have handlers are attached, matching the attach-on-first
			// and detach-on-last rule of subscribe and unsubscribe.
			foreach (var (@event, list) in _callbacks) {
				if (list.Count > 0) {
					AttachModelEvent(room, @event);
				}
			}
		}

		private void DetachAllCallbacks(Room room) {
			if (room == null || _callbacks == null)
				return;
			foreach (var (@event, list) in _callbacks) {
				if (list.Count > 0) {
					DetachModelEvent(room, @event);
				}
			}
		}

		private void AttachModelEvent(Room room, RealtimeModelEvent @event) {
			if (room == null)
				return;

			switch (@event) {
				case RealtimeModelEvent.OnWillWrite:
					room.onWillWrite += OnWillWrite;
					break;
				case RealtimeModelEvent.OnWillRead:
					room.onWillRead += OnWillRead;
					break;
				case RealtimeModelEvent.OnDidWrite:
					room.onDidWrite += OnDidWrite;
					break;
				case RealtimeModelEvent.OnDidRead:
					room.onDidRead += OnDidRead;
					break;
				case RealtimeModelEvent.OnDidReadProperties:
					room.onDidRead += OnDidRead;
					break;
				default:
					break;
			}
		}

		private void DetachModelEvent(Room room, RealtimeModelEvent @event) {
			if (room == null)
				return;

			switch (@event) {
				case RealtimeModelEvent.OnWillWrite:
					room.onWillWrite -= OnWillWrite;
					break;
				case RealtimeModelEvent.OnWillRead:
					room.onWillRead -= OnWillRead;
					break;
				case RealtimeModelEvent.OnDidWrite:
					room.onDidWrite -= OnDidWrite;
					break;
				case RealtimeModelEvent.OnDidRead:
					room.onDidRead -= OnDidRead;
					break;
				case RealtimeModelEvent.OnDidReadProperties:
					room.onDidRead -= OnDidRead;
					break;
				default:
					break;
			}
		}

		/// <summary>
		/// The room event is attached when the list is empty, before the handler is added, so each
		/// event is attached only once however many handlers follow. Adding the same handler twice
		/// has no effect.
		/// </summary>
		protected void SubscribeEventCallback(RealtimeModelEvent @event, Action handler) {
			if (@event == RealtimeModelEvent.OnDidReadProperties) {
				throw new ArgumentException("The RealtimeModelEvent.OnDidReadProperties model event has changed. Please recompile your model.");
			}

			if (_callbacks == null) {
				_callbacks = new Dictionary<RealtimeModelEvent, List<Action>>();
			}

			if (!_callbacks.TryGetValue(@event, out var list)) {
				_callbacks.Add(@event, list = new List<Action>());
			}

			if (list.Count == 0) {
				AttachModelEvent(_room, @event);
			}

			if (!list.Contains(handler)) {
				list.Add(handler);
			}
		}

		protected void UnsubscribeEventCallback(RealtimeModelEvent @event, Action action) {
			if (@event == RealtimeModelEvent.OnDidReadProperties) {
				throw new ArgumentException("The RealtimeModelEvent.OnDidReadProperties model event has changed. Please recompile your model.");
			}
			if (_callbacks == null)
				return;
			if (!_callbacks.TryGetValue(@event, out var list))
				return;

			// The room event is detached only when the removal actually succeeded and left the
			// list empty.
			if (list.Remove(action) && list.Count == 0) {
				DetachModelEvent(_room, @event);
			}
		}

		[Obsolete]
		protected void UnsubscribeEventCallback(RealtimeModelEvent _) {
			UnityEngine.Debug.LogError("This signature of the UnsubscribeModelEvent method is no longer supported. Use the signature UnsubscribeModelEvent(RealtimeModelEvent, Action) instead.");
		}

		private void OnWillWrite(Room room) {
			SafeInvokeCallback(RealtimeModelEvent.OnWillWrite);
		}

		private void OnDidWrite(Room room) {
			SafeInvokeCallback(RealtimeModelEvent.OnDidWrite);
		}

		private void OnWillRead(Room room) {
			SafeInvokeCallback(RealtimeModelEvent.OnWillRead);
		}

		/// <summary>
		/// A single room read event serves both the OnDidRead and OnDidReadProperties handler
		/// lists.
		/// </summary>
		private void OnDidRead(Room room) {
			SafeInvokeCallback(RealtimeModelEvent.OnDidRead);
			SafeInvokeCallback(RealtimeModelEvent.OnDidReadProperties);
		}

		/// <summary>
		/// Each handler runs in its own try block, so one that throws is logged and the remaining
		/// handlers still run.
		/// </summary>
		private void SafeInvokeCallback(RealtimeModelEvent @event) {
			var list = GetCallbackListForRealtimeModelEvent(@event);

			if (list == null || list.Count == 0)
				return;
			foreach (var action in list) {
				try {
					action.Invoke();
				} catch (Exception ex) {
					UnityEngine.Debug.LogError($"An exception was thrown during the {@event} callback on {this}.");
					UnityEngine.Debug.LogException(ex);
				}
			}
		}

		#endregion
		#region Ownership and Ownership Change Callbacks


		/// <summary>
		/// -1 stands for unowned and is also returned when there is no meta-model.
		/// </summary>
		private int GetOwnerIDSelf() {

			if (!hasMetaModel) {
				return -1;
			}

			return _metaModel.ownerID;
		}

		/// <summary>
		/// Recurses to the root, so the topmost owned ancestor decides. Example: parent 3 and child
		/// 5 logs a conflict and returns 3; parent -1 and child 5 returns 5; parent 3 and child -1
		/// returns 3.
		/// </summary>
		private int GetOwnerIDInHierarchy() {

			var ownerID = GetOwnerIDSelf();

			// Base case. No parent to contradict.
			if (_parent == null) {
				return ownerID;
			}

			var parentOwnerID = _parent.GetOwnerIDInHierarchy();

			// The parent is unowned, ownership of this
			// model is the determining factor.
			if (parentOwnerID == -1) {
				return ownerID;
			}

			// The local model is owned and its value contradicts
			// it's parent model's ownership. It's ownership is ignored.
			if (ownerID != -1 && ownerID != parentOwnerID) {
				UnityEngine.Debug.LogError("Parent owner conflicts with model owner. No one will be able to edit this model tree.");
			}

			return parentOwnerID;
		}

		#region Deprecated

		[Obsolete("This property is deprecated. Use ownerIDSelf or ownerIDInHierarchy instead.")]
		public int ownerID {
			get {
				return GetOwnerIDSelf();
			}
		}

		[Obsolete("This method is deprecated. Use SetOwnership instead.")]
		public void RequestOwnership(int ownerID) {
			SetOwnership(ownerID, sendRedundantUpdates: false);
		}

		#endregion

		public int ownerIDSelf => GetOwnerIDSelf();
		public int ownerIDInHierarchy => GetOwnerIDInHierarchy();
		public bool isUnownedSelf => GetOwnerIDSelf() == -1;
		public bool isUnownedInHierarchy => GetOwnerIDInHierarchy() == -1;

		/// <summary>
		/// This and the next three checks return false while the room is disconnected, because they
		/// compare the owner against the room's client ID.
		/// </summary>
		public bool isOwnedRemotelySelf {
			get {
				if (!isRoomConnected) {
					return false;
				}

				var ownerIDSelf = GetOwnerIDSelf();
				return ownerIDSelf != -1 && ownerIDSelf != _room.clientID;
			}
		}

		public bool isOwnedRemotelyInHierarchy {
			get {
				if (!isRoomConnected) {
					return false;
				}

				var ownerIDInHierarchy = GetOwnerIDInHierarchy();
				return ownerIDInHierarchy != -1 && ownerIDInHierarchy != _room.clientID;
			}
		}

		public bool isOwnedLocallySelf {
			get {
				if (!isRoomConnected) {
					return false;
				}

				var ownerIDSelf = GetOwnerIDSelf();
				return ownerIDSelf != -1 && ownerIDSelf == _room.clientID;
			}
		}

		public bool isOwnedLocallyInHierarchy {
			get {
				if (!isRoomConnected) {
					return false;
				}

				var ownerIDInHierarchy = GetOwnerIDInHierarchy();
				return ownerIDInHierarchy != -1 && ownerIDInHierarchy == _room.clientID;
			}
		}

		/// <summary>
		/// Needs a connected room to learn the local client ID and throws without one. Unless
		/// redundant updates are requested, it returns early when this client already owns the
		/// model. Marking the reliable length dirty makes the parent chain recompute its lengths so
		/// the new owner is included in the next reliable write.
		/// </summary>
		public void RequestOwnership(bool sendRedundantUpdates = false) {
			if (!isRoomConnected) {
				throw new Exception("RequestOwnership called before the model has been added to the datastore. Please make sure this model is a child of a RealtimeView or room model before requesting ownership. If you already know the local clientID (e.g. for a collection model), you can use SetOwnership instead.");
			}

			if (!hasMetaModel) {
				UnityEngine.Debug.LogError("RequestOwnership called on a model without a meta-model. Use [RealtimeModel(createMetaModel: true)] on your custom model to enable ownership.");
				return;
			}

			if (!sendRedundantUpdates && this._metaModel.ownerID == _room.clientID) {
				return;
			}

			_metaModel.ownerID = _room.clientID;
			InvalidateReliableLength();
		}

		/// <summary>
		/// Unlike RequestOwnership this does not need a room, since the caller supplies the ID.
		/// </summary>
		public void SetOwnership(int ownerID, bool sendRedundantUpdates = false) {
			if (!hasMetaModel) {
				UnityEngine.Debug.LogError("SetOwnership called on a model without a meta-model. Use [RealtimeModel(createMetaModel: true)] on your custom model to enable ownership.");
				return;
			}

			if (!sendRedundantUpdates && this._metaModel.ownerID == ownerID) {
				return;
			}

			_metaModel.ownerID = ownerID;
			InvalidateReliableLength();
		}

		/// <summary>
		/// Writes -1, the unowned value, and marks the reliable length dirty unless the model is
		/// already unowned and no redundant update was requested.
		/// </summary>
		public void ClearOwnership(bool sendRedundantUpdates = false) {
			if (!hasMetaModel) {
				UnityEngine.Debug.LogError("ClearOwnership called on a model without a meta-model. Use [RealtimeModel(createMetaModel: true)] on your custom model to enable ownership.");
				return;
			}

			if (!sendRedundantUpdates && this._metaModel.ownerID == -1) {
				return;
			}

			_metaModel.ownerID = -1;
			InvalidateReliableLength();
		}

		public event Action<RealtimeModel, int> ownerIDSelfDidChange;
		/// <summary>
		/// Exceptions from subscribers are logged so the meta-model read that triggered the event
		/// can finish.
		/// </summary>
		private void FireOwnerIDSelfDidChangeEvent(int value) {
			try {
				ownerIDSelfDidChange?.Invoke(this, value);
			} catch (Exception ex) {
				UnityEngine.Debug.LogException(ex);
			}
		}

		#endregion
		#region Cached Model Length Management

		// Cached length is valid iff != -1.
		private int _cachedReliableLength = -1;
		private int _cachedUnreliableLength = -1;

		/// <summary>
		/// The context each cached length was computed for; a different context object forces
		/// recomputation even when the cache is not dirty.
		/// </summary>
		private StreamContext _cachedReliableContext;
		private StreamContext _cachedUnreliableContext;

		internal bool isCachedLengthDirty => this.isReliableLengthDirty && this.isUnreliableLengthDirty;
		internal bool isReliableLengthDirty => _cachedReliableLength == -1;
		internal bool isUnreliableLengthDirty => _cachedUnreliableLength == -1;

		/// <summary>
		/// Stops early when both lengths are already dirty, which relies on the rule that a dirty
		/// model's ancestors are dirty too. Otherwise both are reset and the parent is invalidated
		/// in turn, up to the root.
		/// </summary>
		protected void InvalidateCachedLength() {
			if (this.isReliableLengthDirty && this.isUnreliableLengthDirty) {
				// both dirty, propagate already happened
				return;
			}

			_cachedReliableLength = -1;
			_cachedUnreliableLength = -1;
			_parent?.InvalidateCachedLength();
		}

		/// <summary>
		/// Same upward walk as InvalidateCachedLength, limited to the reliable cache; the
		/// unreliable length keeps its cached value.
		/// </summary>
		protected void InvalidateReliableLength() {
			if (this.isReliableLengthDirty) {
				// already dirty, propagate already happened
				return;
			}

			_cachedReliableLength = -1;
			_parent?.InvalidateReliableLength();
		}

		protected void InvalidateUnreliableLength() {
			if (this.isUnreliableLengthDirty) {
				// already dirty, propagate already happened
				return;
			}

			_cachedUnreliableLength = -1;
			_parent?.InvalidateUnreliableLength();
		}

		/// <summary>
		/// A context may flag both channels, in which case both caches are invalidated.
		/// </summary>
		protected void InvalidateContextLength(StreamContext context) {
			if (context.reliableChannel) InvalidateReliableLength();
			if (context.unreliableChannel) InvalidateUnreliableLength();
		}

		/// <summary>
		/// The reliable cache is used whenever reliableChannel is set, and the unreliable cache
		/// otherwise. Example: after a reliable write length of 40 is cached, asking again with the
		/// same context returns 40 without calling WriteLength, until an invalidation resets the
		/// cache to -1.
		/// </summary>
		int IStreamWriter.WriteLength(StreamContext context) {
			if (context.reliableChannel) {
				if (this.isReliableLengthDirty || _cachedReliableContext != context) {
					_cachedReliableLength = this.WriteLength(context);
					_cachedReliableContext = context;
				}
				return _cachedReliableLength;
			} else {
				if (this.isUnreliableLengthDirty || _cachedUnreliableContext != context) {
					_cachedUnreliableLength = this.WriteLength(context);
					_cachedUnreliableContext = context;
				}
				return _cachedUnreliableLength;
			}
		}

		#endregion

		protected abstract int WriteLength(StreamContext context);
		protected abstract void Write(WriteStream stream, StreamContext context);
		protected abstract void Read(ReadStream stream, StreamContext context);

		void IStreamWriter.Write(WriteStream stream, StreamContext context) => this.Write(stream, context);
		/// <summary>
		/// The fresh flag is cleared before the subclass read runs, so code inside Read already
		/// sees the model as not fresh.
		/// </summary>
		void IStreamReader.Read(ReadStream stream, StreamContext context) {
			this.isFreshModel = false;
			this.Read(stream, context);
		}
	}
}
