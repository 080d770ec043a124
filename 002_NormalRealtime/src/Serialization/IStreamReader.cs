namespace Normal.Realtime.Serialization
{
	// A streamable object that can be read from a ReadStream.
	public interface IStreamReader
	{
		/// <summary>
		/// Instruct the model to read all of the data from the ReadStream and update its internal
		/// state to match what it received over the network.
		/// </summary>
		void Read(ReadStream stream, StreamContext context);
	}
}
