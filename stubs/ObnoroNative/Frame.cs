// Stand-in wire frame shared by the plugin stand-in (Plugin.cs) and the server stand-in (ObnoroServer):
// [int32 length][fields], each field as BinaryWriter writes it, byte[] with an int32 length first.
using System;
using System.IO;

namespace ObnoroStandIn
{
    internal static class Frame
    {
        public static byte[] Encode(object[] fields)
        {
            var buffer = new MemoryStream();
            var writer = new BinaryWriter(buffer);
            writer.Write(0);
            foreach (var field in fields)
            {
                switch (field)
                {
                    case byte b: writer.Write(b); break;
                    case bool b: writer.Write(b); break;
                    case int i: writer.Write(i); break;
                    case double d: writer.Write(d); break;
                    case byte[] bytes: writer.Write(bytes.Length); writer.Write(bytes); break;
                    default: writer.Write((string)field ?? ""); break;
                }
            }
            var frame = buffer.ToArray();
            BitConverter.TryWriteBytes(frame, frame.Length - 4);
            return frame;
        }
    }
}
