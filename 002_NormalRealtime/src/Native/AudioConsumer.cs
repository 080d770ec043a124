/*
 * A value-type handle to a remote audio consumer that stores only its id and a weak reference to
 * the owning MediaClient, which answers every mute and level request. Once the client is
 * collected, mute reads false, SetMute does nothing and audioLevel returns 0.
 */
using System.Runtime.InteropServices;

namespace Normal.Realtime.Native
{
	/// <summary>
	/// https://developer.mozilla.org/en-US/docs/Web/API/MediaStreamTrack
	///
	/// https://mediasoup.org/documentation/v3/mediasoup-client/api/#Consumer
	/// </summary>
	[StructLayout(LayoutKind.Sequential)]
	public struct AudioConsumer
	{
		public readonly string id;

		/// <summary>
		/// Being weak, this reference does not keep the MediaClient alive.
		/// </summary>
		private System.WeakReference<MediaClient> _client;

		internal AudioConsumer(System.WeakReference<MediaClient> client, string id)
		{
			_client = client;
			this.id = id;
		}

		public bool mute => _client.TryGetTarget(out MediaClient mc) && mc.AudioConsumerGetMute(this);

		public void SetMute(bool value)
		{
			if (_client.TryGetTarget(out MediaClient mc)) mc.AudioConsumerSetMute(this, value);
		}

		public float audioLevel
		{
			get
			{
				if (_client.TryGetTarget(out MediaClient mc)) return mc.AudioConsumerGetAudioLevel(this);

				return 0.0f;
			}
		}
	}
}
