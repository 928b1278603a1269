using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;

namespace Lantedor.IntrusionExtensions.ICT.Common.Xml
{
    /// <summary>
    /// A settings document that reads and writes itself as XML.
    /// </summary>
    public abstract class XmlSerializable<T> where T : XmlSerializable<T>
    {
        private static readonly XmlSerializer s_serializer = new XmlSerializer(typeof(T));

        /// <summary>
        /// Reads the document; empty or unreadable text gives null.
        /// </summary>
        public static T Deserialize(string xml)
        {
            if (string.IsNullOrWhiteSpace(xml))
            {
                return null;
            }

            try
            {
                using (var reader = new StringReader(xml))
                {
                    return (T)s_serializer.Deserialize(reader);
                }
            }
            catch (InvalidOperationException)
            {
                return null;
            }
        }

        public string Serialize()
        {
            using (var writer = new StringWriter())
            {
                s_serializer.Serialize(writer, this);
                return writer.ToString();
            }
        }

        public override string ToString()
        {
            return Serialize();
        }
    }

    /// <summary>
    /// The extension's settings: the access control units it connects to and the grace periods.
    /// </summary>
    public class ExtensionXml : XmlSerializable<ExtensionXml>
    {
        public List<AccessControlUnitInfoXml> AccessControlUnits { get; set; } = new List<AccessControlUnitInfoXml>();

        public GracePeriodConfigurationXml GracePeriodConfiguration { get; set; } = new GracePeriodConfigurationXml();
    }

    /// <summary>
    /// An access control unit and how its GIMP service is reached.
    /// </summary>
    public class AccessControlUnitInfoXml : XmlSerializable<AccessControlUnitInfoXml>
    {
        public Guid AccessControlUnit { get; set; }

        public string AccessControlUnitSerial { get; set; }

        public string CertificateId { get; set; }

        public EndPointConnectionXml EndPointConnection { get; set; }

        public override bool Equals(object obj)
        {
            return obj is AccessControlUnitInfoXml other && Fields().Equals(other.Fields());
        }

        public override int GetHashCode()
        {
            return Fields().GetHashCode();
        }

        private (Guid, string, string, string, string, string) Fields()
        {
            return (AccessControlUnit, AccessControlUnitSerial, CertificateId,
                EndPointConnection?.Hostname, EndPointConnection?.UserName, EndPointConnection?.Password);
        }
    }

    /// <summary>
    /// The host and credentials of a GIMP service.
    /// </summary>
    public class EndPointConnectionXml : XmlSerializable<EndPointConnectionXml>
    {
        public string Hostname { get; set; }

        public string UserName { get; set; }

        public string Password { get; set; }
    }

    /// <summary>
    /// The grace periods, in seconds.
    /// </summary>
    public class GracePeriodConfigurationXml : XmlSerializable<GracePeriodConfigurationXml>
    {
        public int GracePeriod { get; set; }

        public int AlarmGracePeriod { get; set; }

        public int PersistenceGracePeriod { get; set; }
    }

    /// <summary>
    /// What the host is told of a new panel: its id and its access control unit's serial.
    /// </summary>
    public class EnrollmentXml : XmlSerializable<EnrollmentXml>
    {
        public string PanelId { get; set; }

        public string AccessControlUnitSerialNumber { get; set; }
    }

    /// <summary>
    /// What the extension keeps on an intrusion unit.
    /// </summary>
    public class UnitXml : XmlSerializable<UnitXml>
    {
        public string LinkedAccessControlUnitSerialNumber { get; set; }
    }
}
