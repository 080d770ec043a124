/*
 * Marks one class or struct with a wire type for serialization; the attribute is not inherited and
 * may be applied only once per type.
 */
namespace Normal.Realtime {
	using Normal.Realtime.Serialization;

	[System.AttributeUsage(System.AttributeTargets.Class | System.AttributeTargets.Struct, AllowMultiple = false, Inherited = false)]
	public class RealtimeWireTypeAttribute : System.Attribute {
		public readonly Serialization.Serialization.WireType type;

		public RealtimeWireTypeAttribute(Serialization.Serialization.WireType type)
		{
			this.type = type;
		}
	}
}
