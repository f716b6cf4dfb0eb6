/*
 * Checks four things: OSC messages built by OsEncoder read back through OsDecoder with their
 * address and arguments, an empty argument list still carries a tag string, bundles frame each
 * message with its length, and malformed or truncated input decodes to null.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Text;
using SLPatcher;
using Xunit;

namespace SLPatcher.Tests
{
    public class OscTests
    {
        [Fact]
        public void MessageOfEveryTypeReadsBack()
        {
            // Covers int, float, double, string, a nested array, true, false and null; the nested
            // array reads back as a List<object>.
            byte[] message = OsEncoder.Encode("/freq", new object[] { 440, 0.5f, 2.25, "abc", new object[] { 1, "xy" }, true, false, null });

            // "/freq" and its terminator take 6 bytes, padded to 8; the tag string follows.
            Assert.Equal(new byte[] { 0, 0, 0 }, message[5..8]);
            Assert.Equal((byte)',', message[8]);
            // Each part is padded to a multiple of four bytes, so the whole message is too.
            Assert.Equal(0, message.Length % 4);

            string address;
            var values = Assert.IsType<List<object>>(OsDecoder.Decode(out address, message));
            Assert.Equal("/freq", address);
            Assert.Equal(new object[] { 440, 0.5f, 2.25, "abc", new List<object> { 1, "xy" }, true, false, null }, values);
        }

        [Fact]
        public void AddressAloneIsSentWithoutArguments()
        {
            byte[] message = OsEncoder.Encode("/get_audio_devices", new object[0]);

            // The 18-character address plus its terminator pads to 20 bytes, and a tag string of
            // only a comma pads to 4, giving 24.
            Assert.Equal(24, message.Length);
            Assert.Equal(Encoding.ASCII.GetBytes(",\0\0\0"), message[20..]);
            string address;
            Assert.Empty(Assert.IsType<List<object>>(OsDecoder.Decode(out address, message)));
            Assert.Equal("/get_audio_devices", address);
        }

        [Fact]
        public void BuildBundleReadsBackMessageByMessage()
        {
            // As a build sends it: the program text, then the build method with the outputs.
            byte[] bundle = OsEncoder.EncodeBundle(new[] {
                Tuple.Create<string, object[]>("/library/ns/set", new string[] { "f(){\n}\n" }),
                Tuple.Create<string, object[]>("/dsp/ns/create", new[] { new List<string> { "audio-out", "ns:f()" } }) });

            int pos = 0;
            // A bundle opens with "#bundle" padded to 8 bytes, then an 8-byte time tag, here 1,
            // which OSC reserves for "immediately"; messages start at byte 16.
            Assert.Equal("#bundle", OsDecoder.DecodeAddress(bundle, ref pos));
            Assert.Equal(8, pos);
            Assert.Equal(1L, BinaryPrimitives.ReadInt64BigEndian(bundle.AsSpan(8)));
            pos = 16;

            var expected = new[] {
                Tuple.Create("/library/ns/set", (object)"f(){\n}\n"),
                Tuple.Create("/dsp/ns/create", (object)new List<object> { "audio-out", "ns:f()" }) };
            foreach (var message in expected)
            {
                // Each element is a big-endian 4-byte length followed by that many bytes of
                // message.
                int length = BinaryPrimitives.ReadInt32BigEndian(bundle.AsSpan(pos));
                pos += 4;
                Assert.Equal(0, length % 4);
                string address;
                Assert.Equal(message.Item2, OsDecoder.Decode(out address, bundle[pos..(pos + length)]));
                Assert.Equal(message.Item1, address);
                pos += length;
            }
            // The two messages fill the bundle exactly, with nothing left after the last one.
            Assert.Equal(bundle.Length, pos);
        }

        [Theory]
        [InlineData("")]                  // nothing at all
        [InlineData("abc\0")]             // no ',' tag string
        [InlineData(",ii")]               // tag string without terminator
        [InlineData(",s\0\0abcd")]        // string without terminator
        [InlineData(",i\0\0\0\0")]        // two bytes of an int
        [InlineData(",f\0\0\0\0\0")]      // three bytes of a float
        [InlineData(",]\0\0")]            // ']' without '['
        public void MalformedOrTruncatedInputGivesNull(string input)
        {
            // Latin1 turns each char into one byte, so the embedded NULs reach the decoder as zero
            // bytes.
            Assert.Null(OsDecoder.DecodeBinary(Encoding.Latin1.GetBytes(input), 0));
        }
    }
}
