using System;
using System.Collections;
using System.Globalization;
using System.Security;
using System.Text;
using System.Xml;

namespace DeviceRendering
{
    /// <summary>
    /// Encodes and decodes the XML that the Flash player's ExternalInterface passes: an invoke
    /// names a function and its arguments, a result holds one value. Strings, numbers, booleans,
    /// null, arrays (decoded as ArrayList) and objects (decoded as Hashtable) are understood.
    /// </summary>
    public static class FlashPlayerExternalInterfaceSerializer
    {
        public static string EncodeInvoke(string functionName, object[] arguments)
        {
            StringBuilder xml = new StringBuilder();
            // SecurityElement.Escape stops quotes, ampersands and angle brackets in the name from
            // breaking the attribute.
            xml.Append("<invoke name=\"").Append(SecurityElement.Escape(functionName)).Append("\" returntype=\"xml\"><arguments>");
            // A null array gives an invoke with no arguments; a null element inside the array
            // encodes as <null/>.
            if (arguments != null)
            {
                foreach (object argument in arguments)
                {
                    xml.Append(EncodeResult(argument));
                }
            }
            xml.Append("</arguments></invoke>");
            return xml.ToString();
        }

        public static FlashPlayerExternalInterfaceCall DecodeInvoke(string xml)
        {
            XmlElement invoke = Load(xml);
            FlashPlayerExternalInterfaceCall call = new FlashPlayerExternalInterfaceCall(invoke.GetAttribute("name"));
            // Indexing by name takes the first <arguments> child; if there is none, the call has
            // no arguments.
            XmlElement arguments = invoke["arguments"];
            if (arguments != null)
            {
                // Selecting only element children skips the whitespace text nodes that Load keeps
                // between elements.
                foreach (XmlElement argument in arguments.SelectNodes("*"))
                {
                    call.Arguments.Add(DecodeValue(argument));
                }
            }
            return call;
        }

        public static string EncodeResult(object value)
        {
            if (value == null)
            {
                return "<null/>";
            }
            // Booleans are tested first so that they become <true/> or <false/>; otherwise they
            // would reach the string case as "True".
            if (value is bool)
            {
                return (bool)value ? "<true/>" : "<false/>";
            }
            TypeCode typeCode = Convert.GetTypeCode(value);
            // The TypeCode range SByte through Decimal covers every integer type plus Single,
            // Double and Decimal; Char and DateTime fall outside it and are sent as strings.
            if (typeCode >= TypeCode.SByte && typeCode <= TypeCode.Decimal)
            {
                // The invariant culture keeps the decimal point, so 1.5 is never written as 1,5.
                return "<number>" + Convert.ToString(value, CultureInfo.InvariantCulture) + "</number>";
            }
            StringBuilder xml = new StringBuilder();
            // Dictionaries become <object>, with each key converted to text as a property id;
            // nested values are encoded recursively.
            if (value is IDictionary)
            {
                xml.Append("<object>");
                foreach (DictionaryEntry entry in (IDictionary)value)
                {
                    AppendProperty(xml, Convert.ToString(entry.Key, CultureInfo.InvariantCulture), entry.Value);
                }
                return xml.Append("</object>").ToString();
            }
            if (value is IList)
            {
                IList list = (IList)value;
                xml.Append("<array>");
                for (int i = 0; i < list.Count; i++)
                {
                    // List elements get the ids 0, 1, 2 and so on, in order.
                    AppendProperty(xml, i.ToString(CultureInfo.InvariantCulture), list[i]);
                }
                return xml.Append("</array>").ToString();
            }
            // Everything else, strings included, is sent as escaped text.
            return "<string>" + SecurityElement.Escape(Convert.ToString(value, CultureInfo.InvariantCulture)) + "</string>";
        }

        public static object DecodeResult(string xml)
        {
            return DecodeValue(Load(xml));
        }

        private static void AppendProperty(StringBuilder xml, string id, object value)
        {
            xml.Append("<property id=\"").Append(SecurityElement.Escape(id)).Append("\">").Append(EncodeResult(value)).Append("</property>");
        }

        private static XmlElement Load(string xml)
        {
            // White space is kept, so a string of spaces decodes as it was sent.
            XmlDocument document = new XmlDocument();
            document.PreserveWhitespace = true;
            document.LoadXml(xml);
            return document.DocumentElement;
        }

        private static object DecodeValue(XmlElement value)
        {
            switch (value.Name)
            {
                case "string":
                    return value.InnerText;
                case "number":
                    // Parsed with the invariant culture; text that is not a number throws
                    // FormatException.
                    return Double.Parse(value.InnerText, CultureInfo.InvariantCulture);
                case "true":
                    return true;
                case "false":
                    return false;
                case "null":
                // Both null and undefined decode to null.
                case "undefined":
                    return null;
                case "array":
                    ArrayList array = new ArrayList();
                    foreach (XmlElement property in value.SelectNodes("*"))
                    {
                        // The first child element of each <property> holds the value; ids are
                        // ignored here, so the array's order is the document's order.
                        array.Add(DecodeValue((XmlElement)property.SelectSingleNode("*")));
                    }
                    return array;
                case "object":
                    Hashtable members = new Hashtable();
                    foreach (XmlElement property in value.SelectNodes("*"))
                    {
                        // A repeated id overwrites the earlier member.
                        members[property.GetAttribute("id")] = DecodeValue((XmlElement)property.SelectSingleNode("*"));
                    }
                    return members;
                default:
                    // Any other element name stops the decode with a FormatException that names
                    // it.
                    throw new FormatException("Unknown ExternalInterface value <" + value.Name + ">");
            }
        }
    }
}
