/*
 * XML-serializable settings made of a list of Key and Value string pairs.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace Keysight.LORROVIK.mmWave.ClientProxy.Configuration
{
    public class Settings
    {
        /// <summary>
        /// XmlElement writes each Entry directly under Settings, with no wrapping list element.
        /// </summary>
        [XmlElement]
        public List<Entry> Entry { get; set; }
    }

    public class Entry
    {
        public string Key { get; set; }
        public string Value { get; set; }
    }
}
