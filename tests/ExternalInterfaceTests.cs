/*
 * Tests the bridge between the host and the movie's ExternalInterface. Calls from the host are
 * encoded as an invoke request, handed to the player's MovieCallback, and the XML reply is decoded
 * into values. Calls from the movie go through RaiseFlashCall, are raised as FunctionCall events,
 * and the Result the handler sets is encoded as the reply. The serializer's encoders and decoders
 * are also checked on their own for each value kind.
 */
using System.Collections;
using AxShockwaveFlashObjects;
using Xunit;

namespace DeviceRendering.Tests
{
    public class ExternalInterfaceTests
    {
        [Fact]
        public void Proxy_CallEncodesTheRequestAndDecodesTheReply()
        {
            AxShockwaveFlash player = new AxShockwaveFlash();
            string request = null;
            // The callback both captures the outgoing request and supplies the reply, so one
            // exchange checks encoding and decoding together.
            player.MovieCallback = xml =>
            {
                request = xml;
                // The reply escapes <, & and the quotes as entities; decoding must turn them back
                // into plain characters.
                return "<array><property id=\"0\"><number>10</number></property><property id=\"1\"><string>a&lt;b &amp; &quot;c&quot;</string></property></array>";
            };
            FlashPlayerExternalInterfaceProxy proxy = new FlashPlayerExternalInterfaceProxy(player);

            ArrayList reply = (ArrayList)proxy.Call("BrewMpAsLibrary", "NativeHeight", null);

            Assert.Equal("<invoke name=\"BrewMpAsLibrary\" returntype=\"xml\"><arguments><string>NativeHeight</string><null/></arguments></invoke>", request);
            // An XML number always decodes as a double, so 10 comes back as 10.0, and an array
            // comes back as an ArrayList of its property values in id order.
            Assert.Equal(new object[] { 10.0, "a<b & \"c\"" }, reply.ToArray());
        }

        [Fact]
        public void Proxy_RaisesCallsFromTheMovieAndEncodesTheirResult()
        {
            AxShockwaveFlash player = new AxShockwaveFlash();
            FlashPlayerExternalInterfaceProxy proxy = new FlashPlayerExternalInterfaceProxy(player);
            FlashPlayerExternalInterfaceCall call = null;
            proxy.FunctionCall += (sender, e) =>
            {
                call = e.FunctionCall;
                // Setting e.Result is what fills the reply; here true is encoded as the empty
                // element <true/>.
                e.Result = true;
            };

            string reply = player.RaiseFlashCall("<invoke name=\"SendDeviceEvent\" returntype=\"xml\"><arguments><number>1290</number><string>angle=90</string></arguments></invoke>");

            Assert.Equal("<true/>", reply);
            Assert.Equal("SendDeviceEvent(1290, angle=90)", call.ToString());
            // The 1290 argument arrives as a double, not an int.
            Assert.IsType<double>(call.Arguments[0]);
        }

        [Fact]
        public void Serializer_EncodesAndDecodesEveryKindOfValue()
        {
            Hashtable members = new Hashtable { { "x", 1.5 }, { "name", " <&> " } };
            object[] values = { "it's", -2.5, 0.0, true, false, null, new ArrayList { 1.0, new ArrayList { "a" } }, members };

            foreach (object value in values)
            {
                object decoded = FlashPlayerExternalInterfaceSerializer.DecodeResult(FlashPlayerExternalInterfaceSerializer.EncodeResult(value));
                // The values include a nested ArrayList and a Hashtable, so the round trip must
                // rebuild containers with equal contents.
                Assert.Equal(value, decoded);
            }
            // An int is encoded like a double, with no decimal part for a whole number.
            Assert.Equal("<number>7</number>", FlashPlayerExternalInterfaceSerializer.EncodeResult(7));
            Assert.Null(FlashPlayerExternalInterfaceSerializer.DecodeResult("<undefined/>"));
            // Decoding an invoke yields a call whose ToString shows null as "null" and false as
            // "False".
            Assert.Equal("BrewMpAsLibrary(Trace, null, False)",
                FlashPlayerExternalInterfaceSerializer.DecodeInvoke(FlashPlayerExternalInterfaceSerializer.EncodeInvoke("BrewMpAsLibrary", new object[] { "Trace", null, false })).ToString());
        }
    }
}
