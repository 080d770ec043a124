using System.Threading.Tasks;

namespace Normal.Realtime.Native
{
	/// <summary>
	/// Representation of an audio input device (e.g., built-in microphone)
	///
	/// Mirrors https://developer.mozilla.org/en-US/docs/Web/API/MediaDeviceInfo.
	/// </summary>
	public struct AudioInputDevice
	{
		/// <summary>
		/// Labelling information, if known or permitted.
		///
		/// This value is derived from https://developer.mozilla.org/en-US/docs/Web/API/MediaDeviceInfo/label.
		///
		/// Note: the browser tightly restricts access to this label and will return an empty string if the label
		/// is not known or unavailable.
		/// </summary>
		public readonly string label;

		/// <summary>
		/// Unique ID.
		///
		/// This value is derived from https://developer.mozilla.org/en-US/docs/Web/API/MediaDeviceInfo/deviceId.
		/// </summary>
		public readonly string deviceID;

		/// <summary>
		/// Helper method to request the available audio input devices.
		///
		/// The underlying implementation requests available devices from the browser on each call so cache the
		/// result if possible.
		/// </summary>
		public static async Task<AudioInputDevice[]> GetAudioInputDevices()
		{
			// Each call goes through MediaClient and asks the browser again, so the returned array
			// is a fresh snapshot that does not update when devices change.
			return await MediaClient.GetAudioInputDevices();
		}

		/// <summary>
		/// The constructor is internal, so only this library builds filled-in devices. A default
		/// instance has a null label and ID rather than empty strings.
		/// </summary>
		internal AudioInputDevice(string label, string deviceID)
		{
			this.label    = label;
			this.deviceID = deviceID;
		}
	}

	/// <summary>
	/// Representation of an audio output device (e.g., speaker)
	///
	/// Mirrors https://developer.mozilla.org/en-US/docs/Web/API/MediaDeviceInfo.
	/// </summary>
	public struct AudioOutputDevice
	{
		/// <summary>
		/// Labelling information, if known or permitted.
		///
		/// This value is derived from https://developer.mozilla.org/en-US/docs/Web/API/MediaDeviceInfo/label.
		///
		/// Note: the browser tightly restricts access to this label and will return an empty string if the label
		/// is not known or unavailable.
		/// </summary>
		public readonly string label;

		/// <summary>
		/// Unique ID.
		///
		/// This value is derived from https://developer.mozilla.org/en-US/docs/Web/API/MediaDeviceInfo/deviceId.
		/// </summary>
		public readonly string deviceID;

		/// <summary>
		/// Helper method to request the available audio output devices.
		///
		/// The underlying implementation requests available devices from the browser on each call so cache the
		/// result if possible.
		/// </summary>
		public static async Task<AudioOutputDevice[]> GetAudioOutputDevices()
		{
			// This works like the input query: each await fetches a new list, and devices added or
			// removed later are not reflected in an earlier array.
			return await MediaClient.GetAudioOutputDevices();
		}

		/// <summary>
		/// The constructor is internal, so outside code can only get populated values from the
		/// query above or use default(AudioOutputDevice).
		/// </summary>
		internal AudioOutputDevice(string label, string deviceID)
		{
			this.label    = label;
			this.deviceID = deviceID;
		}
	}
}
