using Normal.Realtime.Serialization;
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using ICollection = Normal.Realtime.Serialization.ICollection;

namespace Normal.Realtime.Collections {
	public class StringKeyDictionary<TValue> : RealtimeModel, ICollection, Normal.Realtime.Serialization.IStreamWriter, Normal.Realtime.Serialization.IStreamReader, IEnumerable<KeyValuePair<string, TValue>> where TValue : Normal.Realtime.Serialization.IModel, new() {
		const uint DictionaryMaxKeyID = (((1U << 29) - 1) - 1);

		public delegate void DidInsertModelForKey(StringKeyDictionary<TValue> dictionary, string key, TValue model, bool remote);
		public event DidInsertModelForKey didInsertModelForKey;

		public delegate void DidRemoveModelForKey(StringKeyDictionary<TValue> dictionary, string key, bool remote);
		public event DidRemoveModelForKey didRemoveModelForKey;

		public delegate void DidClearAllModels(StringKeyDictionary<TValue> dictionary, bool remote);
		public event DidClearAllModels didClearAllModels;

		class ModelExtension : IMetaModelExtension, IStreamReader, IStreamWriter {
			public uint modelType => 5;

			enum PropertyID : uint {
				DictionaryVersion = 1,	// DictionaryVersion	(uint32)
				KeyIDs = 2,				// KeyIDsModel			(uint32)
				KeyVersions = 3,         // KeyVersionsModel		(uint32)
				DictionaryUpdate = 4,	// DictionaryUpdate		(uint32)
			}

			StringKeyDictionary<TValue> _dictionary;

			byte _dictionaryVersion;  // Incremented each time an insert/delete happens. This enables early rejection of updates that are out of order. Also used for Clear() operations.

			KeyIDsModel _keyIDsModel;
			KeyVersionsModel _keyVersionsModel;

			DictionaryUpdate _pendingUpdates;
			Queue<DictionaryUpdate> _inflightUpdates;

			public ModelExtension(StringKeyDictionary<TValue> dictionary) {
				_dictionary = dictionary;
				_dictionaryVersion = 0;
				_keyIDsModel = new KeyIDsModel();
				_keyVersionsModel = new KeyVersionsModel();
				_pendingUpdates = new DictionaryUpdate();
				_inflightUpdates = new Queue<DictionaryUpdate>();
			}

			public bool TryGetKeyIDForKey(string key, out uint keyID) {
				return _keyIDsModel.TryGetKeyID(key, out keyID);
			}

			public bool TryGetKeyForKeyID(uint keyID, out string key) {
				return _keyIDsModel.TryGetKey(keyID, out key);
			}

			public void InsertValueForKey(string key, TValue value, Action<bool> completionHandler) {
				uint keyID;
				if (_keyIDsModel.TryGetKeyID(key, out keyID)) {
					var keyVersion = _keyVersionsModel.GetKeyVersion(keyID);
					_pendingUpdates.InsertValueForKeyID(_dictionaryVersion, keyID, keyVersion, value, completionHandler);
				} else {
					_pendingUpdates.InsertValueForKey(_dictionaryVersion, key, value, completionHandler);
				}
			}

			public bool RemoveValueForKey(string key, Action<bool> completionHandler) {
				uint keyID;
				if (_keyIDsModel.TryGetKeyID(key, out keyID)) {
					var keyVersion = _keyVersionsModel.GetKeyVersion(keyID);
					_pendingUpdates.RemoveValueForKeyID(_dictionaryVersion, keyID, keyVersion, completionHandler);
					return true;
				} else {
					completionHandler?.Invoke(true);   // Pretend it succeeded. It was local.
					return false;
				}
			}

			public void ClearDictionary(Action<bool> completionHandler) {
				_pendingUpdates.ClearDictionary(_dictionaryVersion, completionHandler);
			}
			#region IStream

			public int WriteLength(StreamContext context) {
				var length = 0;

				length += WriteStream.WriteModelLength((uint)PropertyID.KeyIDs, _keyIDsModel, context);

			// This must test the same conditions as Write. If the length and the bytes written
			// disagree, the stream framing breaks.
			if (context.deltaUpdatesOnly && context.reliableChannel && _pendingUpdates.hasUpdates) {
					// Assign the update ID and write the property out. Important that updateID is only set when updates are actually being sent.

					_pendingUpdates.updateID = context.updateID;
				
					// The pending batch is written even when the context is not a full model.
					// Update.Write returns early on delta contexts, so the batch's content comes
					// only from the non-delta path.
					length += WriteStream.WriteModelLength((uint)PropertyID.DictionaryUpdate, _pendingUpdates, context, true);
				}

				return length;
			}


			public void Write(WriteStream stream, StreamContext context) {
				stream.WriteModel((uint)PropertyID.KeyIDs, _keyIDsModel, context);

				if (context.deltaUpdatesOnly && context.reliableChannel && _pendingUpdates.hasUpdates) {
					// Assign the update ID and write the property out. Important that updateID is only set when updates are actually being sent.

					_pendingUpdates.updateID = context.updateID;

					// Add to inflight Updates. Important that this only happens when we're actually sending model bytes.
					_inflightUpdates.Enqueue(_pendingUpdates);

					stream.WriteModel((uint)PropertyID.DictionaryUpdate, _pendingUpdates, context, true);
					// A new batch is started so that requests made after this write go out in the
					// next reliable update, not this one.
					_pendingUpdates = new DictionaryUpdate();     // Clear pending updates
				}
			}

			public void Read(ReadStream stream, StreamContext context) {
				while (stream.ReadNextPropertyID(out uint propertyID)) {
					switch (propertyID) {
						case (uint)PropertyID.DictionaryVersion: {
								var dictionaryVersion = stream.ReadVarint32();
								if (dictionaryVersion > byte.MaxValue) {
									Debug.LogError("StringKeyDictionary received dictionary version that's larger than byte.MaxValue. This is a bug! This value should never get that large. This collection is now in a corrupt state.");
								}
								// Values above 255 are truncated to a byte after the error is
								// logged.
								_dictionaryVersion = (byte)dictionaryVersion;
							}
							break;

						case (uint)PropertyID.KeyIDs: {
								stream.ReadModel(_keyIDsModel, context, false);
							} break;

						case (uint)PropertyID.KeyVersions: {
								stream.ReadModel(_keyVersionsModel, context, false);
							} break;

						case (uint)PropertyID.DictionaryUpdate: {
								// Discard old reliable packets
								if (context.deltaUpdatesOnly && context.reliableChannel) {
									DictionaryUpdate update = null;
									if (_inflightUpdates.Count > 0) {
										var inflightUpdate = _inflightUpdates.Peek();
										if (inflightUpdate.updateID < context.updateID) {
											Debug.LogError($"Dictionary: Uh oh! We received a model update with a update ID newer than what's next in the queue ({context.updateID}, {inflightUpdate.updateID}). Dequeing until we hit the correct number. This is a bug!");
										}
										// Drops every queued request whose updateID is at or below
										// the incoming one, keeping the last dropped as the update
										// to merge the server reply into. Older entries were never
										// answered, so their completion handlers are never called.
										while (inflightUpdate.updateID <= context.updateID) {
											update = _inflightUpdates.Dequeue();
											if (_inflightUpdates.Count <= 0) {
												break;
											}
											inflightUpdate = _inflightUpdates.Peek();
										}
									}
									
									// If we're the local client, we shouldn't get back any update ids that we've already responded to (unless the packet is duplicated which we don't support) but the server may send us responses that we've already handled

									if (update == null) {
										// We're getting an update from the server that we didn't send, so create one

										update = new DictionaryUpdate();
									}

									// The reply is read into the local request object, so each
									// Update keeps its completionHandler and requestedOperation
									// while gaining the server's responseOperation.
									stream.ReadModel(update, context, true);

									foreach (var request in update.updates) {
										if (request.responseOperation == DictionaryUpdate.Update.Operation.Reject) {
											// Only client-created requests are checked and
											// answered on reject. A rejection with nothing local
											// behind it carries no handler and no local state to
											// compare.
											if (!request.createdByServer) {
												// This is the first time we're processing this rejection

												// One last sanity check - make sure the request key version matches the local key version

												if (request.requestedOperation == DictionaryUpdate.Update.Operation.Insert || request.requestedOperation == DictionaryUpdate.Update.Operation.Remove) {
													// 0xFF can never match a real key version, which is
													// kept to 6 bits (0 to 63). If no local key ID is
													// found, the check below always logs a mismatch.
													byte localVersion = 0xFF;   // NOTE: Starting version at 0xFF because it gets set below
													// A fresh insert is sent with a key string and keyID
													// 0, so the key ID has to be found by key. Requests
													// that already had an ID are checked by that ID
													// directly.
													if (request.key != null && request.key.Length > 0 && request.keyID == 0) {
														if (_keyIDsModel.TryGetKeyID(request.key, out uint requestKeyID)) {
															//  Validate key versions
															localVersion = _keyVersionsModel.GetKeyVersion(requestKeyID);
														} else {
															// Uh oh. Fresh insert was rejected by server, but we don't have a keyID for that key. 
															Debug.LogError("Dictionary: Server rejected update for fresh key insert. However, we weren't able to find a key ID for that key... This is a bug!");
														}
													} else {
														localVersion = _keyVersionsModel.GetKeyVersion(request.keyID);
													}
													
													if (request.keyVersion != localVersion) {
														Debug.LogError($"Dictionary: Server rejected an update, but the key version it supplied doesn't match our current key version. This is a bug!! ({request.keyVersion}, {localVersion})");
													}
												} else if (request.requestedOperation == DictionaryUpdate.Update.Operation.Clear) {
													// Validate dictionary version
													if (request.dictionaryVersion != _dictionaryVersion) {
														Debug.LogError($"Dictionary: Server rejected a clear operation, but the local dictionary version doesn't match the server's. This is a bug!! ({_dictionaryVersion}, {request.dictionaryVersion})");
													}
												}

												request.completionHandler?.Invoke(false);
											}
										} else if (request.responseOperation == DictionaryUpdate.Update.Operation.Insert) {
											// Every confirmed insert or remove moves the key
											// version forward by one, wrapping within 6 bits. For
											// example, 63 becomes 0.
											var localKeyVersion = GetNextKeyVersion(_keyVersionsModel.GetKeyVersion(request.keyID));
											if (request.keyVersion != localKeyVersion) {
												Debug.LogError($"Dictionary: Server added a value, but the key version it supplied doesn't match our current key version + 1. This is a bug!! ({request.keyVersion}, {localKeyVersion})");
											}

											// The value is stored before the key mapping is set,
											// so a key's first insert is briefly held under an ID
											// with no key. Nothing reads the mapping in between.
											_dictionary.InsertValueForKeyID(request.keyID, request.value);

											// A key comes with a reply only when the server gave
											// out a new key ID. Replies by ID leave the existing
											// mapping as it is.
											if (request.key != null && request.key != "") {
												// The server should only ever supply a key if there wasn't one already in the key ID map
												_keyIDsModel.SetKeyID(request.key, request.keyID);
											}

											// We can set the key version, because it changes on insert
											_keyVersionsModel.SetKeyVersion(request.keyID, request.keyVersion);

											// Increment the dictionary version so that the client acts as if the dictionary has standard set semantics

											_dictionaryVersion++;

											request.completionHandler?.Invoke(true);

											// Dispatch event

											var key = request.key;
											if (string.IsNullOrEmpty(key)) {
												// Lookup the key for a key ID
												if (_keyIDsModel.TryGetKey(request.keyID, out key) == false) {
													// Unable to get key for event
													Debug.LogError($"StringKeyDictionary attempting to dispatch event. Unable to find matching key for key ID: {request.keyID}. This is a bug.");
												}
											}

											// Update ID 0 marks state replayed on connect. Only
											// those events are reported as remote, and replies to
											// this client's own requests report false.
											var remote = (context.updateID == 0);   // If the update ID is 0, it's an event that was received on initial connect
											_dictionary.FireDidInsertModelForKey(key, request.value, remote);
										} else if (request.responseOperation == DictionaryUpdate.Update.Operation.Remove) {
											var localKeyVersion = GetNextKeyVersion(_keyVersionsModel.GetKeyVersion(request.keyID));
											if (request.keyVersion != localKeyVersion) {
												Debug.LogError($"Dictionary: Server removed a value, but the key version it supplied doesn't match our current key version + 1. This is a bug!! ({request.keyVersion}, {localKeyVersion})");
											}

											// The key ID mapping is kept after a remove, so the
											// same key can be inserted again later by ID with its
											// bumped key version.
											if (!_dictionary.RemoveValueForKeyID(request.keyID)) {
												Debug.LogError($"Dictionary received remove operation for key that doesn't exist in storage. ({request.key})");
											}

											_keyVersionsModel.SetKeyVersion(request.keyID, request.keyVersion);

											// Increment the dictionary version so that the client acts as if the dictionary has standard set semantics

											_dictionaryVersion++;

											request.completionHandler?.Invoke(true);

											// Dispatch event

											var key = request.key;
											if (string.IsNullOrEmpty(key)) {
												// Lookup the key for a key ID
												if (_keyIDsModel.TryGetKey(request.keyID, out key) == false) {
													// Unable to get key for event
													Debug.LogError($"StringKeyDictionary attempting to dispatch event. Unable to find matching key for key ID: {request.keyID}. This is a bug.");
												}
											}

											var remote = (context.updateID == 0);   // If the update ID is 0, it's an event that was received on initial connect
											_dictionary.FireDidRemoveModelForKey(key, remote);
										} else if (request.responseOperation == DictionaryUpdate.Update.Operation.Clear) {
											// If clear operation, remove all values and make sure dictionaryVersion matches
											if (request.dictionaryVersion != (byte)(_dictionaryVersion + 1)) {
												Debug.LogError($"Dictionary: Server sent us a clear update, but the dictionary version it supplied doesn't match our current dictionary version. This is a bug!! ({request.dictionaryVersion}, {(byte)(_dictionaryVersion + 1)})");
											}

											_dictionary.ClearDictionary();

											// Key IDs and key versions are reset together with
											// storage, so after a clear every key is sent again as
											// a fresh string insert.
											_keyIDsModel.Clear();
											_keyVersionsModel.Clear();

											// The server's version is taken even after a mismatch
											// is logged, so later requests use the server's
											// numbering.
											_dictionaryVersion = request.dictionaryVersion;

											request.completionHandler?.Invoke(true);

											// Dispatch event

											var remote = (context.updateID == 0);   // If the update ID is 0, it's an event that was received on initial connect
											_dictionary.FireDidClearAllModels(remote);
										}
									}
								} else {
									if (context.fullModel) {
										// DictionaryUpdates are never supposed to full state updates
										Debug.LogError("Dictionary: Received DictionaryUpdate on full model read. This is an error! Ignoring.");
									}

									if (context.unreliableChannel) {
										// DictionaryUpdates are never supposed to updates on the unreliable channel
										Debug.LogError("Dictionary: Received DictionaryUpdate on unreliable channel. This is an error! Ignoring.");
									}
								}
							} break;

						default: {
								stream.SkipProperty();
							} break;
					}
				}
			}

			#endregion

			/// <summary>
			/// Key versions live in 6 bits (0 to 63) and wrap, so 63 plus one is 0. They match the
			/// range check in the Update constructors and reader.
			/// </summary>
			static byte GetNextKeyVersion(byte keyVersion) {
				keyVersion++;
				keyVersion &= 0x3F; // 6 bits or 0 to 63
				return keyVersion;
			}

			#region Subclasses

			/// <summary>
			/// A two-way map between key strings and server-assigned key IDs. Both dictionaries are
			/// always updated together, so a lookup in either direction agrees.
			/// </summary>
			class KeyIDsModel : IModel, IStreamWriter, IStreamReader {
				private Dictionary<string, uint> _keyToKeyIDMap;
				private Dictionary<uint, string> _keyIDToKeyMap;

				public KeyIDsModel() {
					_keyToKeyIDMap = new Dictionary<string, uint>();
					_keyIDToKeyMap = new Dictionary<uint, string>();
				}

				public bool TryGetKeyID(string key, out uint keyID) {
					return _keyToKeyIDMap.TryGetValue(key, out keyID);
				}

				public bool TryGetKey(uint keyID, out string key) {
					return _keyIDToKeyMap.TryGetValue(keyID, out key);
				}

				public void SetKeyID(string key, uint keyID) {
					_keyToKeyIDMap[key] = keyID;
					_keyIDToKeyMap[keyID] = key;
				}

				public void Clear() {
					_keyToKeyIDMap.Clear();
					_keyIDToKeyMap.Clear();
				}

				#region IStream

				public int WriteLength(StreamContext context) {
					// KeyIDsModel is only written out as a full state update. Delta updates are ignored.

					if (context.deltaUpdatesOnly) {
						return 0;
					}

					int length = 0;

					foreach (var kvp in _keyToKeyIDMap) {
						var key = kvp.Key;
						var keyID = kvp.Value;
						length += WriteStream.WriteStringLength(keyID, key);
					}

					return length;
				}

				public void Write(WriteStream stream, StreamContext context) {
					// KeyIDsModel is only written out as a full state update. Delta updates are ignored.

					if (context.deltaUpdatesOnly) {
						return;
					}

					foreach (var kvp in _keyToKeyIDMap) {
						var key = kvp.Key;
						var keyID = kvp.Value;
						stream.WriteString(keyID, key);
					}
				}

				public void Read(ReadStream stream, StreamContext context) {
					// KeyIDsModel is only written out as a full state update. Delta updates are ignored.

					if (context.deltaUpdatesOnly) {
						Debug.LogError("Dictionary received a delta update for a dictionary key. This is a bug! Ignoring.");
						return;
					}
					while (stream.ReadNextPropertyID(out uint id)) {
						if (id != 0) {
							var key = stream.ReadString();

							// WARNING: We can't rely on this mapping coming in order, so we have to allow inserting a string into any key slot.

							var keyID = id;
							// Add throws on a duplicate key or ID. This relies on a full-model
							// read coming into an empty map, as it does after construction or a
							// clear.
							_keyToKeyIDMap.Add(key, keyID);
							_keyIDToKeyMap.Add(keyID, key);
						} else {
							stream.SkipProperty();
						}
					}
				}
				#endregion
			}
			// NOTE: There's a great argument to be made for folding this into the KeyIDsModel. Another model = more bytes = more code to deserialize, but it keeps things more modular, which I do think makes porting into native code easier.
			class KeyVersionsModel : IModel, IStreamWriter, IStreamReader {
				private Dictionary<uint, byte> _keyVersions;

				public KeyVersionsModel() {
					_keyVersions = new Dictionary<uint, byte>();
				}

				/// <summary>
				/// A key ID that has never been seen reads as version 0. This matches the version
				/// sent with a fresh insert.
				/// </summary>
				public byte GetKeyVersion(uint keyID) {
					if (!_keyVersions.TryGetValue(keyID, out byte keyVersion)) {
						keyVersion = 0;
					}
					return keyVersion;
				}

				public void SetKeyVersion(uint keyID, byte keyVersion) {
					_keyVersions[keyID] = keyVersion;
				}

				public void Clear() {
					_keyVersions.Clear();
				}

				#region IStreamWriter

				public int WriteLength(StreamContext context) {
					// KeyVersionsModel is only written out as a full state update. Delta updates are ignored.

					if (context.deltaUpdatesOnly)
					{
						return 0;
					}

					int length = 0;
                
					foreach (var kvp in _keyVersions) {
						length += WriteStream.WriteVarint32Length(kvp.Key, kvp.Value);
					}

					return length;
				}

				public void Write(WriteStream stream, StreamContext context) {
					// KeyVersionsModel is only written out as a full state update. Delta updates are ignored.

					if (context.deltaUpdatesOnly) {
						return;
					}

					foreach (var kvp in _keyVersions) {
						stream.WriteVarint32(kvp.Key, kvp.Value);
					}
				}

				public void Read(ReadStream stream, StreamContext context) {
					// KeyVersionsModel is only written out as a full state update. Delta updates are ignored.

					if (context.deltaUpdatesOnly) {
						Debug.LogError("Dictionary received a delta update for a dictionary key. This is a bug! Ignoring.");
						return;
					}

					while (stream.ReadNextPropertyID(out uint id)) {
						if (id != 0) {

							var keyID = id;
							// The version is truncated to a byte without any range check here. The
							// 6-bit range is only checked in Update.Read.
							var keyVersion = (byte)stream.ReadVarint32();

							_keyVersions[keyID] = keyVersion;
						} else {
							stream.SkipProperty();
						}
					}
				}

				#endregion
			}

			/// <summary>
			/// A batch of requests sent together under one updateID. Its list index is the property
			/// id used to pair each request with its reply.
			/// </summary>
			class DictionaryUpdate : IModel, IStreamWriter, IStreamReader {
				public class Update : IModel, IStreamWriter, IStreamReader {

					public enum Operation : UInt32 {
						Reject = 0,
						Insert = 1,
						Remove = 2,
						Clear  = 3,
					}

					enum PropertyID : UInt32 {
						Operation = 0,			// Operation		(UInt32)
						DictionaryVersion = 1,	// DictionaryVersion (UInt8)
						Key = 2,				// Key				(string)
						KeyID = 3,				// KeyID			(UInt32)
						KeyVersion = 4,          // KeyVersion		(UInt8)
						Value = 5				// Value			(TValue)
					}

					public bool createdByServer;
					public Operation requestedOperation;
					public Operation responseOperation;
					public byte dictionaryVersion;
					public string key;
					public uint keyID;
					public byte keyVersion;
					public TValue value;
					public Action<bool> completionHandler;

					public Update(bool createdByServer) {
						this.createdByServer = createdByServer;
					}

					public Update(byte dictionaryVersion, string key, uint keyID, byte keyVersion, TValue value, Action<bool> completionHandler) {
						this.createdByServer = false;
						this.requestedOperation = Operation.Insert;
						this.dictionaryVersion = dictionaryVersion;
						this.key = key;
						this.keyID = keyID;
						this.keyVersion = keyVersion;
						this.value = value;
						this.completionHandler = completionHandler;
					}

					public Update(byte dictionaryVersion, uint keyID, byte keyVersion, Action<bool> completionHandler) {
						if (keyVersion > 63) {
							Debug.LogError("Dictionary Update created with invalid key version. This is bug!");
						}

						this.createdByServer = false;
						this.requestedOperation = Operation.Remove;
						this.dictionaryVersion = dictionaryVersion;
						this.keyID = keyID;
						this.keyVersion = keyVersion;
						this.completionHandler = completionHandler;
					}

					public Update(byte dictionaryVersion, Action<bool> completionHandler) {
						// Clear
						this.createdByServer = false;
						this.requestedOperation = Operation.Clear;
						this.dictionaryVersion = dictionaryVersion;
						this.completionHandler = completionHandler;
					}
					#region IStream

					public int WriteLength(StreamContext context) {
						if (context.deltaUpdatesOnly) {
							return 0;
						}

						var length = 0;

						// Removing fullModel checks because the _dictionary model is constantly buffering updates. In other words, if the dictionary stops getting used but 20 updates happen to it, you would reset the connection entirely when the next person tries to connect because when the initial state is being written out the local queue that stores updates awaiting response would have 20 entries in it, causing the following read for the first connection to pick up 20 queued responses!

						length += WriteStream.WriteVarint32Length((uint)PropertyID.Operation, (uint)requestedOperation);

						if (requestedOperation == Operation.Insert) {
							// Write string or keyID/keyVersion

							if (key != null) {
								length += WriteStream.WriteStringLength((uint)PropertyID.Key, key);
							} else {
								length += WriteStream.WriteVarint32Length((uint)PropertyID.KeyID, keyID);
								length += WriteStream.WriteVarint32Length((uint)PropertyID.KeyVersion, keyVersion);
							}

							if (value is ICollection collection) {
								length += WriteStream.WriteCollectionLength((uint)PropertyID.Value, collection, context);
							} else {
								length += WriteStream.WriteModelLength((uint)PropertyID.Value, value, context);
							}
						} else if (requestedOperation == Operation.Remove) {
							length += WriteStream.WriteVarint32Length((uint)PropertyID.KeyID, keyID);
							length += WriteStream.WriteVarint32Length((uint)PropertyID.KeyVersion, keyVersion);
						} else if (requestedOperation == Operation.Clear) {
							length += WriteStream.WriteVarint32Length((uint)PropertyID.DictionaryVersion, dictionaryVersion);
						}

						return length;
					}

					public void Write(WriteStream stream, StreamContext context) {
						if (context.deltaUpdatesOnly) {
							return;
						}
						stream.WriteVarint32((uint)PropertyID.Operation, (uint)requestedOperation);

						if (requestedOperation == Operation.Insert) {
							// Write string or keyID/keyVersion

							if (key != null) {
								stream.WriteString((uint)PropertyID.Key, key);
							} else {
								stream.WriteVarint32((uint)PropertyID.KeyID, keyID);
								stream.WriteVarint32((uint)PropertyID.KeyVersion, keyVersion);
							}

							if (value is ICollection collection)
								stream.WriteCollection((uint)PropertyID.Value, collection, context);
							else
								stream.WriteModel((uint)PropertyID.Value, value, context);
						} else if (requestedOperation == Operation.Remove) {
							stream.WriteVarint32((uint)PropertyID.KeyID, keyID);
							stream.WriteVarint32((uint)PropertyID.KeyVersion, keyVersion);
						} else if (requestedOperation == Operation.Clear) {
							stream.WriteVarint32((uint)PropertyID.DictionaryVersion, dictionaryVersion);
						}
					}

					/// <summary>
					/// Read fills in responseOperation and leaves requestedOperation alone, so a
					/// reply can be compared against what this client asked for.
					/// </summary>
					public void Read(ReadStream stream, StreamContext context) {
						// DictionaryUpdate.Update is only read as a packet that goes from Server to Client, as there's no guarantee that a particular Client is aware of a key In the other direction, it's just more wasted bytes

						if (context.deltaUpdatesOnly) {
							return;
						}

						while (stream.ReadNextPropertyID(out uint propertyID)) {
							switch (propertyID) {
								case (uint)PropertyID.Operation: {
										responseOperation = (Operation)stream.ReadVarint32();
									}
									break;

								case (uint)PropertyID.DictionaryVersion: {
										dictionaryVersion = (byte)stream.ReadVarint32();
									}
									break;

								case (uint)PropertyID.Key: {
										key = stream.ReadString();
									}
									break;

								case (uint)PropertyID.KeyID: {
										keyID = stream.ReadVarint32();
									}
									break;

								case (uint)PropertyID.KeyVersion: {
										keyVersion = (byte)stream.ReadVarint32();
										if (keyVersion > 63) {
											Debug.LogError("Dictionary received key version from server that's too large...");
										}
									}
									break;

								case (uint)PropertyID.Value: {
										// The value is created here only for server-created
										// entries. Client requests already hold the value they
										// sent, and the reply is read into it.
										if (value == null) {
											value = new TValue();
										}
										if (value is ICollection collection) {
											stream.ReadCollection(collection, context);
										} else {
											stream.ReadModel(value, context);
										}
									}
									break;
							}
						}
					}
					#endregion
				}

				List<Update> _updates;
				public uint updateID;

				public List<Update> updates => _updates;
				public bool hasUpdates => (_updates.Count > 0);

				public DictionaryUpdate() {
					_updates = new List<Update>();
				}

				public void InsertValueForKey(byte dictionaryVersion, string key, TValue value, Action<bool> completionHandler) {
					_updates.Add(new Update(dictionaryVersion, key, 0, 0, value, completionHandler));
				}

				public void InsertValueForKeyID(byte dictionaryVersion, uint keyID, byte keyVersion, TValue value, Action<bool> completionHandler) {
					_updates.Add(new Update(dictionaryVersion, null, keyID, keyVersion, value, completionHandler));
				}

				public void RemoveValueForKeyID(byte dictionaryVersion, uint keyID, byte keyVersion, Action<bool> completionHandler) {
					_updates.Add(new Update(dictionaryVersion, keyID, keyVersion, completionHandler));
				}

				public void ClearDictionary(byte dictionaryVersion, Action<bool> completionHandler) {
					_updates.Add(new Update(dictionaryVersion, completionHandler));
				}
				#region IStream

				public int WriteLength(StreamContext context) {
					if (context.deltaUpdatesOnly) {
						return 0;
					}

					var length = 0;

					uint id = 0u;
					foreach (var update in _updates) {
						length += WriteStream.WriteModelLength(id, update, context);
						id++;
					}

					return length;
				}

				public void Write(WriteStream stream, StreamContext context) {
					if (context.deltaUpdatesOnly) {
						return;
					}

					uint id = 0u;
					foreach (var update in _updates) {
						stream.WriteModel(id, update, context);
						id++;
					}
				}

				public void Read(ReadStream stream, StreamContext context) {
					// DictionaryUpdate is only ever read from the _inflightUpdates queue, which only gets populated on full read. DictionaryUpdate.Read() is therefore a weird combination of full state read (because it gets init'ed from scratch) and local data read (because when Read happens, it's doing it based on local data).

					// DictionaryUpdates is invalid as a delta update. 

					if (context.deltaUpdatesOnly) {
						return;
					}

					var newUpdates = new List<Update>();

					while (stream.ReadNextPropertyID(out uint id)) {
						// WARNING: This logic assumes that the incoming update has the same keys as the outgoing update.

						Update update = null;
						// Replies are matched to requests by position: property id N fills the Nth
						// queued Update. Ids past the end become server-created Updates and are
						// appended only after the loop, so the Count checked here stays the
						// original request count.
						if (id < _updates.Count) {
							update = _updates[(int)id];
						} else {
							// Server-created entries have no completion handler and no requested
							// operation. A rejection arriving on one is ignored by the
							// createdByServer check.
							update = new Update(true);
							newUpdates.Add(update);
						}

						// NOTE: This assumption reeks of bugs...
						stream.ReadModel(update, context);
					}

					// Appending after the loop means the id range check above uses only the
					// original requests.
					_updates.AddRange(newUpdates);  // If the server's requestedOperations were bigger than the client's responseOperations, add them here
				}
				#endregion
			}
			#endregion
		}

		ModelExtension _modelExtension;
		Dictionary<uint, TValue> _storage;

		public StringKeyDictionary() : base(null, null) {
			// Value types are rejected, because TValue must be nullable for the null checks in
			// Insert and the null default returned by lookups.
			if (default(TValue) != null) {
				throw new InvalidOperationException("Attempting to create a Dictionary with a non-nullable type.");
			}

			_modelExtension = new ModelExtension(this);
			// The meta model is written and read as property 0, so stored values use the nonzero
			// key IDs as their property ids.
			SetMetaModel(new MetaModel<ModelExtension>(_modelExtension));

			_storage = new Dictionary<uint, TValue>();
		}

		#region Public methods
		public void Insert(string key, TValue value, Action<bool> completionHandler) {
			if (key == null || key.Length <= 0) {
				throw new ArgumentException("Dictionary: Cannot add null or empty key.");
			}

			if (value == null) {
				throw new ArgumentException("Dictionary: Cannot add null value.");
			}

			_modelExtension.InsertValueForKey(key, value, completionHandler);
			// A request only queues locally. Storage does not change until the server confirms it
			// in Read, so this indexer and ContainsKey do not see it yet.
			InvalidateReliableLength();
		}

		public void Remove(string key, Action<bool> completionHandler) {
			if (key == null || key.Length <= 0) {
				throw new ArgumentException("Dictionary: Cannot remove null or empty key.");
			}

			// An unknown key still marks the reliable length dirty, even though nothing was
			// queued. Its completion handler has already been called with true.
			_modelExtension.RemoveValueForKey(key, completionHandler);
			InvalidateReliableLength();
		}

		public void Clear(Action<bool> completionHandler) {
			_modelExtension.ClearDictionary(completionHandler);
			InvalidateReliableLength();
		}

		/// <summary>
		/// Both maps must agree. A mapped key whose value has been removed also throws.
		/// </summary>
		public TValue this[string key] {
			get {
				if (!_modelExtension.TryGetKeyIDForKey(key, out uint keyID)) {
					throw new KeyNotFoundException("Dictionary: Key '" + key + "' not found.");
				}

				if (!_storage.TryGetValue(keyID, out TValue value)) {
					throw new KeyNotFoundException("Dictionary: Key '" + key + "' not found.");
				}

				return value;
			}
		}

		public bool TryGetValue(string key, out TValue value) {
			if (_modelExtension.TryGetKeyIDForKey(key, out uint keyID) && _storage.TryGetValue(keyID, out value)) {
				return true;
			} else {
				value = default;
				return false;
			}
		}

		public bool ContainsKey(string key) {
			if (_modelExtension.TryGetKeyIDForKey(key, out uint keyID)) {
				return _storage.ContainsKey(keyID);
			}
			return false;
		}

		public bool ContainsValue(TValue value) {
			return _storage.ContainsValue(value);
		}
		#endregion

		#region Private methods
		void InsertValueForKeyID(uint keyID, TValue value) {
			CollectionUtilities.SetParentOnIModel(value, this);
			_storage[keyID] = value;
		}

		bool RemoveValueForKeyID(uint keyID) {
			if (_storage.TryGetValue(keyID, out TValue existingValue)) {
				CollectionUtilities.SetParentOnIModel(existingValue, null);
			}

			return _storage.Remove(keyID);
		}

		void ClearDictionary() {
			foreach (TValue value in _storage.Values) {
				CollectionUtilities.SetParentOnIModel(value, null);
			}

			_storage.Clear();
		}
		#endregion

		#region ICollection
		public uint GetCollectionTypeID() {
			return 5;
		}
		#endregion

		#region ICollection<TValue>
		public int Count => _storage.Count;

		/// <summary>
		/// Entries whose key ID has no known key string are skipped. This can happen while key IDs
		/// are arriving, so the enumerated count can be lower than Count.
		/// </summary>
		public IEnumerator<KeyValuePair<string, TValue>> GetEnumerator() {
			foreach (var kvp in _storage) {
				var keyID = kvp.Key;
				var value = kvp.Value;

				if (_modelExtension.TryGetKeyForKeyID(keyID, out string key)) {
					yield return new KeyValuePair<string, TValue>(key, value);
				}
			}
		}

		IEnumerator IEnumerable.GetEnumerator() {
			return GetEnumerator();
		}
		#endregion

		#region IStream
		protected override int WriteLength(StreamContext context) {
			var length = MetaModelWriteLength(context);

			// In delta updates, every value writes out its own changes.

			if (context.deltaUpdatesOnly) {
				// Each stored value is written under its key ID, which is never 0, so it cannot
				// collide with the meta model.
				foreach (var kvp in _storage) {
					var keyID = kvp.Key;
					var value = kvp.Value;
					if (value is ICollection collectionValue) {
						// Collections need to write out their updates anyway

						// Realtime Property -> StringKeyDictionary.Collection -> [key : TValue] -> TValue.Collection
						length += WriteStream.WriteCollectionLength(keyID, collectionValue, context);
					} else {
						length += WriteStream.WriteModelLength(keyID, value, context);
					}
				}
			}


			return length;
		}

		protected override void Write(WriteStream stream, StreamContext context) {
			WriteMetaModel(stream, context);

			// In delta updates, every value writes out its own changes.

			if (context.deltaUpdatesOnly) {
				foreach (var kvp in _storage) {
					var keyID = kvp.Key;
					var value = kvp.Value;
					if (value is ICollection collectionValue) {
						// Collections need to write out their updates anyway

						// Realtime Property -> StringKeyDictionary.Collection -> [key : TValue] -> TValue.Collection
						stream.WriteCollection(keyID, collectionValue, context);
					} else {
						stream.WriteModel(keyID, value, context);
					}
				}
			}
		}

		protected override void Read(ReadStream stream, StreamContext context) {
			while (stream.ReadNextPropertyID(out uint id)) {
				// Property 0 is reserved for the meta model, so key IDs start at 1.
				if (id == MetaModel.ReservedPropertyID) {
					// First value is reserved for MetaModel
					ReadMetaModel(stream, context);
					continue;
				}

				// Find key/value pair corresponding to the id
				TValue value;
				// This is an inbound write that we should actually apply to our local state
				if (context.fullModel) {
					// In full model writes, we have no state, so we make our own
					if (!_storage.TryGetValue(id, out value)) {
						value = new TValue();
						InsertValueForKeyID(id, value);
					}
					if (value is ICollection collectionValue) {
						stream.ReadCollection(collectionValue, context);
					} else {
						stream.ReadModel(value, context);
					}
				} else {
					// In delta writes, we can only apply our updates to what's already there

					if (!_storage.TryGetValue(id, out value)) {
						// If local model doesn't exist, then what the hell! Something is wrong. Discard the update.
						Debug.LogWarning($"Dictionary: Received delta update for non-existent key ({id})");
						// A delta for an unknown ID is skipped, because applying it would need a
						// value that only a confirmed insert or a full read can create.
						stream.SkipProperty();
					} else {
						if (value is ICollection collectionValue) {
							stream.ReadCollection(collectionValue, context);
						} else {
							stream.ReadModel(value, context);
						}
					}
				}
			}
		}
		#endregion

		#region Firing events
		// These should only be called by nested classes

		void FireDidInsertModelForKey(string key, TValue model, bool remote) {
			try {
				didInsertModelForKey?.Invoke(this, key, model, remote);
			} catch (Exception exception) {
				Debug.LogException(exception);
			}
		}

		void FireDidRemoveModelForKey(string key, bool remote) {
			try {
				didRemoveModelForKey?.Invoke(this, key, remote);
			} catch (Exception exception) {
				Debug.LogException(exception);
			}
		}

		void FireDidClearAllModels(bool remote) {
			try {
				didClearAllModels?.Invoke(this, remote);
			} catch (Exception exception) {
				Debug.LogException(exception);
			}
		}
		#endregion
	}
}
