namespace Normal.Realtime.Serialization
{
	// A streamable object that can be written to a WriteStream.
	public interface IStreamWriter
	{
		/// <summary>
		/// How big the object will be once it is serialized. Return 0 if the object does not
		/// have anything that needs to be written out (for example, it has received no data
		/// since the last write and has no dirty properties).
		/// </summary>
		int WriteLength(StreamContext context);

		/// <summary>
		/// Instruct the model to write all of the data required to represent its current state
		/// out to the given WriteStream.
		/// </summary>
		void Write(WriteStream stream, StreamContext context);
	}
}
