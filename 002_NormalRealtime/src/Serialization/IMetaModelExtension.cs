/*
 * A stream-readable and stream-writable extension tagged with a numeric model type.
 */
namespace Normal.Realtime.Serialization
{
    public interface IMetaModelExtension : IStreamReader, IStreamWriter
    {
        uint modelType { get; }

	}
}
