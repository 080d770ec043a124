namespace Normal.Realtime.Serialization
{
	/// <summary>
	/// A model is a streamable object that can be both written and read, such as a RealtimeModel.
	/// </summary>
	public interface IModel : IStreamWriter, IStreamReader
	{
	}
}
