/*
 * Keeps one light's position, shadow intensity and ambient intensity, and writes it to XML or
 * reads it back. Serialize appends two sibling elements under the given node: one for ambient
 * intensity and one for position. Deserialize reads those same elements from the root of an XPath
 * document and builds a single Light from them. Both methods must use the same static names for
 * elements and attributes. Shadow intensity is never written or read by either method.
 */
using System;
using System.Xml;
using Microsoft.Xna.Framework;
using System.Xml.Serialization;
using System.Xml.XPath;
using System.Globalization;

namespace telriNor.SceneGraph
{
    [Serializable]
    public class Light
    {
        #region Constructor
        public Light()
        {

        }
        #endregion

        #region Fields
        /// <summary>
        /// Serialize and Deserialize both use these names, so renaming one stops existing files
        /// from loading.
        /// </summary>
        static string AmbientLightNodeName = "AmbientLight";
        static string PointLightNodeName = "PointLight";
        static string ValueAttributeName = "value";

        Vector3 position;

        /// <summary>
        /// The XML methods ignore this value, so after Deserialize it stays at its default of 0.
        /// </summary>
        float shadowIntencity;
        float ambientLightIntencity;
        #endregion
        #region Properties

        public Vector3 Position
        {
            get { return position; }
            set { position = value; }
        }

        public float ShadowIntencity
        {
            get { return shadowIntencity; }
            set { shadowIntencity = value; }
        }

        public float AmbientLightIntencity
        {
            get { return ambientLightIntencity; }
            set { ambientLightIntencity = value; }
        }
        #endregion

        #region Methods
        /// <summary>
        /// Clones this instance.
        /// </summary>
        /// <returns></returns>
        public Light Clone()
        {
            // Every instance field is a value type (Vector3 or float), so the clone shares no
            // state with the original.
            return this.MemberwiseClone() as Light;
        }

        /// <summary>
        /// Serializes the specified document.
        /// </summary>
        /// <param name="doc">The document.</param>
        /// <param name="node">The node.</param>
        public void Serialize(XmlDocument doc, XmlNode node)
        {
            // Ambient intensity is stored as a "value" attribute on its own element, not as child
            // content.
            XmlElement ambLight = doc.CreateElement(AmbientLightNodeName);
            node.AppendChild(ambLight);
            PoseXml.AppendFloatAttribute(doc, ambLight, ValueAttributeName,
                this.AmbientLightIntencity);

            XmlElement pointLight = doc.CreateElement(PointLightNodeName);
            node.AppendChild(pointLight);
            PoseXml.AppendVector3Element(doc, pointLight, this.Position);
        }

        /// <summary>
        /// Deserializes the specified document.
        /// </summary>
        /// <param name="doc">The document.</param>
        public static Light Deserialize(XPathDocument doc)
        {
            // Stays null unless the document has at least one AmbientLight or PointLight element,
            // so callers can get null back.
            Light lv_ret = null;

            XPathNavigator nav = doc.CreateNavigator();
            nav.MoveToChild(XPathNodeType.Element);

            // The root's namespace is used for lookups only when the root has attributes;
            // otherwise the empty namespace is used.
            string nspace = string.Empty;
            if (nav.HasAttributes)
                nspace = nav.NamespaceURI;

            XPathNodeIterator iter = nav.SelectChildren(AmbientLightNodeName, nspace);

            // If there are several AmbientLight elements, each overwrites the intensity, so the
            // last one wins.
            while (iter.MoveNext())
            {
                if (lv_ret == null)
                    lv_ret = new Light();

                XPathNavigator node = iter.Current;
                XPathNodeIterator attriter = node.Select("@*");

                while (attriter.MoveNext())
                {
                    string name = attriter.Current.Name;

                    if (name == ValueAttributeName)
                        lv_ret.AmbientLightIntencity = float.Parse(
                            attriter.Current.Value,
                            System.Globalization.NumberStyles.Float,
                            CultureInfo.InvariantCulture.NumberFormat);
                }
            }

            XPathNodeIterator poiiter = nav.SelectChildren(PointLightNodeName, nspace);

            // If there are several PointLight elements, the last one's position is kept.
            while (poiiter.MoveNext())
            {
                if (lv_ret == null)
                    lv_ret = new Light();

                lv_ret.Position = PoseXml.ReadVector3(poiiter.Current, nspace);
            }

            return lv_ret;
        }
        #endregion
    }
}
