/*
 * Provides the XML helpers shared by the section handlers: four Create overloads that turn a
 * node's children into a Hashtable, ArrayList, NameValueCollection or string array, and two
 * functions that locate and load the external config file. Each Create builds a new collection and
 * discards the one passed in, so callers must use the return value. A null node yields an empty
 * collection, and any exception is written to the trace under "Error" while the partly filled
 * collection is returned.
 */
namespace Dorneno.Ldap.LdapConfiguration
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Collections.Specialized;
    using System.IO;
    using System.Reflection;
    using System.Xml;

    public class LdapGlobal
    {
        /// <summary>
        /// Keys are element names with case kept, and for a repeated element the first value wins;
        /// text and comment children are skipped.
        /// </summary>
        public static Hashtable Create(XmlNode section, Hashtable myConfigObject)
        {
            myConfigObject = new Hashtable();
            try
            {
                if (section != null)
                {
                    foreach (XmlNode child in section.ChildNodes)
                    {
                        if (XmlNodeType.Element == child.NodeType && !myConfigObject.ContainsKey(child.Name))
                        {
                            myConfigObject.Add(child.Name, child.InnerText);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.WriteLine(ex, "Error");
            }

            return myConfigObject;
        }

        /// <summary>
        /// Keeps the inner text of every direct child element in document order, duplicates
        /// included, whatever the element names are.
        /// </summary>
        public static ArrayList Create(XmlNode section, ArrayList myConfigObject)
        {
            myConfigObject = new ArrayList();
            try
            {
                if (section != null)
                {
                    foreach (XmlNode child in section.ChildNodes)
                    {
                        if (XmlNodeType.Element == child.NodeType)
                        {
                            myConfigObject.Add(child.InnerText);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.WriteLine(ex, "Error");
            }

            return myConfigObject;
        }

        /// <summary>
        /// Keys are compared without regard to case, and the indexer overwrites, so a repeated
        /// element keeps its last value.
        /// </summary>
        public static NameValueCollection Create(XmlNode section, NameValueCollection myConfigObject)
        {
            myConfigObject = new NameValueCollection();
            try
            {
                if (section != null)
                {
                    foreach (XmlNode child in section.ChildNodes)
                    {
                        if (XmlNodeType.Element == child.NodeType)
                        {
                            myConfigObject[child.Name] = child.InnerText;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.WriteLine(ex, "Error");
            }

            return myConfigObject;
        }

        /// <summary>
        /// Selects with an XPath expression relative to the node, so it can reach below the direct
        /// children, and writes each found text to the trace under "Critical".
        /// </summary>
        public static string[] Create(XmlNode section, string findNode)
        {
            List<string> myConfigObject = new List<string>();

            try
            {
                if (section != null)
                {
                    XmlNodeList nodes = section.SelectNodes(findNode);
                    foreach (XmlNode node in nodes)
                    {
                        myConfigObject.Add(node.InnerText);
                        System.Diagnostics.Trace.WriteLine("Adding groups/users: " + node.InnerText, "Critical");
                    }
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.WriteLine(ex, "Error");
            }

            return myConfigObject.ToArray();
        }

        public static string GetConfigPath()
        {
            // Looks for the fixed file name in the entry assembly's folder and returns an empty
            // string when the file does not exist.
            string directoryName = Path.GetDirectoryName(System.Reflection.Assembly.GetEntryAssembly().Location);
            string path = Path.Combine(directoryName, "DornenoLDAPImport-config.xml");

            if (!File.Exists(path))
            {
                return string.Empty;
            }

            return path;
        }

        /// <summary>
        /// When the file is missing, ReadAllText receives an empty path and throws; the error is
        /// traced and an empty document with a null DocumentElement is returned.
        /// </summary>
        public static XmlDocument ReturnXmlDocument()
        {
            XmlDocument xmlDocument = new XmlDocument();
            try
            {
                string filedata = System.IO.File.ReadAllText(LdapGlobal.GetConfigPath());
                xmlDocument.LoadXml(filedata);
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.WriteLine(ex, "Error");
            }

            return xmlDocument;
        }
    }
}
