/*
 * Wraps a native matcher object in a disposable managed class, passing the stored handle to Plugin
 * on each call. The handle is created in the constructor and released once, by Dispose or the
 * finalizer. After that, every other method throws RealtimeNativeException. Other methods address
 * requests by a GUID string. They read a request's state, error and fail messages, response type,
 * clusters to ping and server answer, or clear it.
 */
using System;

namespace Normal.Realtime.Native {
public class RealtimeNativeException : Exception {

public RealtimeNativeException(string message) : base(message) { }

/// <summary>
/// Every Matcher method that needs the handle throws this once Dispose has reset the handle to
/// zero.
/// </summary>
public static RealtimeNativeException NativePointerIsNull(string className) {
    return new RealtimeNativeException($"Attempting to use native object ({className}) after it has already been deleted.");
}

}

/// <summary>
///  Usage:
///  - Create
///  - Connect.
///  - Tick. You are free to call request functions before, during, or after connected state.
///  - Disconnect.
///  - Delete. If called, call last.
/// </summary>
public class Matcher : IDisposable {

/// <summary>
/// The plugin's integer is cast straight to this enum, so declaration order fixes the mapping: 0 is
/// RequestCreated through 4 is RequestFailed. Reordering or inserting members would misread states.
/// </summary>
public enum RequestState {
    RequestCreated,
    RequestSent,
    RequestReceivedSuccess,
    RequestReceivedError,
    RequestFailed
}

/// <summary>
/// Zero after Dispose, and every public method except Dispose throws when it sees zero.
/// </summary>
private IntPtr _nativeMatcher = IntPtr.Zero;

public Matcher(string address) {
    _nativeMatcher = Plugin.MatcherCreate(address);
}

/// <summary>
/// Runs only if Dispose was never called, so the native object is still released when the wrapper
/// is collected.
/// </summary>
~Matcher() {
    Dispose(disposing: false);
}

public void Dispose() {
    Dispose(disposing: true);
    // The native object is already gone, so the finalizer has nothing left to do.
    GC.SuppressFinalize(this);
}

private void Dispose(bool disposing) {
    // Resetting the handle makes repeated calls harmless: a second Dispose, or the finalizer after
    // an explicit Dispose, finds zero and skips MatcherDelete.
    if (_nativeMatcher != IntPtr.Zero) {
        Plugin.MatcherDelete(_nativeMatcher);
        _nativeMatcher = IntPtr.Zero;
    }
}

public void Connect() {
    if (_nativeMatcher == IntPtr.Zero) {
        throw RealtimeNativeException.NativePointerIsNull("Matcher");
    }

    Plugin.MatcherConnect(_nativeMatcher);
}

public void Disconnect() {
    if (_nativeMatcher == IntPtr.Zero) {
        throw RealtimeNativeException.NativePointerIsNull("Matcher");
    }

    Plugin.MatcherDisconnect(_nativeMatcher);
}

public void Tick() {
    if (_nativeMatcher == IntPtr.Zero) {
        throw RealtimeNativeException.NativePointerIsNull("Matcher");
    }

    Plugin.MatcherTick(_nativeMatcher);
}

public RequestState GetRequestState(string requestGUID) {
    if (_nativeMatcher == IntPtr.Zero) {
        throw RealtimeNativeException.NativePointerIsNull("Matcher");
    }

    return (RequestState)Plugin.MatcherGetRequestState(_nativeMatcher, requestGUID);
}

public string GetRequestErrorMessage(string requestGUID) {
    if (_nativeMatcher == IntPtr.Zero) {
        throw RealtimeNativeException.NativePointerIsNull("Matcher");
    }

    return Plugin.MatcherGetRequestErrorMessage(_nativeMatcher, requestGUID);
}

public string GetRequestFailMessage(string requestGUID) {
    if (_nativeMatcher == IntPtr.Zero) {
        throw RealtimeNativeException.NativePointerIsNull("Matcher");
    }

    return Plugin.MatcherGetRequestFailMessage(_nativeMatcher, requestGUID);
}

public void ClearRequest(string requestGUID) {
    if (_nativeMatcher == IntPtr.Zero) {
        throw RealtimeNativeException.NativePointerIsNull("Matcher");
    }

    Plugin.MatcherClearRequest(_nativeMatcher, requestGUID);
}

public string ConnectToRoom(string    requestType,
                            string    appKey,
                            string    roomName,
                            string    clientOffer,
                            string    webhookContext,
                            Cluster[] clusterPingResults = null,
                            Region[]  preferredRegions   = null)
{
    if (_nativeMatcher == IntPtr.Zero) {
        throw RealtimeNativeException.NativePointerIsNull("Matcher");
    }

    // Each optional array is passed with its length, and a null array goes through as null with a
    // count of 0.
    return Plugin.MatcherConnectToRoom(_nativeMatcher,
                                       requestType,
                                       appKey,
                                       roomName,
                                       clientOffer,
                                       webhookContext,
                                       clusterPingResults,
                                       clusterPingResults != null ? clusterPingResults.Length : 0,
                                       preferredRegions,
                                       preferredRegions != null ? preferredRegions.Length : 0);
}

public string GetConnectToRoomRequestResponseType(string requestGUID) {
    if (_nativeMatcher == IntPtr.Zero) {
        throw RealtimeNativeException.NativePointerIsNull("Matcher");
    }

    return Plugin.MatcherGetConnectToRoomRequestResponseType(_nativeMatcher, requestGUID);
}

public Cluster[] GetConnectToRoomRequestClustersToPing(string requestGUID) {
    if (_nativeMatcher == IntPtr.Zero) {
        throw RealtimeNativeException.NativePointerIsNull("Matcher");
    }

    int clustersCount = Plugin.MatcherGetConnectToRoomRequestClustersToPingCount(_nativeMatcher, requestGUID);
    // A negative count yields null while 0 yields an empty array, so callers must check for both.
    if (clustersCount < 0) {
        return null;
    }

    Cluster[] clusters = new Cluster[clustersCount];
    for (int i = 0; i < clustersCount; i++) {
        string name    = Plugin.MatcherGetConnectToRoomRequestClustersToPingNameAtIndex(_nativeMatcher, requestGUID, i);
        string address = Plugin.MatcherGetConnectToRoomRequestClustersToPingAddressAtIndex(_nativeMatcher, requestGUID, i);
        // Each entry starts with ping -1 from the Cluster constructor. A count of 3 makes six
        // plugin reads, a name and an address for each of indices 0, 1 and 2.
        clusters[i] = new Cluster(name, address);
    }
    return clusters;
}

public string GetConnectToRoomRequestServerAnswer(string requestGUID) {
    if (_nativeMatcher == IntPtr.Zero) {
        throw RealtimeNativeException.NativePointerIsNull("Matcher");
    }

    return Plugin.MatcherGetConnectToRoomRequestServerAnswer(_nativeMatcher, requestGUID);
}

}
}
