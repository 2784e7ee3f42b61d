/*
 * Defines the XML-mapped Nicojk and Twitter option groups that Preferences embeds, each with an
 * Enabled attribute.
 */
using System.Xml.Serialization;
using Ixrodor.Providers.Twitter;

namespace Ixrodor.TvtRec.Configuration
{
    [XmlType]
    public class NicojkSettings
    {
        [XmlAttribute]
        public bool Enabled { get; set; }

        public NicojkSettings()
        {
        }
    }

    [XmlType]
    public class TwitterSettings
    {
        [XmlAttribute]
        public bool Enabled { get; set; }

        [XmlElement]
        public OAuthAccessInfo AccessInfo
        {
            // There is no backing field here: the value lives in TwitterService, so deserializing
            // these settings overwrites that shared static.
            get { return TwitterService.AccessInfo; }
            set { TwitterService.AccessInfo = value; }
        }
    }
}
