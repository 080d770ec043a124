/*
 * Gives a networked component access to its view, its Realtime and its room. It lets the component
 * request, assign or clear ownership, and reports ownership both for itself alone and across its
 * hierarchy.
 */
namespace Normal.Realtime
{
	public interface IRealtimeComponent
	{
        RealtimeView realtimeView { get; }
        Realtime realtime { get; }

        Room room { get; }

        void RequestOwnership();
        void SetOwnership(int clientID);
        void ClearOwnership();

        int ownerIDSelf { get; }
        int ownerIDInHierarchy { get; }

        bool isUnownedSelf { get; }
        bool isUnownedInHierarchy { get; }

        bool isOwnedLocallySelf { get; }
        bool isOwnedLocallyInHierarchy { get; }

        bool isOwnedRemotelySelf { get; }
        bool isOwnedRemotelyInHierarchy { get; }
    }
}
