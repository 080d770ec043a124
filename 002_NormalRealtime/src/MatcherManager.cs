using Normal.Realtime.Native;
using System.Collections.Generic;
using System;
using System.Threading.Tasks;
using Normal.Utility;

/// <summary>
/// MatcherManager ensures all Realtime instances get the same Matcher instance when they're all connected to the same matcher server ("same" as defined by the matcherURL being equal).
/// 
/// Why? It's useful to have one shared instance of Matcher so we don't have to maintain multiple websocket connections to the same matcher server. This is especially true
/// with AvatarStreams, which can have several instances of Realtime requesting Avatar Streams at once and we want to avoid grinding the client's network stack to a halt with
/// lots of requests.
/// </summary>
public static class MatcherManager
{
    /// <summary>
    /// Reserves a Matcher instance for use with the Matcher server at the passed-in URL. If a new Matcher instance is
    /// created, it will have been connected at the time it is returned. Subsequent calls to ReserveMatcher for the same
    /// URL while the Matcher instance is still reserved will get the same Matcher instance and will return more quickly.
    /// 
    /// Once use of the matcher instance is complete, the instance should be returned to the pool using ReleaseMatcher.
    /// </summary>
    /// <param name="matcherURL">URL for the matcher server to which the Matcher instance needs to connect.</param>
    /// <returns>The reserved matcher instance.</returns>
    public static Matcher ReserveMatcher(string matcherURL)
    {
    	if (string.IsNullOrWhiteSpace(matcherURL))
    	{
    		throw new ArgumentException("ReserveMatcher, matcherURL is null or empty.");
    	}
    
    	// Get a matcher instance that already exists for this matcher URL or create a new one. Set it to be connected if a new instance was created.
    	MatcherInstance instance;
    	// Entries are keyed by the exact URL string, so two spellings of the same server get
    	// separate Matcher instances and separate connections.
    	if (!__matcherInstances.TryGetValue(matcherURL, out instance))
    	{
    		var matcher = new Matcher(matcherURL);
    		// Connect runs only for a newly created Matcher; later callers reuse the connection
    		// started here.
    		matcher.Connect();
    		
    		instance = new MatcherInstance(matcher);
    		// Add only runs after TryGetValue failed for this key, so it cannot collide with an
    		// existing entry.
    		__matcherInstances.Add(matcherURL, instance);
    	}
    	
    	// Track that another place requires this instance.
    	instance.Retain();
    	
    	// Every returned Matcher has been counted once by Retain, so each caller must call
    	// ReleaseMatcher exactly once with the same URL.
    	return instance.matcher;
    }
    
    /// <summary>
    /// Releases a previously reserved matcher instance.
    /// If this is the last place the matcher instance is reserved, it will be disconnected and disposed.
    /// </summary>
    public static void ReleaseMatcher(string matcherURL, Matcher matcher)
    {
    	if (string.IsNullOrWhiteSpace(matcherURL))
    	{
    		throw new ArgumentException("ReleaseMatcher, matcherURL is null or empty.");
    	}
    	
    	// Confirm that the matcher object was reserved for this URL and is the right object.
    	MatcherInstance matcherInstance;
    	__matcherInstances.TryGetValue(matcherURL, out matcherInstance);
    	// Rejects a URL with no entry, or a Matcher that is not the one stored for that URL, so
    	// one caller cannot drop another URL's reference count.
    	if (matcherInstance == null || ReferenceEquals(matcher, matcherInstance.matcher) == false)
    	{
    		throw new ArgumentException("Matcher passed doesn't match the instance MatcherManager has for this URL. This will most likely leak a Matcher instance.");
    	}
    	
    	// Consider the matcher to be released at this point, as the Realtime instance has disconnected.
    	if (matcherInstance.Release())
    	{
    		// Disconnect the now idle matcher instance and dispose it.
    		// We do this after a small delay so that messages to Matcher have some time to be processed.
    		// This fixes a bug in Matcher where it would shut down a websocket connection if a message sent by the client wasn't received
    		// in some number of seconds.
    		DisconnectAndDisposeMatcher(matcher);
    		
    		// We are done with this instance.
    		__matcherInstances.Remove(matcherURL);
    	}
    }
    
    /// <summary>
    /// This runs fire-and-forget: ReleaseMatcher returns before the delay ends, and the dictionary
    /// entry is already gone by then, so a new ReserveMatcher for the same URL creates a fresh
    /// Matcher.
    /// </summary>
    private static async void DisconnectAndDisposeMatcher(Matcher matcher)
    {
    	try
    	{
    		// A one second wait comes first, then Disconnect and Dispose, so pending messages
    		// get time to be processed before the connection closes.
    		await Task.Delay(1000);
    		matcher.Disconnect();
    		matcher.Dispose();
    	}
    	catch (Exception e)
    	{
    		// Exceptions are logged here because no caller awaits this method.
    		NormalLog.Error("Failed to disconnect and dispose matcher!");
    		NormalLog.Exception(e);
    	}
    }



	// Helper class to track references to a matcher instance.
	private class MatcherInstance
	{
		public readonly Matcher matcher;
		private int _referenceCount;
		
		public MatcherInstance(Matcher matcher)
		{
			this.matcher = matcher;
		}
		
		public void Retain()
		{
			_referenceCount++;
		}
		
		/// <summary>
		/// The count is decremented before the check, so two reservations need two releases before
		/// this returns true.
		/// </summary>
		public bool Release()
		{
			// Return true if no more references.
			_referenceCount--;
			return _referenceCount <= 0;
		}
	}
	
	
	/// <summary>
	/// This is a plain Dictionary with no locking, so reserve and release are expected to run on
	/// the same thread.
	/// </summary>
	private static Dictionary<string, MatcherInstance> __matcherInstances = new Dictionary<string, MatcherInstance>();
}
