/*
 * An empty class marked for XmlSerializer; it has no members to save.
 */
using System.Xml.Serialization;

namespace Ixrodor.Providers.Twitter
{
    [XmlType]
    public class OAuthAccessInfo
    {
    }
}
