namespace Normal.Realtime.Serialization {
	/// <summary>
	/// Marks a model method that is subscribed to the given model event.
	/// </summary>
	[System.AttributeUsage(System.AttributeTargets.Method, AllowMultiple = false, Inherited = false)]
	public class RealtimeCallbackAttribute : System.Attribute {
		public readonly RealtimeModelEvent modelEvent;

		public RealtimeCallbackAttribute(RealtimeModelEvent modelEvent) {
			this.modelEvent = modelEvent;
		}
	}
}
