// Stand-in for the Dorneno document system's document API: user types, user profiles, helpers and file access.
namespace Dorneno.DornenoDoc
{
    using System;
    using System.IO;
    using Dorneno.DornenoApp;
    using Dorneno.DornenoApp.Db;

    public class DornenoUser
    {
        [Flags]
        public enum DornenoUserType
        {
            DceShell = 1,
            Full = 1,
            ViewClientWithDMSU = 2,
            View_Client = 2,
            DornenoDirect = 4,
            DSPUser = 8,
            DSP = 8
        }
    }

    /// <summary>A user profile: an item under USERPROFILES, its name in TEXT1, language in TEXT2, linked users' count in NUM1.</summary>
    public class DornenoUserProfile
    {
        private readonly string key;
        private readonly App app;
        private int linkedUsers;

        public DornenoUserProfile(string key, App app)
        {
            this.key = key;
            this.app = app;
        }

        public static bool FindByName(App app, string name, out string key)
        {
            key = app.DataConn.SqlFirstString(
                "SELECT ITEM_KEY FROM ITEM WHERE IT_PARENT_KEY='USERPROFILES' AND ITEMTYPE_KEY='USERPROFILE' AND ITEM_DELETED IS NULL AND TEXT1=" +
                app.DataConn.SqlEncode(name), Index.PK_ITEM);
            return key.Length > 0;
        }

        public static void Create(App app, string name, string language, out string key)
        {
            var profile = new Dorneno.DornenoItem.DornenoItem { Application = app };
            profile.NewItem("USERPROFILES", "USERPROFILE");
            profile.ItemDataRow["TEXT1"] = name;
            profile.ItemDataRow["TEXT2"] = language;
            profile.Commit();
            key = profile.ItemKey;
        }

        public void GetUsersLinkedToProfile()
        {
            linkedUsers = Convert.ToInt32(app.DataConn.SqlFirstString(
                "SELECT COUNT(*) FROM ITEM WHERE IT_PARENT_KEY='USERMENU' AND ITEMTYPE_KEY='USRINFO' AND ITEM_DELETED IS NULL" +
                " AND '|' || TEXT8 || '|' LIKE " + app.DataConn.SqlEncode("%|" + key + "|%"), Index.PK_ITEM));
        }

        public void UpdateUsersDetails()
        {
            app.DataConn.SqlExec("UPDATE ITEM SET NUM1=" + linkedUsers + " WHERE ITEM_KEY=" + app.DataConn.SqlEncode(key), Index.PK_ITEM);
        }
    }

    public static class DornenoGlobal
    {
        /// <summary>Converts a text to the type of the ITEM column, by the column's prefix.</summary>
        public static object Parse(string column, string value)
        {
            if (column.StartsWith("NUM"))
            {
                return ConvertNullToInt32(value);
            }

            if (column.StartsWith("BOL"))
            {
                return value == "1" || string.Equals(value, "true", StringComparison.OrdinalIgnoreCase) ? 1 : 0;
            }

            return value;
        }

        public static string ConvertNullAndTrim(object value)
        {
            return value == null || value == DBNull.Value ? string.Empty : value.ToString().Trim();
        }

        public static int ConvertNullToInt32(object value)
        {
            return value == null || value == DBNull.Value || value.ToString().Trim().Length == 0 ? 0 : Convert.ToInt32(value);
        }

        public static string AssemblePath(string path, string name)
        {
            return Path.Combine(path, name);
        }

        /// <summary>The system's cipher is not rebuilt: the configured password is taken as written.</summary>
        public static string DornenoDecrypt2(string value)
        {
            return value;
        }
    }

    public static class DornenoFSO
    {
        public static bool IsRemote(string path)
        {
            return path.StartsWith(@"\\") || path.StartsWith("//") || path.Contains("://");
        }

        public static bool DirectoryExists(string path)
        {
            return Directory.Exists(path);
        }

        public static void CreateDirectory(string path)
        {
            Directory.CreateDirectory(path);
        }

        public static void MoveFile(string source, string destination)
        {
            File.Delete(destination);
            File.Move(source, destination);
        }

        public static void DeleteFile(string pattern)
        {
            foreach (string file in Directory.GetFiles(Path.GetDirectoryName(pattern), Path.GetFileName(pattern)))
            {
                File.Delete(file);
            }
        }
    }
}
