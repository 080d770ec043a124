namespace Normal.Realtime.Serialization {
	/// <summary>
	/// Marks a model class whose serialization code is generated. With createMetaModel the model
	/// carries a meta-model (owner and lifetime flags).
	/// </summary>
	[System.AttributeUsage(System.AttributeTargets.Class, AllowMultiple = false, Inherited = false)]
	public class RealtimeModelAttribute : System.Attribute {
		public readonly bool createMetaModel;

		public RealtimeModelAttribute(bool createMetaModel = false) {
			this.createMetaModel = createMetaModel;
		}
	}
}
