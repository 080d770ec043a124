namespace Normal.Realtime.Serialization
{
	/// <summary>
	/// This non-generic marker lets serializers of different T be stored and looked up together.
	/// </summary>
	public interface ISerializer
	{
	}

	// A serializable struct or other type. Represents logic for converting a type into and out of
	// a flat array of bytes that can be transferred over the network. Usually used through the
	// PropertySerializer<T> struct for convenience.
	public interface ISerializer<T> : ISerializer
	{
		/// <summary>
		/// Length must match the bytes Write produces for the same value. The stream is passed by
		/// ref, although WriteStream is a class.
		/// </summary>
		int Length(T value);
		void Write(ref WriteStream stream, T value);
		void Read(ref ReadStream stream, ref T value);
	}
}
