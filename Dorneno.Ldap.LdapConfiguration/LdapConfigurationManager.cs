/*
 * Builds the full import configuration from one section node by running each section handler on it
 * in turn and keeping the results: the directory list, the characters and strings to remove, the
 * character replacements, the common settings and the mail directory list. Each handler picks its
 * own child elements out of the same node. FromConfigurationSection is the entry point for a
 * ConfigurationSection object: it turns the section into an XML node, falling back to the external
 * config file, and then calls Create.
 */
namespace Dorneno.Ldap.LdapConfiguration
{
    using System;
    using System.Collections.Generic;
    using System.Configuration;
    using System.Xml;

    public class LdapConfigurationManager : System.Configuration.IConfigurationSectionHandler
    {
        // Object to handle list of ldap directories
        private List<LdapDirectory> ldapDirList;

        // Object to handle list of remove character
        private RemoveChars removeCharList;

        // Object to handle list of remove string
        private RemoveStrings removeStringList;

        // Object to handle common settings
        private CommonSettings ldapComSettingsList;

        // Object to handle list of ldap email directories
        private List<LdapEmailDirectory> ldapEmailDirList;

        public LdapConfigurationManager()
        {
        }

        /// <summary>
        /// Yields null while no list is set, for example on an instance not built by Create; the
        /// mail list property below calls AsReadOnly directly and so throws in that case.
        /// </summary>
        public System.Collections.ObjectModel.ReadOnlyCollection<LdapDirectory> LdapDirList => ldapDirList?.AsReadOnly();

        public RemoveChars RemoveCharList => this.removeCharList;

        public RemoveStrings RemoveStringList => this.removeStringList;

        public CommonSettings LdapComSettingsList => this.ldapComSettingsList;

        public System.Collections.ObjectModel.ReadOnlyCollection<LdapEmailDirectory> LdapEmailDirList => this.ldapEmailDirList.AsReadOnly();

        public ReplaceCharWith FindAndReplace { get; set; }

        /// <summary>
        /// Ignores the current instance and returns a new one. Exceptions that the handlers rethrow
        /// are not caught here, so one failing part fails the whole section.
        /// </summary>
        public object Create(object parent, object configContext, System.Xml.XmlNode section)
        {
            LdapConfigurationManager myConfigObject = new LdapConfigurationManager();

            // LdapDirectory
            LdapDirectory ldapDirectory = new LdapDirectory();
            myConfigObject.ldapDirList = (List<LdapDirectory>)ldapDirectory.Create(parent, configContext, section);

            // Remove Char
            RemoveChars rc = new RemoveChars();
            myConfigObject.removeCharList = (RemoveChars)rc.Create(parent, configContext, section);

            // Remove Strings
            RemoveStrings rs = new RemoveStrings();
            myConfigObject.removeStringList = (RemoveStrings)rs.Create(parent, configContext, section);

            // Replace Character with
            ReplaceCharWith ss = new ReplaceCharWith();
            myConfigObject.FindAndReplace = (ReplaceCharWith)ss.Create(parent, configContext, section);

            // Common settings
            CommonSettings ldapServersSection = new CommonSettings();
            myConfigObject.ldapComSettingsList = (CommonSettings)ldapServersSection.Create(parent, configContext, section);

            // LdapEmailDirectory
            LdapEmailDirectory ldapEmailDir = new LdapEmailDirectory();
            myConfigObject.ldapEmailDirList = (List<LdapEmailDirectory>)ldapEmailDir.Create(parent, configContext, section);

            return myConfigObject;
        }

        public static LdapConfigurationManager FromConfigurationSection(ConfigurationSection section)
        {
            XmlDocument xml = new XmlDocument();
            // GetRawXml supplies the section's markup when the configuration system holds it. When
            // it returns null, the element named like the section is taken from the document
            // element of the config file beside the entry assembly; if that file or element is
            // missing, this expression throws.
            xml.LoadXml(section.SectionInformation.GetRawXml() ?? LdapGlobal.ReturnXmlDocument().DocumentElement[section.SectionInformation.SectionName].OuterXml);
            LdapConfigurationManager ldapManager = new LdapConfigurationManager();
            return (LdapConfigurationManager)ldapManager.Create(null, null, xml.DocumentElement);
        }
    }
}
