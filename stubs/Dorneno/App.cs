// Stand-in for the Dorneno document system's application API (the host program is not rebuilt).
// It holds no licence data: every licence check refuses.
namespace Dorneno.DornenoApp
{
    using System;
    using System.IO;
    using System.Reflection;
    using Dorneno.DornenoApp.Db;
    using Dorneno.DornenoDoc;

    public class App
    {
        public App(string iniPath, string section)
        {
            string connectionString = string.Empty, docRoot = string.Empty, current = null;
            if (File.Exists(iniPath))
            {
                foreach (string raw in File.ReadAllLines(iniPath))
                {
                    string line = raw.Trim();
                    int eq = line.IndexOf('=');
                    if (line.StartsWith("[") && line.EndsWith("]"))
                    {
                        current = line.Substring(1, line.Length - 2);
                        section = section.Length == 0 ? current : section;
                    }
                    else if (eq > 0 && string.Equals(current, section, StringComparison.OrdinalIgnoreCase))
                    {
                        string key = line.Substring(0, eq).Trim(), value = line.Substring(eq + 1).Trim();
                        connectionString = key == "ConnectionString" ? value : connectionString;
                        docRoot = key == "DocRoot" ? value : docRoot;
                    }
                }
            }

            DataConn = new DataConn(connectionString);
            Config = new AppConfig(this, docRoot);
            User = new AppUser(this);
            Item = new AppItem(this);
        }

        public string AppId { get; set; }

        public DataConn DataConn { get; }

        public AppConfig Config { get; }

        public AppUser User { get; }

        public AppItem Item { get; }

        public static string GetDornenoAdminIniPath()
        {
            return Path.Combine(Path.GetDirectoryName(Assembly.GetEntryAssembly().Location), "DornenoAdmin.ini");
        }

        /// <summary>-name=value or /name=value gives value, a bare -name gives name, else "".</summary>
        public static string ExtractParam(string[] args, string name)
        {
            foreach (string arg in args)
            {
                if (arg.Length > 1 && (arg[0] == '-' || arg[0] == '/'))
                {
                    string[] parts = arg.Substring(1).Split(new[] { '=' }, 2);
                    if (string.Equals(parts[0], name, StringComparison.OrdinalIgnoreCase))
                    {
                        return parts.Length > 1 ? parts[1] : name;
                    }
                }
            }

            return string.Empty;
        }
    }

    public class AppConfig
    {
        private readonly App app;

        public AppConfig(App app, string docRoot)
        {
            this.app = app;
            DocRoot = docRoot;
        }

        public License License { get; } = new License();

        public string DocRoot { get; }

        public void SetGlobalVar(string name, string value)
        {
            app.DataConn.SqlExec("DELETE FROM GLOBALVAR WHERE NAME=" + app.DataConn.SqlEncode(name));
            app.DataConn.SqlExec("INSERT INTO GLOBALVAR (NAME, VALUE) VALUES (" + app.DataConn.SqlEncode(name) + "," + app.DataConn.SqlEncode(value) + ")");
        }
    }

    /// <summary>The stand-in holds no licence data, so it always refuses.</summary>
    public class License
    {
        public string Modules => string.Empty;

        public int Users => 0;

        public int ViewClients => 0;

        public int DornenoDirectUsers => 0;

        public int DSPUsers => 0;

        public bool CheckLicense()
        {
            return false;
        }
    }

    public class AppUser
    {
        private readonly App app;

        public AppUser(App app)
        {
            this.app = app;
        }

        public bool UserTypeWithinLicense(int userType, out string message, bool showMessage)
        {
            message = "user type " + userType + " is not licensed (no licence data)";
            return false;
        }

        public bool UsersBelowMaximumLicensed(out string message)
        {
            message = "no licence data";
            return false;
        }

        public int GetUserCount(DornenoUser.DornenoUserType type)
        {
            string count = app.DataConn.SqlFirstString(
                "SELECT COUNT(*) FROM ITEM WHERE IT_PARENT_KEY='USERMENU' AND ITEMTYPE_KEY='USRINFO' AND ITEM_DELETED IS NULL" +
                " AND BOL2=1 AND (NUM5 & " + (int)type + ") <> 0", Index.PK_ITEM);
            return Convert.ToInt32(count);
        }
    }

    public class AppItem
    {
        private readonly App app;

        public AppItem(App app)
        {
            this.app = app;
        }

        public bool ItemExistsOrDeleted(string key)
        {
            return app.DataConn.SqlFirstString("SELECT ITEM_KEY FROM ITEM WHERE ITEM_KEY=" + app.DataConn.SqlEncode(key), Index.PK_ITEM).Length > 0;
        }
    }
}
