namespace Normal.Realtime.Native
{
    /// <summary>
    /// A remote client's audio stream as received in the room, named by the sender's client ID and stream ID.
    /// </summary>
    public class AudioOutputStream
    {
        public readonly int clientID;
        public readonly int streamID;

        internal AudioOutputStream(int clientID, int streamID)
        {
            this.clientID = clientID;
            this.streamID = streamID;
        }
    }
}
