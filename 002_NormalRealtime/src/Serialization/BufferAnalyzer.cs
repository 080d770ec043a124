/*
 * Turns a serialized model buffer into a readable text dump, one line per property, indented by
 * nesting depth. AnalyzeBuffer works on a rewound copy of the buffer. It may read a leading update
 * ID and packet time, then hands off to ReadRawModel. ReadRawModel and ReadNextPropertyID call
 * each other recursively through the shared fields _buffer, _stringWriter, _recursionLevel and
 * _currentModelEndPosition. Any exception is caught and written into the text, so the returned
 * string keeps every line written before the failure.
 */
using System;
using System.IO;

namespace Normal.Realtime.Serialization
{
    using static Serialization;
    
    public class BufferAnalyzer
    {
        public string AnalyzeBuffer(ReadBuffer buffer, bool readUpdateID, bool readPacketTime = true)
        {
            // Copy duplicates the bytes and keeps the caller's position, and Reset then rewinds
            // the copy to 0. Analysis therefore always starts at the first byte without moving the
            // caller's buffer.
            _buffer          = buffer.Copy();
            _buffer.Reset();
            // Per-call state is reset here so that the analyzer can be reused for another buffer.
            _recursionLevel   = 0;
            _stringWriter    = new StringWriter();

            try
            {
                if (readUpdateID)
                {
                    var updateID = _buffer.ReadVarint32();
                    _stringWriter.WriteLine("Update ID: " + updateID);
                }
                
                // The packet time is consumed only to reach the model that follows it; its value
                // is not printed.
                if (readPacketTime)
                    _buffer.ReadVarint32();

                ReadRawModel();
            }
            catch (Exception e)
            {
                _stringWriter.WriteLine("Encountered an error: " + e);
                UnityEngine.Debug.LogException(e);
            }
            
            return _stringWriter.ToString();
        }

        private uint      _recursionLevel;
        /// <summary>
        /// ReadRawModel increments the level on entry and throws once it passes this limit. With
        /// 64, the 65th nested model fails.
        /// </summary>
        public  uint      recursionLevelLimit = 64;
        private ReadBuffer _buffer;
        private StringWriter _stringWriter;

        /// <summary>
        /// Absolute buffer position where the model being read ends. ReadNextPropertyID stops
        /// there, and each ReadRawModel saves and restores the parent's value.
        /// </summary>
        private int _currentModelEndPosition;
        /// <summary>
        /// Set from the extra varint that follows a Collection key, and read only when printing
        /// that collection's line.
        /// </summary>
        private uint _lastCollectionTypeID;

        /// <summary>
        /// Reads one length-prefixed model and checks that its properties use exactly that length.
        /// For example, if the length varint ends at position 2 and says 5, the model ends at 7. If
        /// the last property stops at 8, readLength is 6 and the method throws.
        /// </summary>
        private void ReadRawModel()
        {
            _recursionLevel += 1;
            if (_recursionLevel > recursionLevelLimit)
                throw SerializationException.RecursionLevelLimitExceeded(recursionLevelLimit);

            var lastModelEndPosition = _currentModelEndPosition;
            // A uint of 2^31 or more becomes negative when cast to int, so the check below rejects
            // it.
            var modelLength = (int)_buffer.ReadVarint32();
            if (modelLength < 0)
                throw SerializationException.NegativeModelReadLength(modelLength);
            // Indentation uses level-1, so the top-level model's lines have no indent.
            _stringWriter.WriteLine(GetIndentStringForLevel((int) (_recursionLevel-1)) + "Length: " + modelLength);

            _currentModelEndPosition = _buffer.bytesRead + modelLength;
            
            // Record the postion we are before reading the model so we can validate the length on the other side
            var startPosition = _buffer.bytesRead;

            while (ReadNextPropertyID()) { }

            var readLength = _buffer.bytesRead - startPosition;
            if (readLength != modelLength)
                throw SerializationException.ReadModelBufferLengthIncorrect(readLength, modelLength);

            // The parent's end is restored so its property loop keeps stopping at its own
            // boundary.
            _currentModelEndPosition = lastModelEndPosition;
            _recursionLevel -= 1;
        }

        /// <summary>
        /// Returns false at the model end. Otherwise it reads one key and consumes that property's
        /// payload, so each call moves the position forward.
        /// </summary>
        private bool ReadNextPropertyID()
        {
            // Using >= means an overrun also stops the loop, and ReadRawModel's length check then
            // reports it.
            if (_buffer.bytesRead >= _currentModelEndPosition)
                return false;

            // Read the current key
            ReadRawPropertyKey(out var propertyID, out var propertyWireType);

            if (propertyWireType == WireType.Collection)
            {
                _lastCollectionTypeID = _buffer.ReadVarint32();
            }

            // Skip the actual property's bytes
            switch (propertyWireType)
            {
                case WireType.Null:
                {
                    _stringWriter.WriteLine(GetIndentStringForLevel((int) (_recursionLevel-1)) + propertyID + ":" + propertyWireType);
                    break;
                }

                case WireType.Varint:
                {
                    var value = _buffer.ReadVarint32();

                    _stringWriter.WriteLine(GetIndentStringForLevel((int) (_recursionLevel-1)) + propertyID + ":" + propertyWireType + " (" + value + ")");
                    break;
                }

                case WireType.Float:
                {
                    var value = _buffer.ReadFloat();

                    _stringWriter.WriteLine(GetIndentStringForLevel((int) (_recursionLevel-1)) + propertyID + ":" + propertyWireType + " (" + value + ")");
                    break;
                }

                case WireType.Double:
                {
                    var value = _buffer.ReadDouble();

                    _stringWriter.WriteLine(GetIndentStringForLevel((int) (_recursionLevel-1)) + propertyID + ":" + propertyWireType + " (" + value + ")");
                    break;
                }
                
                case WireType.LengthDelimited:
                {
                    var length = (int) _buffer.ReadVarint32();
                    if (length < 0)
                        throw SerializationException.NegativeLengthDelimitedReadLength(length);

                    // The bytes are copied only to move past them, and just the length is printed.
                    // ReadBytes throws if the length is larger than what remains.
                    var buf = new byte[length];
                    _buffer.ReadBytes(buf, 0, buf.Length);

                    _stringWriter.WriteLine(GetIndentStringForLevel((int) (_recursionLevel-1)) + propertyID + ":" + propertyWireType + " (" + length + ")");
                    break;
                }

                case WireType.Model:
                {
                    _stringWriter.WriteLine(GetIndentStringForLevel((int) (_recursionLevel-1)) + propertyID + ":" + propertyWireType);

                    // A Model payload is itself a length-prefixed model, so the method recurses
                    // one level deeper.
                    ReadRawModel();
                    break;
                }
                
                case WireType.Collection:
                {
                    _stringWriter.WriteLine(GetIndentStringForLevel((int) (_recursionLevel-1)) + propertyID + ":" + propertyWireType + " (type: " + _lastCollectionTypeID + ")");
                    
                    // The collection body is walked as a model too, after its type ID has been
                    // read above.
                    ReadRawModel();
                    break;
                }

                default:
                    // Should only get here if we add an unknown wire type to the enum but don't add it to any of the switches
                    throw new NotImplementedException();
            }
            
            return true;
        }

        /// <summary>
        /// The header varint packs the property ID above the low WireTypeBitLength bits, and those
        /// low bits hold the wire type.
        /// </summary>
        private void ReadRawPropertyKey(out uint propertyID, out WireType wireType)
        {
            var header = _buffer.ReadVarint32();

            propertyID = header >> WireTypeBitLength;
            wireType   = (WireType)(header & WireTypeBitMask);
        }

        /// <summary>
        /// A level of 0 or less gives "", and level 1 gives "- ". Level 3 loops twice, giving four
        /// spaces and then "- ".
        /// </summary>
        private static string GetIndentStringForLevel(int level)
        {
            if (level <= 0) return "";

            var result = "";
            for (var i = 0; i < level-1; ++i)
                result += "  ";
            result += "- ";
            return result;
        }
    }
}
