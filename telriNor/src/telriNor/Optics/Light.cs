/*
 * Holds a light's ambient intensity and point-light position and converts them to and from XML.
 * Serialize appends two elements under a caller-supplied node through PoseXml helpers: an
 * AmbientLight element carrying a Value attribute, and a PointLight element holding the position.
 * Deserialize looks for those same elements directly under the document's root element and
 * rebuilds a Light from them.
 */
namespace telriNor.Optics
{
    using System;
    using Microsoft.Xna.Framework;
    using System.Xml;
    using System.Xml.XPath;
    using System.Windows.Media.Media3D;
    using System.Globalization;

    [Serializable]
    public class Light
    {
        protected Vector3 position;
        protected float ambientLightIntencity;

        private static string AmbientLightNodeName = "AmbientLight";
        private static string PointLightNodeName = "PointLight";
        private static string ValueAttributeName = "Value";

        public Vector3 Position
        {
            get { return position; }
            set { position = value; }
        }

        public float AmbientLightIntencity
        {
            get { return ambientLightIntencity; }
            set { ambientLightIntencity = value; }
        }

        public Light() { }

        /// <summary>
        /// This is a shallow copy, but both fields are value types (Vector3 is a struct), so the
        /// clone shares no state with the source.
        /// </summary>
        public Light Clone()
        {
            return MemberwiseClone() as Light;
        }

        public void Serialize(XmlDocument doc, XmlNode node)
        {
            XmlElement ambientLightSettings = doc.CreateElement(AmbientLightNodeName);
            node.AppendChild(ambientLightSettings);
            PoseXml.AppendFloatAttribute(doc, ambientLightSettings, Light.ValueAttributeName, AmbientLightIntencity);

            XmlElement pointLightSettings = doc.CreateElement(PointLightNodeName);
            node.AppendChild(pointLightSettings);
            PoseXml.AppendVector3Element(doc, pointLightSettings, Position);
        }

        /// <summary>
        /// Returns null when the root element has neither an AmbientLight nor a PointLight child.
        /// Whichever element is found first creates the Light.
        /// </summary>
        public static Light Deserialize(XPathDocument doc)
        {
            Light ll = null;

            XPathNavigator nav = doc.CreateNavigator();
            // Moves to the document's root element; the child selections below are made relative
            // to it.
            nav.MoveToChild(XPathNodeType.Element);
            // The namespace is taken from the root only when the root has attributes; otherwise
            // children are matched in the empty namespace.
            string ns = string.Empty;
            if (nav.HasAttributes)
                ns = nav.NamespaceURI;

            XPathNodeIterator lightIterator = nav.SelectChildren(AmbientLightNodeName, ns);
            // If there are several AmbientLight elements, the last Value parsed wins. Attributes
            // other than Value are ignored.
            while (lightIterator.MoveNext())
            {
                if (ll == null)
                    ll = new Light();

                XPathNavigator lightIteratorNavigator = lightIterator.Current;
                XPathNodeIterator propertiesIterator = lightIteratorNavigator.Select("@*");
                while (propertiesIterator.MoveNext())
                {
                    string propertyName = propertiesIterator.Current.Name;
                    // Parsing uses the invariant culture, so text such as 0.35 reads the same
                    // under any locale. Malformed text makes float.Parse throw.
                    if (propertyName == Light.ValueAttributeName)
                        ll.AmbientLightIntencity = float.Parse(propertiesIterator.Current.Value, NumberStyles.Float, CultureInfo.InvariantCulture.NumberFormat);
                }
            }

            XPathNodeIterator pointLightIterator = nav.SelectChildren(PointLightNodeName, ns);
            // As with ambient light, a later PointLight element overwrites the position read from
            // an earlier one.
            while (pointLightIterator.MoveNext())
            {
                if (ll == null)
                    ll = new Light();

                ll.Position = PoseXml.ReadVector3(pointLightIterator.Current, ns);
            }

            return ll;
        }
    }
}
