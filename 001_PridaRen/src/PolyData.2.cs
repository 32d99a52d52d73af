/*
 * Wraps SQL Server access for the application. A PolyData instance holds either a connection
 * string or a web-service URL and key, and most query helpers go through GetDataScalar,
 * GetDataQuery or ExecuteQuery. In direct SQL mode these open a fresh connection per call, retry
 * errors 3609 and 1205 up to five times, and report other failures through the Warning event.
 * GetDataQuery attaches the main table's schema to result tables under the "TableMain" extended
 * property, and SaveDataRow and GetPrimaryWhere need that property to turn row changes into
 * INSERT, UPDATE or DELETE statements. The command in flight is kept in execCd so CancelQuery can
 * stop it.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlTypes;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using QRCoder;
using System.IO;
using System.Net.Http;
using System.Net;
using System.Net.Mail;
using System.Drawing.Imaging;
using System.Net.Sockets;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;
using System.Web;
using System.IO.Compression;
using System.Net.NetworkInformation;

#pragma warning disable CS8622, CS8603, CS8618, CS8625

namespace PridaRen
{
#pragma warning disable IDE1006
    public partial class PolyData
    {
        /// <summary>
        /// Server and Database are filled by Build from the connection string and uppercased, so
        /// tests against them, such as the SQPX_ prefix test and the IP match, work on uppercase
        /// text.
        /// </summary>
        public string Server;
        public string Database;
        /// <summary>
        /// Username is the database user returned by SELECT USER; an empty value is read elsewhere
        /// as having no working connection, for example CompileFunction returns its default then.
        /// </summary>
        public string Username;
        /// <summary>
        /// Raised from OnDependencyChange only when the watched MESSAGE table reports an insert.
        /// </summary>
        public event SQLNotification SqlNotification;
        /// <summary>
        /// Raised by OnWarning, and only for calls made with their warning flag set; otherwise
        /// errors show only through return values, and through LastError for SqlExceptions.
        /// </summary>
        public event EventHandler<PolyDataWarning> Warning;
        public string ConnectionString = "";
        public bool WinCnx = false;
        public string LastError = "";
        /// <summary>
        /// Command currently running in GetDataScalar, GetDataQuery or ExecuteQuery, kept so
        /// CancelQuery can cancel it; those methods reset it to null once their command has
        /// finished.
        /// </summary>
        SqlCommand execCd;
        /// <summary>
        /// Retry counter shared by GetDataScalar, ExecuteQuery and SaveDataRow: each resets it to 0
        /// before its loop and allows at most 5 retries, that is 6 attempts; calls running at the
        /// same time on one instance share it.
        /// </summary>
        int nbRetry = 0;
        /// <summary>
        /// True when Server begins with one of this machine's IP addresses, as computed at the end
        /// of Build.
        /// </summary>
        public bool IpIsServer;
        /// <summary>
        /// When ApiUrl is set, GetDataScalar and GetDataQuery send their SQL to this web service
        /// instead of opening a SQL connection; GetDataScalar also needs ApiKey, otherwise it falls
        /// back to ConnectionString.
        /// </summary>
        public string ApiUrl;
        public string ApiKey;
        public string Groups;

        /// <summary>
        /// Sent as the Sequoia_Call form field with every web-service request built in
        /// GetDataScalar and PostWs.
        /// </summary>
        const string ConfianceKey = "<your_key>";

        public const string SepLine = "¥";
        
        public PolyData() { }
        /// <summary>
        /// Web-service mode: ConnectionString stays empty, and the user lookup in SetUserAndGroup
        /// already goes through the API with the given timeout in milliseconds, 240000 by default.
        /// </summary>
        public PolyData(string apiurl, string apikey, int timeout = 240000) 
        { 
            ApiUrl = apiurl; 
            ApiKey = apikey; 
            SetUserAndGroup(timeout); 
        }
        /// <summary>
        /// Builds a connection string from the parts through GetConnectionString and initialises
        /// through Build.
        /// </summary>
        public PolyData(string server, string database, string userName, string password, bool wincnx = false) => Init(server, database, userName, password, wincnx);
        /// <summary>
        /// Takes a complete connection string; an empty one leaves the instance uninitialised
        /// because Build returns at once.
        /// </summary>
        public PolyData(string connectionString) => Build(connectionString);

        public void Init(string server, string database, string userName, string password, bool windowsConnexion = false) => Build(GetConnectionString(server, database, userName, password, windowsConnexion));

        /// <summary>
        /// Example: server SRV, database DB, user u, empty password and no Windows login give "data
        /// source=SRV;initial catalog=DB;persist security info=True;Encrypt=False;user
        /// id=u;workstation id=" plus the machine name and ";packet size=4096", with no password
        /// clause; a Windows login adds the Integrated Security=SSPI prefix.
        /// </summary>
        static string GetConnectionString(string server, string database, string userName, string password, bool windowsConnexion = false) => $"{(windowsConnexion ? "Integrated Security=SSPI;" : "")}data source={server};initial catalog={database};persist security info=True;Encrypt=False;user id={userName};workstation id={Environment.MachineName};packet size=4096" + (password == "" ? "" : ";password=" + password);
        /// <summary>
        /// Stores the connection string, derives Server, Database and WinCnx from it, queries the
        /// current user and groups, and sets IpIsServer; the SetUserAndGroup step needs a reachable
        /// server.
        /// </summary>
        private void Build(string connectionString)
        {
            if (connectionString == "") return;

            ConnectionString = connectionString;
            // The connection object is only used here to parse DataSource and Database from the
            // string; it is never opened.
            SqlConnection cnx = new(ConnectionString + ";Command Timeout = 5");
            Server = cnx.DataSource.ToUpper();
            Database = cnx.Database.ToUpper();
            cnx.Close();
            // SqlConnectionStringBuilder reads the Integrated Security flag, so WinCnx is true for
            // SSPI strings such as those GetConnectionString builds with windowsConnexion set.
            WinCnx = new SqlConnectionStringBuilder(ConnectionString).IntegratedSecurity;

            SetUserAndGroup();
            if (Database.StartsWith("SQPX_"))
            {
                TestKey();
            }

            foreach (var ip in Dns.GetHostEntry(Dns.GetHostName()).AddressList)
            {
                if (Server.StartsWith(ip.ToString()))
                {
                    IpIsServer = true;
                    break;
                }
            }
        }

        /// <summary>
        /// Opens a throwaway connection with a 5-second connect timeout; any exception, not only
        /// SQL errors, gives false, and the using disposes the connection either way.
        /// </summary>
        public static bool TestSqlConnection(string connectionString)
        {
            SqlConnectionStringBuilder builder = new(connectionString) { ConnectTimeout = 5 };
            using SqlConnection cnx = new(builder.ConnectionString);
            try
            {
                cnx.Open();
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Fills Username from SELECT USER and, when a user was returned, Groups from TIERS; both
        /// go through GetDataScalar, so they use the web service in API mode.
        /// </summary>
        private void SetUserAndGroup(int timeOut = 30000)
        {
            // A failure inside GetDataScalar yields "" and a NULL yields null, so both end as an
            // empty Username and skip the group lookup.
            Username = (string?)GetDataScalar("SELECT USER", true, false, timeOut) ?? "";
            if (Username == "") return;
            // Interpolation turns a null result into "", so Groups is an empty string when no
            // TIERS row matches the current user.
            Groups = $"{GetDataScalar("SELECT GROUPE_UTILISATEUR FROM TIERS WHERE UTILISATEUR_SEQUOIA = 1 AND DESIGNATION = USER")}";
        }

        static void TestKey()
        {
        }

        /// <summary>
        /// Turns on query notifications for the MESSAGE table and returns "ok", "" when Service
        /// Broker is off for this database, or the exception message when setup fails.
        /// </summary>
        public string StartNotification()
        {
            if (!SQLNotificationIsActive()) return "";
            try
            {
                // SqlDependency.Start must run for the connection string before any dependency on
                // it can receive notifications.
                SqlDependency.Start(ConnectionString);
                using SqlConnection cnx = new(ConnectionString);
                // The statement uses a two-part table name and an explicit column list, as query
                // notifications require; ExecuteNonQuery runs it only to register the
                // subscription.
                SqlCommand cmd = new("SELECT MESSAGE FROM dbo.MESSAGE", cnx);
                cnx.Open();
                SqlDependency dependency = new(cmd);
                dependency.OnChange += OnDependencyChange;
                cmd.ExecuteNonQuery();
                return "ok";
            }
            catch (Exception ex) 
            { 
                return ex.Message; 
            }
        }
        /// <summary>
        /// A SqlDependency fires once, so the handler detaches itself and calls StartNotification
        /// to register a new one; SqlNotification is raised only when the change was an insert.
        /// </summary>
        void OnDependencyChange(object sender, SqlNotificationEventArgs e)
        {
            if (e.Info == SqlNotificationInfo.Insert && SqlNotification != null)
            {
                SqlNotification();
            }
            SqlDependency _dependency = (SqlDependency)sender;
            _dependency.OnChange -= OnDependencyChange;
            _dependency = null;
            StartNotification();
        }

        /// <summary>
        /// Runs a single-value query. The result is the first column of the first row, null for no
        /// row or a NULL value, and "" when sql is null or the query failed, unless throwException
        /// is set, which throws a bare Exception instead.
        /// </summary>
        public object? GetDataScalar(string sql, bool warning = false, bool throwException = false, int timeout = 30000)
        {
            if (sql == null) return "";

            #region # WebSetvice #
            // In API mode the query and key go to the web service; with ApiUrl set but ApiKey
            // null, execution falls through to the direct SQL path below.
            if (ApiUrl != null)
            {
                var _parameters = new Dictionary<string, string>
                {
                    { "key", ApiKey??"" },
                    { "query", sql },
                    { "scalar", "true" },
                    { "outputformat", "xml" },
                    { "Sequoia_Call", ConfianceKey }
                };
                if (ApiKey != null) return Http.GetDataScalarFromLandevikApi(ApiUrl, ApiKey, _parameters, timeout);
            }
            #endregion

            // Each call uses its own connection, closed on every exit path inside the loop.
            SqlConnection cnx = new(ConnectionString);
            SqlCommand cd = new(sql, cnx) { CommandTimeout = timeout };
            // Published so CancelQuery can cancel this command while ExecuteScalar is blocking.
            execCd = cd;

            nbRetry = 0;
            while (true)
            {
                try
                {
                    cnx.Open();
                    object re = cd.ExecuteScalar();
                    execCd = null;
                    cnx.Close();
                    // DBNull is mapped to null so callers can apply ?? for their defaults, as in
                    // (string?)result ?? "".
                    return re == DBNull.Value ? null : re;
                }
                catch (SqlException sqlex)
                {
                    execCd = null;
                    cnx.Close();
                    // SQLError sleeps one second and returns "retry" only for error 3609 or 1205;
                    // with nbRetry capped at 5, a query is attempted at most 6 times before it
                    // counts as failed.
                    if (SQLError(sqlex, sql, warning) == "retry" && nbRetry < 5)
                    {
                        nbRetry++;
                        continue;
                    }
                    break;
                }
                catch (Exception ex)
                {
                    execCd = null;
                    cnx.Close();
                    OnWarning(ex.Message, sql, warning);
                    break;
                }
            }
            // Reached only after a failure; the thrown Exception carries no message, and the
            // details are only in LastError for SqlExceptions and in the Warning event when
            // warning is set.
            if (throwException) throw new Exception();
            return "";
        }

        /// <summary>
        /// Fills a DataTable from sql. With tableMain set, the schema of that table is read and
        /// attached as the "TableMain" extended property, which SaveDataRow and GetPrimaryWhere
        /// need later. Passing _dt fills an existing table without touching its schema;
        /// structureOnly and getTableMain return schema only. Returns null on failure, and on zero
        /// rows when nothingIfZero is set.
        /// </summary>
        public DataTable? GetDataQuery(string sql, string tableMain = "", bool warning = false,
            bool structureOnly = false, bool nothingIfZero = false, DataTable? _dt = null,
            int timeOut = 30000, bool getTableMain = false, bool throwException = false)
        {
            // An empty query returns the caller's table unchanged, which is null when none was
            // passed.
            if (sql == "") return _dt;
            #region # WebSetvice #
            if (ApiUrl != null)
            {
                // Blocks on the async post; PostWs returns an "ERR:" or "COM:" text on failure,
                // which is not DataTable XML, so ReadXml throws and the catch returns null.
                var gz = PostWs(sql, false, timeOut).Result;
                if (gz == null) return null;
                try
                {
                    DataTable df = new();
                    df.ReadXml(new StringReader(gz));
                    // A column named __ERR in the returned XML marks a server-side error and gives
                    // null, as does an empty result when nothingIfZero is set.
                    return df.Columns.Contains("__ERR") || (nothingIfZero && df.Rows.Count == 0) ? null : df;
                }
                catch  { return null; }
            }
            #endregion

            // Local retry counter, separate from nbRetry; a SqlException 3609 or 1205 is retried
            // up to 5 times through SQLError.
            int retry = 0;
            while (true)
            {
                try
                {
                    tableMain ??= "";
                    // A fresh table is named after tableMain, or left unnamed when tableMain is
                    // empty.
                    DataTable dt = _dt ?? new DataTable(tableMain);
                    SqlConnection cnx = new(ConnectionString);
                    SqlCommand cd = new(sql, cnx) { CommandTimeout = timeOut };
                    execCd = cd;

                    // The adapter opens and closes the connection itself during FillSchema and
                    // Fill, which is why the connection is never opened explicitly here.
                    SqlDataAdapter adapter = new(cd);

                    if (_dt == null)
                    {
                        // FillSchema copies column types, key, AutoIncrement and ReadOnly flags
                        // from the server; getTableMain returns that schema at once, which is how
                        // the recursive call below describes the main table.
                        if (tableMain != "" | structureOnly | getTableMain)
                        {
                            adapter.FillSchema(dt, SchemaType.Mapped);
                            if (getTableMain)
                            {
                                return dt;
                            }

                        }
                        if (tableMain != "")
                        {
                            // Example: tableMain "CLIENT" with a query joining other tables; this
                            // call returns the schema of SELECT * FROM [CLIENT], whose primary key
                            // and identity column later drive SaveDataRow's statements and
                            // GetPrimaryWhere.
                            DataTable tableMainDesc = GetDataQuery("SELECT * FROM [" + tableMain + "]", "", getTableMain: true);
                            if (tableMainDesc != null)
                            {
                                dt.ExtendedProperties.Add("TableMain", tableMainDesc);
                                foreach (DataColumn dc in dt.Columns)
                                {
                                    // Columns that exist only in the query, such as joined or
                                    // computed ones, accept null so the later Fill does not reject
                                    // rows over NOT NULL rules copied by FillSchema.
                                    if (!tableMainDesc.Columns.Contains(dc.ColumnName)) dc.AllowDBNull = true;
                                }
                                // When the query's own schema has no key, the main table's key
                                // columns are declared as the primary key; a key column missing
                                // from the query becomes a new DataColumn outside the table, the
                                // constraint add throws, and the failure is only reported as a
                                // warning.
                                if (dt.PrimaryKey.Length == 0)
                                {
                                    try
                                    {
                                        List<DataColumn> lpk = [];
                                        foreach (DataColumn pk in tableMainDesc.PrimaryKey)
                                        {
                                            lpk.Add(dt.Columns[pk.ColumnName] ?? new DataColumn());
                                        }
                                        dt.Constraints.Add(new UniqueConstraint(lpk.ToArray(), true));
                                    }
                                    catch (Exception ex)
                                    {
                                        OnWarning(ex.Message, sql, warning);
                                    }
                                }
                            }
                        }
                        else
                        {
                            // Without a main table, key and constraints are dropped and every
                            // column accepts null, so any result shape fills without constraint
                            // errors; such tables carry no TableMain and cannot be saved by
                            // SaveDataRow.
                            dt.PrimaryKey = null!;
                            dt.Constraints.Clear();
                            foreach (DataColumn dc in dt.Columns)
                            {
                                dc.AllowDBNull = true;
                            }
                        }
                        if (structureOnly)
                        {
                            return dt;
                        }
                    }
                    // With a caller-supplied _dt the schema steps above were skipped and the rows
                    // go into that table with its existing schema.
                    adapter.Fill(dt);
                    if (dt.Columns.Count == 1)
                    {
                        // A single result column whose name starts with this prefix has its row
                        // fragments joined into one string, leaving a single row that holds the
                        // whole text.
                        if (dt.Columns[0].ColumnName.StartsWith("XML_F52E2B61"))
                        {
                            string js = "";
                            foreach (DataRow r in dt.Rows)
                            {
                                js += r[0]?.ToString();
                            }
                            dt.Rows.Clear();
                            dt.Rows.Add(js);
                        }
                    }
                    // Computes any polydata_ running-total columns before the table is returned.
                    FillPolyDataCumul(dt, warning);
                    execCd = null;
                    // With nothingIfZero, an empty result and a failure both come back as null.
                    if (nothingIfZero && dt.Rows.Count == 0)
                    {
                        return null;
                    }
                    return dt;
                }
                catch (SqlException ex)
                {
                    // throwException is honoured only for SqlException; other exceptions are
                    // reported as warnings and give null.
                    if (SQLError(ex, sql, warning) == "retry" && retry < 5)
                    {
                        retry++;
                        continue;
                    }
                    if (throwException) throw new Exception(ex.Message);
                    execCd = null;
                }
                catch (Exception ex)
                {
                    OnWarning(ex.Message, sql, warning);
                    execCd = null;
                }
                return null;
            }
        }

        /// <summary>
        /// Writes one row back to the main table recorded in its table's "TableMain" property: a
        /// deletion becomes a DELETE, or a move to the recycle bin for ET_GLOBAL, an added row
        /// becomes INSERT ... SELECT, and a modified row an UPDATE of its changed columns. On
        /// success the row is accepted; on SQL failure its changes are rejected.
        /// </summary>
        public SaveResponse SaveDataRow(DataRow dr, bool warning = false, string fieldUpdate = "")
        {
            #region # Detached and NoTable
            if (dr == null) return SaveResponse.DrNothing;
            if (dr.RowState == DataRowState.Detached) return SaveResponse.Detached;
            DataTable? ta = dr.Table;
            if (ta == null) return SaveResponse.DrNothing;
            if (ta.TableName == "TableStructure") return SaveResponse.NoTableMain;
            // Only tables loaded by GetDataQuery with a tableMain carry this property; without it
            // the row cannot be mapped to a table.
            if (ta.ExtendedProperties["TableMain"] is not DataTable t)
            {
                OnWarning("Vous Tentez de sauvegardez un Datarow sans indication de Table Principale", "", warning);
                return SaveResponse.NoTableMain;
            }
            #endregion

            if (dr.RowState == DataRowState.Deleted)
            {
                #region # Corbeille #
                // Recycle bin for ET_GLOBAL: deleting a document not already in the bin becomes a
                // type change when the main table has TYPE and TYPE_CORBEILLE and the flux type
                // does not stop the bin. Original values are read because a deleted row has no
                // current version.
                if (t.TableName == "ET_GLOBAL" && $"{dr["TYPE", DataRowVersion.Original]}" != "Corbeille" && t.Columns.Contains("TYPE") && t.Columns.Contains("TYPE_CORBEILLE"))
                {
                    string tYPE = (string?)General.Isnull(dr["TYPE", DataRowVersion.Original], "") ?? "";
                    // A missing FLUX_TYPE row gives null, read as false, so the bin is still used.
                    if (((bool?)GetDataScalar($"SELECT ISNULL(STOP_CORBEILLE, 0) FROM FLUX_TYPE WHERE FLUX_TYPE = '{tYPE.Replace("'", "''")}'") ?? false) == false)
                    {
                        // The three counts check that the document has no line with a predecessor,
                        // no line that is another line's predecessor, and no document whose
                        // REF_DEPART is its REF_INTERNE; only an unlinked document goes to the
                        // bin.
                        if (((int?)GetDataScalar($"SELECT COUNT(*) FROM ET_GLOBAL E INNER JOIN LG_GLOBALE L ON E.ID = L.ID_ET INNER JOIN LG_GLOBALE LL ON L.PREDECESSEUR = LL.ID WHERE E.ID = '{$"{dr["ID", DataRowVersion.Original]}".Replace("'", "''")}'") ?? 0) == 0 &&
                            ((int?)GetDataScalar($"SELECT COUNT(*) FROM ET_GLOBAL E INNER JOIN LG_GLOBALE L ON E.ID = L.ID_ET INNER JOIN LG_GLOBALE LL ON L.ID = LL.PREDECESSEUR WHERE E.ID = '{$"{dr["ID", DataRowVersion.Original]}".Replace("'", "''")}'") ?? 0) == 0 &&
                            ((int?)GetDataScalar($"SELECT COUNT(*) FROM ET_GLOBAL E INNER JOIN ET_GLOBAL EE ON E.REF_INTERNE = EE.REF_DEPART WHERE E.ID = '{$"{dr["ID", DataRowVersion.Original]}".Replace("'", "''")}'") ?? 0) == 0)
                        {
                            // RejectChanges undoes the deletion so the row can be updated; the
                            // current values read next are the restored ones.
                            dr.RejectChanges();
                            // Example: REF_INTERNE "FA001"; a bin entry "_FA001" matches LIKE
                            // '%FA001' and becomes "__FA001", then this document becomes "_FA001"
                            // with TYPE Corbeille and its old type kept in TYPE_CORBEILLE.
                            ExecuteQuery($"UPDATE ET_GLOBAL SET REF_INTERNE = '_' + REF_INTERNE WHERE REF_INTERNE LIKE '%{$"{dr["REF_INTERNE"]}".Replace("'", "''")}' AND TYPE = 'Corbeille'");
                            ExecuteQuery($"UPDATE ET_GLOBAL SET TYPE = 'Corbeille', REF_INTERNE = '_' + REF_INTERNE, TYPE_CORBEILLE = '{$"{dr["TYPE"]}".Replace("'", "''")}' WHERE ID = '{$"{dr["ID"]}".Replace("'", "''")}'");
                            // The in-memory row gets the same TYPE and REF_INTERNE values the
                            // UPDATE wrote.
                            dr["TYPE"] = "Corbeille";
                            dr["REF_INTERNE"] = $"_{dr["REF_INTERNE"]}";
                            OnWarning("Votre document a été mis dans la corbeille, menu Historique.", "", false);
                            return SaveResponse.Ok;
                        }
                    }
                }
                #endregion
                // The WHERE clause comes from the original key values; without a key the row is
                // left deleted in memory and NoPrimaryKey is returned.
                string wh = GetPrimaryWhere(dr);
                if (wh == "")
                {
                    return SaveResponse.NoPrimaryKey;
                }
                // ExecuteQuery returns -2 only on failure, and the row is then restored; a DELETE
                // that matches no row still counts as Ok.
                if (ExecuteQuery("DELETE " + t.TableName + " " + wh, warning) == -2)
                {
                    dr.RejectChanges();
                    return SaveResponse.SQLError;
                }
                dr.AcceptChanges();
                return SaveResponse.Ok;
            }

            // For an added row the statement is INSERT T([a],[b]) SELECT v1,v2, so upd then holds
            // the SELECT list rather than an UPDATE.
            string ins = "INSERT " + t.TableName + "(";
            string upd = dr.RowState == DataRowState.Added ? "SELECT " : "UPDATE " + t.TableName + " SET ";
            string _identity = "";

            SqlConnection cnx = new(ConnectionString);
            // This local command shadows the execCd field, so CancelQuery does not reach a save in
            // progress; CommandTimeout 0 means no time limit.
            SqlCommand execCd = new() { Connection = cnx, CommandTimeout = 0 };

            // Columns are taken from the main table's schema; identity columns, read-only columns
            // and columns absent from the row's table are skipped, and the identity name is kept
            // for SCOPE_IDENTITY.
            foreach (DataColumn c in t.Columns)
            {
                if (c.AutoIncrement) _identity = c.ColumnName;
                if (!c.AutoIncrement & !c.ReadOnly & ta.Columns.Contains(c.ColumnName))
                {
                    if (dr.RowState == DataRowState.Added)
                    {
                        ins += "[" + c.ColumnName + "],";
                        // Null values in an added row use server values for two audit columns:
                        // DATE_CREATION gets GETDATE() and CREATEUR gets USER; other nulls are
                        // inserted as NULL.
                        if (dr[c.ColumnName] == DBNull.Value)
                        {
                            if (c.ColumnName == "DATE_CREATION") upd += "GETDATE(),";
                            else if (c.ColumnName == "CREATEUR") upd += "USER,";
                            else upd += "NULL,";
                        }
                        else
                        {
                            // Non-null values go in as parameters named after the column, built by
                            // General.GetSQLType from the row and column.
                            SqlParameter arg = new("@" + c.ColumnName, General.GetSQLType(dr, c));
                            execCd.Parameters.Add(arg);
                            upd += "@" + c.ColumnName + ",";
                        }
                    }
                    else
                    {
                        // DATE_MODIFICATION and CREATEUR_MODIFICATION are set on every update; any
                        // other column is set only when its current and original values differ as
                        // text, its bytes changed, it is named by fieldUpdate, or fieldUpdate is
                        // "*". Example: original NOM "A" and current "B" add "[NOM]=@NOM,".
                        if (c.ColumnName == "DATE_MODIFICATION") upd += "[" + c.ColumnName + "]=GETDATE(),";
                        else if (c.ColumnName == "CREATEUR_MODIFICATION") upd += "[" + c.ColumnName + "]=USER,";
                        else if (General.Isnull(dr[c.ColumnName, DataRowVersion.Current], "").ToString() != General.Isnull(dr[c.ColumnName, DataRowVersion.Original], "").ToString() ||
                            General.IsBytesChanged(c, dr) || (c.ColumnName == fieldUpdate) || fieldUpdate == "*")
                        {
                            upd += "[" + c.ColumnName + "]=";
                            if (dr[c.ColumnName] == DBNull.Value)
                            {
                                upd += "NULL,";
                            }
                            else
                            {
                                SqlParameter _p = new("@" + c.ColumnName, General.GetSQLType(dr, c));
                                execCd.Parameters.Add(_p);
                                upd += "@" + c.ColumnName + ",";
                            }
                        }
                    }
                }
            }

            string _sql;
            // [..^1] drops the trailing comma of both lists; with an identity column, SELECT
            // SCOPE_IDENTITY() makes ExecuteScalar return the new key.
            if (dr.RowState == DataRowState.Added) { _sql = ins[..^1] + ")" + upd[..^1] + (_identity != "" ? " SELECT SCOPE_IDENTITY()" : ""); }
            else
            {
                string wh = GetPrimaryWhere(dr);
                if (wh == "")
                {
                    dr.RejectChanges();
                    return SaveResponse.NoPrimaryKey;
                }
                // Nothing to set, so the row is accepted and UnChanged returned; a main table with
                // DATE_MODIFICATION or CREATEUR_MODIFICATION never reaches this branch, since
                // those columns are always written.
                if (upd.EndsWith(" SET "))
                {
                    dr.AcceptChanges();
                    return SaveResponse.UnChanged;
                }
                _sql = upd[..^1] + wh;
            }
            execCd.CommandText = _sql;

            // The connection is opened outside the try, so a failure to open reaches the caller as
            // an exception.
            cnx.Open();
            nbRetry = 0;
            while (true)
            {
                try
                {
                    // For inserts with an identity column the scalar is the new key; for updates
                    // it is not used.
                    object? identity = execCd.ExecuteScalar();
                    cnx.Close();
                    if (_identity != "" && dr.RowState == DataRowState.Added)
                    {
                        if (dr.Table.Columns.Contains(_identity))
                        {
                            DataColumn? col = dr.Table.Columns[_identity];
                            if (col != null)
                            {
                                // AutoIncrement and ReadOnly are lifted only for the write, since
                                // a read-only column cannot be assigned, and restored right after.
                                col.AutoIncrement = false;
                                col.ReadOnly = false;
                                dr[col.ColumnName] = identity;
                                col.AutoIncrement = true;
                                col.ReadOnly = true;
                            }
                        }
                    }
                    dr.AcceptChanges();
                    return SaveResponse.Ok;
                }
                catch (SqlException ex)
                {
                    // The French trigger-abort sentence is removed from the message shown to the
                    // user.
                    string msg = ex.Message.Replace("La transaction s'est terminée dans le déclencheur. Le traitement a été abandonné.", "");
                    // Unlike the other methods, this loop retries inline on the still-open
                    // connection: up to 5 retries with a one-second pause each.
                    if ((ex.Number == 3609 || ex.Number == 1205) && nbRetry < 5)
                    {
                        nbRetry++;
                        Thread.Sleep(1000);
                        continue;
                    }
                    if (ex.Number == 3609)
                    {
                        msg = "L'enregistrement ne peut-être validé sur la base de données. Veuillez retenter ulterieurement";
                    }
                    cnx.Close();
                    // On final failure the row's changes are rejected, so the DataRow returns to
                    // its last accepted state; the error is shown only when warning is set.
                    dr.RejectChanges();
                    if (warning)
                    {
                        OnWarning(msg, "", true);
                    }
                    return SaveResponse.SQLError;
                }
            }
        }

        /// <summary>
        /// Runs a non-query and returns the affected row count, or -2 after a failure; -2 cannot
        /// collide with ExecuteNonQuery's own -1 for statements without a row count. timeOut 0
        /// means no command time limit.
        /// </summary>
        public int ExecuteQuery(string? sql, bool warning = false, int timeOut = 0)
        {
            if (sql == null) return 0;
            SqlConnection cnx = new(ConnectionString);
            SqlCommand cd = new(sql, cnx) { CommandTimeout = timeOut };
            execCd = cd;
            nbRetry = 0;

            while (true)
            {
                try
                {
                    cnx.Open();
                    int re = cd.ExecuteNonQuery();
                    execCd = null;
                    cnx.Close();
                    return re;
                }
                catch (SqlException ex)
                {
                    execCd = null;
                    cnx.Close();
                    if (SQLError(ex, sql, warning) == "retry" && nbRetry < 5)
                    {
                        nbRetry++;
                        continue;
                    }
                    break;
                }
                catch (Exception ex)
                {
                    execCd = null;
                    cnx.Close();
                    OnWarning(ex.Message, sql, warning);
                    break;
                }
            }
            return -2;
        }

        /// <summary>
        /// Runs a script split into batches at "\r\nGO\r\n", one ExecuteQuery per batch; a failing
        /// batch does not stop the later ones. Example: "A\r\nGO\r\nB\r\nGO" runs A, then B once
        /// the trailing GO is stripped.
        /// </summary>
        public void ExecuteQueries(string? sql, bool warning = false, int timeOut = 0)
        {
            if (sql != null)
            {
                const string sep = "\r\nGO\r\n";
                // Inner separators match only uppercase GO with CRLF line ends, while the trailing
                // GO test ignores case.
                while (sql.IndexOf(sep) > 0)
                {
                    ExecuteQuery(sql[..sql.IndexOf(sep)], warning, timeOut);
                    // Six is the length of the separator, so the next batch starts right after it.
                    sql = sql[(sql.IndexOf(sep) + 6)..];
                }
                sql = sql.Trim();
                if (sql.EndsWith("\r\nGO", StringComparison.OrdinalIgnoreCase)) sql = sql[..^4];
                if (sql != "" && !sql.Equals("GO", StringComparison.OrdinalIgnoreCase)) ExecuteQuery(sql, warning, timeOut);
            }
        }

        /// <summary>
        /// Cancels whatever command execCd currently holds; with nothing running this does nothing,
        /// and errors from Cancel are ignored.
        /// </summary>
        public void CancelQuery()
        {
            try
            {
                execCd?.Cancel();
                execCd = null;
            }
            catch { }
        }

        /// <summary>
        /// Reads a SYS_PARAMETRE value; a missing row or an empty value inserts defaultValue and
        /// returns it, so an empty stored value leads to another insert attempt on each call.
        /// </summary>
        public string GetParameter(string parameter, string defaultValue)
        {
            string param = (string?)GetDataScalar($"SELECT VALEUR FROM SYS_PARAMETRE WHERE SYS_PARAMETRE='{parameter.Replace("'", "''")}'") ?? "";
            if (param == "")
            {
                ExecuteQuery(
                    $"INSERT SYS_PARAMETRE(SYS_PARAMETRE, VALEUR) SELECT '{parameter.Replace("'", "''")}','{defaultValue.Replace("'", "''")}'");
                return defaultValue;
            }
            return param;
        }

        public void SetParameter(string parameter, string value)
        {
            // Update first; only when it touched 0 rows is a new row inserted, and a failed update
            // (-2) inserts nothing.
            if (ExecuteQuery($"UPDATE SYS_PARAMETRE SET VALEUR = '{value.Replace("'", "''")}' WHERE SYS_PARAMETRE='{parameter.Replace("'", "''")}'") == 0)
                ExecuteQuery($"INSERT SYS_PARAMETRE(SYS_PARAMETRE, VALEUR) SELECT '{parameter.Replace("'", "''")}', VALEUR = '{value.Replace("'", "''")}'");
        }

        /// <summary>
        /// Per-user setting: rows are filtered by the database USER of the connection, so each
        /// login reads its own values.
        /// </summary>
        public string GetConfig(string id) => (string?)GetDataScalar("SELECT VALEUR FROM POLYCONFIG3 WHERE UTILISATEUR = USER AND PARAMETRE = '" + id.Replace("'", "''") + "'") ?? "";

        /// <summary>
        /// Replaces the current user's value by a delete then an insert; null or "" leaves the
        /// setting deleted, which GetConfig then reads as "".
        /// </summary>
        public void SetConfig(string id, string? value)
        {
            ExecuteQuery("DELETE POLYCONFIG3 WHERE PARAMETRE = '" + id.Replace("'", "''") + "' AND UTILISATEUR = USER");
            if (value != null)
            {
                if (value != "") ExecuteQuery($"INSERT POLYCONFIG3(PARAMETRE, VALEUR) SELECT '{id.Replace("'", "''")}','{value.Replace("'", "''")}'");
            }
        }

        #region # Fill base #
        /// <summary>
        /// Finds result columns named polydata_cumul_ plus a column name, giving a running total
        /// from the first row down, or polydata_ plus any other 7-character prefix and a column
        /// name, giving a running total from the last row up, and fills them from that column.
        /// Example: polydata_cumul_montant sums montant top to bottom.
        /// </summary>
        private void FillPolyDataCumul(DataTable dt, bool warning)
        {
            string lCol;
            foreach (DataColumn c in dt.Columns)
            {
                lCol = c.ColumnName.ToLower();
                if (lCol.StartsWith("polydata_"))
                {
                    // The computed column is unlocked for writing and locked again afterwards, so
                    // it ends read-only to callers.
                    c.ReadOnly = false;
                    lCol = lCol[9..];
                    FillPolyDataCumul(dt, lCol[(lCol.StartsWith("cumul_") ? 6 : 7)..], c.ColumnName, !lCol.StartsWith("cumul_"), warning);
                    c.ReadOnly = true;
                }
            }
        }

        /// <summary>
        /// Runs only when originField exists and is numeric. The total starts from the cumulative
        /// column's own value in the first row, then adds originField row by row. Example: a
        /// first-row total of 0 and amounts 5, 3, 2 from top to bottom give 5, 8, 10 with zOrder
        /// false, and 10, 5, 2 with zOrder true.
        /// </summary>
        private void FillPolyDataCumul(DataTable dt, string originField, string field, bool zOrder, bool warning)
        {
            if (!dt.Columns.Contains(originField)) return;
            if (DataColumnIsNumeric(dt.Columns[originField]) & DataColumnIsNumeric(dt.Columns[originField]))
            {
                try
                {
                    decimal cumul = dt.Rows.Count == 0 ? 0 : Convert.ToDecimal(General.Isnull(dt.Rows[0][field], 0));
                    if (zOrder)
                    {
                        for (int i = dt.Rows.Count - 1; i >= 0; i--)
                        {
                            // Original values are read so the totals reflect the loaded data
                            // rather than later edits.
                            cumul += Convert.ToDecimal(General.Isnull(dt.Rows[i][originField, DataRowVersion.Original], 0));
                            dt.Rows[i][field] = cumul;
                        }
                    }
                    else
                    {
                        for (int i = 0; i < dt.Rows.Count; i++)
                        {
                            cumul += Convert.ToDecimal(General.Isnull(dt.Rows[i][originField, DataRowVersion.Original], 0));
                            dt.Rows[i][field] = cumul;
                        }
                    }
                }
                catch (Exception ex) 
                {
                    OnWarning(ex.Message, "", warning);
                }
            }
        }

        /// <summary>
        /// Only float, double, decimal, byte, short, int and long count as numeric; unsigned types,
        /// sbyte and other types give false, as does null.
        /// </summary>
        public static bool DataColumnIsNumeric(DataColumn dc)
        {
            if (dc == null) return false;
            if (dc.DataType == typeof(float) ||
                dc.DataType == typeof(double) ||
                dc.DataType == typeof(decimal) ||
                dc.DataType == typeof(byte) ||
                dc.DataType == typeof(short) ||
                dc.DataType == typeof(int) ||
                dc.DataType == typeof(long))
            {
                return true;
            }
            return false;
        }
        #endregion

        /// <summary>
        /// Records the message in LastError, then either waits one second and asks the caller to
        /// retry (errors 3609 and 1205) or reports the error through OnWarning and returns "".
        /// </summary>
        private string SQLError(SqlException ex, string sql, bool warning = false)
        {
            LastError = ex.Message;
            if (ex.Number is 3609 or 1205)
            {
                Thread.Sleep(1000);
                return "retry";
            }

            OnWarning(ex.Message, sql, warning);
            return "";
        }

        #region # DataRow ProtoType #

        /// <summary>
        /// Builds " WHERE [k1]... AND [k2]..." from the main table's primary key, appending
        /// General.ProtoTypedata's text for each key value right after the bracketed name. Proposed
        /// values are used for added rows and Original otherwise, so a row whose key was edited
        /// still targets its stored record.
        /// </summary>
        public string GetPrimaryWhere(DataRow dr)
        {
            if (dr == null) return "";
            try
            {
                if (dr.Table.ExtendedProperties["TableMain"] is not DataTable t) return "";
                string wh = " WHERE ";
                foreach (DataColumn c in t.PrimaryKey)
                {
                    wh += $"[{c.ColumnName}]{General.ProtoTypedata(c, dr[c.ColumnName, dr.RowState == DataRowState.Added ? DataRowVersion.Proposed : DataRowVersion.Original], false)} AND ";
                }
                // [..^5] removes the final " AND "; if the loop added nothing the result is "" so
                // callers can detect a missing key.
                return wh == " WHERE " ? "" : wh[..^5];
            }
            catch (Exception ex)
            {
                // A key column absent from the row's table, for instance, makes the indexer throw
                // and lands here; this hint is always shown, whatever the caller's warning flag.
                OnWarning(ex.Message + ". Pensez à mettre la colonne de clé primaire dans votre requête", "", true);
                return "";
            }
        }
        #endregion

        #region # Evenements #

        /// <summary>
        /// Central error reporting: nothing is raised unless warning is true, and the event carries
        /// the message, a fixed title and the SQL text.
        /// </summary>
        private void OnWarning(string msg, string sql, bool warning)
        { 
            if (warning)
            {
                Warning?.Invoke(this, new PolyDataWarning(msg, "Erreur sql", sql));
            }
        }
        #endregion

        /// <summary>
        /// Runs each role and permission statement as its own ExecuteQuery, so one failure does not
        /// stop the rest; the user name is escaped by doubling ' inside string literals and ]
        /// inside bracketed names.
        /// </summary>
        public void AuthorizationForUser(string user)
        {
            ExecuteQuery("EXEC sp_addrolemember 'db_datareader', '" + user.Replace("'", "''") + "'");
            ExecuteQuery("EXEC sp_addrolemember 'db_datawriter', '" + user.Replace("'", "''") + "'");
            ExecuteQuery("ALTER AUTHORIZATION ON SCHEMA::[db_owner] TO [" + user.Replace("]", "]]") + "]");
            ExecuteQuery("ALTER ROLE [db_owner] ADD MEMBER [" + user.Replace("]", "]]") + "]");
            ExecuteQuery("GRANT SUBSCRIBE QUERY NOTIFICATIONS TO [" + user.Replace("]", "]]") + "]");
            ExecuteQuery("GRANT RECEIVE ON QueryNotificationErrorsQueue TO [" + user.Replace("]", "]]") + "]");
            ExecuteQuery("GRANT CREATE SERVICE TO [" + user.Replace("]", "]]") + "]");
            ExecuteQuery("GRANT CREATE QUEUE TO [" + user.Replace("]", "]]") + "]");
            ExecuteQuery("GRANT CREATE PROCEDURE TO [" + user.Replace("]", "]]") + "]");
        }

        /// <summary>
        /// Builds a quoted list for SQL IN clauses from Username and Groups, with groups split on
        /// ',', '|' or ';'. Example: user bob and Groups "Ventes;Admin" give
        /// "'bob','Ventes','Admin'". A separator in first position is left as is because the checks
        /// use &gt; 0.
        /// </summary>
        public string UserAndGroups()
        {
            string ug = Groups ?? "";
            if (ug != "")
            {
                ug = ug.Replace("'", "''");
                if (ug.IndexOf(',') > 0) ug = ug.Replace(",", "','");
                if (ug.IndexOf('|') > 0) ug = ug.Replace("|", "','");
                if (ug.IndexOf(';') > 0) ug = ug.Replace(";", "','");
            }
            return "'" + (Username ?? "").Replace("'", "''") + "'" + (ug != "" ? ",'" + ug + "'" : "");
        }

        /// <summary>
        /// Server clock; any non-DateTime result, including the "" returned on failure, falls back
        /// to the local clock.
        /// </summary>
        public DateTime GetDate() => GetDataScalar("SELECT GETDATE()") as DateTime? ?? DateTime.Now;

        /// <summary>
        /// Returns the text after the first segment that starts with "password=" in any case; a
        /// segment with spaces before '=' is not found and gives "".
        /// </summary>
        public string PassWord()
        {
            string[] ls = (ConnectionString ?? "").Split(";");
            foreach (string part in ls)
            {
                if (part.StartsWith("password=", StringComparison.CurrentCultureIgnoreCase))
                {
                    return part[9..];
                }
            }
            return "";
        }

        /// <summary>
        /// Reads the Service Broker flag of the current database; any failure or non-bool result
        /// counts as inactive.
        /// </summary>
        public bool SQLNotificationIsActive() => GetDataScalar("SELECT IS_BROKER_ENABLED FROM SYS.DATABASES WHERE NAME = '" + (Database ?? "").Replace("'", "''") + "'") as bool? ?? false;

        /// <summary>
        /// Applies query.sql from the working directory when connected as dbo and the file differs
        /// from the last applied text stored in the Update_Query config; the text is stored before
        /// running, so a script that fails is not rerun until the file changes.
        /// </summary>
        public void UpdateDataBase()
        {
            string _filename = "query.sql";
            if (Username == "dbo" && File.Exists(_filename))
            {
                string query = File.ReadAllText(_filename);
                if (GetConfig("Update_Query") != query)
                {
                    SetConfig("Update_Query", query);
                    ExecuteQueries(query);
                    ExecuteQuery("EXEC Sys_Security");
                }
            }
        }

        /// <summary>
        /// Substitutes row data into the expression through General.ReplaceAcc, then evaluates it;
        /// with no user, and so no working connection, it returns false or "" at once.
        /// </summary>
        public object? CompileFunction(List<DataRow> rDatas, string function, bool boolResult = false)
        {
            if (function == null || Username == "") return boolResult ? false : "";
            return CompileFunction(General.ReplaceAcc(rDatas, function), boolResult);
        }

        /// <summary>
        /// Evaluates a SQL expression or statement and returns its text result, or a bool when
        /// boolResult is set. Some cases are answered without the server: empty text, plain
        /// numbers, values General.IsTrue or IsFalse accept, "x=x" forms and entries in
        /// General.CompilResult.
        /// </summary>
        public object? CompileFunction(string function, bool boolResult = false)
        {
            if (function == null) return boolResult ? false : "";

            if (function == "") return boolResult ? false : "";
            // Numbers other than 0 and 1 are returned as text; 0 and 1 go on to the IsTrue and
            // IsFalse checks below.
            if (General.IsNumeric(function) && function != "0" && function != "1") return function;

            // Lines starting with -- are removed after CRLF is normalised to CR; fl is a lowercase
            // copy without spaces, quotes or line breaks, used only for the quick checks and the
            // keyword test.
            function = function.Replace("\r\n", "\r");
            string FL = "";
            foreach (string line in function.Split('\r'))
            {
                if (!line.StartsWith("--")) FL += line + "\r";
            }
            if (FL.EndsWith('\r')) FL = FL[..^1];
            function = FL;
            string fl = function.ToLower().Replace(" ", "").Replace("'", "").Replace("\r", "");

            if (General.IsTrue(fl)) return true;
            if (General.IsFalse(fl)) return false;
            // If it gets this far, "'A' = 'a'" becomes "a=a" in fl and yields true without a
            // query.
            if (IsTrivialEquality(fl)) return true;

            if (General.CompilResult.TryGetValue(function, out var result4compile)) return result4compile;

            string fx = function;
            // Statements starting with SELECT, EXEC, IF or DECLARE run as written, and anything
            // else is wrapped as an expression. Example: "A > B" with boolResult becomes SELECT
            // CONVERT(Bit, IIF(A > B, 1, 0)), and without it SELECT (A > B); IIF and CASE forms
            // always get the plain SELECT wrapper.
            if (!fl.StartsWith("select")
                && !fl.StartsWith("exec")
                && !fl.StartsWith("if")
                && !fl.StartsWith("declare")
                )
            {
                if (fl.StartsWith("iif") || fl.StartsWith("case")) fx = $"SELECT ({fx})";
                else fx = boolResult  ? $"SELECT CONVERT(Bit, IIF({fx}, 1, 0))" : $"SELECT ({fx})";
            }
            object? re = null;
            try
            {
                // Every row's first column is joined with CRLF and the last CRLF trimmed; when
                // GetDataQuery fails and returns null, the cleaned function text itself becomes
                // the result.
                DataTable? dt = GetDataQuery(fx);
                if (dt != null)
                {
                    foreach (DataRow dr in dt.Rows)
                    {
                        re += $"{dr[0]}\r\n";
                    }
                    if (re != null) re = $"{re}"[..^2];
                }
                else re = function;
            }
            catch { re = function; }
            // An empty result set gives false or ""; with boolResult the text is finally passed
            // through General.IsTrue.
            re ??= boolResult ? false : "";
            if (boolResult) return General.IsTrue($"{re}");
            return re;
        }

        /// <summary>
        /// Creates a table from delimited text whose first line holds column names: an ID
        /// uniqueidentifier primary key defaulting to newid() plus one nvarchar(500) column per
        /// header, then inserts the remaining lines as string values.
        /// </summary>
        public void CreateTableFromDatas(string tableName, string datas, string sepLine = "\r\n", string sepColumn = "\t")
        {
            string[] fl = datas.Split(sepLine);
            int i = 0;
            if (fl == null) { General.MessageView("Données non valide", "CreateTableFromDatas", 0, General.TypeMessage.Error); return; }
            // At least a header and one more line are required, and the header must contain the
            // column separator; otherwise a message is shown and nothing is created.
            if (fl.Length < 2) { General.MessageView("Données non valide", "CreateTableFromDatas", 0, General.TypeMessage.Error); return; }
            if (!fl[0].Contains(sepColumn)) { General.MessageView("Données non valide", "CreateTableFromDatas", 0, General.TypeMessage.Normal); return; }
            string tn = tableName.Replace("]", "]]");
            string createScript = $"CREATE TABLE [{tn}]([ID] [uniqueidentifier] ROWGUIDCOL  NOT NULL CONSTRAINT [{tn} _ID] DEFAULT (newid()),";
            string lg;
            string insert = "INSERT [" + tn + "](";
            foreach (string tt in fl[0].Split(sepColumn))
            {
                // Header names have quotes, spaces and parentheses turned into underscores, a
                // purely numeric name gets a leading underscore, and ] is doubled for the
                // bracketed identifier. Example: "Prix (HT)" becomes [Prix__HT_].
                lg = tt.Replace("\r", "").Replace("\n", "").Replace("'", "_").Replace(" ", "_").Replace("(", "_").Replace(")", "_").Replace("'", "_").Replace("\"", "_");
                if (General.IsNumeric(lg)) lg = "_" + lg;
                lg = lg.Replace("]", "]]");
                createScript += "[" + lg + "] [nvarchar](500) NULL,";
                insert += "[" + lg + "],";
            }
            createScript += "CONSTRAINT [PK_" + tn + "] PRIMARY KEY CLUSTERED ([ID] Asc) WITH (PAD_INDEX  = OFF, STATISTICS_NORECOMPUTE  = OFF, IGNORE_DUP_KEY = OFF, ALLOW_ROW_LOCKS  = ON, ALLOW_PAGE_LOCKS  = ON, FILLFACTOR = 90) ON [PRIMARY]) ON [PRIMARY]";
            insert = insert[..^1] + ")\r\n";
            // A failed CREATE stops here, so no inserts are attempted.
            if (ExecuteQuery(createScript, true) == -2) return;
            createScript = "VALUES\r\n";
            foreach (string gl in fl)
            {
                if (i > 0 && gl != "" && gl.Contains(sepColumn))
                {
                    string[] cvv = gl.Split(sepColumn);
                    createScript += "(";
                    foreach (string glk in cvv)
                    {
                        lg = glk.Replace("'", "''");
                        // Each cell is quoted with ' doubled and one leading CR or LF removed;
                        // lines that are empty or lack the separator are skipped.
                        if (lg != "") if (lg[0] == '\r' || lg[0] == '\n') lg = lg[1..];
                        createScript += "'" + lg + "',";
                    }
                    createScript = createScript[..^1] + "),\r\n";
                    if (i % 1000 == 0)
                    {
                        General.MessageView($"Insertion de l'enregistrement {i}/{fl.Length}", "PolyData_CreateTableFromDatas", i * 100 / fl.Length, General.TypeMessage.Normal);
                        ExecuteQuery(insert + createScript[..^3], true);
                        createScript = "VALUES\r\n";
                    }
                }
                i += 1;
            }
            // Sends the last partial batch when rows are left after the final multiple of 1000.
            if (createScript != "VALUES\r\n") ExecuteQuery(insert + createScript[..^3], true);
        }

        /// <summary>
        /// Records an entry in SYS_JOURNAL_EVT, with id in NOM_CHAMP and msg in ANCIENNE_VALEUR; a
        /// null id is stored as an empty string.
        /// </summary>
        public void WriteErrorInEventLog(string id, string msg)
        {
            ExecuteQuery($"INSERT SYS_JOURNAL_EVT (NOM_CHAMP, ANCIENNE_VALEUR) SELECT '{(id ?? "").Replace("'", "''")}', '{msg.Replace("'", "''")}'");
        }

        /// <summary>
        /// Posts the query as form fields to ApiUrl + "/post" and returns the response body; a
        /// non-success status gives "COM:Pas de réseau" and an exception gives "ERR:" plus its
        /// message, so the result is never null.
        /// </summary>
        private async Task<string> PostWs(string sql, bool scalar = false, int timeOut = 30000)
        {
            try
            {
                var client = new HttpClient { Timeout = TimeSpan.FromMilliseconds(timeOut) };
                var content = new FormUrlEncodedContent([
                    new KeyValuePair<string, string>("key", ApiKey??""),
                    new KeyValuePair<string, string>("query", sql),
                    new KeyValuePair<string, string>("scalar", scalar.ToString().ToLower()),
                    new KeyValuePair<string, string>("outputformat", "xml"),
                    new KeyValuePair<string, string>("Sequoia_Call", ConfianceKey)
                ]);

                var rp = await client.PostAsync(ApiUrl + "/post", content).ConfigureAwait(false);
                if (rp.IsSuccessStatusCode)
                {
                    string responseBody = await rp.Content.ReadAsStringAsync().ConfigureAwait(false);
                    return responseBody;
                }
                return "COM:Pas de réseau";
            }
            catch(Exception  ex) 
            { 
                return "ERR:"+ex.Message;
            }
        }

        /// <summary>
        /// Maps table aliases to table names in a query. All JOIN forms are rewritten as FROM and
        /// AS is removed, so the regex captures each "FROM table alias" pair. Example: "SELECT *
        /// FROM Orders o INNER JOIN Clients AS c ON ..." gives o to Orders and c to Clients. Keys
        /// ignore case, and a repeated alias keeps the last table.
        /// </summary>
        public static Dictionary<string, string> ExtractTableAliases(string sql)
        {
            sql = sql.Replace("INNER JOIN", "FROM", StringComparison.CurrentCultureIgnoreCase)
                    .Replace("LEFT JOIN", "FROM", StringComparison.CurrentCultureIgnoreCase)
                    .Replace("RIGHT JOIN", "FROM", StringComparison.CurrentCultureIgnoreCase)
                    .Replace("CROSS JOIN", "FROM", StringComparison.CurrentCultureIgnoreCase)
                    .Replace("FULL JOIN", "FROM", StringComparison.CurrentCultureIgnoreCase);
            sql = Regex.Replace(Regex.Replace(sql, @"\bJOIN\b", "FROM", RegexOptions.IgnoreCase), @"\bAS\b", "", RegexOptions.IgnoreCase);
            Dictionary<string, string> tooo = new(StringComparer.OrdinalIgnoreCase);

            var matches = Rg_AnalyseSqlTable().Matches(sql);
            foreach (Match m in matches)
            {
                if (m.Groups[1].Success && m.Groups[2].Success)
                    tooo[GetAlias(m.Groups[1].Value, m.Groups[2].Value)] = m.Groups[1].Value;
            }
            return tooo;
        }

        /// <summary>
        /// When the word after a table is not an alias, as WHERE in "FROM Orders WHERE ...", the
        /// table maps to itself. The test is a substring check, so an alias containing where, join,
        /// select or from is also replaced by the table name; a trailing ')' is dropped first.
        /// </summary>
        private static string GetAlias(string table, string alias)
        {
            if (alias.EndsWith(')')) alias = alias[..^1];
            string[] keywords = { "where", "join", "select", "from" };
            if (keywords.Any(keyword => alias.Contains(keyword, StringComparison.OrdinalIgnoreCase)))
                return table;
            return alias;
        }
        /// <summary>
        /// Captures the two whitespace-separated tokens after each FROM: group 1 is the table,
        /// group 2 its alias or the next keyword.
        /// </summary>
        [GeneratedRegex(@"\bFROM\s+([^\s]+)\s+([^\s]+)", RegexOptions.IgnoreCase, "fr-FR")]
        private static partial Regex Rg_AnalyseSqlTable();

        /// <summary>
        /// Concatenates the syscomments text chunks of the named object in colid order to rebuild
        /// its full definition; a failed query gives "".
        /// </summary>
        public string GetContentObject(string name) => string.Concat(GetDataQuery("SELECT c.text FROM sysobjects o INNER JOIN syscomments c on o.id = c.id WHERE o.name = '" + name.Replace("'", "''") + "' ORDER BY colid")?.Rows.Cast<DataRow>().Select(r => $"{r[0]}") ?? []);


        /// <summary>
        /// True only for text with exactly one '=' and identical sides, such as "a=a"; "a==a"
        /// splits into three parts and gives false.
        /// </summary>
        internal static bool IsTrivialEquality(string fl)
        {
            string[] parts = fl.Split('=');
            if (parts.Length == 2) return parts[0].Trim() == parts[1].Trim();
            return false;
        }
    }
#pragma warning restore IDE1006
}
