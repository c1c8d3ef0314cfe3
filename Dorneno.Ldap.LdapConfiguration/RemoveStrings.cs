/*
 * Collects strings to remove, grouped by the name of each child element of RemoveStrings; the
 * texts of that child's own child elements become the values stored under its name.
 */
namespace Dorneno.Ldap.LdapConfiguration
{
    using System;
    using System.Collections;
    using System.Collections.Specialized;
    using System.Configuration;
    using System.Xml;

    public class RemoveStrings : IConfigurationSectionHandler
    {
        private NameValueCollection patterns;

        public NameValueCollection Patterns => this.patterns;

        public object Create(object parent, object configContext, XmlNode section)
        {
            RemoveStrings myRemoveStringsObject = new RemoveStrings();
            try
            {
                myRemoveStringsObject.patterns = new NameValueCollection();
                // Example: <RemoveStrings><G><v>ab</v><v>cd</v></G></RemoveStrings> gives
                // GetValues("G") of "ab" and "cd"; a group element holding only text has no child
                // elements and adds nothing.
                XmlNodeList childNodelist = section.SelectNodes("RemoveStrings/child::*");
                foreach (XmlNode childremoveString in childNodelist)
                {
                    ArrayList myNodeList = new ArrayList();
                    myNodeList = LdapGlobal.Create(childremoveString, myNodeList);
                    foreach (object char_string in myNodeList)
                    {
                        // Empty texts are skipped, repeated values are kept, and groups with the
                        // same name are merged under that name.
                        if (!string.IsNullOrEmpty(char_string.ToString()))
                        {
                            myRemoveStringsObject.patterns.Add(childremoveString.Name, char_string.ToString());
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }

            return myRemoveStringsObject;
        }
    }
}
