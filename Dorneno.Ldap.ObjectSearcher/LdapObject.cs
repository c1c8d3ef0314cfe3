/*
 * Carries one directory entry as plain data: its ADsPath, a type tag, a name, an optional group
 * name and a dictionary of raw attribute values, and is the base that LdapUser and LdapGroup
 * objects are used as. WriteXml emits the four scalar fields in fixed order and then a Properties
 * element, in which object arrays and property collections become repeated data children and every
 * other value becomes text. ReadXml expects exactly that order and rebuilds the dictionary from
 * it, so values come back as strings or object arrays of strings rather than their original types.
 */
namespace Dorneno.Ldap.ObjectSearcher
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Runtime.Serialization;
    using System.Xml;
    using System.Xml.Linq;
    using System.Xml.Schema;
    using System.Xml.Serialization;
    using SysDS = System.DirectoryServices;

    /// <summary>
    /// Container for ldap objects
    /// </summary>
    [Serializable]
    [DataContract]
    public class LdapObject : IXmlSerializable
    {
        /// <summary>
        /// LdapPath string
        /// </summary>
        private string path;

        /// <summary>
        /// ObjectType string
        /// </summary>
        private string objectType;

        /// <summary>
        /// ObjProperties Dictionary
        /// </summary>
        private Dictionary<string, object> objProperties;
        
        /// <summary>
        /// Uppercased attribute value chosen through LdapQuery's UserIdentifier or GroupIdentifier;
        /// group linking matches on it.
        /// </summary>
        private string objectName;

        private string groupName;

#region "Constructors"

        /// <summary>
        /// Parameterless constructor
        /// </summary>
        public LdapObject()
        {
            // Only the property dictionary is created; the string fields stay null until set.
            this.objProperties = new Dictionary<string, object>();
        }
#endregion
        /// <summary>
        /// Gets or sets LdapPath
        /// </summary>
        public string LdapPath
        {
            get
            {
                return this.path;
            }

            set
            {
                this.path = value;
            }
        }

        /// <summary>
        /// Gets or sets ObjectType
        /// </summary>
        public string ObjectType
        {
            get
            {
                return this.objectType;
            }

            set
            {
                this.objectType = value;
            }
        }

        /// <summary>
        /// Gets or sets ObjProperties
        /// </summary>
        public Dictionary<string, object> ObjProperties
        {
            get
            {
                return this.objProperties;
            }

            set
            {
                this.objProperties = value;
            }
        }

        /// <summary>
        /// Gets or sets Object (User or Group ) Name
        /// </summary>
        public string ObjectName
        {
            get
            {
                return this.objectName;
            }

            set
            {
                this.objectName = value;
            }
        }

        /// <summary>
        /// Gets or sets GroupName
        /// </summary>
        public string GroupName
        {
            get
            {
                return this.groupName;
            }

            set
            {
                this.groupName = value;
            }
        }

        #region "IXmlSerializable Members"

        /// <summary>
        /// IXMLSerializable interface implementation - GetSchema
        /// </summary>
        /// <returns>returns the XmlSchema</returns>
        public XmlSchema GetSchema()
        {
            return null;
        }

        /// <summary>
        /// IXMLSerializable interface implementation - ReadXML
        /// </summary>
        /// <param name="reader">XmlReader</param>
        public void ReadXml(XmlReader reader)
        {
            try
            {
                // The serializer's element, then the LdapUser or LdapGroup element that those types write inside it
                reader.ReadStartElement();
                // LdapGroup output places an LdapGroup element between the serializer's element
                // and Path; if the next element is not Path, that extra level is assumed and
                // consumed here.
                bool wrapped = !reader.IsStartElement("Path");
                if (wrapped)
                {
                    reader.ReadStartElement();
                }

                // ReadElementString needs the elements in exactly the order WriteXml emits them; a
                // missing or reordered element throws, which is traced and rethrown below.
                this.LdapPath = reader.ReadElementString("Path");
                this.ObjectType = reader.ReadElementString("ObjectType");
                this.ObjectName = reader.ReadElementString("ObjectName");
                this.GroupName = reader.ReadElementString("GroupName");
                // Properties is optional on read; when absent the dictionary keeps whatever it
                // already holds.
                if (reader.IsStartElement("Properties"))
                {
                    // Values written as data elements come back as an array, the others as text
                    foreach (XElement property in ((XElement)XNode.ReadFrom(reader)).Elements())
                    {
                        // Elements with children become an object array of their data texts,
                        // matching the object array branch of WriteProperties; others become
                        // strings. Example: a mail element with two data children holding a and b
                        // reads back as an object array of a and b. A multi-valued property with
                        // no items has no children and comes back as an empty string; entries are
                        // set by key, so a repeated name keeps the last one.
                        this.ObjProperties[property.Name.LocalName] = property.HasElements ? property.Elements("data").Select(data => (object)data.Value).ToArray() : (object)property.Value;
                    }
                }

                // Closes the wrapper only if one was opened, then the serializer's element,
                // leaving the reader after this object.
                if (wrapped)
                {
                    reader.ReadEndElement();
                }

                reader.ReadEndElement();
            }
            catch (Exception e)
            {
                System.Diagnostics.Trace.WriteLine(e, "Error");
                // Rethrown so the serializer sees the failure; only the trace happens here.
                throw;
            }
        }

        /// <summary>
        /// IXMLSerializable interface implementation - WriteXML
        /// </summary>
        /// <param name="writer">XmlWriter</param>
        public void WriteXml(XmlWriter writer)
        {
            try
            {
                // This order is the one ReadXml depends on; changing it stops existing output from
                // reading back.
                writer.WriteElementString("Path", this.LdapPath);
                writer.WriteElementString("ObjectType", this.ObjectType);
                writer.WriteElementString("ObjectName", this.ObjectName);
                writer.WriteElementString("GroupName", this.GroupName);
                // Properties is always written, even when the dictionary is empty.
                writer.WriteStartElement("Properties");
                this.WriteProperties(writer);
                writer.WriteEndElement();
            }
            catch (Exception e)
            {
                System.Diagnostics.Trace.WriteLine(e, "Error");
                throw;
            }
        }
        #endregion

        /// <summary>
        /// Serializes the given object
        /// </summary>
        /// <param name="objects">object to be serialized</param>
        /// <param name="writer">XmlWriter</param>
        public void SerializeObject(object objects, XmlWriter writer)
        {
            try
            {
                // The cast requires an enumerable; any other object throws and is traced, leaving
                // no data elements. Items are written with ToString, so their types are not kept.
                foreach (object obj in (System.Collections.IEnumerable)objects)
                {
                    writer.WriteStartElement("data");
                    writer.WriteString(obj.ToString());
                    writer.WriteEndElement();
                }
            }
            catch (Exception e)
            {
                System.Diagnostics.Trace.WriteLine(e, "Error");
            }
        }

        /// <summary>
        /// Chooses per value between repeated data children and one text element, named by the
        /// dictionary key, which must be a valid XML element name.
        /// </summary>
        private void WriteProperties(XmlWriter writer)
        {
            foreach (KeyValuePair<string, object> pair in this.ObjProperties)
            {
                // Exact type match: only object arrays, which DirectoryEntry gives for
                // multi-valued attributes, and PropertyValueCollection take the data element path;
                // any other value, including other array types, goes through ToString.
                if (this.ObjProperties[pair.Key].GetType() == typeof(object[]) || this.ObjProperties[pair.Key].GetType() == typeof(SysDS::PropertyValueCollection))
                {
                    try
                    {
                        writer.WriteStartElement(pair.Key);
                        this.SerializeObject(this.ObjProperties[pair.Key], writer);
                        writer.WriteEndElement();
                        // Skips the single text write below once the data elements are written.
                        continue;
                    }
                    catch (Exception e)
                    {
                        System.Diagnostics.Trace.WriteLine("Error occured while serializing data");
                        System.Diagnostics.Trace.WriteLine(e, "Error");
                        continue;
                    }
                }

                try
                {
                    // A failure here only skips this property; properties already written stay in
                    // the output.
                    writer.WriteElementString(pair.Key, this.ObjProperties[pair.Key].ToString());
                }
                catch (Exception e)
                {
                    System.Diagnostics.Trace.WriteLine("Error occured while serializing data");
                    System.Diagnostics.Trace.WriteLine(e, "Error");
                    continue;
                }
            }
        }
    }
}
