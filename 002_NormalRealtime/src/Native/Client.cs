using System;

namespace Normal.Realtime.Native
{
    /// <summary>
    /// The native client behind a DatastoreRoom: one connection to a room server carrying persistence
    /// (datastore) and RPC messages.
    ///
    /// Usage:
    /// - Create, then StartConnection to get the offer that the matcher request carries.
    /// - Connect with the server answer the matcher returns.
    /// - Each frame: ReceiveIncomingMessages, then State. Messages are raised only from there, on the
    ///   calling thread.
    /// - Disconnect, then Dispose.
    /// </summary>
    internal class Client : IDisposable
    {
        /// <summary>
        /// Values are cast straight from the native integer, so member order sets the numbers.
        /// </summary>
        public enum ClientState
        {
            New,          // Created; Connect not called yet.
            Connecting,   // Connect called; the room server has not confirmed the join yet.
            Connected,    // Joined: ClientID and RoomTime are valid.
            Disconnected, // Disconnect was called.
            Failed,       // The connection could not be made or broke.
            Closed,       // The room server closed the connection.
        }

        /// <summary>
        /// Message kinds returned by Plugin.ClientGetNextMessageType; a negative value means the queue is empty.
        /// </summary>
        private enum MessageType
        {
            Persistence = 0,
            RPC = 1,
        }

        public delegate void MessageReceived(Client client, int senderID, byte[] data, bool reliable);

        /// <summary>
        /// Raised from ReceiveIncomingMessages for each datastore message. The first reliable one after the
        /// join is the room's full state.
        /// </summary>
        public event MessageReceived persistenceMessageReceived;

        /// <summary>
        /// Raised from ReceiveIncomingMessages for each RPC message, including the local client's own.
        /// </summary>
        public event MessageReceived rpcMessageReceived;

        // IntPtr.Zero means the native object is gone; every call goes through native, which throws then.
        private IntPtr _native;

        public Client()
        {
            _native = Plugin.ClientCreate();
        }

        ~Client()
        {
            Dispose(false);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        private void Dispose(bool disposing)
        {
            if (_native != IntPtr.Zero)
            {
                Plugin.ClientDelete(_native);
                _native = IntPtr.Zero;
            }
        }

        private IntPtr native => _native != IntPtr.Zero ? _native : throw RealtimeNativeException.NativePointerIsNull("Client");

        /// <summary>
        /// Returns the offer to send to the matcher with the ConnectToRoom request.
        /// </summary>
        public string StartConnection() => Plugin.ClientStartConnection(native);

        /// <summary>
        /// Joins the room described by the server answer the matcher returned.
        /// </summary>
        public void Connect(string serverAnswer) => Plugin.ClientConnect(native, serverAnswer);

        public void Disconnect() => Plugin.ClientDisconnect(native);

        /// <summary>
        /// The local client's ID in the room, or -1 until the join is confirmed.
        /// </summary>
        public int ClientID() => Plugin.ClientGetClientID(native);

        public ClientState State() => (ClientState)Plugin.ClientGetState(native);

        /// <summary>
        /// Seconds since the room was made, as the room server's clock runs; 0 until connected.
        /// </summary>
        public double RoomTime() => Plugin.ClientGetRoomTime(native);

        /// <summary>
        /// Takes in what the connection received since the last call and raises the message events in the
        /// order the messages arrived.
        /// </summary>
        public void ReceiveIncomingMessages()
        {
            Plugin.ClientReceiveIncomingMessages(native);

            int messageType;
            while ((messageType = Plugin.ClientGetNextMessageType(native)) >= 0)
            {
                int senderID;
                UIntPtr length;
                bool reliable;
                if (messageType == (int)MessageType.Persistence)
                {
                    Plugin.ClientGetPersistenceMessageEvent(native, out PersistenceMessageEvent persistenceEvent);
                    (senderID, length, reliable) = (persistenceEvent.clientID, persistenceEvent.messageLength, persistenceEvent.reliable != 0);
                }
                else
                {
                    Plugin.ClientGetRPCMessageEvent(native, out RPCMessageEvent rpcEvent);
                    (senderID, length, reliable) = (rpcEvent.clientID, rpcEvent.messageLength, rpcEvent.reliable != 0);
                }

                byte[] data = new byte[(int)length.ToUInt32()];
                Plugin.ClientCopyMessageData(native, data);

                try
                {
                    if (messageType == (int)MessageType.Persistence)
                    {
                        persistenceMessageReceived?.Invoke(this, senderID, data, reliable);
                    }
                    else
                    {
                        rpcMessageReceived?.Invoke(this, senderID, data, reliable);
                    }
                }
                catch (Exception e)
                {
                    UnityEngine.Debug.LogException(e);
                }
            }
        }

        /// <summary>
        /// Sends the first length bytes of data as a datastore frame.
        /// </summary>
        public void SendPersistenceMessage(byte[] data, int length, bool reliable)
        {
            Plugin.ClientSendPersistenceMessage(native, data, length, reliable);
        }

        /// <summary>
        /// Sends the first length bytes of data to every client of the room, this one included. Returns
        /// false when not connected.
        /// </summary>
        public bool SendRPCMessage(byte[] data, int length, bool reliable)
        {
            return Plugin.ClientSendRPCMessage(native, data, length, reliable);
        }

        public AudioInputStream CreateAudioInputStream(bool voice, int sampleRate, int channels)
        {
            int streamID = Plugin.ClientCreateAudioInputStream(native, voice, sampleRate, channels);
            return new AudioInputStream(ClientID(), streamID);
        }

        public AudioOutputStream GetAudioOutputStream(int clientID, int streamID)
        {
            return Plugin.ClientHasAudioOutputStream(native, clientID, streamID) ? new AudioOutputStream(clientID, streamID) : null;
        }
    }
}
