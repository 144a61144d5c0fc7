using System;
using System.Globalization;
using System.Xml;

namespace GarravanInterface_DataModel
{
    public static class XMLHelper
    {
        /// <summary> Reads the first child element 'name': the element itself for an XmlNode, else its text converted. False where nothing is found. </summary>
        public static bool FirstChild<T>(XmlNode node, string name, ref T value)
        {
            // A null node, or no child element with this name, gives false with value untouched.
            var tChild = node == null ? null : node[name];
            if (tChild == null)
            {
                return false;
            }
            // When T is XmlNode or XmlElement, the element itself is returned, not its text.
            if (tChild is T)
            {
                value = (T)(object)tChild;
                return true;
            }
            // The text is trimmed before conversion; on failure value keeps its previous content,
            // so a default survives.
            return TryConvert(tChild.InnerText.Trim(), ref value);
        }

        /// <summary> Reads the value of the first child element 'name' </summary>
        public static bool Read<T>(XmlNode node, string name, ref T value)
        {
            return FirstChild(node, name, ref value);
        }

        public static bool ChildExists(XmlNode node, string name)
        {
            return node != null && node[name] != null;
        }

        /// <summary> bool, int, string, byte as hex (with or without 0x), enums by name </summary>
        private static bool TryConvert<T>(string text, ref T value)
        {
            object tValue;
            try
            {
                if (typeof(T) == typeof(byte))
                {
                    // "0x1A" and "1A" both give 26.
                    tValue = byte.Parse(text.Replace("0x", ""), NumberStyles.HexNumber);
                }
                else if (typeof(T).IsEnum)
                {
                    // Enum.Parse is case-sensitive and also accepts a numeric string such as "3".
                    tValue = System.Enum.Parse(typeof(T), text);
                }
                else
                {
                    // The invariant culture makes "1.5" read the same on every locale.
                    tValue = Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
                }
            }
            catch (Exception)
            {
                return false;
            }
            value = (T)tValue;
            return true;
        }
    }
}
