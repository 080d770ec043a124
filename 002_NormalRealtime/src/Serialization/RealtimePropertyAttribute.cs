namespace Normal.Realtime.Serialization {
	/// <summary>
	/// Marks a model field as a synced property with its property ID and channel.
	/// </summary>
	[System.AttributeUsage(System.AttributeTargets.Field, AllowMultiple = false, Inherited = false)]
	public class RealtimePropertyAttribute : System.Attribute {
		public readonly uint propertyID;
		public readonly bool reliable;
		public readonly bool includeInChangeEvent;

		public RealtimePropertyAttribute(uint propertyID, bool reliable, bool includeInChangeEvent) {
			this.propertyID = propertyID;
			this.reliable = reliable;
			this.includeInChangeEvent = includeInChangeEvent;
		}
	}
}
