namespace Normal.Realtime.Native
{
    /// <summary>
    /// Describes an RPC message send to the local client. Contains data and metadata
    /// about the message that can be used to respond to it appropriately.
    /// </summary>
    public struct RPCMessageEvent
    {
        /// <summary>
        /// The message payload is not part of this struct. It comes as a separate buffer of
        /// messageLength bytes.
        /// </summary>
        public int clientID;
        /// <summary>
        /// The length is a UIntPtr and must be converted before it is used as a managed int.
        /// </summary>
        public System.UIntPtr messageLength; // The buffer of data is the message itself (length is provided here)
        /// <summary>
        /// This is a byte rather than a bool so the layout stays fixed across the native boundary.
        /// Any non-zero value means reliable.
        /// </summary>
        public byte reliable; // Set to non-zero (i.e. 1) to mean it was send with reliable delivery semantics, zero (i.e. 0) to mean it was sent with unreliable delivery semantics
    }

    /// <summary>
    /// Describes a persistence message received by the local client. Contains data and metadata
    /// about the message that can be used to respond to it appropriately.
    /// </summary>
    public struct PersistenceMessageEvent
    {
        /// <summary>
        /// These fields match RPCMessageEvent one for one, so the two structs can be handled alike.
        /// </summary>
        public int clientID; // The ID of the client that sent the persistence message
        public System.UIntPtr messageLength; // The buffer of data is the message itself (length is provided here)
        public byte reliable; // Set to non-zero (i.e. 1) to mean it was send with reliable delivery semantics, zero (i.e. 0) to mean it was sent with unreliable delivery semantics
    }
}
