/*
 * A value-type handle to a local audio producer that stores its id and a weak reference to the
 * MediaClient, which carries out mute, level and close requests. A null or collected client makes
 * mute read false, SetMute and close do nothing, and audioLevel return 0.
 */
using System.Runtime.InteropServices;

namespace Normal.Realtime.Native
{
	/// <summary>
	/// https://developer.mozilla.org/en-US/docs/Web/API/MediaStreamTrack
	///
	/// https://mediasoup.org/documentation/v3/mediasoup-client/api/#Producer
	/// https://mediasoup.org/documentation/v3/mediasoup-client/api/#producerOptions
	/// </summary>
	[StructLayout(LayoutKind.Sequential)]
	public struct AudioProducer
	{
		public readonly string id;

		private System.WeakReference<MediaClient> _client;

		internal AudioProducer(System.WeakReference<MediaClient> client, string id)
		{
			_client = client;
			this.id = id;
		}

		public bool mute => _client != null && _client.TryGetTarget(out MediaClient mc) && mc.AudioProducerGetMute(this);

		public void SetMute(bool value)
		{
			if (_client != null && _client.TryGetTarget(out MediaClient mc)) mc.AudioProducerSetMute(this, value);
		}

		public float audioLevel
		{
			get
			{
				if (_client != null && _client.TryGetTarget(out MediaClient mc)) return mc.AudioProducerGetAudioLevel(this);

				return 0.0f;
			}
		}

		public void close()
		{
			if (_client == null || !_client.TryGetTarget(out MediaClient mc)) return;

			mc.CloseAudioProducer(this);
			// Clearing the reference turns later calls on this copy into no-ops, but other copies
			// of the struct still hold the client.
			_client = null;
		}
	}
}
