/*
 * Checks the LDAP import configuration file against the XSD schema in its own folder and keeps a
 * one-line error text. Validate returns false with ErrorMessage set when the path is empty, the
 * file breaks the schema or reading fails; ErrorMessage stays empty until then.
 */
namespace Dorneno.Ldap.LdapConfiguration
{
    using System;
    using System.IO;
    using System.Xml;
    using System.Xml.Schema;

    /// <summary>
    /// Validates the LDAP configuration file against DornenoLDAPImport-config.xsd beside it.
    /// </summary>
    public class LdapConfigValidator
    {
        public string ConfigPath => LdapGlobal.GetConfigPath();

        public string ErrorMessage { get; private set; } = string.Empty;

        public bool Validate()
        {
            string configPath = this.ConfigPath;
            if (configPath.Length == 0)
            {
                this.ErrorMessage = "DornenoLDAPImport-config.xml not found.";
                return false;
            }

            try
            {
                XmlReaderSettings settings = new XmlReaderSettings { ValidationType = ValidationType.Schema };
                settings.Schemas.Add(null, Path.Combine(Path.GetDirectoryName(configPath), "DornenoLDAPImport-config.xsd"));
                using (XmlReader reader = XmlReader.Create(configPath, settings))
                {
                    // The empty loop only reads every node, and that reading runs the validation;
                    // with no ValidationEventHandler set, the first schema error is thrown instead
                    // of collected.
                    while (reader.Read())
                    {
                    }
                }

                return true;
            }
            catch (XmlSchemaException ex)
            {
                this.ErrorMessage = string.Format("{0}({1},{2}): {3}", configPath, ex.LineNumber, ex.LinePosition, ex.Message);
            }
            catch (Exception ex)
            {
                // Other failures, such as a missing file or malformed XML (an XmlException is not
                // a schema exception), land here without a line position.
                this.ErrorMessage = configPath + ": " + ex.Message;
            }

            return false;
        }
    }
}
