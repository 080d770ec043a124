/*
 * Forward-only reader over a byte array with a single cursor. Every read checks bounds first and
 * throws a SerializationException when the data runs out. It decodes 7-bit varints, little-endian
 * fixed 32- and 64-bit values (turned into float and double), UTF-8 strings and raw byte copies,
 * and offers matching skips. Copy duplicates both the bytes and the position. Reset and SetBuffer
 * rewind the cursor so the reader can be reused.
 */
using System;
using System.Text;

namespace Normal.Realtime.Serialization
{
    public class ReadBuffer
    {
        public int bytesRead => _position;

        private byte[] _buffer;
        private int    _position;
        
        public ReadBuffer(byte[] buffer)
        {
            _buffer   = buffer;
            _position = 0;
        }
        
        /// <summary>
        /// Used only by Copy, to carry the current position over to the new reader.
        /// </summary>
        private ReadBuffer(byte[] buffer, int position)
        {
            _buffer   = buffer;
            _position = position;
        }

        /// <summary>
        /// Rewinds before swapping arrays, so reading starts at 0 in the new array.
        /// </summary>
        public void SetBuffer(byte[] buffer)
        {
            Reset();
            _buffer = buffer;
        }

        public void Reset()
        {
            _position = 0;
        }

        public byte ReadByte()
        {
            if (_position + 1 > _buffer.Length)
                throw SerializationException.ReadBufferLengthExceeded(_buffer.Length);

            return _buffer[_position++];
        }

        public void ReadBytes(byte[] buffer, int offset, int length)
        {
            if (offset < 0)
                throw new ArgumentOutOfRangeException("ReadBytes called with a negative offset (" + offset + ").");

            if (length < 0)
                throw new ArgumentOutOfRangeException("ReadBytes called with a length less than zero (" + length + ").");

            if (length == 0) return;
            
            // Comparing against the remaining space instead of _position + length avoids int
            // overflow when length is very large.
            if (length > _buffer.Length - _position)
                throw SerializationException.ReadBufferLengthExceeded(_buffer.Length);

            Buffer.BlockCopy(_buffer, _position, buffer, offset, length);
            _position += length;
        }

        /// <summary>
        /// Each byte adds its low 7 bits, lowest group first, and a byte below 0x80 ends the
        /// number. For example, 0xAC 0x02 gives 0x2C | (0x02 &lt;&lt; 7) = 44 + 256 = 300. The
        /// fifth byte is shifted by 28, so only its low 4 bits fit in the 32-bit result.
        /// </summary>
        public uint ReadVarint32()
        {
            int currentByte = 0;
            int result = 0;

            for (int i = 0; i < 5; ++i)
            {
                currentByte = ReadByte();
                result |= (currentByte & 0x7F) << (i * 7);

                if (currentByte < 0x80)
                    return (uint) result;
            }

            // Up to five more continuation bytes are consumed and ignored, which allows ten bytes
            // in total, the most a 64-bit varint can take. Any bits beyond 32 are dropped.
            for (var i = 0; i < 5; ++i)
            {
                if (ReadByte() < 0x80)
                    return (uint) result;
            }

            throw SerializationException.InvalidVarint();
        }

        /// <summary>
        /// Accepts the same ten-byte maximum as ReadVarint32 but does not assemble a value.
        /// </summary>
        public void SkipVarint32()
        {
            for (int i = 0; i < 5; ++i)
                if (ReadByte() < 0x80)
                    return;

            for (var i = 0; i < 5; ++i)
                if (ReadByte() < 0x80)
                    return;

            throw SerializationException.InvalidVarint();
        }

        private uint ReadFixed32()
        {
            if (_position + 4 > _buffer.Length)
                throw SerializationException.ReadBufferLengthExceeded(_buffer.Length);

            // Little-endian order: bytes 01 00 00 00 give 1. A top byte of 0x80 or more makes the
            // int negative, and the cast to uint restores the bit pattern.
            int result = (_buffer[_position + 0] << 0*8)
                       | (_buffer[_position + 1] << 1*8)
                       | (_buffer[_position + 2] << 2*8)
                       | (_buffer[_position + 3] << 3*8);

            _position += 4;
            return (uint) result;
        }

        private ulong ReadFixed64()
        {
            if (_position + 8 > _buffer.Length)
                throw SerializationException.ReadBufferLengthExceeded(_buffer.Length);

            // Each byte is widened to ulong before shifting. An int shift count is masked to 5
            // bits, so shifts of 32 and above would otherwise wrap.
            ulong result = ((ulong) _buffer[_position + 0] << 0*8)
                         | ((ulong) _buffer[_position + 1] << 1*8)
                         | ((ulong) _buffer[_position + 2] << 2*8)
                         | ((ulong) _buffer[_position + 3] << 3*8)
                         | ((ulong) _buffer[_position + 4] << 4*8)
                         | ((ulong) _buffer[_position + 5] << 5*8)
                         | ((ulong) _buffer[_position + 6] << 6*8)
                         | ((ulong) _buffer[_position + 7] << 7*8);

            _position += 8;
            return result;
        }

        public float ReadFloat()
        {
            return ByteFloat.Reinterpret(ReadFixed32());
        }

        public double ReadDouble()
        {
            return ByteDouble.Reinterpret(ReadFixed64());
        }

        public void SkipFloat()
        {
            if (_position + 4 > _buffer.Length)
                throw SerializationException.ReadBufferLengthExceeded(_buffer.Length);
            _position += 4;
        }
        public void SkipDouble()
        {
            if (_position + 8 > _buffer.Length)
                throw SerializationException.ReadBufferLengthExceeded(_buffer.Length);
            _position += 8;
        }

        /// <summary>
        /// The length counts bytes, not characters, and the cursor moves by exactly that many
        /// bytes.
        /// </summary>
        public string ReadString(int lengthInBytes)
        {
            if (lengthInBytes < 0)
                throw new ArgumentOutOfRangeException("SkipBytes called with a length less than zero (" + lengthInBytes + ").");

            if (lengthInBytes > _buffer.Length - _position)
                throw SerializationException.ReadBufferLengthExceeded(_buffer.Length);

            var stringResult = Encoding.UTF8.GetString(_buffer, _position, lengthInBytes);
            _position += lengthInBytes;
            return stringResult;
        }

        public void SkipBytes(int length)
        {
            if (length < 0)
                throw new ArgumentOutOfRangeException("SkipBytes called with a length less than zero (" + length + ").");

            if (length > _buffer.Length - _position)
                throw SerializationException.ReadBufferLengthExceeded(_buffer.Length);

            _position += length;
        }

        /// <summary>
        /// The new reader owns a separate array with the same bytes and position, so reads on one
        /// do not move the other.
        /// </summary>
        public ReadBuffer Copy()
        {
            var buf = new byte[_buffer.Length];
            Buffer.BlockCopy(_buffer, 0, buf, 0, _buffer.Length);

            return new ReadBuffer(buf, _position);
        }

        public override string ToString()
        {
            // BitConverter.ToString writes the whole array as hyphen-separated hex pairs, such as
            // "01-2C".
            return String.Format(
                "Length: {0} Position: {1} Data: {2}", 
                _buffer.Length,
                _position, 
                BitConverter.ToString(_buffer)
            );
        }
    }
}
