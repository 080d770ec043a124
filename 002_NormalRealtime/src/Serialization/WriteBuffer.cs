using System;
using System.Text;
using System.IO;

namespace Normal.Realtime.Serialization {
    
    /// <summary>
    /// Used to write varint data into a growable byte buffer.
    ///
    /// varint32 format for writing model values: this matches protobuf format, where the 7th bit is set to indicate
    /// that more data is available, and left unset on the last byte of the value.
    ///
    /// fixed32 format for copying data into packets: an immediate little-endian copy of the data.
    ///
    /// </summary>
    public class WriteBuffer {
        private byte[] _buffer;
        private int _position;
        /// <summary>
        /// This is also the offset of the next write. The array from GetBuffer is usually longer
        /// than this.
        /// </summary>
        public int bytesWritten => _position;
        
        public WriteBuffer() : this(256) {}

        public WriteBuffer(int capacity) {
            _buffer = new byte[capacity];
            _position = 0;
        }

        /// <summary>
        /// Returns the live array, which is replaced whenever the buffer grows. Only the first
        /// bytesWritten bytes are meaningful.
        /// </summary>
        public byte[] GetBuffer() => _buffer;

        /// <summary>
        /// Capacity and old bytes are kept, and later writes overwrite them.
        /// </summary>
        public void Reset() {
            // Reset everything!
            _position = 0;
        }

        public void WriteByte(byte value) {
            ResizeIfNeeded(sizeof(byte));
            _buffer[_position++] = value;
        }

        public void WriteBytes(byte[] value) {
            ResizeIfNeeded(value.Length);
            Buffer.BlockCopy(value, 0, _buffer, _position, value.Length);
            _position += value.Length;
        }

        public void WriteBytes(byte[] value, int offset, int length) {
            if (offset < 0) {
                throw new ArgumentOutOfRangeException("WriteBuffer: Negative offset passed to WriteBytes (" + offset
                                                      + ").");
            }

            if (length < 0) {
                throw new ArgumentOutOfRangeException("WriteBuffer: Negative length passed to WriteBytes (" + length
                                                      + ").");
            }
            // A negative sum means offset + length overflowed int.
            if ((offset + length > value.Length) || (offset + length < 0)) {
                throw new ArgumentOutOfRangeException("WriteBuffer: WriteBytes: offset + length (" + (offset + length) +
                                                      ") overrun or underrun the end of the supplied buffer (" +
                                                      value.Length + ").");
            }

            ResizeIfNeeded(length);
            Buffer.BlockCopy(value, offset, _buffer, _position, length);
            _position += length;
        }

        /// <summary>
        /// Example: 300 is written as 0xAC 0x02. A uint takes at most five bytes.
        /// </summary>
        public void WriteVarint32(uint value) {
            while (value > 0x7Fu) {
                WriteByte((byte) ((value & 0x7F) | 0x80));
                value >>= 7;
            }
            WriteByte((byte)value);
        }

        /// <summary>
        /// Little-endian: 0x11223344 is written as 44 33 22 11.
        /// </summary>
        private void WriteFixed32(uint value) {
            ResizeIfNeeded(sizeof(UInt32));

            _buffer[_position] = (byte)((value >> 00) & 0xff);
            _buffer[_position+1] = (byte)((value >> 8) & 0xff);
            _buffer[_position+2] = (byte)((value >> 16) & 0xff);
            _buffer[_position+3] = (byte)((value >> 24) & 0xff);

            _position += 4;
        }

        private void WriteFixed64(ulong value) {
            ResizeIfNeeded(sizeof(UInt64));

            _buffer[_position] = (byte)((value >> 00) & 0xff);
            _buffer[_position+1] = (byte)((value >> 8) & 0xff);
            _buffer[_position+2] = (byte)((value >> 16) & 0xff);
            _buffer[_position+3] = (byte)((value >> 24) & 0xff);
            _buffer[_position+4] = (byte)((value >> 32) & 0xff);
            _buffer[_position+5] = (byte)((value >> 40) & 0xff);
            _buffer[_position+6] = (byte)((value >> 48) & 0xff);
            _buffer[_position+7] = (byte)((value >> 56) & 0xff);

            _position += 8;
        }

        public void WriteFloat(float value) {
            WriteFixed32(ByteFloat.Reinterpret(value));
        }

        public void WriteDouble(double value) {
            WriteFixed64(ByteDouble.Reinterpret(value));
        }
        
        public void WriteString(string value) {
            int lengthInBytes = Encoding.UTF8.GetByteCount(value);
            WriteString(value, lengthInBytes);
        }

        /// <summary>
        /// lengthInBytes only reserves space; the bytes are written either way. On a mismatch the
        /// position has already advanced when the exception is thrown.
        /// </summary>
        public void WriteString(string value, int lengthInBytes) {
            ResizeIfNeeded(lengthInBytes);
            int actualLengthInBytes = Encoding.UTF8.GetBytes(value, 0, value.Length, _buffer, _position);
            _position += actualLengthInBytes;

            if (lengthInBytes != actualLengthInBytes) {
                throw new ArgumentOutOfRangeException("WriteBuffer: WriteString: length of string in bytes doesn't match actual length written (" 
                    + lengthInBytes + ", " + actualLengthInBytes + ").");
            }
        }

        /// <summary>
        /// Grows to the largest of the request, 256 and double the current size, capped at
        /// 0x7FFFFFC7. Example: growing from capacity 0 to fit 4 bytes allocates 256, and growing
        /// from 256 when 260 are needed allocates 512.
        /// </summary>
        private void ResizeIfNeeded(int extraSpaceNeeded) {
            // The sum is taken in int, so an overflow wraps negative and is caught below.
            Int64 requestedLength = _position + extraSpaceNeeded;
            if (requestedLength < 0) {
                throw new IOException("Attempting to resize WriteBuffer capacity to something larger than Int.MaxValue.");
            }
            
            // See if there is enough space:
            if (requestedLength <= _buffer.Length) {
                return;
            }
            
            // Figure out how big we have to make it.
            // --
            // If the request is small (less than 256), we force it out to at least that length.
            // This guarantees a minimum allocation size.
            if (requestedLength < 256) {
                requestedLength = 256;
            }
            // Next, we find double the size of our current buffer:
            if (requestedLength < _buffer.Length * 2) {
                requestedLength = _buffer.Length * 2;
            }
            if (requestedLength > 0x7FFFFFC7) {
                requestedLength = 0x7FFFFFC7;
            }
            byte[] newBuffer = new byte[requestedLength];
            // Only bytes up to _position are carried over; spare capacity is not copied.
            Buffer.BlockCopy(_buffer, 0, newBuffer, 0, _position);
            _buffer = newBuffer;
        }
    }

}
