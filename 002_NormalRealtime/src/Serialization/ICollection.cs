namespace Normal.Realtime.Serialization
{
	/// <summary>
	/// Describes a network-serialized object that understands how to read and write data
	/// into a buffer and maintains a collection/list of data.
	/// </summary>
	public interface ICollection : IStreamWriter, IStreamReader
	{
		/// <summary>
		/// This ID is written ahead of every collection body and picks the collection type on read.
		/// </summary>
		uint GetCollectionTypeID();
	}
}
