using Normal.Realtime.Serialization;

namespace Normal.Realtime
{
    /// <summary>
    /// The model of a RealtimeView: its meta-model (owner and lifetime flags), the name of the
    /// prefab it was made from (empty for scene views), and the models of its components keyed by
    /// component ID.
    /// </summary>
    [RealtimeModel(createMetaModel: true)]
    public class RealtimeViewModel : RealtimeModel
    {
        private enum PropertyID : uint
        {
            PrefabName = 1,
            Components = 2,
        }

        private string _prefabName;
        private ImmutableModelCollection _components;

        /// <summary>
        /// The prefab name is sent in full-model writes only; it never changes.
        /// </summary>
        public string prefabName => _prefabName;

        public RealtimeViewModel() : base(new MetaModel(), null)
        {
        }

        public RealtimeViewModel(string prefabName, int ownerID, MetaModel.LifetimeFlags lifetimeFlags) : base(new MetaModel(ownerID, lifetimeFlags), null)
        {
            _prefabName = prefabName;
        }

        /// <summary>
        /// Component models are set once, when a RealtimeView binds to this model.
        /// </summary>
        internal void SetComponents(ImmutableModelCollection components)
        {
            _components = components;
            SetChildren(new RealtimeModel[] { components });
            InvalidateCachedLength();
        }

        protected override int WriteLength(StreamContext context)
        {
            var length = MetaModelWriteLength(context);
            if (context.fullModel && !string.IsNullOrEmpty(_prefabName))
            {
                length += WriteStream.WriteStringLength((uint)PropertyID.PrefabName, _prefabName);
            }
            if (_components != null)
            {
                length += WriteStream.WriteModelLength((uint)PropertyID.Components, _components, context);
            }
            return length;
        }

        protected override void Write(WriteStream stream, StreamContext context)
        {
            WriteMetaModel(stream, context);
            if (context.fullModel && !string.IsNullOrEmpty(_prefabName))
            {
                stream.WriteString((uint)PropertyID.PrefabName, _prefabName);
            }
            if (_components != null)
            {
                stream.WriteModel((uint)PropertyID.Components, _components, context);
            }
        }

        protected override void Read(ReadStream stream, StreamContext context)
        {
            while (stream.ReadNextPropertyID(out uint propertyID))
            {
                switch (propertyID)
                {
                    case MetaModel.ReservedPropertyID:
                        ReadMetaModel(stream, context);
                        break;
                    case (uint)PropertyID.PrefabName:
                        _prefabName = stream.ReadString();
                        break;
                    case (uint)PropertyID.Components when _components != null:
                        stream.ReadModel(_components, context);
                        break;
                    default:
                        stream.SkipProperty();
                        break;
                }
            }
        }
    }
}
