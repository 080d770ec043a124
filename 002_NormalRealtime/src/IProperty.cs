/*
 * Exposes a typed value that sizes, writes and reads itself through streams sharing one context.
 */
using Normal.Realtime.Serialization;

namespace Normal.Realtime
{
    public interface IProperty<out T>
    {
        T value { get; }

        int WriteLength(StreamContext context);
        bool Write(WriteStream stream, StreamContext context);
        bool Read(ReadStream stream, StreamContext context);
    }
}
