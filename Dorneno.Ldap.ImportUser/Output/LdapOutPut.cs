using Dorneno.Ldap.LdapConfiguration;
using Dorneno.Ldap.ObjectSearcher;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Net.Mail;
using System.Text;
using System.Xml;
using System.Xml.Xsl;

namespace Dorneno.Ldap.ImportUser.Output
{
    /// <summary>
    /// This class is used to generate the csv files which can be viewed after completing the process
    /// </summary>
    public class LdapOutPut
    {
        /// <summary>
        /// This method transforms the input xml with the xsl file and writes the result to the output path.
        /// </summary>
        /// <param name="xmlInPutPath">input user xml file path.</param>
        /// <param name="xslPath">xsl file path</param>
        /// <param name="outPutPath">csv out put path.</param>
        public static void GenerateTableXML(string xmlInPutPath, string xslPath, string outPutPath)
        {
            try
            {
                // Load the XML.
                XmlDocument xdoc = new XmlDocument();
                xdoc.Load(xmlInPutPath);

                // Load the stylesheet.
                XmlDocument xslt = new XmlDocument();
                xslt.Load(xslPath);

                // TransformXsl replaces the content of xdoc with the transformation result, so the
                // text written below is the output, not the input.
                TransformXsl(xdoc, xslPath);

                //Verifying that whether the Output path exists or not, if not then create the directory first
                if (!Directory.GetParent(outPutPath).Exists)
                {
                    Directory.GetParent(outPutPath).Create();
                }
                File.WriteAllText(outPutPath, xdoc.InnerXml.ToString());
            }
            catch (Exception ex)
            {
                throw ex;
            }

        }

        public static void TransformXsl(XmlDocument xd, string xslFile)
        {
            // Apply xsl transformation to xml
            XslCompiledTransform xsl = new XslCompiledTransform();
            xsl.Load(xslFile);

            // The result is written to memory and then loaded back into the same document, which
            // overwrites its previous content.
            MemoryStream memoryStream = new MemoryStream();
            XmlWriter writer = XmlWriter.Create(memoryStream);

            xsl.Transform(xd, writer);
            // Flushing moves the writer's buffered output into the stream before the stream is
            // read.
            writer.Flush();
            memoryStream.Flush();

            // Go to the first position and load the xml from memory stream
            memoryStream.Seek(0, SeekOrigin.Begin);
            xd.Load(memoryStream);
        }

        /// <summary>
        /// This method creates the csv file for the users exported from the specified search base which have email ids.
        /// </summary>
        /// <param name="fileName">File name to be used while creating the file.</param>
        /// <param name="ldapObjectList">list of users to be exproted.</param>
        /// <param name="ldapDir">mapping list.</param>
        /// <param name="ldapSetting">configuration settings.</param>
        public static void GenerateCSVFile(string fileName, List<LdapObject> ldapObjectList, LdapDirectory ldapDir, LdapAppSettings ldapSetting)
        {
            try
            {
                StringBuilder outputAccountInfo = new StringBuilder();
                string separator = "\t";

                // The separator defaults to a tab. A configured two-character "\t" is turned into
                // a real tab character.
                if (!string.IsNullOrEmpty(ldapSetting.Separator))
                {
                    separator = ldapSetting.Separator;
                    if (string.Compare(separator, "\\t") == 0)
                    {
                        separator = "\t";
                    }
                }

                // Without a LOGINNAME mapping nothing is appended, but an empty file is still
                // written.
                if (ldapDir.FieldMappingList.TargetMappings["LOGINNAME"] != null)
                {
                    string loginNameAttribName = ldapDir.FieldMappingList.TargetMappings.Get("LOGINNAME").ToString();
                    string emailAttribName = string.Empty;
                    // EMAIL is preferred, and EMAIL1 is used only when EMAIL has no mapping.
                    if (ldapDir.FieldMappingList.TargetMappings["EMAIL"] != null)
                    {
                        emailAttribName = ldapDir.FieldMappingList.TargetMappings.Get("EMAIL").ToString();
                    }
                    else if (ldapDir.FieldMappingList.TargetMappings["EMAIL1"] != null)
                    {
                        emailAttribName = ldapDir.FieldMappingList.TargetMappings.Get("EMAIL1").ToString();
                    }
                    if (!string.IsNullOrEmpty(emailAttribName))
                    {
                        //Headers in csv.
                        outputAccountInfo.AppendLine("DisplayName" + separator + "EmailAddress");

                        foreach (LdapObject ldapObject in ldapObjectList)
                        {
                            // Only objects of type "User" that have both mapped attributes, looked
                            // up under the mapped names, get a line.
                            if (ldapObject.ObjectType == "User"
                                && ldapObject.ObjProperties.ContainsKey(loginNameAttribName)
                                && !string.IsNullOrEmpty(loginNameAttribName)
                                && ldapObject.ObjProperties.ContainsKey(emailAttribName)
                                && !string.IsNullOrEmpty(emailAttribName))
                            {
                                // The line ending is appended to the e-mail value, so every row
                                // ends with CRLF.
                                outputAccountInfo.AppendFormat("{0}" + separator + "{1}", ldapObject.ObjProperties[loginNameAttribName].ToString(), ldapObject.ObjProperties[emailAttribName].ToString() + "\r\n");
                            }
                        }
                    }
                    else
                    {
                        // A missing e-mail mapping is reported inside the file instead of raising
                        // an error.
                        outputAccountInfo.AppendLine("Mapping for 'LOGINNAME' and 'EMAIL/EMAIL1' not found.");
                    }
                }
                //Verifying that whether the Output path exists or not, if not then create the directory first
                if (!Directory.GetParent(fileName).Exists)
                {
                    Directory.GetParent(fileName).Create();
                }
                // ".csv" is appended here. The parent directory checked above is the same one,
                // because only the file name changes.
                File.WriteAllText(fileName + ".csv", outputAccountInfo.ToString());
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// This method is used to send the list of disabled users by mail to the admin.
        /// </summary>
        /// <param name="disabledUser">dictionary of disabled user along with their email ids.</param>
        /// <param name="fromEmailId">from email address.</param>
        /// <param name="toEmailId">to email id.</param>
        /// <param name="serverName">server name to connect for smtp.</param>
        public static void MailProfileToAdmin(NameValueCollection disabledUser, string fromEmailId, string toEmailId, string serverName)
        {
            try
            {
                // If the sender, the receiver or the server is empty, no mail is sent and no error
                // is raised.
                if (!string.IsNullOrEmpty(fromEmailId) && !string.IsNullOrEmpty(toEmailId) && !string.IsNullOrEmpty(serverName))
                {
                    MailAddress from = new MailAddress(fromEmailId);
                    MailAddress to = new MailAddress(toEmailId);
                    MailMessage message = new MailMessage(from, to);

                    // The date uses the current culture's default format.
                    message.Subject = "List of Disabled User - " + System.DateTime.Now.ToString();
                    string headerHtml = @"<table border='1' cellpadding='0' cellspacing='0' width='100%'>
                          <tr>
                            <td colspan='2'><h4><font color='red'>List of disabled user</font></h4></td>
                          </tr>
                          <tr>
                            <td align='left' style='width=50%'><font color='green'><b>User Name</b></font></td>
                            <td align='left'style='width=50%'><font color='green'><b>EmailID</b></font></td>
                          </tr>";
                    string finalHtml = string.Empty;
                    foreach (string key in disabledUser.Keys)
                    {
                        // Users with an empty e-mail value are left out of the table.
                        if (!string.IsNullOrEmpty(disabledUser[key].ToString()))
                        {
                            finalHtml = finalHtml + "<tr><td align='left' style='width=50%'>" + key + "</td><td align='left' style='width=50%'>" + disabledUser[key].ToString() + "</td></tr>";
                        }
                    }

                    headerHtml = headerHtml + finalHtml + "</table>";
                    message.Body = headerHtml;
                    message.IsBodyHtml = true;

                    //To send email use smtp client.
                    SmtpClient client = new SmtpClient(serverName);
                    client.Send(message);
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
    }
}
