/*
 * Builds binary OSC-style messages and bundles from .NET objects. Encode writes the padded
 * address, then a comma-led type tag string, then the argument data. EncodeObject picks a tag per
 * value, appends big-endian bytes, and recurses into enumerables, tuples and OSCProperty-marked
 * members. OSCEncode writes zero-terminated strings padded to four bytes. EncodeBundle joins
 * several encoded messages, each preceded by its length.
 */
using System;
using System.Text;
using System.IO;
using System.Linq;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace SLPatcher
{
    // OSC properties support
    [AttributeUsage(AttributeTargets.All)]
    public class OSCProperty : Attribute
    {
    }

    // Encoder functions
    public class OsEncoder
    {
        /// <summary>
        /// Writes UTF-8 bytes and a zero, then more zeros until the length is a multiple of four.
        /// "abc" takes 4 bytes and "abcd" takes 8.
        /// </summary>
        static private void OSCEncode(MemoryStream encodedBytes, String str)
        {
            byte[] stringBytes = System.Text.Encoding.UTF8.GetBytes(str);
            encodedBytes.Write(stringBytes, 0, stringBytes.Length);
            encodedBytes.WriteByte(0);

            // Align to a 32 bit boundary
            int numPaddingBytes;
            for (numPaddingBytes = stringBytes.Length + 1; (numPaddingBytes & 3) > 0; numPaddingBytes++)
            {
                encodedBytes.WriteByte(0);
            }
        }

        /// <summary>
        /// Open generic Tuple`1 through Tuple`8, indexed by generic argument count minus one.
        /// </summary>
        static Type[] TupleTypes = Enumerable.Range(1, 8).Select((int i) =>
                System.Type.GetType("System.Tuple`" + i)).ToArray();

        private static void EncodeObject(Object obj, MemoryStream tags, MemoryStream data)
        {
            // null becomes the nil tag and writes no data.
            if (obj == null)
            {
                tags.WriteByte((byte)'N');
                return;
            }

            byte[] binaryData = null;

            // These are exact type checks, so a boxed short or uint matches none of them and ends
            // up in the final branch.
            if (obj.GetType() == typeof(float))
            {
                tags.WriteByte((byte)'f');
                binaryData = BitConverter.GetBytes((float)obj);
            }
            else if (obj.GetType() == typeof(int))
            {
                tags.WriteByte((byte)'i');
                binaryData = BitConverter.GetBytes((int)obj);
            }
            else if (obj.GetType() == typeof(double))
            {
                tags.WriteByte((byte)'d');
                binaryData = BitConverter.GetBytes((double)obj);
            }
            else if (obj.GetType() == typeof(long))
            {
                // long gets the time tag 't'; the decoder reads 't' and 'h' the same way, as
                // Int64.
                tags.WriteByte((byte)'t');
                binaryData = BitConverter.GetBytes((long)obj);
            }
            else if (obj.GetType() == typeof(String))
            {
                // Strings carry their own padding and skip the byte reversal at the end.
                tags.WriteByte((byte)'s');
                OSCEncode(data, obj as String);
                return;
            }
            else if (obj.GetType() == typeof(bool))
            {
                // A boolean is carried by its tag alone; binaryData stays null, so no data is
                // written.
                if ((bool)obj)
                    tags.WriteByte((byte)'T');
                else
                    tags.WriteByte((byte)'F');
            }
            else if (obj is IEnumerable)
            {
                // String is itself IEnumerable, so it must be tested first. Each element is
                // encoded recursively between '[' and ']' tags.
                IEnumerable enumerable = obj as IEnumerable;
                tags.WriteByte((byte)'[');
                foreach (Object eobj in enumerable)
                    EncodeObject(eobj, tags, data);

                tags.WriteByte((byte)']');
                return;
            }
            else
            {
                // A tuple is recognised by rebuilding the Tuple type from the object's generic
                // arguments and comparing. For a tuple, every public property is encoded; for
                // other types, only members marked OSCProperty are.
                bool isTuple = false;
                if (obj.GetType().IsGenericType)
                {
                    var genArgs = obj.GetType().GetGenericArguments();
                    if (genArgs.Length > 0 && genArgs.Length < 9)
                    {
                        var tupleType = TupleTypes[genArgs.Length - 1].MakeGenericType(genArgs);
                        if (obj.GetType() == tupleType)
                            isTuple = true;
                    }
                }

                var fields = obj.GetType()
                    .GetFields(BindingFlags.Public | BindingFlags.Static | BindingFlags.Instance)
                    .Where((FieldInfo f) => f.GetCustomAttributes(typeof(OSCProperty), true).Any());
                var props = obj.GetType()
                    .GetProperties(BindingFlags.Public | BindingFlags.Static | BindingFlags.Instance)
                    .Where((PropertyInfo p) => isTuple || p.GetCustomAttributes(typeof(OSCProperty), true).Any());
                // Sorting by metadata token gives a fixed order. Field tokens sort below property
                // tokens, so marked fields come before properties.
                foreach (Object e in
                    fields.Select((FieldInfo field) => Tuple.Create(field.MetadataToken, field.GetValue(obj)))
                    .Union(props.Select((PropertyInfo prop) => Tuple.Create(prop.MetadataToken, prop.GetValue(obj, null))))
                    .OrderBy((Tuple<int, Object> pair) => { return pair.Item1; })
                    .Select((Tuple<int, Object> pair) => pair.Item2))
                {
                    EncodeObject(e, tags, data);
                }

                return;
            }

            // Only the fixed-size numeric branches set binaryData. Reversing it on little-endian
            // hosts writes the value big-endian, which DecodeBytes undoes.
            if (binaryData != null)
            {
                // The spec says that doubles and ints are big-endian
                if (BitConverter.IsLittleEndian)
                {
                    for (int i = binaryData.Length - 1; i >= 0; i--)
                        data.WriteByte(binaryData[i]);
                }
                else
                {
                    data.Write(binaryData, 0, binaryData.Length);
                }
            }
        }

        static public byte[] EncodeBundle(IEnumerable<Tuple<String, Object[]>> Messages)
        {
            var tags = new MemoryStream();
            var data = new MemoryStream();

            // Only data is returned, so the tags written below are discarded. The bundle is the
            // header, the time value, then each length-prefixed message.
            OSCEncode(data, "#bundle");

            // Timestamps are not implemented. Use "immediately"
            EncodeObject(1L, tags, data);

            foreach (var Message in Messages)
            {
                var encoded = Encode(Message.Item1, Message.Item2);
                // Encoded messages are already multiples of four bytes, so no padding goes between
                // them.
                EncodeObject(encoded.Length, tags, data);
                data.Write(encoded.ToArray(), 0, encoded.Length);
            }

            data.Flush();
            return data.ToArray();
        }

        /// <summary>
        /// Tags and data go into separate streams because the whole tag string must come before any
        /// data.
        /// </summary>
        static public byte[] Encode(String baseAddress, Object[] objects)
        {
            var tags = new MemoryStream();
            var data = new MemoryStream();

            foreach (var obj in objects)
                EncodeObject(obj, tags, data);
            tags.Flush();
            data.Flush();

            var binaryArray = new MemoryStream();
            OSCEncode(binaryArray, baseAddress);

            binaryArray.WriteByte((byte)',');
            // GetBuffer can be longer than what was written, so only Length bytes are copied.
            binaryArray.Write(tags.GetBuffer(), 0, (int)tags.Length);

            // Terminates the tags and pads to four. Example: an 8-byte address plus ",ii" is 11
            // bytes, and the zero makes 12, so no padding follows.
            binaryArray.WriteByte(0);
            while ((binaryArray.Length & 3) != 0)
            {
                binaryArray.WriteByte(0);
            }

            binaryArray.Write(data.GetBuffer(), 0, (int)data.Length);

            return binaryArray.ToArray();
        }
    };
}
