using Dorneno.DornenoDoc;
using Dorneno.Ldap.LdapConfiguration;
using Dorneno.Ldap.ObjectSearcher;
using Dorneno.ErrorHandling;
using Dorneno.Ldap.ImportUser.Output;

using System.DirectoryServices;

namespace Dorneno.Ldap.ImportUser
{
    /// <summary>
    /// The program: imports the LDAP users into Dorneno.
    /// </summary>
    public class SynchLdapUsers
    {
        public static void Main(string[] args)
        {
            // The command-line arguments are passed unchanged to the import.
            new DornenoLdapImport(args).StartProcess();
        }
    }

    /// <summary>
    /// Status of the license available for a user
    /// </summary>
    public enum DornenoUserLicenseStatus
    {
        /// <summary>
        /// As the first member, NotVerified is the default value of the enum, so an unset status
        /// reads as not verified.
        /// </summary>
        NotVerified,
        Available,
        NotAvailable
    }

    /// <summary>
    /// License status of a user with the categories that were exceeded
    /// </summary>
    public class DornenoUserLicenseInfo
    {
        public DornenoUserLicenseInfo(DornenoUserLicenseStatus status, string categoriesExceeded)
        {
            Status = status;
            CategoriesExceeded = categoriesExceeded;
        }

        public DornenoUserLicenseStatus Status { get; }

        public string CategoriesExceeded { get; }
    }
}
