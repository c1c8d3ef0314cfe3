using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Configuration;
using System.Diagnostics;
using System.Xml;

namespace Dorneno.Ldap.LdapConfiguration
{
    #region Configuration Classes 
    #region LdapAppSettings Class
    /// <summary>
    /// Uses to handle values which are provided in Ldap.config file by a custom model using IConfigSection methods.
    /// </summary>
    public class LdapAppSettings : IConfigurationSectionHandler
    {

        #region Private Members
        /// <summary>
        /// Holds the value of LdapSearch specified into config file.
        /// </summary>
        private bool ldapSearch;

        /// <summary>
        /// Holds the value of XsltSearch specified into config file.
        /// </summary>
        private bool xsltSearch;

        /// <summary>
        /// Holds the value of ImportToDorneno specified into config file.
        /// </summary>
        private bool importToDorneno;

        /// <summary>
        /// Holds the value of TextFileOutPut specified into config file.
        /// </summary>
        private bool textFileOutPut;

        /// <summary>
        /// Holds the value of TextFileLocation specified into config file.
        /// </summary>
        private string textFileLocation;

        /// <summary>
        /// Holds the value of Separator specified into config file.
        /// </summary>
        private string separator;

        /// <summary>
        /// Holds the value of TableOutPut specified into config file.
        /// </summary>
        private bool tableOutPut;

        /// <summary>
        /// Holds the value of TableInPutFile specified into config file.
        /// </summary>
        private string tableInPutFile;
        /// <summary>
        /// Holds the value of TableOutPutFile specified into config file.
        /// </summary>
        private string tableOutPutFile;

        /// <summary>
        /// Holds the value of TablePlugins specified into config file.
        /// </summary>
        private string tablePlugins;

        /// <summary>
        /// Holds the value of xslOutputPath specified into config file.
        /// </summary>
        private string xslOutputPath;
        #endregion

        #region Public Properties

        public bool LdapSearch
        {
            get { return ldapSearch; }
        }

        public bool XsltSearch
        {
            get { return xsltSearch; }
        }

        public bool ImportToDorneno
        {
            get { return importToDorneno; }
        }

        public string DornenoPlugins
        {
            get { return dornenoPlugins; }
        }

        public bool TextFileOutPut
        {
            get { return textFileOutPut; }

        }

        public string TextFileLocation
        {
            get { return textFileLocation; }
        }

        public string Separator
        {
            get { return separator; }
        }

        public bool TableOutPut
        {
            get { return tableOutPut; }
        }

        public string TableInPutFile
        {
            get { return tableInPutFile; }
        }

        public string TableOutPutFile
        {
            get { return tableOutPutFile; }
        }

        public string TablePlugins
        {
            get { return tablePlugins; }
        }

        public string XslOutputPath
        {
            get { return xslOutputPath; }
        }
        #endregion

        /// <summary>
        /// Used to retrieve the user define values into Ldap.config file. This methods should use from the custom conifg
        /// section defined into system.configuration section.
        /// </summary>
        /// <param name="parent"></param>
        /// <param name="configContext"></param>
        /// <param name="section">The actual XmlNode which is defines into LdapConfigSection into Ldap.config file </param>
        /// <returns></returns>        
        public object Create(object parent, object configContext, XmlNode section)
        {
            // Builds a new instance from the section node and does not change this one. A flag is
            // true only when its trimmed value is exactly "1". Any other text, including "true",
            // gives false, and a missing key keeps the default false.
            LdapAppSettings appSettings = new LdapAppSettings();
            try
            {
                Hashtable hashtable = new Hashtable();
                // Each node is read into the table with LdapGlobal.Create. A missing node is
                // passed in as null from SelectSingleNode.
                hashtable = LdapGlobal.Create(section.SelectSingleNode("inputType"), hashtable);

                if (hashtable["ldapSearch"] != null)
                {
                    appSettings.ldapSearch = string.Compare(hashtable["ldapSearch"].ToString().Trim(), "1") != 0 ? false : true;
                }

                // The table is cleared before each node, so keys read from the previous node are
                // not picked up again under the next one.
                hashtable.Clear();
                // Both xsltSearch and xslTempPath come from the inputType/xslExtension node, not
                // from inputType itself.
                hashtable = LdapGlobal.Create(section.SelectSingleNode("inputType/xslExtension"), hashtable);


                if (hashtable["xsltSearch"] != null)
                {
                    appSettings.xsltSearch = string.Compare(hashtable["xsltSearch"].ToString().Trim(), "1") != 0 ? false : true;
                }


                if (hashtable["xslTempPath"] != null)
                {
                    // A missing xslTempPath leaves XslOutputPath null, while the csv and xml paths
                    // below fall back to an empty string.
                    appSettings.xslOutputPath = hashtable["xslTempPath"].ToString().Trim();
                }

                hashtable.Clear();
                hashtable = LdapGlobal.Create(section.SelectSingleNode("outputType/dorneno"), hashtable);


                if (hashtable["importToDorneno"] != null)
                {
                    appSettings.importToDorneno = string.Compare(hashtable["importToDorneno"].ToString().Trim(), "1") != 0 ? false : true;
                }


                hashtable.Clear();
                hashtable = LdapGlobal.Create(section.SelectSingleNode("outputType/csvOutput"), hashtable);

                if (hashtable["csvFileOutput"] != null)
                {
                    appSettings.textFileOutPut = string.Compare(hashtable["csvFileOutput"].ToString().Trim(), "1") != 0 ? false : true;
                }

                // A missing location or separator gives an empty string.
                appSettings.textFileLocation = hashtable["csvFileLocation"] != null ? hashtable["csvFileLocation"].ToString().Trim() : string.Empty;
                // The key is spelled "seprator", matching the config file.
                appSettings.separator = hashtable["seprator"] != null ? hashtable["seprator"].ToString().Trim() : string.Empty;

                hashtable.Clear();
                hashtable = LdapGlobal.Create(section.SelectSingleNode("outputType/xmlOutput"), hashtable);

                if (hashtable["xmlFileOutput"] != null)
                {
                    appSettings.tableOutPut = string.Compare(hashtable["xmlFileOutput"].ToString(), "1") != 0 ? false : true;
                }

                // The three table settings all come from the outputType/xmlOutput node.
                appSettings.tableInPutFile = hashtable["inputFileLocation"] != null ? hashtable["inputFileLocation"].ToString().Trim() : string.Empty;
                appSettings.tableOutPutFile = hashtable["outputFileLocation"] != null ? hashtable["outputFileLocation"].ToString().Trim() : string.Empty;
                appSettings.tablePlugins = hashtable["xslPlugins"] != null ? hashtable["xslPlugins"].ToString().Trim() : string.Empty;
            }
            catch (Exception ex)
            {
                throw ex;
            }
            return appSettings;
        }

        public static LdapAppSettings FromConfigurationSection(ConfigurationSection section)
        {
            var doc = new XmlDocument();
            // Uses the section's raw XML. When GetRawXml yields null, it uses the element with the
            // section's name under the document from LdapGlobal.ReturnXmlDocument.
            doc.LoadXml(section.SectionInformation.GetRawXml() ?? LdapGlobal.ReturnXmlDocument().DocumentElement[section.SectionInformation.SectionName].OuterXml);
            // Pass in the LdapConfigSection XmlNode
            var ldapSection = new LdapAppSettings();
            // Create does not read parent or configContext, so nulls are enough here.
            return (LdapAppSettings)ldapSection.Create(null, null, doc.DocumentElement);

        }

        /// <summary>
        /// Holds the value for comma separated list of directly importable dorneno plugins.
        /// </summary>
        private string dornenoPlugins = string.Empty;


    }
    #endregion

    #region ReplaceCharWith Class
    /// <summary>
    /// Collects find and replace pairs from every SearchAndReplace child of the section.
    /// </summary>
    public class ReplaceCharWith : IConfigurationSectionHandler
    {
        /// <summary>
        /// Collection of Find And Replace values.
        /// </summary>
        public NameValueCollection FindAndReplace
        {
            get;
            set;
        }

        /// <summary>
        /// Fills FindAndReplace on this instance and returns the instance itself. Each call
        /// replaces the previous collection.
        /// </summary>
        public object Create(object parent, object configContext, XmlNode section)
        {
            NameValueCollection charCollection = new NameValueCollection();
            charCollection = LdapGlobal.Create(section, charCollection);
            try
            {
                Hashtable table = new Hashtable();
                FindAndReplace = new NameValueCollection();

                foreach (XmlNode node in section.SelectNodes("SearchAndReplace"))
                {
                    table = LdapGlobal.Create(node, table);
                    foreach (DictionaryEntry item in table)
                    {
                        // Entries with an empty value are dropped, so a key with no replacement is
                        // never added.
                        if (!string.IsNullOrEmpty(item.Value.ToString()))
                        {
                            // NameValueCollection keeps repeated keys. Adding ("a","x") and then
                            // ("a","y") makes ["a"] return "x,y".
                            FindAndReplace.Add(item.Key.ToString(), item.Value.ToString());
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
            return this;
        }
    }
    #endregion

    #region UserProfile class
    /// <summary>
    /// The section handler returns an IList of UserProfile, one per UserProfiles/UserProfile node,
    /// rather than a single UserProfile.
    /// </summary>
    public class UserProfile : IConfigurationSectionHandler
    {

        #region Private Members

        /// <summary>
        /// Holds the value for the dorneno groups which should be include for the respective user profile.
        /// </summary>
        private ArrayList includes;

        /// <summary>
        /// Holds the value for the dorneno groups which additionaly should excudes.
        /// </summary>
        private ArrayList excludes;

        /// <summary>
        /// Holds the value for the profile name.
        /// </summary>
        private string profileName;

        /// <summary>
        /// Holds the value of Language  specified for respective user profile. 
        /// </summary>
        private string language;

        /// <summary>
        /// Holds the value of ViewClient specified for respective user profile. 
        /// </summary>
        private int viewclient;

        /// <summary>
        /// Holds the value of Administrator specified for respective user profile. 
        /// </summary>
        private int administrator;

        /// <summary>
        /// Holds the value of DornenoDirect specified for respective user profile. 
        /// </summary>
        private int dornenoDirect;

        /// <summary>
        /// Holds the value of DspUser specified for respective user profile. 
        /// </summary>
        private int dspUser;

        /// <summary>
        /// Holds the value of AddProfile specified for respective user profile. 
        /// </summary>
        private int addprofile;

        /// <summary>
        /// Holds the value of DonotChangeProfile  specified for respective user profile. 
        /// </summary>
        private bool donotChangeProfile;

        /// <summary>
        /// Holds the value of TemplateUser specified for respective user profile. 
        /// </summary>
        private string templateuser;

        /// <summary>
        /// Holds the value of ProfileEmailNotification specified for respective user profile. 
        /// </summary>
        private int profileEmailNotification;

        /// <summary>
        /// Holds the value of ProfileEmailNotificationDuration specified for respective user profile. 
        /// </summary>
        private int profileEmailNotificationDuration;

        /// <summary>
        /// Holds the value of EmailRegistration specified for respective user profile. 
        /// </summary>
        private int emailRegistration;

        /// <summary>
        /// Holds the value of SentEmailRegistration specified for respective user profile. 
        /// </summary>
        private int sentEmailRegistration;

        /// <summary>
        /// Holds the value of OverwriteUserRights specified for respective user profile. 
        /// </summary>
        private int overwriteUserRights;

        /// <summary>
        /// Holds the value of AddAsDisabled specified for respective user profile. 
        /// </summary>
        private bool addAsDisabled;
        #endregion

        #region Public Properties

        /// <summary>
        /// Gets the included groups for the user profile.
        /// </summary>
        public ArrayList Includes
        {
            get { return includes; }
        }

        /// <summary>
        /// Gets the excluded groups for the user profile.
        /// </summary>
        public ArrayList Excludes
        {
            get { return excludes; }
        }

        /// <summary>
        /// Gets the ProfileName for the user profile.
        /// </summary>
        public string ProfileName
        {
            get { return profileName; }
        }

        /// <summary>
        /// Gets the Language for the user profile.
        /// </summary>
        public string Language
        {
            get { return language; }
        }

        /// <summary>
        /// Gets the ViewClient for the user profile.
        /// </summary>
        public int ViewClient
        {
            get { return viewclient; }
        }

        /// <summary>
        /// Gets the Administrator for the user profile.
        /// </summary>
        public int Administrator
        {
            get { return administrator; }
        }

        /// <summary>
        /// Gets the DornenoDirect for the user profile.
        /// </summary>
        public int DornenoDirect
        {
            get { return dornenoDirect; }
        }

        /// <summary>
        /// Gets the DspUser for the user profile.
        /// </summary>
        public int DspUser
        {
            get { return dspUser; }
        }

        /// <summary>
        /// Gets the AddProfile for the user profile.
        /// </summary>
        public int AddProfile
        {
            get { return addprofile; }
        }

        /// <summary>
        /// Gets the DonotChangeProfile for the user profile.
        /// </summary>
        public bool DonotChangeProfile
        {
            get { return donotChangeProfile; }
        }

        /// <summary>
        /// Gets the TemplateUser for the user profile.
        /// </summary>
        public string TemplateUser
        {
            get { return templateuser; }
        }

        /// <summary>
        /// Gets the ProfileEmailNotification for the user profile.
        /// </summary>
        public int ProfileEmailNotification
        {
            get { return profileEmailNotification; }
        }

        /// <summary>
        /// Gets the ProfileEmailNotificationDuration for the user profile.
        /// </summary>
        public int ProfileEmailNotificationDuration
        {
            get { return profileEmailNotificationDuration; }
        }

        /// <summary>
        /// Gets the EmailRegistration for the user profile.
        /// </summary>
        public int EmailRegistration
        {
            get { return emailRegistration; }
        }

        /// <summary>
        /// Gets the SentEmailRegistration for the user profile.
        /// </summary>
        public int SentEmailRegistration
        {
            get { return sentEmailRegistration; }
        }

        /// <summary>
        /// Gets the OverwriteUserRights for the user profile.
        /// </summary>
        public int OverwriteUserRights
        {
            get { return overwriteUserRights; }
        }

        /// <summary>
        /// Gets the AddAsDisabled for the user profile.
        /// </summary>
        public bool AddAsDisabled
        {
            get { return addAsDisabled; }
        }
        #endregion

        #region Constructor
        /// <summary>
        /// The sentinel -1 values hold for any setting a profile node leaves out.
        /// </summary>
        public UserProfile()
        {
            profileEmailNotification = -1; // If profileEmailNotification = -1, no profile update.
            // Kept when emailnotificationduration is missing, not an integer, or negative.
            profileEmailNotificationDuration = 6;
            addprofile = -1; // If addprofile = -1, not configured, do nothing.
            sentEmailRegistration = -1; // If sentEmailRegistration = -1, leave unchanged.
            emailRegistration = -1; // If emailRegistration = -1, leave unchanged.
            overwriteUserRights = -1; // If overwriteUserRights = -1, leave unchanged.
        }
        #endregion

        /// <summary>
        /// Any exception from one profile, such as a missing name or a non-numeric number, is
        /// rethrown, and no profile list is returned.
        /// </summary>
        public object Create(object parent, object configContext, XmlNode section)
        {
            IList<UserProfile> collections = new List<UserProfile>();
            try
            {
                UserProfile profile;
                Hashtable hashtable = new Hashtable();
                foreach (XmlNode node in section.SelectNodes("UserProfiles/UserProfile"))
                {
                    profile = new UserProfile();
                    hashtable = LdapGlobal.Create(node, hashtable);
                    // The name attribute is required. Without it, ToString on null throws and the
                    // whole section fails.
                    profile.profileName = hashtable["name"].ToString().Trim();
                    // A missing value gives 0, and a non-numeric value makes Convert.ToInt32
                    // throw.
                    profile.dspUser = hashtable["dspuser"] != null ? Convert.ToInt32(hashtable["dspuser"].ToString().Trim()) : 0;
                    profile.language = hashtable["language"] != null ? hashtable["language"].ToString().Trim() : string.Empty;
                    profile.viewclient = hashtable["viewclient"] != null ? Convert.ToInt32(hashtable["viewclient"].ToString().Trim()) : 0;
                    profile.administrator = hashtable["administrator"] != null ? Convert.ToInt32(hashtable["administrator"].ToString().Trim()) : 0;
                    // The key read here is "decosdirect", even though the field is dornenoDirect.
                    profile.dornenoDirect = hashtable["decosdirect"] != null ? Convert.ToInt32(hashtable["decosdirect"].ToString().Trim()) : 0;
                    // A numeric value is parsed here first. The check further down only sets 0 or
                    // 1 again, so a value such as "2" stays 2.
                    profile.addprofile = hashtable["addprofile"] != null ? Convert.ToInt32(hashtable["addprofile"].ToString().Trim()) : -1;
                    // True only for a trimmed "1". A missing key or any other text gives false.
                    profile.donotChangeProfile = hashtable["dontchangeprofile"] != null ? (string.Compare(hashtable["dontchangeprofile"].ToString().Trim(), "1") == 0 ? true : false) : false;
                    profile.templateuser = hashtable["templateuser"] != null ? hashtable["templateuser"].ToString().Trim() : string.Empty;
                    profile.includes = LdapGlobal.Create(node.SelectSingleNode("includes"), profile.includes);
                    profile.excludes = LdapGlobal.Create(node.SelectSingleNode("excludes"), profile.excludes);

                    // Only "0" or "1" are accepted. Other text logs a warning and keeps -1, while
                    // a missing key keeps -1 with no warning.
                    if (hashtable["setemailnotification"] != null)
                    {
                        string str = hashtable["setemailnotification"].ToString().Trim();
                        if (string.Compare(str, "0") == 0)
                        {
                            profile.profileEmailNotification = 0;
                        }
                        else if (string.Compare(str, "1") == 0)
                        {
                            profile.profileEmailNotification = 1;
                        }
                        else
                        {
                            Trace.WriteLine($"Provided 'setemailnotification' value [{str}] is not valid.", "Warning");
                            profile.profileEmailNotification = -1;
                        }
                    }
                    // A value that does not parse is ignored with no warning. Zero is accepted.
                    if (hashtable["emailnotificationduration"] != null && int.TryParse(hashtable["emailnotificationduration"].ToString().Trim(), out int duration))
                    {
                        if (duration >= 0)
                        {
                            profile.profileEmailNotificationDuration = duration;
                        }
                        else
                        {
                            Trace.WriteLine($"Provided 'emailnotificationduration' value [{duration}] is not valid.", "Warning");
                        }
                    }
                    if (hashtable["addasdisabled"] != null)
                    {
                        // True only for a trimmed "1". A missing key keeps false.
                        profile.addAsDisabled = hashtable["addasdisabled"].ToString().Trim() == "1";
                    }
                    // A value other than "0" or "1" keeps -1 with no warning.
                    if (hashtable["emailregistration"] != null)
                    {
                        string str = hashtable["emailregistration"].ToString().Trim();
                        if (string.Compare(str, "0") == 0)
                        {
                            profile.emailRegistration = 0;
                        }
                        else if (string.Compare(str, "1") == 0)
                        {
                            profile.emailRegistration = 1;
                        }
                        // sentemailregistration is read only when emailregistration is present.
                        // Otherwise it stays -1 whatever its value.
                        if (hashtable["sentemailregistration"] != null)
                        {
                            str = hashtable["sentemailregistration"].ToString().Trim();
                            if (string.Compare(str, "0") == 0)
                            {
                                profile.sentEmailRegistration = 0;
                            }
                            else if (string.Compare(str, "1") == 0)
                            {
                                profile.sentEmailRegistration = 1;
                            }
                            else
                            {
                                Trace.WriteLine($"Provided 'sentemailnotification' value [{str}] is not valid.", "Warning");
                                profile.sentEmailRegistration = -1;
                            }
                        }
                    }
                    else
                    {
                        // Runs when emailregistration is absent, so every profile without it
                        // writes this warning.
                        Trace.WriteLine($"Provided 'emailregistration' value [{emailRegistration}] is not valid.", "Warning");
                        profile.emailRegistration = -1;
                    }
                    // "0" or "1" sets the flag. Other text logs a warning and gives -1, meaning
                    // leave unchanged.
                    if (hashtable["overwriteuserrights"] != null)
                    {
                        string str = hashtable["overwriteuserrights"].ToString().Trim();
                        if (string.Compare(str, "0") == 0)
                        {
                            profile.overwriteUserRights = 0;
                        }
                        else if (string.Compare(str, "1") == 0)
                        {
                            profile.overwriteUserRights = 1;
                        }
                        else
                        {
                            Trace.WriteLine($"Provided 'overwriteuserrights' value [{str}] is not valid.", "Warning");
                            profile.overwriteUserRights = -1;
                        }
                    }
                    if (hashtable["addprofile"] != null)
                    {
                        string str = hashtable["addprofile"].ToString().Trim();
                        if (string.Compare(str, "0") == 0)
                        {
                            profile.addprofile = 0;
                        }
                        else if (string.Compare(str, "1") == 0)
                        {
                            profile.addprofile = 1;
                        }
                    }
                    // Profiles keep the order of their nodes in the section.
                    collections.Add(profile);
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
            // Empty when the section has no UserProfiles/UserProfile nodes.
            return collections;
        }
    }
    #endregion

    #endregion
}
