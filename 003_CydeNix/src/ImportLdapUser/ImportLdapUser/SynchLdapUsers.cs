using DornenoDoc;
using Dorneno.Ldap.LdapConfiguration;
using Dorneno.Ldap.ObjectSearcher;
using Dorneno.ErrorHandling;
using Dorneno.Ldap.ImportUser.Output;

using System.DirectoryServices;

namespace Dorneno.Ldap.ImportUser
{
    /// <summary>
    /// Status of the license available for a user
    /// </summary>
    public enum DornenoUserLicenseStatus
    {
        NotVerified,
        Available,
        NotAvailable
    }

}
