namespace Dorleren.Cartography.MapUpdate.Client.Core
{
    using System.Xml.Linq;
    using System.Xml.Serialization;

    /// <summary>
    /// A service object that can be written into an XML document (the lifetime updater's config).
    /// </summary>
    public abstract class SerializableObject
    {
        /// <summary>
        /// Serialises this object with the XmlSerializer under the given root element name.
        /// </summary>
        /// <param name="rootName">The name of the root element.</param>
        /// <returns>The element.</returns>
        public XElement Serialize(string rootName)
        {
            var document = new XDocument();
            var namespaces = new XmlSerializerNamespaces();
            namespaces.Add(string.Empty, string.Empty);
            using (var writer = document.CreateWriter())
            {
                new XmlSerializer(GetType(), new XmlRootAttribute(rootName)).Serialize(writer, this, namespaces);
            }
            return document.Root;
        }
    }
}
