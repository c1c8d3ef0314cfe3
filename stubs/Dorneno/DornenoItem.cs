// Stand-in for the Dorneno document system's items: each item is a row of the ITEM table.
namespace Dorneno.DornenoItem
{
    using System;
    using System.Data;
    using System.Globalization;
    using Dorneno.DornenoApp;
    using Dorneno.DornenoApp.Db;
    using Dorneno.DornenoDoc;

    public class DornenoItem
    {
        private string itemKey = string.Empty;

        public App Application { get; set; }

        /// <summary>Gets the ITEM row of the item, or null when there is none.</summary>
        public DataRow ItemDataRow { get; private set; }

        /// <summary>Gets or sets the key; setting it loads the row.</summary>
        public string ItemKey
        {
            get
            {
                return itemKey;
            }

            set
            {
                itemKey = value;
                var data = new DataSet("ITEM");
                Application.DataConn.SqlQuery("SELECT * FROM ITEM WHERE ITEM_KEY=" + Encode(value), data, "ITEM", Index.PK_ITEM);
                ItemDataRow = data.Tables[0].Rows.Count > 0 ? data.Tables[0].Rows[0] : null;
            }
        }

        public bool Exists => ItemDataRow != null && ItemDataRow["ITEM_DELETED"] == DBNull.Value;

        public bool IsDeleted => ItemDataRow != null && !Exists;

        public static DornenoItem GetItemFromType(string itemType)
        {
            return new DornenoItem();
        }

        public static DornenoItem GetIDornenoItemFromKey(string key, App app)
        {
            return new DornenoItem { Application = app, ItemKey = key };
        }

        /// <summary>Inserts a new item row under the parent at once.</summary>
        public bool NewItem(string parentKey, string itemType)
        {
            string key = Guid.NewGuid().ToString("N").ToUpperInvariant();
            Insert(key, parentKey, itemType, null);
            ItemKey = key;
            return ItemDataRow != null;
        }

        public void UndeleteItem()
        {
            Application.DataConn.SqlExec("UPDATE ITEM SET ITEM_DELETED=NULL WHERE ITEM_KEY=" + Encode(itemKey), Index.PK_ITEM);
            ItemKey = itemKey;
        }

        /// <summary>Writes the row back to the ITEM table.</summary>
        public void Commit()
        {
            var sets = new System.Collections.Generic.List<string>();
            foreach (DataColumn column in ItemDataRow.Table.Columns)
            {
                object value = ItemDataRow[column];
                string literal = value == DBNull.Value ? "NULL"
                    : value is DateTime date ? Application.DataConn.DateToSql(date, true)
                    : value is string text ? Encode(text)
                    : Convert.ToString(value, CultureInfo.InvariantCulture);
                sets.Add(column.ColumnName + "=" + literal);
            }

            Application.DataConn.SqlExec("UPDATE ITEM SET " + string.Join(",", sets) + " WHERE ITEM_KEY=" + Encode(itemKey), Index.PK_ITEM);
        }

        protected void Insert(string key, string parentKey, string itemType, string itemType2)
        {
            Application.DataConn.SqlExec(
                "INSERT INTO ITEM (ITEM_KEY, IT_PARENT_KEY, ITEMTYPE_KEY, ITEMTYPE_KEY2, ITEM_CREATED_BY) VALUES (" + Encode(key) + "," +
                Encode(parentKey) + "," + Encode(itemType) + "," + (itemType2 == null ? "NULL" : Encode(itemType2)) + "," + Encode(Application.AppId) + ")",
                Index.PK_ITEM);
        }

        protected string Encode(string value)
        {
            return Application.DataConn.SqlEncode(value);
        }
    }

    /// <summary>A user: login in TEXT7, user-type flags in NUM5, profile keys in TEXT8, rights' profile in TEXT9, enabled in BOL2.</summary>
    public class DornenoItemUser : DornenoItem
    {
        private string userName = string.Empty;

        /// <summary>Gets or sets the login; setting it loads the user (case-insensitive).</summary>
        public string UserName
        {
            get
            {
                return userName;
            }

            set
            {
                userName = value;
                ItemKey = FindKey(value);
            }
        }

        public bool ExistsOrDeleted => ItemDataRow != null;

        public int UserType => DornenoGlobal.ConvertNullToInt32(ItemDataRow["NUM5"]);

        public bool Enabled
        {
            get { return DornenoGlobal.ConvertNullToInt32(ItemDataRow["BOL2"]) == 1; }
            set { ItemDataRow["BOL2"] = value ? 1 : 0; }
        }

        public string UserProfileKey
        {
            get { return DornenoGlobal.ConvertNullAndTrim(ItemDataRow["TEXT8"]); }
            set { ItemDataRow["TEXT8"] = value; }
        }

        public bool EmailRegistration
        {
            get { return DornenoGlobal.ConvertNullToInt32(ItemDataRow["BOL4"]) == 1; }
            set { ItemDataRow["BOL4"] = value ? 1 : 0; }
        }

        public bool SentEmailRegistration
        {
            get { return DornenoGlobal.ConvertNullToInt32(ItemDataRow["BOL5"]) == 1; }
            set { ItemDataRow["BOL5"] = value ? 1 : 0; }
        }

        public void NewItem(string login)
        {
            NewItem("USERMENU", "USRINFO");
            ItemDataRow["TEXT7"] = login;
            Commit();
            userName = login;
        }

        public void SetUserType(DornenoUser.DornenoUserType userType)
        {
            ItemDataRow["NUM5"] = (int)userType;
        }

        public void SetUserType(DornenoUser.DornenoUserType userType, bool on)
        {
            ItemDataRow["NUM5"] = on ? UserType | (int)userType : UserType & ~(int)userType;
        }

        public bool IsUserType(DornenoUser.DornenoUserType userType)
        {
            return (UserType & (int)userType) != 0;
        }

        public void UpdateUserRightsFromUserProfiles(string userProfileKey)
        {
            ItemDataRow["TEXT9"] = userProfileKey;
        }

        /// <summary>Copies the template user's columns but key, login, creator, deletion and e-mail.</summary>
        public void CopyPropertiesFromOtherUser(string login)
        {
            var template = new DornenoItemUser { Application = Application, UserName = login };
            if (template.ItemDataRow != null)
            {
                foreach (DataColumn column in ItemDataRow.Table.Columns)
                {
                    if (Array.IndexOf(new[] { "ITEM_KEY", "TEXT7", "ITEM_CREATED_BY", "ITEM_DELETED", "EMAIL1" }, column.ColumnName) < 0)
                    {
                        ItemDataRow[column] = template.ItemDataRow[column.ColumnName];
                    }
                }
            }
        }

        public void InitActionBooks()
        {
            Insert("AB_ROOT_" + userName, ItemKey, "ACTIONBOOK", null);
        }

        private string FindKey(string login)
        {
            return Application.DataConn.SqlFirstString(
                "SELECT ITEM_KEY FROM ITEM WHERE IT_PARENT_KEY='USERMENU' AND ITEMTYPE_KEY='USRINFO' AND UPPER(TEXT7)=UPPER(" + Encode(login) + ")" +
                " ORDER BY ITEM_DELETED DESC", Index.PK_ITEM);
        }
    }

    /// <summary>A value table: a container under TABLEMENU.</summary>
    public class DornenoItemTable : DornenoItem
    {
        public new bool NewItem(string key, string name)
        {
            key = string.IsNullOrEmpty(key) ? Guid.NewGuid().ToString("N").ToUpperInvariant() : key;
            Insert(key, "TABLEMENU", "CONTAINER", "TABLECON");
            ItemKey = key;
            ItemDataRow["TEXT1"] = name;
            Commit();
            Application.DataConn.SqlExec("INSERT INTO ITEMREL (PARENT_KEY, CHILD_KEY) VALUES ('TABLEMENU'," + Encode(key) + ")", Index.PK_ITEMREL);
            return true;
        }
    }
}
