// Stand-in for the Dorneno document system's database connection: keeps its data in PostgreSQL through Npgsql.
namespace Dorneno.DornenoApp.Db
{
    using System;
    using System.Data;
    using System.Globalization;
    using Npgsql;

    /// <summary>Index hints of the real system; the stand-in ignores them.</summary>
    public enum Index
    {
        PK_ITEM,
        PK_ITEMREL,
        IX_TABLECON_COMPANY
    }

    public class DataConn
    {
        private const string Schema =
            "CREATE TABLE IF NOT EXISTS ITEM (ITEM_KEY text PRIMARY KEY, IT_PARENT_KEY text, ITEMTYPE_KEY text, ITEMTYPE_KEY2 text," +
            " ITEM_CREATED_BY text, ITEM_DELETED timestamp, COMPANY text, SUBJECT1 text, EMAIL1 text," +
            " TEXT1 text, TEXT2 text, TEXT3 text, TEXT4 text, TEXT5 text, TEXT6 text, TEXT7 text, TEXT8 text, TEXT9 text," +
            " NUM1 integer, NUM2 integer, NUM3 integer, NUM4 integer, NUM5 integer," +
            " BOL1 smallint, BOL2 smallint, BOL3 smallint, BOL4 smallint, BOL5 smallint, BOL6 smallint);" +
            "CREATE TABLE IF NOT EXISTS ITEMREL (PARENT_KEY text, CHILD_KEY text, ITEMREL_DELETED timestamp);" +
            "CREATE TABLE IF NOT EXISTS GLOBALVAR (NAME text PRIMARY KEY, VALUE text);";

        private static readonly object SchemaLock = new object();
        private readonly string connectionString;
        private bool schemaReady;

        public DataConn(string connectionString)
        {
            this.connectionString = connectionString;
        }

        public int CommandTimeout { get; set; } = 30;

        public string DatabaseConnectionErrorMessage { get; private set; } = string.Empty;

        public bool DatabaseConnectionError
        {
            get
            {
                try
                {
                    Open().Dispose();
                    return false;
                }
                catch (Exception e)
                {
                    DatabaseConnectionErrorMessage = e.Message;
                    return true;
                }
            }
        }

        public string SqlEncode(string value)
        {
            return "'" + (value ?? string.Empty).Replace("'", "''") + "'";
        }

        public string DateToSql(DateTime date, bool withTime)
        {
            return "'" + date.ToString(withTime ? "yyyy-MM-dd HH:mm:ss" : "yyyy-MM-dd", CultureInfo.InvariantCulture) + "'";
        }

        public int SqlExec(string sql, Index index = Index.PK_ITEM)
        {
            using (NpgsqlConnection conn = Open())
            using (var cmd = new NpgsqlCommand(sql, conn) { CommandTimeout = CommandTimeout })
            {
                return cmd.ExecuteNonQuery();
            }
        }

        /// <summary>Fills the table of the data set; column names come upper case, as the real system names them.</summary>
        public void SqlQuery(string sql, DataSet data, string table, Index index)
        {
            using (NpgsqlConnection conn = Open())
            using (var cmd = new NpgsqlCommand(sql, conn) { CommandTimeout = CommandTimeout })
            {
                new NpgsqlDataAdapter(cmd).Fill(data, table);
            }

            foreach (DataColumn column in data.Tables[table].Columns)
            {
                column.ColumnName = column.ColumnName.ToUpperInvariant();
            }
        }

        public string SqlFirstString(string sql, Index index)
        {
            using (NpgsqlConnection conn = Open())
            using (var cmd = new NpgsqlCommand(sql, conn) { CommandTimeout = CommandTimeout })
            {
                object value = cmd.ExecuteScalar();
                return value == null || value == DBNull.Value ? string.Empty : Convert.ToString(value, CultureInfo.InvariantCulture);
            }
        }

        private NpgsqlConnection Open()
        {
            var conn = new NpgsqlConnection(connectionString);
            conn.Open();
            lock (SchemaLock)
            {
                if (!schemaReady)
                {
                    using (var cmd = new NpgsqlCommand(Schema, conn))
                    {
                        cmd.ExecuteNonQuery();
                    }

                    schemaReady = true;
                }
            }

            return conn;
        }
    }
}
