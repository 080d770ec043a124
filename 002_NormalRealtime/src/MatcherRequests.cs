/*
 * Gets a room from a matcher server and turns the server's answer into a native client. Each
 * public method reserves a shared Matcher from MatcherManager, sends a connect request through
 * SendConnectToRoomRequest, and releases the matcher in a finally block. SendConnectToRoomRequest
 * polls WaitForConnectToRoomResponse until the request settles. When the server asks for cluster
 * pings, it pings the clusters with Unity's Ping, writes the latencies into the cluster objects,
 * and sends the request again with those results, up to a fixed number of rounds. The polling
 * loops yield between checks instead of blocking, and each request is cleared once its attempt
 * ends.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Normal.Realtime.Native;
using UnityEngine;

namespace Normal.Realtime
{
    static class MatcherRequests
    {
        // Helpers to ask for a response from matcher.
        const int __pingClustersMaxAttempts = 2;
        /// <summary>
        /// A media room request sends an empty client offer, and the server answer goes straight
        /// into the MediaClient constructor.
        /// </summary>
        public static async Task<Normal.Realtime.Native.MediaClient> RequestMediaRoomAndCreateMediaClient(string appKey, string roomName, string matcherURL, string webhookContext, CancellationToken cancellationToken, bool debugLogging = true)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // ReserveMatcher runs before the try, so if it throws on a blank URL, there is nothing
            // to release.
            var matcher = MatcherManager.ReserveMatcher(matcherURL);
            try
            {
                // The "MediaRoom" type makes SendConnectToRoomRequest use the ConnectToMediaRoom
                // request name.
                string serverAnswer = await SendConnectToRoomRequest(matcher, "MediaRoom", appKey, roomName, "", webhookContext, cancellationToken, debugLogging);
                // If cancellation arrives after the answer, the answer is dropped before a
                // MediaClient is built, and the finally block still releases the matcher.
                cancellationToken.ThrowIfCancellationRequested();
                return new Normal.Realtime.Native.MediaClient(serverAnswer);
            }
            finally
            {
                if (matcherURL != null)
                {
                    MatcherManager.ReleaseMatcher(matcherURL, matcher);
                }
            }
        }
        
		/// <summary>
		/// The native client creates the offer that is sent to the server, and the server's answer
		/// then completes the client's connection.
		/// </summary>
		public static async Task<Normal.Realtime.Native.Client> RequestRoomAndCreateDatastoreClient(string appKey, string roomName, string matcherURL, string webhookContext, CancellationToken cancellationToken, bool debugLogging = true)
		{
            cancellationToken.ThrowIfCancellationRequested();

            var matcher = MatcherManager.ReserveMatcher(matcherURL);
            try
            {
				// The client is created inside the outer try, so the matcher is released even if
				// creating or connecting the client fails.
				var client = new Normal.Realtime.Native.Client();
				try
				{
					// Request that native code create an offer to be sent to the server and ask Matcher
					// to get us a room.
					var clientOffer = client.StartConnection();
					var serverAnswer = await SendConnectToRoomRequest(matcher, "Room", appKey, roomName, clientOffer, webhookContext, cancellationToken, debugLogging);
					// A cancellation that lands here goes to the catch below, which disposes the
					// half-connected client before Connect is ever called.
					cancellationToken.ThrowIfCancellationRequested();

					// Connect with the room.
					client.Connect(serverAnswer);

					return client;
				}
				catch (Exception)
				{
					// Clean up.
					client.Dispose();
					// The original exception reaches the caller after the client is disposed, and
					// the outer finally still releases the matcher.
					throw;
				}
			}
			finally
			{
				if (matcherURL != null)
				{
					MatcherManager.ReleaseMatcher(matcherURL, matcher);
				}
			}
		}

        /// <summary>
        /// The trailing optional parameters carry state across the recursive retries.
        /// clusterPingResults is null on the first send and holds measured latencies after that,
        /// while attempts counts the ping rounds already done.
        /// </summary>
        private static async Task<string> SendConnectToRoomRequest(Matcher matcher, string roomType, string appKey, string roomName, string clientOffer, string webhookContext, CancellationToken cancellationToken, bool debugLogging = true, Normal.Realtime.Native.Cluster[] clusterPingResults = null, Normal.Realtime.Native.Region[] preferredRegions = null, int attempts = 0)
        {
            cancellationToken.ThrowIfCancellationRequested();

            if (debugLogging) Debug.Log("Room: Sending connect to room request.");

            // Send request.
            string request;
            switch (roomType)
            {
                case "Room":
                    // The string returned by ConnectToRoom identifies the request for every later
                    // state lookup and for ClearRequest.
                    request = matcher.ConnectToRoom("ConnectToRoom", appKey, roomName, clientOffer, webhookContext, clusterPingResults, preferredRegions);
                    break;
                case "MediaRoom":
                    request = matcher.ConnectToRoom("ConnectToMediaRoom", appKey, roomName, clientOffer, webhookContext, clusterPingResults, preferredRegions);
                    break;
                default:
                    // This throw happens before the try, so no request exists yet and none is
                    // cleared.
                    throw new ArgumentException("Unknown room type " + roomType);
            }

            try
            {
                // Wait for response.
                var response = await WaitForConnectToRoomResponse(matcher, request, cancellationToken, debugLogging);
                switch (response.type)
                {
                    case ConnectToRoomResponse.Type.FoundRoom:
                        {
                            return response.serverAnswer;
                        }
                    case ConnectToRoomResponse.Type.PingClusters:
                        {
                            if (attempts >= __pingClustersMaxAttempts)
                            {
                                throw new Exception("Matcher repeatedly asking to ping clusters despite sending cluster ping results.");
                            }

                            // PingClusters fills in and returns the same array the server
                            // supplied, and that array becomes the ping results for the next send.
                            clusterPingResults = await PingClusters(debugLogging, response.clustersToPing);

                            // Try again with the new ping results.
                            return await SendConnectToRoomRequest(matcher, roomType, appKey, roomName, clientOffer, webhookContext, cancellationToken, debugLogging, clusterPingResults, preferredRegions, attempts + 1);
                        }
                    default:
                        throw new Exception("Unknown response type returned from WaitForConnectToRoomResponse. This is a bug!");
                }
            }
            finally
            {
                // Each recursion level clears its own request. On a retry, the outer request is
                // cleared only after the inner call has finished, because that call is awaited
                // inside this try.
                matcher.ClearRequest(request);
            }
        }

        /// <summary>
        /// Returns only a FoundRoom or a PingClusters response. Server errors, failed requests,
        /// unknown types and unknown states all throw, so the loop ends by returning, throwing or
        /// being cancelled.
        /// </summary>
        private static async Task<ConnectToRoomResponse> WaitForConnectToRoomResponse(Matcher matcher, string request, CancellationToken cancellationToken, bool debugLogging = true)
        {
            while (true)
            {
                cancellationToken.ThrowIfCancellationRequested();

                // Do any Matcher work that needs to be done.
                matcher.Tick();

                // The state is read after Tick, so each pass sees any progress the tick made.
                var state = matcher.GetRequestState(request);
                switch (state)
                {
                    case Matcher.RequestState.RequestCreated:
                    case Matcher.RequestState.RequestSent:
                        {
                            // Wait a bit.
                            await Task.Yield();
                            // Leaves the switch but not the loop, so the next pass ticks the
                            // matcher again and checks the state again.
                            break;
                        }
                    case Matcher.RequestState.RequestReceivedSuccess:
                        {
                            // Request was sucessful.
                            var responseType = matcher.GetConnectToRoomRequestResponseType(request);
                            if (debugLogging) Debug.Log("MatcherRequests: Received response from matcher: '" + responseType + "'.");
                            switch (responseType)
                            {
                                case "FoundRoom":
                                    {
                                        var serverAnswer = matcher.GetConnectToRoomRequestServerAnswer(request);
                                        // An empty answer is treated as an error here, so callers
                                        // never pass an empty answer to Connect or to MediaClient.
                                        if (serverAnswer.Length <= 0)
                                        {
                                            throw new Exception("Received invalid server answer back from matcher.");
                                        }

                                        return new ConnectToRoomResponse(serverAnswer);
                                    }
                                case "PingClusters":
                                    {
                                        // Ping clusters passed down to help us determine the best server to connect to.
                                        Debug.Log("Realtime: Pinging clusters to determine room server with lowest latency for this client.");

                                        var clustersToPing = matcher.GetConnectToRoomRequestClustersToPing(request);
                                        // A PingClusters reply with a null or empty list throws
                                        // instead of sending a ping round with no results.
                                        if (clustersToPing == null || clustersToPing.Length == 0)
                                        {
                                            throw new Exception("Asked to ping clusters, but no clusters were provided.");
                                        }

                                        return new ConnectToRoomResponse(clustersToPing);
                                    }
                                default:
                                    throw new Exception("Server responded with unknown response type: '" + responseType + "'.");
                            }
                        }
                    // Covers an error reply from the server, as opposed to RequestFailed below,
                    // which reports the request's own fail message.
                    case Matcher.RequestState.RequestReceivedError:
                        {
                            // Request received an error from the server.
                            var errorMessage = matcher.GetRequestErrorMessage(request);
                            throw new Exception("ConnectToRoom request received error from server: " + errorMessage);
                        }
                    case Matcher.RequestState.RequestFailed:
                        {
                            // Request failed for some internal error.
                            var failMessage = matcher.GetRequestFailMessage(request);
                            throw new Exception("ConnectToRoom request failed: " + failMessage);
                        }
                    default:
                        throw new Exception(string.Format("Unknown request state returned ({0}).", state));
                }
            }
        }

        /// <summary>
        /// Starts every ping at once, then waits until all of them are done or five seconds of real
        /// time have passed, whichever comes first.
        /// </summary>
        private static async Task<Normal.Realtime.Native.Cluster[]> PingClusters(bool debugLogging, Normal.Realtime.Native.Cluster[] clustersToPing)
        {
            // Timeout while pinging.
            const float TIMEOUT = 5.0f;
            var pings = new System.Collections.Generic.List<Ping>();
            // realtimeSinceStartup is not affected by Time.timeScale, so the timeout holds even
            // when game time is paused or scaled.
            var startTime = Time.realtimeSinceStartup;

            // Ping.
            foreach (var cluster in clustersToPing)
            {
                pings.Add(new Ping(cluster.address));
            }

            // Wait for all pings to be done (or timeout).
            while (Time.realtimeSinceStartup - startTime < TIMEOUT)
            {
                var allDone = true;
                foreach (var ping in pings)
                {
                    if (ping.isDone == false)
                    {
                        allDone = false;
                        break;
                    }
                }

                if (allDone)
                {
                    break;
                }

                // Yields between checks so the wait does not block the caller while pings are
                // still running.
                await Task.Yield();
            }

            // Stick latency back in cluster objects.
            var anyPingSucceeded = false;
            var i = 0;
            foreach (var ping in pings)
            {
                // Pings and clusters pair up by index because pings was built in the same order.
                // For example, with three clusters where only the first finished at 40 ms, the
                // values written are 40, -1 and -1.
                clustersToPing[i].ping = ping.isDone ? ping.time : -1; // -1 if ping timed out.
                if (debugLogging) Debug.Log("PingClusters: '" + clustersToPing[i].name + "' (" + clustersToPing[i].address + "): " + clustersToPing[i].ping + " ms");
                // Only a finished ping with a positive time counts as a success, so a finished
                // ping with a time of 0 or less does not.
                if (ping.isDone && ping.time > 0)
                {
                    anyPingSucceeded = true;
                }
                i++;
            }
            // Even when no ping succeeded, this only logs a warning, and the -1 values are still
            // returned and sent to the matcher.
            if (anyPingSucceeded == false)
            {
                // Not a single ping succeeded. This could be because ping is not supported on the platform that the Unity game is running on
                // (see https://answers.unity.com/questions/764145/how-does-the-unity-ping-class-work.html) or the network policies
                // do not allow ICMP.
                Debug.LogWarning("MatcherRequests: Unable to ping any clusters. Does this Unity platform support ping? Does your network block ICMP packets?");
            }
            return clustersToPing;
        }

        // Class to hold response received back from matcher.
        private struct ConnectToRoomResponse
        {
            /// <summary>
            /// The response acts as a tagged pair. Each constructor sets the type and fills only
            /// the field that goes with it, leaving the other field null.
            /// </summary>
            public enum Type
            {
                FoundRoom,
                PingClusters,
            }
            public readonly Type type;

            // type == FoundRoom
            public readonly string serverAnswer;

            // type == PingClusters
            public readonly Normal.Realtime.Native.Cluster[] clustersToPing;

            public ConnectToRoomResponse(string serverAnswer)
            {
                this.type = Type.FoundRoom;
                this.serverAnswer = serverAnswer;
                this.clustersToPing = null;
            }

            public ConnectToRoomResponse(Normal.Realtime.Native.Cluster[] clustersToPing)
            {
                this.type = Type.PingClusters;
                this.serverAnswer = null;
                this.clustersToPing = clustersToPing;
            }
        }
    }
}
