using System;
using UnityEngine;

namespace Normal.Realtime.Serialization {
	/// <summary>
	/// Per-read/write settings passed to serializers. Equality compares updateID, fullModel,
	/// reliableChannel and packetRoomTime only; the dispatcher and notifier are ignored.
	/// </summary>
	public readonly struct StreamContext {
		public readonly StreamEventDispatcher dispatcher;
		public readonly InflightUpdateNotifier inflightUpdateNotifier;

		public readonly bool fullModel;
		public bool deltaUpdatesOnly => !fullModel;

		public readonly bool reliableChannel;
		public bool unreliableChannel => !reliableChannel;

		public readonly uint updateID;
		public readonly double packetRoomTime;

		public StreamContext(StreamEventDispatcher dispatcher, InflightUpdateNotifier notifier, bool fullModel, bool reliableChannel, uint updateID, double packetRoomTime) {
			this.dispatcher = dispatcher;
			this.inflightUpdateNotifier = notifier;

			this.fullModel = fullModel;
			this.reliableChannel = reliableChannel;
			this.updateID = updateID;
			this.packetRoomTime = packetRoomTime;
		}

		/// <summary>
		/// Copy that differs only in fullModel, which is forced to true.
		/// </summary>
		public StreamContext AsFullModel() => new StreamContext(dispatcher, inflightUpdateNotifier, true, reliableChannel, updateID, packetRoomTime);

		/// <summary>
		/// Room times within 0.0001 seconds count as equal, so values that differ only by rounding
		/// still match.
		/// </summary>
		private bool Equals(StreamContext ctx) => updateID == ctx.updateID && fullModel == ctx.fullModel && reliableChannel == ctx.reliableChannel && Math.Abs(packetRoomTime - ctx.packetRoomTime) < 0.0001;

		public override bool Equals(object obj) {
			if (obj is StreamContext ctx) {
				return Equals(ctx);
			}
			return false;
		}

		public static bool operator ==(StreamContext lhs, StreamContext rhs) => lhs.Equals(rhs);
		public static bool operator !=(StreamContext lhs, StreamContext rhs) => !lhs.Equals(rhs);
	}

	// This is a totally independent helper class for decoding and encoding room
	// time in a packet. However, it serves no use without a stream context so I
	// moved it here. Feel free to move it around if you think it will be used
	// in a different context.
	public class StreamContextRoomTime {

		/// <summary>
		/// 3 integer bits plus 14 fractional bits make 17 bits, which wrap every 2^17 / 2^14 = 8
		/// seconds at a resolution of 1/16384 s.
		/// </summary>
		private static readonly int __integerBits = 3;

		// WARNING: DO NOT CHANGE THIS VALUE!
		private static readonly int __fractionalBits = 14; // tenth of a millisecond precision

		// this gives us 8 seconds before wrap around
		private static readonly int __totalBits = __integerBits + __fractionalBits;

		// how far ahead of the local clock a decoded room time may be
		private static readonly double __clockBufferTime = 5;

		/// <summary>
		/// Keeps the low 17 bits of the fixed-point time. Example: 10.5 s becomes 172032, which is
		/// masked to 40960, or 2.5 s.
		/// </summary>
		public static uint EncodeRoomTime(double localRoomTime) {
			// We want to go from a double to a fixed. We do that by rounding the floating point
			// value closest to an integral value.
			ulong localRoomTimeAsFixed = ConvertFloatToFixed(localRoomTime);
			// in order to convert from a fixed to compressed fixed, we just clear the bits that aren't being used
			var compressedValueNoHigh = localRoomTimeAsFixed & ~(ulong.MaxValue << __totalBits);

			// only the low __totalBits bits are set; they fit in 32 bits
			return (uint) compressedValueNoHigh;
		}

		/// <summary>
		/// Rebuilds a full time from the low bits by borrowing the high bits of local time plus 5
		/// s. It then picks the value in the 8-second window at or below that limit. Example: local
		/// 10.0 gives a limit of 245760. Low bits 40960 yield 10.5 s, while 120000 exceeds the
		/// limit and steps back to 7.32 s.
		/// </summary>
		public static double DecodeRoomTime(double localRoomTime, uint packetRoomTime) {
			var localPlusBufferRoomTime = localRoomTime + __clockBufferTime;

			// We want to go from a double to a compressed fixed.
			// First we go from a float to a fixed. We do that by rounding the floating point
			// value closest to an integral value.
			ulong localRoomTimeAsFixed = ConvertFloatToFixed(localPlusBufferRoomTime);

			// keep only the high bits of the local fixed value
			var high = (long)localRoomTimeAsFixed & (-1L << __totalBits);

			// The partner packet room time is the low bits
			var low = packetRoomTime;

			// combine them
			var compositeRoomTimeFixedUnsigned = (ulong)high | low;

			// in the event we got a value that is higher than our current local fixed (meaning we haven't wrapped)
			// step back one wrap around period (1 << __totalBits)
			if (compositeRoomTimeFixedUnsigned > localRoomTimeAsFixed) {
				compositeRoomTimeFixedUnsigned -= (uint) (1 << __totalBits);
			}

			// back to a double from fixed
			return ConvertFixedToFloat(compositeRoomTimeFixedUnsigned);
		}

		private static ulong ConvertFloatToFixed(double floatValue) {
			// Rounds to the nearest 1/16384 of a second.
			return (ulong)Math.Round(floatValue * (1 << __fractionalBits));
		}

		private static double ConvertFixedToFloat(ulong fixedValue) {
			return (double)fixedValue / (1 << __fractionalBits);
		}

	}

}
