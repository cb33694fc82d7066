/*
 * Holds XML-serialized item entries, each pairing an integer level and action with an optional
 * threshold string.
 */
using System.Collections.Generic;
using System.Xml.Serialization;
using System;

namespace SettingInfo
{
    public class OemSettings1
    {
        [XmlElement("Item")]
        public List<Item> Items { get; set; }
    }

    public class Item
    {
        [XmlElement("Level")]
        public int Level { get; set; }

        /// <summary>
        /// With IsNullable set, a null Threshold is written as an xsi:nil element rather than
        /// omitted.
        /// </summary>
        [XmlElement("Threshold", IsNullable = true)]
        public string Threshold { get; set; }

        [XmlElement("Action")]
        public int Action { get; set; }
    }
}
