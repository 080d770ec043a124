using System;
using System.Collections;
using System.Collections.Generic;
using Normal.Realtime.Serialization;
using Normal.Realtime.Utility;

namespace Normal.Realtime
{
    /// <summary>
    /// ImmutableModelCollection is a realtime model collection that stores child realtime models, but
    /// doesn't store any new data for itself.
    ///
    /// This is useful if you need to group several realtime models, but don't want to use reflection.
    ///
    /// ImmutableModelCollection is used internally by Realtime to store model component sub-models.
    /// </summary>
    public class ImmutableModelCollection : RealtimeModel, IEnumerable<KeyValuePair<uint, RealtimeModel>>
    {
        private readonly struct RealtimeModelListEntry
        {
            public readonly uint propertyID;
            public readonly RealtimeModel model;

            public RealtimeModelListEntry(uint propertyID, RealtimeModel model)
            {
                this.propertyID = propertyID;
                this.model = model;
            }
        }

        private readonly IReadOnlyDictionary<uint, RealtimeModel> _modelDict;
        private readonly RealtimeModelListEntry[] _modelList;

        public ImmutableModelCollection(IReadOnlyDictionary<uint, RealtimeModel> models) : base(null, null)
        {
            // Property ID 0 is rejected at construction, so no child can be written or read under
            // it.
            if (models.ContainsKey(MetaModel.ReservedPropertyID))
            {
                throw new Exception("Invalid model map; property ID 0 is reserved.");
            }

            // The dictionary is kept by reference, not copied. If it is changed later, it no
            // longer matches _modelList or the children set below.
            _modelDict = models;
            // A fixed array gives WriteLength and Write the same entry order. Indexing it avoids
            // allocating an interface enumerator on every write.
            _modelList = FlattenModelDictionary(models);

            SetChildren(_modelDict.Values);
        }

        private static RealtimeModelListEntry[] FlattenModelDictionary(IReadOnlyDictionary<uint, RealtimeModel> models)
        {
            RealtimeModelListEntry[] modelList = new RealtimeModelListEntry[models.Count];

            int index = 0;
            foreach (var (propertyID, model) in models)
            {
                modelList[index++] = new RealtimeModelListEntry(propertyID, model);
            }

            return modelList;
        }

        /// <summary>
        /// Looks up a RealtimeModel by ID.
        /// </summary>
        /// <param name="id">The ID to look up.</param>
        /// <returns>RealtimeModel object for the ID. Returns null if no mapping exists.</returns>
        public RealtimeModel this[uint id]
        {
            get
            {
                if (!_modelDict.TryGetValue(id, out var model))
                {
                    return null;
                }

                return model;
            }
        }

        /// <summary>
        /// The sum must equal the bytes Write produces, so both loops cover the same entries.
        /// </summary>
        protected override int WriteLength(StreamContext context)
        {
            int writeLength = 0;
            for (int i = 0; i < _modelList.Length; i++)
            {
                var entry = _modelList[i];
                writeLength += WriteStream.WriteModelLength(entry.propertyID, entry.model, context);
            }

            return writeLength;
        }

        protected override void Write(WriteStream stream, StreamContext context)
        {
            for (int i = 0; i < _modelList.Length; i++)
            {
                var entry = _modelList[i];
                stream.WriteModel(entry.propertyID, entry.model, context);
            }
        }

        protected override void Read(ReadStream stream, StreamContext context)
        {
            while (stream.ReadNextPropertyID(out var propertyID))
            {
                // Unknown IDs are skipped rather than failing the read. Children whose IDs are
                // absent from the stream keep their current state.
                if (_modelDict.TryGetValue(propertyID, out var model))
                {
                    stream.ReadModel(model, context);
                }
                else
                {
                    stream.SkipProperty();
                }
            }
        }

        public IEnumerator<KeyValuePair<uint, RealtimeModel>> GetEnumerator()
        {
            return _modelDict.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
