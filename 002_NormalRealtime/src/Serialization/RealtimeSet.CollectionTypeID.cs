/*
 * Reports a fixed collection type ID of 3 for every RealtimeSet.
 */
namespace Normal.Realtime.Serialization
{
    public partial class RealtimeSet<TValue>
    { 
        public uint GetCollectionTypeID() {
            return 3u;
        }
    }
}
