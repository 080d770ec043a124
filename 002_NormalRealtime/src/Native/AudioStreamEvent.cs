/*
 * Describes an audio input or output stream opening or closing, passing two raw native pointer
 * values alongside the event type.
 */
namespace Normal.Realtime.Native
{
    public struct AudioStreamEvent
    {
        public enum EventType : int
        {
            AudioInputStreamOpened,
            AudioInputStreamClosed,
            AudioOutputStreamOpened,
            AudioOutputStreamClosed
        }

        public EventType eventType;
        public System.IntPtr nativePointer;
        public System.IntPtr nativeIdentifier;
    }
}
