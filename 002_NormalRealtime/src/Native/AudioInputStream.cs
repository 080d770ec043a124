namespace Normal.Realtime.Native
{
    /// <summary>
    /// An audio stream the local client sends into its room. Remote clients reach it with
    /// DatastoreRoom.GetAudioOutputStream(clientID, streamID).
    /// </summary>
    public class AudioInputStream
    {
        /// <summary>
        /// The local client's ID when the stream was made (-1 if not yet connected).
        /// </summary>
        public readonly int clientID;
        public readonly int streamID;

        internal AudioInputStream(int clientID, int streamID)
        {
            this.clientID = clientID;
            this.streamID = streamID;
        }
    }
}
