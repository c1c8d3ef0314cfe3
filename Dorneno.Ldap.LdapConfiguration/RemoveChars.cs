/*
 * Collects the characters to remove from the children of every RemoveChars element in the section
 * into one name/value collection, keyed by child element name.
 */
namespace Dorneno.Ldap.LdapConfiguration
{
    using System;
    using System.Collections;
    using System.Collections.Specialized;
    using System.Configuration;
    using System.Xml;

    public class RemoveChars : IConfigurationSectionHandler
    {
        private NameValueCollection removeChar;

        public NameValueCollection RemoveChar => this.removeChar;

        public object Create(object parent, object configContext, XmlNode section)
        {
            RemoveChars myRemoveCharObject = new RemoveChars();
            try
            {
                Hashtable removeCharHashTable = new Hashtable();
                myRemoveCharObject.removeChar = new NameValueCollection();

                // Several RemoveChars elements are merged into one collection;
                // NameValueCollection.Add appends, so a name used in two of them holds both
                // values, which the indexer returns comma-joined.
                foreach (XmlNode rtc in section.SelectNodes("RemoveChars"))
                {
                    removeCharHashTable = LdapGlobal.Create(rtc, removeCharHashTable);

                    foreach (DictionaryEntry char_string in removeCharHashTable)
                    {
                        // Within one RemoveChars element a repeated child keeps only its first
                        // value, and children with empty text are skipped.
                        if (!string.IsNullOrEmpty(char_string.Value.ToString()))
                        {
                            myRemoveCharObject.removeChar.Add(char_string.Key.ToString(), char_string.Value.ToString());
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }

            return myRemoveCharObject;
        }
    }
}
