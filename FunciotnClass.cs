/*
 * Gathers the helpers a Web Forms application uses for SQL Server and Visual FoxPro data access,
 * text and date conversion, control binding, schema changes, mail, SMS and license checks. Most
 * SQL helpers open a fresh connection into the shared Connection field through OpenConnection and
 * close it in a finally block through CloseConnection, so one instance serves one call at a time.
 * ExecuteCommand, ExecuteScalar and ExecuteScalarString retry deadlocks. The schema helpers first
 * count catalog rows with ExecuteScalar, then run DDL through ExecuteCommand. Dates travel as
 * day/month/year text and are swapped to month/day/year for SQL literals. License fields in
 * Company_Setup pass through the self-inverse EncryptString and are compared with GetHash values.
 */
using Chilkat;
using System;
using System.Configuration;
using System.Data;
using System.Data.OleDb;
using System.Data.SqlClient;
using System.Data.SqlTypes;
using System.Drawing;
using System.IO;
using System.Management;
using System.Net;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;
using System.Web.UI.WebControls;
using static System.Configuration.ConfigurationManager;

public class FunciotnClass
{
    public static bool flag = false;
    public static bool mflag = false;
    private static int UniqueQueryId = 0;
    /// <summary>
    /// Cached machine fingerprint, empty until the first FingerPrint call fills it; being static,
    /// it is shared by every instance for the life of the application domain.
    /// </summary>
    private static string fingerPrint = string.Empty;
    public static string userName = "";

    private string _ipAddress;
    /// <summary>
    /// Mail client shared by the send methods; each send replaces it with a new MailMan and
    /// disposes it in its finally block.
    /// </summary>
    private Chilkat.MailMan MailBox1;
    /// <summary>
    /// Set by OpenConnection and closed by CloseConnection; every SQL helper overwrites it, so a
    /// call on one instance must not start while another call's connection is still in use.
    /// </summary>
    public SqlConnection Connection;

    /// <summary>
    /// Last command built by ExecuteCommand, ExecuteScalar, ExecuteScalarString or ExecuteReader;
    /// the first three dispose it in their finally blocks, ExecuteReader leaves it to the reader's
    /// owner.
    /// </summary>
    private SqlCommand command;

    private GetIPAddress getIPAddressObj = new GetIPAddress();

    public string IPAddress
    {
        get { return _ipAddress; }
        set { _ipAddress = value; }
    }
    private static Exception _LastException;
    public static Exception LastException
    {
        get { return _LastException; }
        set
        {
            // Assigning the exception already stored changes nothing; any other value, null
            // included, replaces it.
            if (value != _LastException)
            {
                _LastException = value;
            }
        }
    }
    /// <summary>
    /// Passed to MailMan.UnlockComponent before every send; if unlocking fails, the send methods
    /// return the library's error text instead of sending.
    /// </summary>
    public static string ChilkatUnlockComponent = "CHILKAT_UNLOCK_CODE";
    #region Database Connection

    public FunciotnClass()
    { }

    /// <summary>
    /// Builds a new SqlConnection from the ConnectionString entry and opens it. A missing entry
    /// causes a NullReferenceException that is rethrown as Application Error; SQL failures come
    /// back as Database Error, both keeping the original as inner exception.
    /// </summary>
    public void OpenConnection()
    {
        try
        {
            // ConnectionStrings is the ConfigurationManager property brought in by the using
            // static directive.
            Connection = new SqlConnection(ConnectionStrings["ConnectionString"].ToString());
            Connection.Open();
        }
        catch (SqlException ex)
        {
            throw new Exception("Database Error: " + ex.Message, ex);
        }
        catch (Exception ex)
        {
            throw new Exception("Application Error: " + ex.Message, ex);
        }
    }

    /// <summary>
    /// Returns the Developed_By app setting, or the built-in default when the key is absent or
    /// reading the configuration throws.
    /// </summary>
    public string DevelopedBy()
    {
        string lsDevelopedBy = "Vendor Name";
        try
        {
            if (ConfigurationManager.AppSettings["Developed_By"] != null)
            {
                lsDevelopedBy = ConfigurationManager.AppSettings["Developed_By"];
            }
        }
        catch { lsDevelopedBy = "Vendor Name"; }
        return lsDevelopedBy;
    }

    /// <summary>
    /// Same pattern for Software_Version: the setting when present, otherwise the built-in default.
    /// </summary>
    public string SoftwareVersion()
    {
        string lsSoftwareVersion = "CCS 2.0.0.5";
        try
        {
            if (ConfigurationManager.AppSettings["Software_Version"] != null)
            {
                lsSoftwareVersion = ConfigurationManager.AppSettings["Software_Version"];
            }
        }
        catch { lsSoftwareVersion = "CCS 2.0.0.5"; }
        return lsSoftwareVersion;
    }

    /// <summary>
    /// Same pattern for Developed_By_Website.
    /// </summary>
    public string DevelopedByWebsite()
    {
        string lsDevelopedByWebsite = "http://www.vendor.example";
        try
        {
            if (ConfigurationManager.AppSettings["Developed_By_Website"] != null)
            {
                lsDevelopedByWebsite = ConfigurationManager.AppSettings["Developed_By_Website"];
            }
        }
        catch { lsDevelopedByWebsite = "http://www.vendor.example"; }
        return lsDevelopedByWebsite;
    }

    /// <summary>
    /// Closes and disposes only when a connection exists and is not already closed; the field keeps
    /// the disposed object, so the next OpenConnection must replace it before any use.
    /// </summary>
    public void CloseConnection()
    {
        if ((Connection != null) && (Connection.State != ConnectionState.Closed))
        {
            Connection.Close();
            Connection.Dispose();
        }
    }

    /// <summary>
    /// Returns the Master_Password app setting as stored, or null when the key is missing.
    /// </summary>
    public string MasterPassword()
    {
        return ConfigurationManager.AppSettings["Master_Password"];
    }

    /// <summary>
    /// Doubles each single quote so the value can sit inside a quoted SQL literal: it's becomes
    /// it''s. Null passes through as null, which concatenates into SQL text as nothing.
    /// </summary>
    private static string EscapeSql(string value)
    {
        return value == null ? null : value.Replace("'", "''");
    }

    /// <summary>
    /// Runs a query on a new connection and returns every row in a DataTable. The adapter and
    /// connection are released in finally, so the connection is closed even when Fill throws;
    /// errors are rethrown with the SQL text appended, SQL errors also with their error number.
    /// </summary>
    public DataTable GetData(string sqlString)
    {
        OpenConnection();
        SqlDataAdapter sda = new SqlDataAdapter(sqlString, Connection);
        DataTable data = new DataTable();
        try
        {
            sda.Fill(data);
        }
        catch (SqlException sqlException)
        {
            throw new Exception("Database Error: " + sqlException.Number + sqlException.Message + " SQL STATEMENT :" + sqlString, sqlException);
        }
        catch (Exception ex)
        {
            throw new Exception("Application Error: " + ex.Message + " SQL STATEMENT :" + sqlString, ex);
        }
        finally
        {
            sda.Dispose();
            this.CloseConnection();
        }
        return data;
    }

    /// <summary>
    /// Queries the DBF files in the folder dbfPath through the Visual FoxPro ODBC driver, opened
    /// non-exclusive so other processes can keep the files open. The connection lives only for this
    /// call, and any failure is rethrown as Application Error with the SQL text.
    /// </summary>
    public DataTable GetData(string dbfPath, string sqlString)
    {
        DataTable data = new DataTable();
        try
        {
            using (System.Data.Odbc.OdbcConnection conn = new System.Data.Odbc.OdbcConnection("Driver={Microsoft Visual FoxPro Driver};SourceType=DBF;SourceDB=" + dbfPath + ";Exclusive=No; Collate=Machine;NULL=NO;DELETED=NO;BACKGROUNDFETCH=NO;"))
            {
                System.Data.Odbc.OdbcCommand cmd = new System.Data.Odbc.OdbcCommand(sqlString, conn);
                conn.Open();
                data.Load(cmd.ExecuteReader());
            }
        }
        catch (Exception ex)
        {
            throw new Exception("Application Error: " + ex.Message + " SQL STATEMENT :" + sqlString, ex);
        }
        return data;
    }

    /// <summary>
    /// Runs a query against the FoxPro data configured in Web.config, preferring
    /// VFPODBCConnectionString and falling back to VFPOLEDBConnectionString. Convert.ToString turns
    /// a missing entry into an empty string, so a missing entry counts as unset; with neither set,
    /// an empty table without columns comes back. Errors are rethrown as a plain message without
    /// the inner exception.
    /// </summary>
    public DataTable ODBCGetData(string sqlString)
    {
        DataTable data = new DataTable();

        try
        {
            if (Convert.ToString(ConnectionStrings["VFPODBCConnectionString"]) != "")
            {
                using (System.Data.Odbc.OdbcConnection conn = new System.Data.Odbc.OdbcConnection(ConnectionStrings["VFPODBCConnectionString"].ToString()))
                {
                    System.Data.Odbc.OdbcCommand cmd = new System.Data.Odbc.OdbcCommand(sqlString, conn);
                    conn.Open();
                    data.Load(cmd.ExecuteReader());
                    conn.Close();
                }
            }
            else
            {
                if (Convert.ToString(ConnectionStrings["VFPOLEDBConnectionString"]) != "")
                {
                    using (OleDbConnection conn1 = new OleDbConnection(ConnectionStrings["VFPOLEDBConnectionString"].ToString()))
                    {
                        OleDbCommand cmd = new OleDbCommand(sqlString, conn1);
                        conn1.Open();
                        data.Load(cmd.ExecuteReader());
                        conn1.Close();
                    }
                }
            }
        }
        catch (Exception e)
        {
            throw new Exception("Error :" + e.Message);
        }
        return data;
    }

    /// <summary>
    /// Runs a non-query through the same ODBC-then-OLE DB choice as ODBCGetData and returns the
    /// affected row count. Any exception, and the case where neither connection string is set,
    /// yields -1.
    /// </summary>
    public int ODBCExecuteCommand(string sqlString)
    {
        int affectedrows = -1;
        try
        {
            if (Convert.ToString(ConnectionStrings["VFPODBCConnectionString"]) != "")
            {
                using (System.Data.Odbc.OdbcConnection conn = new System.Data.Odbc.OdbcConnection(ConnectionStrings["VFPODBCConnectionString"].ToString()))
                {
                    System.Data.Odbc.OdbcCommand cmd = new System.Data.Odbc.OdbcCommand(sqlString, conn);
                    conn.Open();
                    affectedrows = cmd.ExecuteNonQuery();
                }
            }
            else
            {
                if (Convert.ToString(ConnectionStrings["VFPOLEDBConnectionString"]) != "")
                {
                    using (OleDbConnection conn1 = new OleDbConnection(ConnectionStrings["VFPOLEDBConnectionString"].ToString()))
                    {
                        OleDbCommand cmd = new OleDbCommand(sqlString, conn1);
                        conn1.Open();
                        affectedrows = cmd.ExecuteNonQuery();
                    }
                }
            }
        }
        catch
        {
            affectedrows = -1;
        }
        return affectedrows;
    }

    /// <summary>
    /// Returns the first column of the first row as an int through the ODBC or OLE DB connection.
    /// Every failure is caught and returns -1, so a query whose real result is -1 looks the same as
    /// an error; on the ODBC path Convert.ToInt32 turns a missing row into 0.
    /// </summary>
    public int ODBCExecuteScalar(string sqlString)
    {
        int resvalue = -1;
        try
        {
            if (Convert.ToString(ConnectionStrings["VFPODBCConnectionString"]) != "")
            {
                using (System.Data.Odbc.OdbcConnection conn = new System.Data.Odbc.OdbcConnection(ConnectionStrings["VFPODBCConnectionString"].ToString()))
                {
                    System.Data.Odbc.OdbcCommand cmd = new System.Data.Odbc.OdbcCommand(sqlString, conn);
                    conn.Open();
                    resvalue = Convert.ToInt32(cmd.ExecuteScalar());
                }
            }
            else
            {
                if (Convert.ToString(ConnectionStrings["VFPOLEDBConnectionString"]) != "")
                {
                    using (OleDbConnection conn1 = new OleDbConnection(ConnectionStrings["VFPOLEDBConnectionString"].ToString()))
                    {
                        OleDbCommand cmd = new OleDbCommand(sqlString, conn1);
                        conn1.Open();
                        resvalue = (int)cmd.ExecuteScalar();
                    }
                }
            }
        }
        catch
        {
            resvalue = -1;
        }
        return resvalue;
    }

    /// <summary>
    /// Returns an empty DataTable whose columns carry the table's names and types: the always-false
    /// 1 = 2 filter keeps every row out while the adapter still reads the result schema. tableName
    /// is inserted into the SQL text as given.
    /// </summary>
    public DataTable GetSchema(string tableName)
    {
        OpenConnection();
        SqlDataAdapter sda = new SqlDataAdapter("SELECT * FROM " + tableName + " WHERE 1 = 2 ", Connection);
        DataTable datatbl = new DataTable();

        try
        {
            sda.Fill(datatbl);
        }
        catch (SqlException sqlException)
        {
            throw new Exception("Database Error: " + sqlException.Number + sqlException.Message, sqlException);
        }
        catch (Exception ex)
        {
            throw new Exception("Application Error: " + ex.Message, ex);
        }
        finally
        {
            sda.Dispose();
            this.CloseConnection();
        }
        return datatbl;
    }



    /// <summary>
    /// Runs a statement that returns no rows and gives back the ExecuteNonQuery count, which is -1
    /// for statements such as DDL. Each attempt opens and closes its own connection. SQL Server
    /// error 1205, deadlock victim, makes it wait and try again with no retry limit; any other
    /// error ends the loop with an exception carrying the SQL text.
    /// </summary>
    public int ExecuteCommand(string sqlString)
    {


        // Dropdown placeholders bound by BindDropDown carry the value --Select--; wherever that
        // value appears quoted as '--Select--' in the SQL text it becomes NULL. Text containing
        // Save_Script anywhere is left untouched.
        if (!sqlString.Contains("Save_Script"))
            sqlString = sqlString.Replace("'--Select--'", "NULL");

        bool blnExecuted = false;
        int affectedRows = -1;
        Random randNum = new Random(); //Instantiate Random Number Generator
        while (!blnExecuted)
        {
            try
            {
                OpenConnection();
                command = new SqlCommand(sqlString, Connection);
                affectedRows = command.ExecuteNonQuery();
                blnExecuted = true;
            }
            catch (SqlException sqlException)
            {
                // 1205 is the deadlock-victim error. Random.Next excludes its upper bound, so the
                // wait is 1000 to 4999 ms, which spreads the retries of competing sessions apart.
                if (sqlException.Number == 1205)
                {
                    System.Threading.Thread.Sleep(randNum.Next(1000, 5000));
                }
                else
                {
                    throw new Exception("Database Error : " + sqlException.Message + " in " + sqlString, sqlException);
                }
            }
            catch (Exception ex)
            {
                throw new Exception("Application Error : " + ex.Message + " in " + sqlString, ex);
            }
            finally
            {
                // Runs after every attempt, the deadlock case included, so the next pass starts
                // with a fresh command and a fresh connection.
                if (command != null)
                    command.Dispose();
                this.CloseConnection();
            }
        }

        return affectedRows;
    }

    /// <summary>
    /// Returns the first column of the first row as an int, with the same deadlock retry as
    /// ExecuteCommand. Convert.ToInt32 turns a missing row, which comes back as null, into 0, and
    /// converts numeric results such as the decimal from SCOPE_IDENTITY.
    /// </summary>
    public int ExecuteScalar(string sqlString)
    {
        bool blnExecuted = false;
        int resValue = -1;
        Random randNum = new Random();
        while (!blnExecuted)
        {
            try
            {
                OpenConnection();
                command = new SqlCommand(sqlString, Connection);
                resValue = Convert.ToInt32(command.ExecuteScalar());
                blnExecuted = true;
            }
            catch (SqlException sqlException)
            {
                if (sqlException.Number == 1205)
                {
                    System.Threading.Thread.Sleep(randNum.Next(1000, 5000));
                }
                else
                {
                    throw new Exception("Database Error: " + sqlException.Message + " " + sqlString, sqlException);
                }
            }
            catch (Exception ex)
            {
                throw new Exception("Application Error: " + ex.Message + " " + sqlString, ex);
            }
            finally
            {
                if (command != null)
                    command.Dispose();
                this.CloseConnection();
            }
        }

        return resValue;
    }

    /// <summary>
    /// Same retry loop as ExecuteScalar but returns the value as text. Convert.ToString gives an
    /// empty string both for no row and for a NULL value.
    /// </summary>
    public string ExecuteScalarString(string sqlString)
    {
        bool blnExecuted = false;
        string resString = string.Empty;
        Random randNum = new Random();
        while (!blnExecuted)
        {
            try
            {
                OpenConnection();
                command = new SqlCommand(sqlString, Connection);
                // A CommandTimeout of 0 lets the command run with no time limit.
                command.CommandTimeout = 0;
                resString = Convert.ToString(command.ExecuteScalar());
                blnExecuted = true;
            }
            catch (SqlException sqlException)
            {
                if (sqlException.Number == 1205)
                {
                    System.Threading.Thread.Sleep(randNum.Next(1000, 5000));
                }
                else
                {
                    throw new Exception("Database Error: " + sqlException.Message + " IN " + sqlString, sqlException);
                }
            }
            catch (Exception ex)
            {
                throw new Exception("Application Error: " + ex.Message + " IN " + sqlString, ex);
            }
            finally
            {
                if (command != null)
                    command.Dispose();
                this.CloseConnection();
            }
        }

        return resString;
    }

    /// <summary>
    /// Returns an open reader with CommandBehavior.CloseConnection, so closing the reader closes
    /// its connection; the caller owns the reader and must close it. There is no deadlock retry and
    /// no error wrapping here, and a later call on this instance replaces the Connection field
    /// while the reader still uses the earlier connection.
    /// </summary>
    public SqlDataReader ExecuteReader(string sqlString)
    {
        OpenConnection();
        command = new SqlCommand(sqlString, Connection);
        return command.ExecuteReader(CommandBehavior.CloseConnection);
    }
    #endregion

    #region TypeCaste_FormateString

    /// <summary>
    /// Takes the two characters after the first space of a date-time text in the form date HH:mm,
    /// which is the hour. Text shorter than 8 characters, or with no space after position 0, gives
    /// 00.
    /// </summary>
    public string DateToTimeHr(string dtDateTime)
    {
        if (dtDateTime.Length < 8)
            dtDateTime = "00";
        else if (dtDateTime.IndexOf(' ') > 0)
        {
            // Exactly two characters are read after the space, so a remainder of one character
            // throws ArgumentOutOfRangeException.
            dtDateTime = dtDateTime.Substring(dtDateTime.IndexOf(' ') + 1, 2);
        }
        else
            dtDateTime = "00";

        return dtDateTime;
    }

    /// <summary>
    /// Reads the minute from the same date HH:mm form: after the first space, offsets +1 and +2
    /// hold the hour, +3 the colon and +4 and +5 the minutes. The hour must have two digits for the
    /// offsets to land on the minutes.
    /// </summary>
    public string DateToTimeMM(string dtDateTime)
    {
        if (dtDateTime.Length < 8)
            dtDateTime = "00";
        else if (dtDateTime.IndexOf(' ') > 0)
        {
            dtDateTime = dtDateTime.Substring(dtDateTime.IndexOf(' ') + 4, 2);
        }
        else
            dtDateTime = "00";
        return dtDateTime;
    }

    /// <summary>
    /// Returns the text before the first colon of the trimmed time, so 14:30 gives 14 and 7 gives
    /// 7; blank input gives 00.
    /// </summary>
    public string TimeToHr(string sTime)
    {
        sTime = sTime.Trim();
        if (string.IsNullOrEmpty(sTime))
        {
            return "00";
        }
        else
        {
            return sTime.Split(':')[0];
        }
    }

    /// <summary>
    /// Returns the part after the first colon, so 14:30:15 gives 30; input without a colon, or
    /// blank input, gives 00.
    /// </summary>
    public string TimeToMM(string sTime)
    {
        sTime = sTime.Trim();
        if (string.IsNullOrEmpty(sTime))
        {
            return "00";
        }
        else
        {
            string[] arrTime = sTime.Split(':');
            if (arrTime.Length > 1)
            {
                return arrTime[1];
            }
            else
                return "00";
        }
    }

    /// <summary>
    /// Swaps the first two slash-separated parts, turning dd/MM/yyyy into MM/dd/yyyy for SQL date
    /// literals. A value made only of slashes and spaces gives an empty string; other input with
    /// fewer than two slashes throws IndexOutOfRangeException.
    /// </summary>
    public string DateToMDY(string dt)
    {
        string[] arrDt;
        arrDt = dt.Split(new char[] { '/' });

        if (dt.Replace('/', ' ').Trim() == "")
            return "";
        else
            return arrDt[1] + "/" + arrDt[0] + "/" + arrDt[2];
    }

    /// <summary>
    /// Like DateToMDY but ready to drop into SQL: an empty input becomes the bare keyword NULL and
    /// a date comes back wrapped in single quotes. Text made only of slashes and spaces still gives
    /// an empty string, not NULL.
    /// </summary>
    public string DateToMDYWithNull(string dt)
    {
        if (dt == "")
            return "NULL";
        else
        {
            string[] arrDt;
            arrDt = dt.Split(new char[] { '/' });

            if (dt.Replace('/', ' ').Trim() == "")
                return "";
            else
                return "'" + arrDt[1] + "/" + arrDt[0] + "/" + arrDt[2] + "'";
        }
    }

    /// <summary>
    /// Swaps day and month like DateToMDY, and the same swap turns month/day/year back into
    /// day/month/year; only an exactly empty input is returned unchanged.
    /// </summary>
    public string ConvertMdy(string dmy)
    {
        if (dmy == "")
            return dmy;

        string[] arrDt;
        arrDt = dmy.Split(new char[] { '/' });
        return arrDt[1] + "/" + arrDt[0] + "/" + arrDt[2];
    }

    /// <summary>
    /// Accepts a day-first date longer than 8 characters, drops anything after the first space and
    /// swaps the first two parts separated by '/' or '-'; the result always uses '/', so dd-MM-yyyy
    /// hh:mm gives MM/dd/yyyy. With both separators present the '-' split runs last and wins.
    /// Shorter input, or fewer than three parts, gives an empty string.
    /// </summary>
    public string DateToMDYDate(string dt)
    {
        string dtString = "";

        if (dt.Length > 8)
        {
            if (dt.IndexOf(' ') > 0)
            {
                dt = dt.Substring(0, dt.IndexOf(' '));
            }
            if (dt.Contains("/"))
            {
                string[] dtarray = dt.Split(new char[] { '/' });
                if (dtarray.Length >= 3)
                {
                    dtString = dtarray[1] + "/" + dtarray[0] + "/" + dtarray[2];
                }

            }
            if (dt.Contains("-"))
            {
                string[] dtarray = dt.Split(new char[] { '-' });
                if (dtarray.Length >= 3)
                {
                    dtString = dtarray[1] + "/" + dtarray[0] + "/" + dtarray[2];
                }
            }


        }
        return dtString;
    }

    /// <summary>
    /// Checks day/month/year text, any time part ignored, by constructing a DateTime; an impossible
    /// day or month throws and gives false. The input must split into exactly three parts on '/'.
    /// </summary>
    public bool IsDate(string sDate)
    {
        if (sDate.Trim() == "")
        {
            return false;
        }
        else
        {
            if (sDate.IndexOf(' ') > 0)
            {
                sDate = sDate.Substring(0, sDate.IndexOf(' '));
            }
            string[] arrayDt;
            arrayDt = sDate.Split(new char[] { '/' });


            if (arrayDt.GetLength(0) != 3)
            {
                return false;
            }

            bool blnDate = true;
            try
            {
                // arrayDt[2] is the year, [1] the month and [0] the day. Non-numeric parts become
                // 0 through StringToInt, and a year, month or day of 0 also throws, so such text
                // fails too.
                new System.DateTime(StringToInt(arrayDt[2]), StringToInt(arrayDt[1]), StringToInt(arrayDt[0]));
            }
            catch
            {
                blnDate = false;
            }
            return blnDate;
        }
    }

    /// <summary>
    /// The third argument is a length, not an end index, and is clipped to the string: abcdef from
    /// 2 with 10 gives cdef, and a start past the last character gives an empty string.
    /// </summary>
    public string SubString(string str, int nStartPos, int nEndPos)
    {
        if (nStartPos > str.Length - 1)
            return "";
        else if (nStartPos + nEndPos > str.Length)
            return str.Substring(nStartPos);
        else
            return str.Substring(nStartPos, nEndPos);

    }
    #endregion

    #region VerifyData
    /// <summary>
    /// Counts rows whose time_stamp, converted to int, equals rowId, and returns false only when
    /// none match. tableName is pasted into the query as given.
    /// </summary>
    public bool CheckTimeStamp(string tableName, int rowId)
    {
        DataTable dtTable = new DataTable();
        string sqlString;

        sqlString = "Select Count(*) as cnt from " + tableName + " where Convert(int, time_stamp) = " + rowId.ToString();
        // The count in Rows[0][0] is read back as text and parsed.
        if (Convert.ToInt32(GetData(sqlString).Rows[0][0].ToString()) == 0)
            return false;

        return true;
    }

    /// <summary>
    /// Counts rows matching condition and returns true if any exist. In Edit mode the row whose
    /// time_stamp equals rowId is left out, so an edited record is not counted as its own
    /// duplicate. condition goes after WHERE as raw SQL.
    /// </summary>
    public bool CheckExisting(string tableName, string condition, string addFlag, int rowId)
    {
        string sqlString;

        sqlString = "Select Count(*) as cnt from " + tableName + " where " + condition;
        // addFlag must be exactly Edit, case-sensitive; any other value checks every row.
        if (addFlag == "Edit")
            sqlString += " and convert(int,time_stamp) <> " + rowId.ToString();

        if (ExecuteScalar(sqlString) > 0)
            return true;
        else
            return false;
    }

    public bool CheckExisting(SqlConnection sqlCon, string tableName, string condition, string addFlag, int rowId)
    {
        string sqlString;

        sqlString = "Select Count(*) as cnt from " + tableName + " where " + condition;
        if (addFlag == "Edit")
            sqlString += " and convert(int,time_stamp) <> " + rowId.ToString();

        if (ExecuteScalar(sqlString) > 0)
            return true;
        else
            return false;
    }

    /// <summary>
    /// decimal.TryParse uses the current culture with number style, so grouping separators, a sign
    /// and surrounding spaces are accepted while letters fail.
    /// </summary>
    public bool IsDecimal(string Value)
    {
        decimal d;
        if (decimal.TryParse(Value, out d))
            return true;
        else
            return false;
    }

    /// <summary>
    /// Accepts a trimmed value of at most 16 characters made only of digits and '+'; the '+' may
    /// appear anywhere, and blank input is rejected.
    /// </summary>
    public bool IsPhoneNo(string Value)
    {
        string sValue = Value.Trim();
        if (!string.IsNullOrEmpty(sValue))
        {
            if (sValue.Length > 16)
            {
                return (false);
            }

            foreach (char ch in sValue)
            {
                if ((ch > '9' || ch < '0') && (ch != '+'))
                {
                    return false;
                }
            }
            return true;
        }
        else
            return false;

    }

    /// <summary>
    /// Accepts a local part of letters, digits, underscore, hyphen and dot, then either a bracketed
    /// numeric address or dotted labels, ending in 2 to 4 letters or 1 to 3 digits and an optional
    /// closing bracket. Top-level names longer than 4 letters are rejected.
    /// </summary>
    public bool isEmail(string Value)
    {
        Regex isEmailr = new Regex(@"^([a-zA-Z0-9_\-\.]+)@((\[[0-9]{1,3}\.[0-9]{1,3}\.[0-9]{1,3}\.)|(([a-zA-Z0-9\-]+\.)+))([a-zA-Z]{2,4}|[0-9]{1,3})(\]?)$");
        if (isEmailr.IsMatch(Value))
            return true;
        else
            return false;
    }

    /// <summary>
    /// Compares column names case-insensitively through ToLower, so SrNo and srno match.
    /// </summary>
    public bool IsColumnInTable(DataTable dtPara, string columnName)
    {
        for (int iColumnCtr = 0; iColumnCtr < dtPara.Columns.Count; iColumnCtr++)
        {
            if (dtPara.Columns[iColumnCtr].ColumnName.ToLower() == columnName.ToLower())
            {
                return true;
            }
        }
        return false;
    }
    #endregion

    #region TypeCaste
    /// <summary>
    /// Returns 0 when any character is not a digit, '.' or '-'; otherwise Convert.ToDecimal parses
    /// with the current culture. Text that passes the character check can still fail to parse, for
    /// example 1-2, which throws FormatException.
    /// </summary>
    public decimal StringToDecimal(string Value)
    {
        if (Value != "")
        {
            foreach (char ch in Value)
            {
                if ((ch > '9' || ch < '0') && (ch != '.' && ch != '-'))
                {
                    return (0);
                }
            }
            return Convert.ToDecimal(Value);
        }
        else
            return decimal.Zero;
    }

    /// <summary>
    /// Returns 0 for null, blank text or any character other than digits, '.' and '-'. Valid text
    /// is parsed as a decimal and cast to int, which drops the fraction toward zero: 12.7 gives 12
    /// and -3.9 gives -3.
    /// </summary>
    public int StringToInt(string Value)
    {
        if (Value == null)
        {
            return 0;
        }

        Value = Value.Trim();

        if (Value == "")
        {
            return 0;
        }

        foreach (char ch in Value)
        {
            if ((ch > '9' || ch < '0') && (ch != '.' && ch != '-'))
            {
                return (0);
            }
        }
        // InvariantCulture fixes '.' as the decimal separator whatever the server's culture.
        return (int)Convert.ToDecimal(Value, System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// After removing dashes only digits are allowed, otherwise an empty string is returned; the
    /// decimal round trip drops leading zeros, so 0123-456 becomes 123456. StringToStrPhoneNo keeps
    /// them.
    /// </summary>
    public string StringToPhoneNo(string Value)
    {
        Value = Value.Trim().Replace("-", "");
        if (Value != "")
        {
            foreach (char ch in Value)
            {
                if ((ch > '9' || ch < '0'))
                {
                    return string.Empty;
                }
            }
            return Convert.ToDecimal(Value).ToString().Replace("-", "");
        }
        else
            return string.Empty;
    }

    /// <summary>
    /// Keeps only the digits, in order, so leading zeros survive: +1 (0)2-3 becomes 1023.
    /// </summary>
    public string StringToStrPhoneNo(string Value)
    {
        Value = Value.Trim().Replace("-", "");
        string result = "";
        foreach (char ch in Value)
        {
            if (ch >= '0' && ch <= '9')
            {
                result = result + ch;
            }
        }
        return result;
    }

    /// <summary>
    /// Normalizes to 1 or 0 as text: 0 and 1 pass through, true and false in any letter case map to
    /// 1 and 0, and anything else, blank included, gives 0.
    /// </summary>
    public string StringToBool(string Value)
    {
        Value = Value.Trim();
        if (Value != "")
        {
            if (Value == "0" || Value == "1")
                return Value;
            else if (Value.ToLower() == "true")
                return "1";
            else if (Value.ToLower() == "false")
                return "0";
        }
        return "0";
    }

    /// <summary>
    /// True only for 1 or true in any letter case, after trimming.
    /// </summary>
    public bool StringToBoolean(string Value)
    {
        if (Value.Trim() == "1" || Value.Trim().ToLower() == "true")
            return true;
        return false;
    }

    /// <summary>
    /// Same rule for any object through ToString, with null giving false. A call whose argument is
    /// typed as string binds to the string overload instead.
    /// </summary>
    public bool StringToBoolean(dynamic Value)
    {
        if (Value != null)
            if (Value.ToString().Trim() == "1" || Value.ToString().Trim().ToLower() == "true")
                return true;

        return false;
    }

    /// <summary>
    /// #FF8000 gives red 255, green 128, blue 0. Anything not starting with '#' or not exactly 7
    /// characters long gives White; non-hex digits make HexToInt throw FormatException.
    /// </summary>
    public System.Drawing.Color HexToColor(string hexString)
    {
        Color actColor;
        int r = 0, g = 0, b = 0;

        if (hexString.StartsWith("#") && hexString.Length == 7)
        {
            r = HexToInt(hexString.Substring(1, 2));
            g = HexToInt(hexString.Substring(3, 2));
            b = HexToInt(hexString.Substring(5, 2));

            actColor = System.Drawing.Color.FromArgb(r, g, b);
        }
        else
            actColor = System.Drawing.Color.White;
        return (actColor);
    }

    /// <summary>
    /// Parses hex digits without a 0x prefix: FF gives 255.
    /// </summary>
    public int HexToInt(string intValue)
    {
        return int.Parse(intValue, System.Globalization.NumberStyles.AllowHexSpecifier);
    }

    /// <summary>
    /// Left-pads with zeros up to length: 5 with length 4 gives 0005; a value already that long or
    /// longer is returned unchanged.
    /// </summary>
    public string CharSlNo(int value, int length)
    {
        string sValue = value.ToString();
        for (int i = sValue.Length; i < length; i++)
        {
            sValue = "0" + sValue;
        }
        return sValue;
    }
    #endregion

    #region DataTableFunction
    /// <summary>
    /// field is a DataView sort expression such as Name DESC; the returned table is a new copy and
    /// dt keeps its own order.
    /// </summary>
    public DataTable SortDataTable(DataTable dt, string field)
    {
        DataView dv = new DataView(dt);
        dv.Sort = field;
        return dv.ToTable();
    }

    /// <summary>
    /// Returns MAX(fieldName) plus 1, or 1 when MAX yields NULL on an empty table, which reads back
    /// as empty text. The maximum is parsed from text, so the column must hold whole numbers.
    /// </summary>
    public int GenerateNewRecId(string tableName, string fieldName)
    {
        DataTable dtTable = new DataTable();
        try
        {
            dtTable = GetData("Select Max(" + fieldName + ") as MaxNo from " + tableName);
            if (dtTable.Rows[0][0].ToString() == "")
                return 1;
            else
                return Convert.ToInt32(dtTable.Rows[0][0].ToString()) + 1;
        }
        catch (Exception e)
        {
            throw new Exception("Error: " + e.Message, e);
        }
    }

    /// <summary>
    /// Clone copies only the columns and constraints; each row matching the DataTable filter
    /// expression is then imported with its values and row state, leaving dtRecords untouched.
    /// </summary>
    public DataTable FilterRecords(DataTable dtRecords, string filterCondition)
    {
        DataTable dtTempRecords = dtRecords.Clone();
        foreach (DataRow dr in dtRecords.Select(filterCondition))
        {
            dtTempRecords.ImportRow(dr);
        }
        return dtTempRecords;
    }

    /// <summary>
    /// Same as the two-argument form, with rows imported in the order given by sortExpression.
    /// </summary>
    public DataTable FilterRecords(DataTable dtRecords, string filterCondition, string sortExpression)
    {
        DataTable dtTempRecords = dtRecords.Clone();
        foreach (DataRow dr in dtRecords.Select(filterCondition, sortExpression))
        {
            dtTempRecords.ImportRow(dr);
        }
        return dtTempRecords;
    }

    /// <summary>
    /// Adds a text column at position 0 and numbers rows into it: the counter starts at seed, is
    /// written into row counter-1, and stops once it passes the row count. With seed 1 and
    /// increment 1, three rows get 1, 2, 3; with seed 2 and increment 2 on five rows only the
    /// second and fourth rows get 2 and 4. The column name must not already exist.
    /// </summary>
    public DataTable addIdentityColumn(DataTable dtPara, string columnName, int seed, int increment)
    {
        DataColumn dtCol = dtPara.Columns.Add(columnName);
        dtCol.SetOrdinal(0);
        for (int iRowCtr = seed; iRowCtr <= dtPara.Rows.Count; iRowCtr += increment)
        {
            dtPara.Rows[iRowCtr - 1][0] = iRowCtr;
        }
        return dtPara;
    }

    /// <summary>
    /// Numbers every row from 1 in a new first column named SrNo.
    /// </summary>
    public DataTable addIdentityColumn(DataTable dtPara)
    {
        return addIdentityColumn(dtPara, "SrNo", 1, 1);
    }

    /// <summary>
    /// Numbers every row from 1 in a new first column with the given name.
    /// </summary>
    public DataTable addIdentityColumn(DataTable dtPara, string columnName)
    {
        return addIdentityColumn(dtPara, columnName, 1, 1);
    }
    #endregion

    #region DatabaseFunction
    /// <summary>
    ///  Insert records of grid to table
    /// </summary>
    /// <param name="dtSubRecords">Table having grid records</param>
    /// <remarks>Column names must be the same as those of actual table</remarks>
    public void InsertSubRecords(string dbTableName, DataTable dtSubRecords, string condition, String primaryFieldName, String primaryValue)
    {
        string tmpStr = "";
        string fieldString, ValueString, insString, strPrintContent;
        fieldString = ValueString = insString = strPrintContent = "";
        // Only rows matching condition are inserted, and each row becomes its own INSERT on its
        // own connection, so rows inserted before a failing row stay in the table.
        dtSubRecords = FilterRecords(dtSubRecords, condition);

        // With a primary field its name leads the column list, and primaryValue, placed as raw SQL
        // text, leads each VALUES list, so the two lists stay aligned.
        if (primaryFieldName != "")
        {
            fieldString = "[" + primaryFieldName + "]";
        }

        //############## Updating Field Name and Field Value
        for (int i = 0; i < dtSubRecords.Columns.Count; i++)
        {
            if (fieldString == "")
            {
                fieldString = "[" + dtSubRecords.Columns[i].ColumnName + "]";
            }
            else
                fieldString = fieldString + ", [" + dtSubRecords.Columns[i].ColumnName + "]";
        }

        for (int k = 0; k < dtSubRecords.Rows.Count; k++)
        {
            ValueString = "";
            // A new command per row, since the parameter names @p0, @p1 and so on repeat for every
            // row.
            SqlCommand insertCommand = new SqlCommand();
            if (primaryValue != "")
            {
                ValueString = primaryValue;
            }
            for (int j = 0; j < dtSubRecords.Columns.Count; j++)
            {
                tmpStr = dtSubRecords.Rows[k][j].ToString();
                //Columns type are checked and replaced for null value
                switch (dtSubRecords.Columns[j].DataType.ToString())
                {
                    // Numeric cells are written into the SQL text as they are; empty ones become
                    // 0, not NULL.
                    case "System.Int16":
                    case "System.Int32":
                    case "System.Int64":
                    case "System.Decimal":
                        if (tmpStr == "")
                        {
                            insString = "0";
                        }
                        else
                            insString = tmpStr;
                        break;
                    case "System.String":
                        if (tmpStr == "")
                        {
                            // An empty string is stored as an empty literal rather than NULL.
                            insString = "''";
                        }
                        else
                        {
                            // A "--Select--" choice is stored as NULL, as ExecuteCommand does with it.
                            insString = "@p" + j;
                            insertCommand.Parameters.AddWithValue(insString, tmpStr == "--Select--" ? (object)DBNull.Value : tmpStr);
                        }
                        break;
                    case "System.DateTime":
                        if (tmpStr == "")
                        {
                            // SqlDateTime.Null prints as Null, which SQL Server reads as the NULL
                            // keyword, so an empty date cell is stored as NULL.
                            SqlDateTime nullDT = SqlDateTime.Null;
                            insString = nullDT.ToString();
                        }
                        else
                            insString = "'" + DateTime.Parse(tmpStr).ToString("MM/dd/yyyy") + "'";
                        break;
                    default:
                        // Any other type, such as bool or Guid, is sent as a typed parameter.
                        insString = "@p" + j;
                        insertCommand.Parameters.AddWithValue(insString, dtSubRecords.Rows[k][j]);
                        break;
                }
                // The first value either starts the list or, when primaryValue was given, follows
                // it after a comma.
                if (ValueString == "")
                {
                    ValueString = insString;
                }
                else
                {
                    ValueString = ValueString + "," + insString;
                }
            }
            // The column order of dtSubRecords decides the VALUES order, so its column names must
            // match the target table.
            tmpStr = "insert into [" + dbTableName + "] (" + fieldString + ") Values (" + ValueString + ")";
            OpenConnection();
            try
            {
                // The command text is set only now, after every value has been added to its
                // parameters.
                insertCommand.CommandText = tmpStr;
                insertCommand.Connection = Connection;
                insertCommand.ExecuteNonQuery();
            }
            finally
            {
                insertCommand.Dispose();
                this.CloseConnection();
            }
        }
    }

    // For Encrypt String
    public string EncryptString(string strString)
    {
        // Reverses the text, then maps each character code c to 155 - c, so applying the method
        // twice gives back the original; the license code both writes and reads Company_Setup
        // values through it. AB reverses to BA, and codes 66 and 65 become 89 and 90, giving YZ.
        string s1 = ReverseString(strString);

        string actString = "";
        foreach (char ch in s1)
        {
            actString += ((char)(155 - ch)).ToString();
        }
        return actString;
    }

    /// <summary>
    /// Builds a reversed copy one char at a time, so a surrogate pair or combining mark is reversed
    /// as separate chars.
    /// </summary>
    public string ReverseString(string strString)
    {
        int lenstr = strString.Length;
        char[] reverseString = new char[lenstr];

        for (int i = 0; i < lenstr; i++)
        {
            reverseString[i] = strString[lenstr - 1 - i];
        }

        return new string(reverseString);
    }

    /// <summary>
    /// Matches only the name in sys.Tables, in any schema, so the same name in two schemas counts
    /// as existing.
    /// </summary>
    public bool IsTableExist(string tableName)
    {
        if (ExecuteScalar("select count(name) from sys.Tables where name='" + tableName + "'") > 0)
            return true;
        else
            return false;
    }

    #endregion

    #region SetDropDown&ListBox

    /// <summary>
    /// Selects the first item whose value matches ignoring case; with no match the first item is
    /// selected rather than keeping the old selection.
    /// </summary>
    public void SelectValue(ref DropDownList ddlSelectDropDown, string value)
    {
        for (int iLoopCounter = 0; iLoopCounter < ddlSelectDropDown.Items.Count; iLoopCounter++)
        {
            if (ddlSelectDropDown.Items[iLoopCounter].Value.ToLower() == value.ToLower())
            {
                ddlSelectDropDown.SelectedIndex = iLoopCounter;
                return;
            }
        }
        if (ddlSelectDropDown.Items.Count > 0)
        {
            ddlSelectDropDown.SelectedIndex = 0;
        }
    }

    /// <summary>
    /// Same as SelectValue but matches the visible text, ignoring case.
    /// </summary>
    public void SelectText(ref DropDownList ddlSelectDropDown, string text)
    {
        for (int iLoopCounter = 0; iLoopCounter < ddlSelectDropDown.Items.Count; iLoopCounter++)
        {
            if (ddlSelectDropDown.Items[iLoopCounter].Text.ToLower() == text.ToLower())
            {
                ddlSelectDropDown.SelectedIndex = iLoopCounter;
                return;
            }
        }
        if (ddlSelectDropDown.Items.Count > 0)
        {
            ddlSelectDropDown.SelectedIndex = 0;
        }
    }

    /// <summary>
    /// For list boxes the match is case-sensitive and is applied through SelectedValue; no match
    /// falls back to the first item.
    /// </summary>
    public void SelectValue(ref ListBox ddlSelectListBox, string value)
    {
        for (int iLoopCounter = 0; iLoopCounter < ddlSelectListBox.Items.Count; iLoopCounter++)
        {
            if (ddlSelectListBox.Items[iLoopCounter].Value == value)
            {
                ddlSelectListBox.SelectedValue = value;
                return;
            }
        }
        if (ddlSelectListBox.Items.Count > 0)
        {
            ddlSelectListBox.SelectedIndex = 0;
        }
    }

    /// <summary>
    /// No fallback here: an unmatched value leaves the current selection as it was.
    /// </summary>
    public void SelectValue(ref RadioButtonList rdoSelectRadioButton, string value)
    {
        for (int iLoopCounter = 0; iLoopCounter < rdoSelectRadioButton.Items.Count; iLoopCounter++)
        {
            if (rdoSelectRadioButton.Items[iLoopCounter].Value == value)
            {
                rdoSelectRadioButton.SelectedValue = value;
                return;
            }
        }
    }

    /// <summary>
    /// Convert.ToBoolean accepts only true or false text in any letter case; 1, yes or any other
    /// text throws and the box is cleared, as it is for blank input.
    /// </summary>
    public void SelectValue(ref CheckBox chkSelectCheckBox, string value)
    {
        try
        {
            if (!string.IsNullOrEmpty(value.Trim()))
                chkSelectCheckBox.Checked = Convert.ToBoolean(value.Trim());
            else
                chkSelectCheckBox.Checked = false;
        }
        catch
        {
            chkSelectCheckBox.Checked = false;
        }
    }
    #endregion

    #region DataBindControls
    /// <summary>
    /// Binds the first result column as value and the second as text, then puts a --Select-- item
    /// at index 0 whose value is also --Select--, which ExecuteCommand and InsertSubRecords later
    /// store as NULL. An empty result still gets the placeholder. Errors are rethrown without the
    /// inner exception.
    /// </summary>
    public void BindDropDown(ref DropDownList templist, string sql)
    {
        try
        {
            templist.Items.Clear();
            DataTable dt = GetData(sql);
            templist.DataSource = dt;
            if (dt.Rows.Count > 0)
            {
                templist.DataValueField = dt.Columns[0].ToString();
                templist.DataTextField = dt.Columns[1].ToString();
                templist.DataBind();
                // The placeholder is inserted after DataBind, since binding replaces the item
                // list.
                templist.Items.Insert(0, "--Select--");
                templist.Items[0].Value = "--Select--";
                templist.SelectedItem.Text = "--Select--";
            }
            else
            {
                templist.Items.Insert(0, "--Select--");
                templist.Items[0].Value = "--Select--";
                templist.SelectedItem.Text = "--Select--";
            }
        }
        catch (Exception e)
        {
            throw new Exception("Application Error Bind DropDown :" + e.Message);
        }
    }

    /// <summary>
    /// Same as BindDropDown with a caller-chosen placeholder used as both text and value; only the
    /// exact --Select-- value gets the NULL conversion.
    /// </summary>
    public void BindDropDown(ref DropDownList templist, string sql, string DefaultSelectValue)
    {
        try
        {
            templist.Items.Clear();
            DataTable dt = GetData(sql);
            templist.DataSource = dt;
            if (dt.Rows.Count > 0)
            {
                templist.DataValueField = dt.Columns[0].ToString();
                templist.DataTextField = dt.Columns[1].ToString();
                templist.DataBind();
                templist.Items.Insert(0, DefaultSelectValue);
                templist.Items[0].Value = DefaultSelectValue;
                templist.SelectedItem.Text = DefaultSelectValue;
            }
            else
            {
                templist.Items.Insert(0, DefaultSelectValue);
                templist.Items[0].Value = DefaultSelectValue;
                templist.SelectedItem.Text = DefaultSelectValue;
            }
        }
        catch (Exception e)
        {
            throw new Exception("Application Error Bind DropDown :" + e.Message);
        }
    }

    /// <summary>
    /// Clears every selection, then selects items whose value equals a comma-separated part
    /// exactly; spaces are not trimmed, so 1, 2 does not select the item 2. GetSelectedFromList
    /// produces the matching format.
    /// </summary>
    public void SelectListBoxWithCommaSeperated(ref ListBox lst, string CommaSeperated)
    {
        foreach (ListItem li in lst.Items)
        {
            li.Selected = false;
        }

        string[] SelecetedItems = CommaSeperated.Split(new char[] { ',' });

        foreach (String s in SelecetedItems)
        {
            foreach (ListItem li in lst.Items)
            {
                if (li.Value == s)
                {
                    li.Selected = true;
                }
            }
        }
    }

    /// <summary>
    /// Joins the selected values with commas and drops the trailing one: items 1 and 3 selected
    /// give 1,3, and nothing selected gives an empty string.
    /// </summary>
    public string GetSelectedFromList(ref ListBox lst)
    {
        string strSelctedValue = "";

        foreach (ListItem li in lst.Items)
        {
            if (li.Selected)
            {
                strSelctedValue += li.Value + ",";
            }
        }

        if (strSelctedValue != "")
            return strSelctedValue.Substring(0, strSelctedValue.Length - 1);
        else
            return strSelctedValue;
    }

    /// <summary>
    /// Builds SELECT value, text FROM table WHERE 1 = 1 condition ORDER BY text. The 1 = 1 lets
    /// condition be empty or begin with AND or OR; every part is pasted into the SQL as given.
    /// </summary>
    public void BindDropDown(ref DropDownList paraDropDownList, string tableName, string dataValueField, string dataTextField, string condition)
    {
        string sqlQuery = "SELECT " + dataValueField + "," + dataTextField + " FROM " + tableName + " WHERE 1 = 1 " + condition + " ORDER BY " + dataTextField;

        paraDropDownList.Items.Clear();
        DataTable dt = GetData(sqlQuery);
        paraDropDownList.DataSource = dt;
        if (dt.Rows.Count > 0)
        {
            paraDropDownList.DataValueField = dt.Columns[0].ToString();
            paraDropDownList.DataTextField = dt.Columns[1].ToString();
            paraDropDownList.DataBind();
            paraDropDownList.Items.Insert(0, "--Select--");
            paraDropDownList.Items[0].Value = "--Select--";
            paraDropDownList.SelectedItem.Text = "--Select--";
        }
        else
        {
            paraDropDownList.Items.Clear();
            paraDropDownList.Items.Insert(0, "--Select--");
            paraDropDownList.Items[0].Value = "--Select--";
            paraDropDownList.SelectedItem.Text = "--Select--";
        }
    }

    /// <summary>
    /// Same binding and placeholder, but rows come from ODBCGetData, so with no FoxPro connection
    /// configured the list holds only --Select--.
    /// </summary>
    public void ODBCBindDropDown(ref DropDownList paraDropDownList, string ODBCQuery)
    {
        paraDropDownList.Items.Clear();
        DataTable dt = ODBCGetData(ODBCQuery);
        paraDropDownList.DataSource = dt;
        if (dt.Rows.Count > 0)
        {
            paraDropDownList.DataValueField = dt.Columns[0].ToString();
            paraDropDownList.DataTextField = dt.Columns[1].ToString();
            paraDropDownList.DataBind();
            paraDropDownList.Items.Insert(0, "--Select--");
            paraDropDownList.Items[0].Value = "--Select--";
            paraDropDownList.SelectedItem.Text = "--Select--";
        }
        else
        {
            paraDropDownList.Items.Clear();
            paraDropDownList.Items.Insert(0, "--Select--");
            paraDropDownList.Items[0].Value = "--Select--";
            paraDropDownList.SelectedItem.Text = "--Select--";
        }
    }

    /// <summary>
    /// Binds like BindDropDown but does not touch the selected item.
    /// </summary>
    public void BindListBox(ref ListBox templist, string sql)
    {
        templist.Items.Clear();
        DataTable dt = GetData(sql);
        templist.DataSource = dt;
        if (dt.Rows.Count > 0)
        {
            templist.DataValueField = dt.Columns[0].ToString();
            templist.DataTextField = dt.Columns[1].ToString();
            templist.DataBind();
            templist.Items.Insert(0, "--Select--");
            templist.Items[0].Value = "--Select--";
        }
        else
        {
            templist.Items.Clear();
            templist.Items.Insert(0, "--Select--");
            templist.Items[0].Value = "--Select--";
        }
    }

    /// <summary>
    /// Same as the query overload but binds a table the caller already has.
    /// </summary>
    public void BindListBox(ref ListBox templist, DataTable dt)
    {
        templist.Items.Clear();
        templist.DataSource = dt;
        if (dt.Rows.Count > 0)
        {
            templist.DataValueField = dt.Columns[0].ToString();
            templist.DataTextField = dt.Columns[1].ToString();
            templist.DataBind();
            templist.Items.Insert(0, "--Select--");
            templist.Items[0].Value = "--Select--";
        }
        else
        {
            templist.Items.Clear();
            templist.Items.Insert(0, "--Select--");
            templist.Items[0].Value = "--Select--";
        }
    }

    /// <summary>
    /// No placeholder is added, and an empty result leaves the list empty.
    /// </summary>
    public void BindRadioButtonList(ref RadioButtonList templist, string sql)
    {
        templist.Items.Clear();
        DataTable dt = GetData(sql);
        templist.DataSource = dt;
        if (dt.Rows.Count > 0)
        {
            templist.DataValueField = dt.Columns[0].ToString();
            templist.DataTextField = dt.Columns[1].ToString();
            templist.DataBind();
        }
        else
        {
            templist.Items.Clear();
        }
    }
    #endregion

    #region get_Finger_Print

    /// <summary>
    /// Computes the hardware identifier once through getId and caches it; if getId returns an empty
    /// string the WMI queries run again on every call.
    /// </summary>
    public static string FingerPrint()
    {
        if (string.IsNullOrEmpty(fingerPrint))
        {
            fingerPrint = getId();
        }
        return fingerPrint;
    }

    private static string identifier(string wmiClass, string wmiProperty, string wmiMustBeTrue)
    {
        string result = "";
        System.Management.ManagementClass mc = new System.Management.ManagementClass(wmiClass);
        foreach (System.Management.ManagementObject mo in mc.GetInstances())
        {
            if (mo[wmiMustBeTrue].ToString() == "True")
            {
                //Only get the first one
                if (result == "")
                {
                    try
                    {
                        result = mo[wmiProperty].ToString();
                        break;
                    }
                    catch
                    {
                    }
                }
            }
        }
        return result;
    }

    /// <summary>
    /// Returns the given property of the first instance of a WMI class whose value converts to
    /// text; an instance whose read fails, such as a null property, is skipped.
    /// </summary>
    private static string identifier(string wmiClass, string wmiProperty)
    {
        string result = "";
        System.Management.ManagementClass mc = new System.Management.ManagementClass(wmiClass);
        foreach (System.Management.ManagementObject mo in mc.GetInstances())
        {
            //Only get the first one
            if (result == "")
            {
                try
                {
                    result = mo[wmiProperty].ToString();
                    break;
                }
                catch
                {
                }
            }
        }
        return result;
    }

    /// <summary>
    /// Tries sources in a fixed order and stops at the first non-empty result: processor UniqueId,
    /// then ProcessorId, then BIOS serial plus version, then board model, name and serial, then the
    /// disk signature. Changing the order changes the fingerprint and so every license hash built
    /// from it.
    /// </summary>
    private static string getId()
    {
        string result = identifier("Win32_Processor", "UniqueId");
        if (result == "")
        {
            result = identifier("Win32_Processor", "ProcessorId");
            if (result == "")
            {
                // The BIOS and board values are concatenated, so one non-empty part is enough to
                // stop the search at that step.
                result = identifier("Win32_BIOS", "SerialNumber") + identifier("Win32_BIOS", "Version");
                if (result == "")
                {
                    result = identifier("Win32_BaseBoard", "Model") + identifier("Win32_BaseBoard", "Name") + identifier("Win32_BaseBoard", "SerialNumber");
                    if (result == "")
                    {
                        result = identifier("Win32_DiskDrive", "Signature");
                    }
                }
            }
        }
        return result;
    }

    /// <summary>
    /// MD5 of the ASCII bytes of s, folded by convertString into 8 hex digits in dash-separated
    /// pairs; characters outside ASCII are encoded as ?.
    /// </summary>
    public string GetHash(string s)
    {
        MD5CryptoServiceProvider provider = new MD5CryptoServiceProvider();
        byte[] bytes = new ASCIIEncoding().GetBytes(s);
        return convertString(provider.ComputeHash(bytes));
    }


    /// <summary>
    /// Adds each pair of bytes, keeps the low four bits of the sum and writes them as one hex
    /// digit, putting a dash after every four input bytes except at the end. A 16-byte MD5 gives
    /// the form XX-XX-XX-XX; bytes 0x1F and 0x03 sum to 34, whose low four bits give 2, and 0x05
    /// and 0x07 give C. The byte count must be even.
    /// </summary>
    private static string convertString(byte[] bytes)
    {
        string result = string.Empty;
        for (int i = 0; i < bytes.Length; i = i + 2)
        {
            byte byteOne = bytes[i];
            byte byteTwo = bytes[i + 1];
            int sum = byteOne + byteTwo;
            sum = sum & 0xF;
            if (sum > 9)
                result = result + (char)((sum - 10) + 'A');
            else
                result = result + sum;

            // i + 2 is the count of input bytes consumed, so the dash lands after every second
            // output digit but never at the end.
            if ((i + 2) != bytes.Length && ((i + 2) % 4 == 0))
                result = result + "-";
        }

        return result;
    }
    #endregion

    #region DDLDefinition


    /// <summary>
    /// Creates the table only when no table of that name exists, with columns as the raw list
    /// inside the parentheses. Like the DDL helpers below, it checks the catalog first, so
    /// repeating a call does not fail on an object that is already there or already gone.
    /// </summary>
    public void CreateTable(string tableName, string columns)
    {
        if (!IsTableExist(tableName))
        {
            ExecuteCommand("Create Table " + tableName + "(" + columns + ")");
        }
    }

    public void DropTable(string tableName)
    {
        if (IsTableExist(tableName))
        {
            ExecuteCommand("DROP TABLE " + tableName);
        }
    }

    /// <summary>
    /// Renames through sp_rename with object type OBJECT.
    /// </summary>
    public void RenameTable(string tableName, string newTableName)
    {
        if (IsTableExist(tableName))
        {
            ExecuteCommand("SP_RENAME '" + tableName + "','" + newTableName + "','OBJECT'");
        }
    }

    /// <summary>
    /// Counts sys.columns rows for the column inside OBJECT_ID(tableName), which resolves an
    /// unqualified name through the caller's default schema; a missing table makes OBJECT_ID NULL
    /// and the count 0.
    /// </summary>
    public bool IsColumnExist(string tableName, string columnName)
    {
        if (ExecuteScalar("SELECT Count(NAME) FROM Sys.Columns WHERE NAME = '" + columnName + "' AND Object_Id = OBJECT_ID(N'" + tableName + "')") > 0)
            return true;
        else
            return false;
    }

    /// <summary>
    /// Adds the column only when the table exists and the column does not; datatype may carry extra
    /// clauses such as a DEFAULT, as AddUniqueIdColumnInTableName does.
    /// </summary>
    public void AddColumn(string tableName, string columnName, string datatype)
    {
        if (!IsColumnExist(tableName, columnName) && IsTableExist(tableName))
        {
            ExecuteCommand("ALTER TABLE " + tableName + " ADD " + columnName + " " + datatype);
        }
    }

    /// <summary>
    /// After adding the column, fills every existing row with value as a quoted literal, except
    /// when dataType is exactly datetime or value is exactly NULL; both comparisons are
    /// case-sensitive.
    /// </summary>
    public void AddColumn(string tableName, string columnName, string dataType, string value)
    {
        if (!IsColumnExist(tableName, columnName) && IsTableExist(tableName))
        {
            ExecuteCommand("ALTER TABLE " + tableName + " ADD " + columnName + " " + dataType);
            if (dataType != "datetime" && value != "NULL")
            {
                if (IsColumnExist(tableName, columnName))
                    ExecuteCommand("UPDATE " + tableName + " SET " + columnName + " = '" + value + "'");
            }
        }
    }

    /// <summary>
    /// NOT NULL with a DEFAULT makes SQL Server fill existing rows with DefaultValue, which is raw
    /// SQL, so a text default needs its own quotes.
    /// </summary>
    public void AddColumnWithDefaultValue(string tableName, string columnName, string dataType, string DefaultValue)
    {
        if (!IsColumnExist(tableName, columnName) && IsTableExist(tableName))
        {
            ExecuteCommand("ALTER TABLE " + tableName + " ADD " + columnName + " " + dataType + " NOT NULL DEFAULT(" + DefaultValue + ")");
        }
    }

    /// <summary>
    /// columnName may list several columns separated by commas, and the key is added only when all
    /// of them exist. The constraint name joins table and columns with underscores: Orders with A,B
    /// gives PK_Orders_A_B.
    /// </summary>
    public void AddPrimaryKey(string tableName, string columnName)
    {
        string[] arrRowID = columnName.Split(',');
        if (IsTableExist(tableName))
        {
            bool isExist = true;
            foreach (string rowID in arrRowID)
            {
                if (!IsColumnExist(tableName, rowID))
                {
                    isExist = false;
                }
            }
            if (isExist)
                ExecuteCommand("ALTER TABLE " + tableName + " ADD CONSTRAINT PK_" + tableName + "_" + columnName.Replace(",", "_") + " PRIMARY KEY (" + columnName + ")");
        }
    }

    /// <summary>
    /// Changes the column's type in place when the column exists.
    /// </summary>
    public void AlterColumn(string tableName, string columnName, string datatype)
    {
        if (IsColumnExist(tableName, columnName))
        {
            ExecuteCommand("ALTER TABLE " + tableName + " ALTER COLUMN " + columnName + " " + datatype);
        }
    }

    public void DropColumn(string tableName, string columnName)
    {
        if (IsColumnExist(tableName, columnName))
        {
            ExecuteCommand("ALTER TABLE " + tableName + " DROP COLUMN " + columnName);
        }
    }

    public void RenameColumn(string tableName, string oldColumnName, string newColumnName)
    {
        if (IsColumnExist(tableName, oldColumnName))
        {
            ExecuteCommand("SP_RENAME '" + tableName + "." + oldColumnName + "','" + newColumnName + "','COLUMN'");
        }
    }

    /// <summary>
    /// True when the column is marked Is_Identity in sys.columns.
    /// </summary>
    public bool isIdentiyColumn(string tableName, string columnName)
    {
        if (ExecuteScalar("SELECT Count(Object_Id) FROM sys.columns WHERE Is_Identity = 1 AND Object_Id = Object_Id('" + tableName + "') AND Name = '" + columnName + "'") > 0)
            return true;
        else
            return false;
    }

    /// <summary>
    /// The identity property cannot be removed with ALTER COLUMN, so the values are copied into a
    /// new plain column, the old column is dropped and the new one takes its name. The column ends
    /// up last in the table, and the drop fails while a constraint or index still uses the old
    /// column.
    /// </summary>
    public void RemoveIdentityOfColumn(string tableName, string columnName, string dataType)
    {
        if (isIdentiyColumn(tableName, columnName))
        {
            // The copy column must exist and be filled before the identity column is dropped, and
            // the rename comes last, once the final name is free.
            AddColumn(tableName, "tmpIdentity" + columnName, dataType);
            ExecuteCommand("UPDATE " + tableName + " SET tmpIdentity" + columnName + " = " + columnName);
            DropColumn(tableName, columnName);
            RenameColumn(tableName, "tmpIdentity" + columnName, columnName);
        }
    }

    public bool IsIndexExist(string tableName, string indexName)
    {
        if (ExecuteScalar("SELECT Count(NAME) FROM Sys.Indexes WHERE NAME = '" + indexName + "' AND Object_Id = OBJECT_ID(N'" + tableName + "')") > 0)
            return true;
        else
            return false;
    }

    /// <summary>
    /// Drops an index of the same name first, so the call always ends with the new definition.
    /// </summary>
    public void CreateIndex(string indexName, string tableName, string columns)
    {
        if (IsIndexExist(tableName, indexName))
        {
            DropIndex(indexName, tableName);
        }
        ExecuteCommand("CREATE INDEX " + indexName + " ON " + tableName + " (" + columns + ")");
    }

    /// <summary>
    /// Same, with INCLUDE columns stored at the leaf level of the index.
    /// </summary>
    public void CreateIndex(string indexName, string tableName, string columns, string IncludedColumn)
    {
        if (IsIndexExist(tableName, indexName))
        {
            DropIndex(indexName, tableName);
        }
        ExecuteCommand("CREATE INDEX " + indexName + " ON " + tableName + " (" + columns + ") INCLUDE (" + IncludedColumn + ")");
    }

    /// <summary>
    /// Uses the table.index form of DROP INDEX.
    /// </summary>
    public void DropIndex(string indexName, string tableName)
    {
        if (IsIndexExist(tableName, indexName))
        {
            ExecuteCommand("DROP INDEX " + tableName + "." + indexName);
        }
    }

    /// <summary>
    /// A null or empty indexName rebuilds every index on the table.
    /// </summary>
    public void ReIndex(string indexName, string tableName)
    {
        if (String.IsNullOrEmpty(indexName))
        {
            ExecuteCommand("ALTER INDEX ALL ON " + tableName + " REBUILD ");
        }
        else
        {
            ExecuteCommand("ALTER INDEX " + indexName + " ON " + tableName + " REBUILD ");
        }
    }

    /// <summary>
    /// Same as ReIndex with ONLINE = ON, which keeps the table usable during the rebuild on
    /// editions that support online index operations.
    /// </summary>
    public void ReindexAllOnline(string indexName, string tableName)
    {
        if (String.IsNullOrEmpty(indexName))
        {
            ExecuteCommand("ALTER INDEX ALL ON " + tableName + " REBUILD WITH (ONLINE = ON);");
        }
        else
        {
            ExecuteCommand("ALTER INDEX " + indexName + " ON " + tableName + " REBUILD WITH (ONLINE = ON);");
        }
    }


    /// <summary>
    /// Rebuilds every index of the table.
    /// </summary>
    public void ReIndex(string tableName)
    {
        ReIndex(null, tableName);
    }

    /// <summary>
    /// Matches the name in sys.procedures in any schema.
    /// </summary>
    public bool IsProcedureExist(string procedureName)
    {
        if (ExecuteScalar("SELECT Count(NAME) FROM Sys.Procedures WHERE NAME = '" + procedureName + "'") > 0)
            return true;
        else
            return false;
    }

    public void CreateProcedure(string procedureName, string arguments, string procedureString)
    {
        if (!IsProcedureExist(procedureName))
        {
            ExecuteCommand("CREATE PROCEDURE " + procedureName + " " + arguments + " AS BEGIN " + procedureString + " END");
        }
    }

    /// <summary>
    /// Alters only an existing procedure, with the same wrapping.
    /// </summary>
    public void AlterProcedure(string procedureName, string arguments, string procedureString)
    {
        if (IsProcedureExist(procedureName))
        {
            ExecuteCommand("ALTER PROCEDURE " + procedureName + " " + arguments + " AS BEGIN " + procedureString + " END");
        }
    }

    public void DropProcedure(string procedureName)
    {
        if (IsProcedureExist(procedureName))
        {
            ExecuteCommand("DROP PROCEDURE " + procedureName);
        }
    }

    /// <summary>
    /// OBJECT_ID resolves viewName, so a schema-qualified name also works.
    /// </summary>
    public bool IsViewExist(string viewName)
    {
        if (ExecuteScalar("SELECT Count(object_id) FROM sys.views WHERE object_id = OBJECT_ID(N'" + viewName + "')") > 0)
            return true;
        else
            return false;
    }

    public void DropView(string viewName)
    {
        if (IsViewExist(viewName))
        {
            ExecuteCommand("DROP View " + viewName);
        }
    }

    /// <summary>
    /// keyName is an OBJECTPROPERTY property name such as TableHasPrimaryKey, evaluated on
    /// dbo.tableName; true when the property returns a value above 0.
    /// </summary>
    public bool IsPrimaryKeyExists(string tableName, string keyName)
    {
        if (ExecuteScalar("SELECT OBJECTPROPERTY(OBJECT_ID(N'[dbo].[" + tableName + "]'),'" + keyName + "')") > 0)
            return true;
        else
            return false;
    }

    /// <summary>
    /// Counts primary-key columns of tables named tableName in any schema.
    /// </summary>
    public bool IsPrimaryKeyExists(string tableName)
    {
        if (ExecuteScalar("SELECT Count(column_name) FROM INFORMATION_SCHEMA.TABLE_CONSTRAINTS AS TC INNER JOIN INFORMATION_SCHEMA.KEY_COLUMN_USAGE AS KU ON TC.CONSTRAINT_TYPE = 'PRIMARY KEY' AND TC.CONSTRAINT_NAME = KU.CONSTRAINT_NAME and ku.table_name='" + tableName + "'") > 0)
            return true;
        else
            return false;
    }

    /// <summary>
    /// Returns one primary-key column name; for a composite key the query has no ORDER BY, so which
    /// column comes back is up to the server. A table without a key gives an empty string.
    /// </summary>
    public string getPrimaryKeyName(string tableName)
    {
        return ExecuteScalarString("SELECT column_name as primarykeycolumn FROM INFORMATION_SCHEMA.TABLE_CONSTRAINTS AS TC INNER JOIN INFORMATION_SCHEMA.KEY_COLUMN_USAGE AS KU ON TC.CONSTRAINT_TYPE = 'PRIMARY KEY' AND TC.CONSTRAINT_NAME = KU.CONSTRAINT_NAME and ku.table_name='" + tableName + "'");
    }

    /// <summary>
    /// Checks for a primary-key constraint with that exact name on dbo.tableName.
    /// </summary>
    public bool IsPrimaryKeyExistsNew(string tableName, string keyName)
    {
        if (ExecuteScalar("SELECT COUNT(TABLE_NAME) FROM INFORMATION_SCHEMA.TABLE_CONSTRAINTS WHERE CONSTRAINT_TYPE = 'PRIMARY KEY' AND TABLE_NAME = '" + tableName + "' AND CONSTRAINT_NAME = '" + keyName + "' AND TABLE_SCHEMA ='dbo'") > 0)
            return true;
        else
            return false;
    }

    /// <summary>
    /// Matches the trigger name in sys.triggers.
    /// </summary>
    public bool IsTriggerExist(string triggerName)
    {
        if (ExecuteScalar("SELECT Count(NAME) FROM Sys.triggers WHERE NAME = '" + triggerName + "'") > 0)
            return true;
        else
            return false;
    }

    /// <summary>
    /// Adds a SAN_Row_Unique_Id GUID column marked ROWGUIDCOL with a newid() default unless the
    /// column is already there.
    /// </summary>
    public void AddUniqueIdColumnInTableName(string sTableName)
    {
        if (!IsColumnExist(sTableName, "SAN_Row_Unique_Id"))
        {
            AddColumn(sTableName, "SAN_Row_Unique_Id", "uniqueidentifier ROWGUIDCOL DEFAULT (newid())");
        }
    }

    #endregion

    #region Email
    /// <summary>
    /// Sends one HTML mail through Chilkat, without the queue check and Message-Id header of
    /// SendMail. The sender display name is looked up in Email_Accounts for userName, and To may
    /// hold several addresses. Returns a success text, the library's error text with apostrophes
    /// removed, or the exception message; an empty emailServer sends nothing and returns an empty
    /// string.
    /// </summary>
    public string CompanySetupSendMail(string emailTo, string emailFrom, string subject, string content,
    string emailServer, bool isPasswordRequired, string userName, string password, string smtpPort, bool enableSsl)
    {
        string emailStatus = "";
        try
        {
            MailBox1 = new Chilkat.MailMan();
            if (!string.IsNullOrEmpty(emailServer))
            {
                if (MailBox1 != null)
                {
                    // Unlocking must succeed before MailMan can send; on failure the method
                    // returns early and the finally block still disposes the object.
                    if (MailBox1.UnlockComponent(ChilkatUnlockComponent) != true)
                    {
                        return "Error in Key :" + MailBox1.LastErrorText;
                    }
                }
                MailBox1.SmtpHost = emailServer;
                MailBox1.SmtpUsername = userName;
                MailBox1.SmtpPassword = password;
                MailBox1.SmtpSsl = enableSsl;
                // enableSsl picks SMTP over TLS from the start; otherwise STARTTLS is requested on
                // the plain connection.
                MailBox1.StartTLS = !enableSsl;
                // An empty or non-numeric port becomes 0 through StringToInt.
                MailBox1.SmtpPort = StringToInt(smtpPort);

                Chilkat.Email BaseEmail = new Chilkat.Email();

                BaseEmail.Subject = subject;
                BaseEmail.SetHtmlBody(content);
                string displayName = ExecuteScalarString("select Display_Name from Email_Accounts WHERE User_Name='" + EscapeSql(userName) + "'");
                if (displayName != "")
                {
                    BaseEmail.FromName = displayName;
                }
                BaseEmail.FromAddress = emailFrom;
                // Commas win over semicolons: when both appear only the comma split is used, so
                // a;b,c yields a;b and c. Empty parts from doubled or trailing separators are
                // skipped.
                if (emailTo.Contains(",") || emailTo.Contains(";"))
                {
                    string[] multipleMail;
                    if (emailTo.Contains(","))
                        multipleMail = emailTo.Split(new char[] { ',' });
                    else
                        multipleMail = emailTo.Split(new char[] { ';' });
                    for (int mailCounter = 0; multipleMail.Length > mailCounter; mailCounter++)
                    {
                        if (multipleMail[mailCounter] != "")
                            BaseEmail.AddTo("", multipleMail[mailCounter]);
                    }
                }
                else
                {
                    BaseEmail.AddTo("", emailTo);
                }
                // Chilkat's ConnectTimeout is in seconds.
                MailBox1.ConnectTimeout = 300;
                if (MailBox1.SendEmail(BaseEmail))
                {
                    MailBox1.CloseSmtpConnection();
                    MailBox1.Dispose();
                    emailStatus = "E-Mail has been sent successfully.";
                }
                else
                {
                    emailStatus = MailBox1.LastErrorText.Replace("'", "");
                    MailBox1.CloseSmtpConnection();
                    MailBox1.Dispose();
                }
            }
        }
        catch (Exception ex)
        {
            emailStatus = ex.Message;
        }
        finally
        {
            if (MailBox1 != null)
                MailBox1.Dispose();
        }
        return emailStatus;
    }

    /// <summary>
    /// Like CompanySetupSendMail, but first checks Company_Setup: when a row has Instant_Email 0 or
    /// NULL it returns EMail Queued and sends nothing. Otherwise it also adds a Message-Id header
    /// built from a new GUID and the server name, in the form &lt;guid@server&gt;.
    /// </summary>
    public string SendMail(string emailTo, string emailFrom, string subject, string content,
    string emailServer, bool isPasswordRequired, string userName, string password, string smtpPort, bool enableSsl)
    {

        string emailStatus = "";
        try
        {
            // SELECT 1 returns 1 when such a row exists, and ExecuteScalar gives 0 when none does.
            int SentMailCount = ExecuteScalar("SELECT 1 FROM Company_Setup WHERE Instant_Email=0 OR Instant_Email IS NULL");
            if (SentMailCount == 1)
                return "EMail Queued";
            if (!string.IsNullOrEmpty(emailServer))
            {
                MailBox1 = new Chilkat.MailMan();
                if (MailBox1 != null)
                {
                    if (MailBox1.UnlockComponent(ChilkatUnlockComponent) != true)
                    {
                        return "Error in Key :" + MailBox1.LastErrorText;
                    }
                }
                MailBox1.SmtpHost = emailServer;
                MailBox1.SmtpUsername = userName;
                MailBox1.SmtpPassword = password;
                MailBox1.SmtpSsl = enableSsl;
                MailBox1.StartTLS = !enableSsl;
                MailBox1.SmtpPort = StringToInt(smtpPort);

                Chilkat.Email BaseEmail = new Chilkat.Email();

                Guid messageId = Guid.NewGuid();

                // A unique Message-Id for each send, with emailServer as its domain part.
                BaseEmail.AddHeaderField("Message-Id", string.Format("<{0}@{1}>", messageId.ToString(), emailServer));

                BaseEmail.Subject = subject;
                BaseEmail.SetHtmlBody(content);
                string displayName = ExecuteScalarString("select Display_Name from Email_Accounts WHERE User_Name='" + EscapeSql(userName) + "'");
                if (displayName != "")
                {
                    BaseEmail.FromName = displayName;
                }
                BaseEmail.FromAddress = emailFrom;
                if (emailTo.Contains(",") || emailTo.Contains(";"))
                {
                    string[] multipleMail;
                    if (emailTo.Contains(","))
                        multipleMail = emailTo.Split(new char[] { ',' });
                    else
                        multipleMail = emailTo.Split(new char[] { ';' });
                    for (int mailCounter = 0; multipleMail.Length > mailCounter; mailCounter++)
                    {
                        if (multipleMail[mailCounter] != "")
                            BaseEmail.AddTo("", multipleMail[mailCounter]);
                    }
                }
                else
                {
                    BaseEmail.AddTo("", emailTo);
                }
                MailBox1.ConnectTimeout = 300;
                if (MailBox1.SendEmail(BaseEmail))
                {
                    MailBox1.CloseSmtpConnection();
                    MailBox1.Dispose();
                    emailStatus = "E-Mail has been sent successfully.";
                }
                else
                {
                    emailStatus = MailBox1.LastErrorText.Replace("'", "");
                    MailBox1.CloseSmtpConnection();
                    MailBox1.Dispose();
                }
            }
        }
        catch (Exception ex)
        {
            emailStatus = ex.Message;
        }
        finally
        {
            if (MailBox1 != null)
                MailBox1.Dispose();
        }
        return emailStatus;
    }

    /// <summary>
    /// Forwards to the attachment overload with no attachments.
    /// </summary>
    public string SendMail(string emailTo, string emailCc, string emailBcc, string emailFrom, string subject, string content,
    string emailServer, string userName, string password, string smtpPort, bool enableSsl)
    {
        return SendMail(emailTo, emailCc, emailBcc, emailFrom, subject, content,
null, emailServer, userName, password, smtpPort, enableSsl);
    }

    /// <summary>
    /// Sends at once without the queue check, adding each file path in emailAttachement as an
    /// attachment before the body is set.
    /// </summary>
    public string SendMail(string emailTo, string emailCc, string emailBcc, string emailFrom, string subject, string content, string[] emailAttachement,
    string emailServer, string userName, string password, string smtpPort, bool enableSsl)
    {
        string emailStatus = "";
        try
        {
            if (!string.IsNullOrEmpty(emailServer))
            {
                MailBox1 = new Chilkat.MailMan();
                if (MailBox1 != null)
                {
                    if (MailBox1.UnlockComponent(ChilkatUnlockComponent) != true)
                    {
                        return "Error in Key :" + MailBox1.LastErrorText;
                    }
                }
                MailBox1.SmtpHost = emailServer;
                MailBox1.SmtpUsername = userName;
                MailBox1.SmtpPassword = password;
                MailBox1.SmtpSsl = enableSsl;
                MailBox1.StartTLS = !enableSsl;
                MailBox1.SmtpPort = StringToInt(smtpPort);

                Chilkat.Email BaseEmail = new Chilkat.Email();

                Guid messageId = Guid.NewGuid();

                BaseEmail.AddHeaderField("Message-Id", string.Format("<{0}@{1}>", messageId.ToString(), emailServer));

                // A null array adds no attachments.
                if (emailAttachement != null)
                {
                    foreach (string strAttachement in emailAttachement)
                    {
                        BaseEmail.AddFileAttachment(strAttachement);
                    }
                }
                BaseEmail.Subject = subject;
                BaseEmail.SetHtmlBody(content);
                string displayName = ExecuteScalarString("select Display_Name from Email_Accounts WHERE User_Name='" + EscapeSql(userName) + "'");
                if (displayName != "")
                {
                    BaseEmail.FromName = displayName;
                }
                BaseEmail.FromAddress = emailFrom;
                if (emailTo.Contains(",") || emailTo.Contains(";"))
                {

                    string[] multipleMail;
                    if (emailTo.Contains(","))
                        multipleMail = emailTo.Split(new char[] { ',' });
                    else
                        multipleMail = emailTo.Split(new char[] { ';' });
                    for (int mailCounter = 0; multipleMail.Length > mailCounter; mailCounter++)
                    {
                        if (multipleMail[mailCounter] != "")
                            BaseEmail.AddTo("", multipleMail[mailCounter]);
                    }
                }
                else
                {
                    BaseEmail.AddTo("", emailTo);
                }
                MailBox1.ConnectTimeout = 300;
                if (MailBox1.SendEmail(BaseEmail))
                {
                    MailBox1.CloseSmtpConnection();
                    MailBox1.Dispose();
                    emailStatus = "E-Mail has been sent successfully.";
                }
                else
                {
                    emailStatus = MailBox1.LastErrorText.Replace("'", "");
                    MailBox1.CloseSmtpConnection();
                    MailBox1.Dispose();
                }
            }
        }
        catch (Exception ex)
        {
            emailStatus = ex.Message;
        }
        finally
        {
            if (MailBox1 != null)
                MailBox1.Dispose();
        }
        return emailStatus;
    }

    /// <summary>
    /// Takes the sender display name from the caller instead of Email_Accounts; an empty name
    /// leaves it unset. There is no queue check.
    /// </summary>
    public string SendMail(string emailTo, string sDisplayName, string emailFrom, string subject, string content,
    string emailServer, bool isPasswordRequired, string userName, string password, string smtpPort, bool enableSsl)
    {

        string emailStatus = "";
        try
        {
            if (!string.IsNullOrEmpty(emailServer))
            {
                MailBox1 = new Chilkat.MailMan();
                if (MailBox1 != null)
                {
                    if (MailBox1.UnlockComponent(ChilkatUnlockComponent) != true)
                    {
                        return "Error in Key :" + MailBox1.LastErrorText;
                    }
                }
                MailBox1.SmtpHost = emailServer;
                MailBox1.SmtpUsername = userName;
                MailBox1.SmtpPassword = password;
                MailBox1.SmtpSsl = enableSsl;
                MailBox1.StartTLS = !enableSsl;
                MailBox1.SmtpPort = StringToInt(smtpPort);

                Chilkat.Email BaseEmail = new Chilkat.Email();
                Guid messageId = Guid.NewGuid();

                BaseEmail.AddHeaderField("Message-Id", string.Format("<{0}@{1}>", messageId.ToString(), emailServer));
                BaseEmail.Subject = subject;
                BaseEmail.SetHtmlBody(content);
                BaseEmail.FromAddress = emailFrom;
                if (sDisplayName != "")
                {
                    BaseEmail.FromName = sDisplayName;
                }
                if (emailTo.Contains(",") || emailTo.Contains(";"))
                {
                    string[] multipleMail;
                    if (emailTo.Contains(","))
                        multipleMail = emailTo.Split(new char[] { ',' });
                    else
                        multipleMail = emailTo.Split(new char[] { ';' });
                    for (int mailCounter = 0; multipleMail.Length > mailCounter; mailCounter++)
                    {
                        if (multipleMail[mailCounter] != "")
                            BaseEmail.AddTo("", multipleMail[mailCounter]);
                    }
                }
                else
                {
                    BaseEmail.AddTo("", emailTo);
                }
                MailBox1.ConnectTimeout = 300;
                if (MailBox1.SendEmail(BaseEmail))
                {
                    MailBox1.CloseSmtpConnection();
                    MailBox1.Dispose();
                    emailStatus = "E-Mail has been sent successfully.";
                }
                else
                {
                    emailStatus = MailBox1.LastErrorText.Replace("'", "");
                    MailBox1.CloseSmtpConnection();
                    MailBox1.Dispose();
                }
            }
        }
        catch (Exception ex)
        {
            emailStatus = ex.Message;
        }
        finally
        {
            if (MailBox1 != null)
                MailBox1.Dispose();
        }
        return emailStatus;
    }

    /// <summary>
    /// Writes one Email_Log row per comma-separated address, all batched into a single
    /// ExecuteCommand call. SAN_Email_STATUS is 0 when instant mail is off or unset and 1
    /// otherwise, the same rule SendMail uses to queue. Text fields have their quotes doubled, and
    /// subject and message are N'' literals so Unicode text survives.
    /// </summary>
    public void generateEMailLog(string fromEMail, string toEmail, string emailSubject, string emailMessage, string Status, string userName, string accountId)
    {
        // The CASE reads Company_Setup's Instant_Email; with no row ExecuteScalar gives 0.
        int status = ExecuteScalar("SELECT CASE WHEN Instant_Email=0 OR Instant_Email IS NULL THEN 0 ELSE 1 END FROM Company_Setup");
        string[] strMails = toEmail.Split(',');
        string logSql = string.Empty;
        // Two addresses separated by a comma yield two INSERT statements joined by semicolons;
        // empty parts are skipped.
        for (int i = 0; i < strMails.Length; i++)
        {
            if (!string.IsNullOrEmpty(strMails[i]))
            {
                logSql += "INSERT INTO Email_Log(Log_Date,From_Email,To_EMail,Subject,EMail_Message,Status,User_Name,Account_Id,SAN_Email_STATUS)" +
                "Values(GetDate(),'" + fromEMail.Replace("'", "''") + "','" + strMails[i].Replace("'", "''") + "',N'" + emailSubject.Replace("'", "''") + "',N'" + emailMessage.Replace("'", "''") + "','" + Status.Replace("'", "''") + "','" +
                EscapeSql(userName) + "','" + EscapeSql(accountId) + "'," + status + ");";
            }
        }

        if (logSql != string.Empty)
        {
            ExecuteCommand(logSql);
        }
    }

    /// <summary>
    /// Same log with PID and MID added; StringToInt turns non-numeric ids into 0.
    /// </summary>
    public void generateEMailLog(string fromEMail, string toEmail, string emailSubject, string emailMessage, string Status, string userName, string accountId, string PID, string MID)
    {
        int status = ExecuteScalar("SELECT CASE WHEN Instant_Email=0 OR Instant_Email IS NULL THEN 0 ELSE 1 END FROM Company_Setup");
        string[] strMails = toEmail.Split(',');
        string logSql = string.Empty;
        for (int i = 0; i < strMails.Length; i++)
        {
            if (!string.IsNullOrEmpty(strMails[i]))
            {
                logSql += "INSERT INTO Email_Log(Log_Date,From_Email,To_EMail,Subject,EMail_Message,Status,User_Name,Account_Id,SAN_Email_STATUS,PID,MID)" +
                "Values(GetDate(),'" + fromEMail.Replace("'", "''") + "','" + strMails[i].Replace("'", "''") + "',N'" + emailSubject.Replace("'", "''") + "',N'" + emailMessage.Replace("'", "''") + "','" + Status.Replace("'", "''") + "','" +
                EscapeSql(userName) + "','" + EscapeSql(accountId) + "'," + status + "," + StringToInt(PID) + "," + StringToInt(MID) + ");";
            }
        }

        if (logSql != string.Empty)
        {
            ExecuteCommand(logSql);
        }
    }

    #endregion

    #region SMS
    /// <summary>
    /// APIString is a format string whose {0} receives the phone number and {1} the message, which
    /// is URL-encoded first only when Company_Setup has Encode_SMS_String = 1. The gateway's reply
    /// body is returned, replaced by a fixed success text when it contains sent in any letter case;
    /// any exception returns its message.
    /// </summary>
    public string SendSMS(string APIString, string phoneNo, string SMS)
    {
        string smsStatus = string.Empty;
        StreamReader objReader = null;
        try
        {
            if (string.IsNullOrEmpty(APIString) || string.IsNullOrEmpty(phoneNo))
            {
                smsStatus = "Invalid API String or Phone No";
            }
            else
            {
                string sResponse = "";
                // ExecuteScalar gives 0 when no row has the flag, so encoding is off unless the
                // flag is set.
                if (ExecuteScalar("SELECT 1 FROM Company_Setup WHERE Encode_SMS_String=1") > 0)
                {
                    sResponse = string.Format(APIString, phoneNo, HttpUtility.UrlEncode(SMS));
                }
                else
                {
                    sResponse = string.Format(APIString, phoneNo, SMS);
                }
                WebRequest objRequest = System.Net.WebRequest.Create(sResponse);
                HttpWebResponse objResponse = (HttpWebResponse)objRequest.GetResponse();
                objReader = new StreamReader(objResponse.GetResponseStream());

                smsStatus = objReader.ReadToEnd();

                if (smsStatus.ToLower().Contains("sent"))
                {
                    smsStatus = "SMS has been sent successfully.";
                }
            }
        }
        catch (Exception ex)
        {
            smsStatus = ex.Message;
        }
        finally
        {
            if (objReader != null)
            {
                objReader.Close();
            }
        }

        return smsStatus;
    }

    /// <summary>
    /// Requests the URL, waits for the whole response body and returns it; any failure, HTTP error
    /// statuses included, returns the exception message instead.
    /// </summary>
    public string ExecuteURLInBackground(string URLString)
    {
        string exeStatus = string.Empty;
        StreamReader objReader = null;
        try
        {
            WebRequest objRequest = System.Net.WebRequest.Create(URLString);
            HttpWebResponse objResponse = (HttpWebResponse)objRequest.GetResponse();
            objReader = new StreamReader(objResponse.GetResponseStream());

            exeStatus = objReader.ReadToEnd();
        }
        catch (Exception ex)
        {
            exeStatus = ex.Message;
        }
        finally
        {
            if (objReader != null)
            {
                objReader.Close();
            }
        }

        return exeStatus;
    }

    /// <summary>
    /// Reads the gateway format string from Process.Authentication_String for pid and sends like
    /// SendSMS, but never URL-encodes the message. The lookup runs before the try block, so a
    /// database error is thrown instead of being returned as text.
    /// </summary>
    public string SendSMSUsingProcess(string pid, string phoneNo, string SMS)
    {
        string APIString = ExecuteScalarString("Select Authentication_String From Process Where pid ='" + EscapeSql(pid) + "'");
        string smsStatus = string.Empty;
        StreamReader objReader = null;
        try
        {
            if (string.IsNullOrEmpty(APIString) || string.IsNullOrEmpty(phoneNo))
            {
                smsStatus = "Invalid API String or Phone No";
            }
            else
            {
                WebRequest objRequest = System.Net.WebRequest.Create(string.Format(APIString, phoneNo, SMS));
                HttpWebResponse objResponse = (HttpWebResponse)objRequest.GetResponse();
                objReader = new StreamReader(objResponse.GetResponseStream());

                smsStatus = objReader.ReadToEnd();

                if (smsStatus.ToLower().Contains("sent"))
                {
                    smsStatus = "SMS has been sent successfully.";
                }
            }
        }
        catch (Exception ex)
        {
            smsStatus = ex.Message;
        }
        finally
        {
            if (objReader != null)
            {
                objReader.Close();
            }
        }

        return smsStatus;
    }

    /// <summary>
    /// Logs with campaign 0.
    /// </summary>
    public void generateSMSLog(string phoneNo, string smsMessage, string DeliveryStatus, string userId, string pid)
    {
        generateSMSLog(phoneNo, smsMessage, DeliveryStatus, userId, pid, 0);
    }
    /// <summary>
    /// Writes one SMS_Log row per comma-separated number in a single batch; SAN_SMS_STATUS is 0
    /// when instant SMS is off or unset and 1 otherwise.
    /// </summary>
    public void generateSMSLog(string phoneNo, string smsMessage, string DeliveryStatus, string userId, string pid, int campaignid)
    {
        int status = ExecuteScalar("SELECT CASE WHEN Instant_SMS=0 OR Instant_SMS IS NULL THEN 0 ELSE 1 END FROM Company_Setup");
        string[] strPhoneNo = phoneNo.Split(',');
        string logSql = string.Empty;
        for (int i = 0; i < strPhoneNo.Length; i++)
        {
            if (!string.IsNullOrEmpty(strPhoneNo[i]))
            {
                logSql += "INSERT INTO SMS_Log(Log_Date,Phone_No,SMS_Message,Delivery_Status,User_Name,Pid,Campaign_Id,SAN_SMS_STATUS) " +
                "Values(GetDate(),'" + EscapeSql(strPhoneNo[i]) + "',N'" + smsMessage.Replace("'", "''") + "','" + DeliveryStatus.Replace("'", "''") + "','" +
                EscapeSql(userId) + "','" + EscapeSql(pid) + "','" + campaignid + "'," + status + ");";
            }
        }

        if (logSql != string.Empty)
        {
            ExecuteCommand(logSql);
        }
    }

    /// <summary>
    /// Logs a scheduled message with campaign 0.
    /// </summary>
    public void generateSMSLog(string phoneNo, string smsMessage, string DeliveryStatus, string userId, string pid, string Schedule_DateTime)
    {
        generateSMSLog(phoneNo, smsMessage, DeliveryStatus, userId, pid, Schedule_DateTime, 0);
    }
    /// <summary>
    /// Same as the campaign overload plus Schedule_DateTime, given as day/month/year and stored
    /// after DateToMDY swaps it to month/day/year; blank text is stored as an empty string.
    /// </summary>
    public void generateSMSLog(string phoneNo, string smsMessage, string DeliveryStatus, string userId, string pid, string Schedule_DateTime, int campaignId)
    {
        int status = ExecuteScalar("SELECT CASE WHEN Instant_SMS=0 OR Instant_SMS IS NULL THEN 0 ELSE 1 END FROM Company_Setup");
        string[] strPhoneNo = phoneNo.Split(',');
        string logSql = string.Empty;
        for (int i = 0; i < strPhoneNo.Length; i++)
        {
            if (!string.IsNullOrEmpty(strPhoneNo[i]))
            {
                logSql += "INSERT INTO SMS_Log(Log_Date,Phone_No,SMS_Message,Delivery_Status,User_Name,Pid,Schedule_DateTime,Campaign_Id,SAN_SMS_STATUS) " +
                "Values(GetDate(),'" + EscapeSql(strPhoneNo[i]) + "',N'" + smsMessage.Replace("'", "''") + "','" + EscapeSql(DeliveryStatus) + "','" +
                EscapeSql(userId) + "','" + EscapeSql(pid) + "','" + EscapeSql(DateToMDY(Schedule_DateTime)) + "','" + campaignId + "'," + status + ");";
            }
        }
        if (logSql != string.Empty)
        {
            ExecuteCommand(logSql);
        }
    }

    #endregion

    /// <summary>
    /// Capitalizes the first letter of each word and lowercases the rest; runs of spaces collapse
    /// to one, so hELLO   wORLD gives Hello World.
    /// </summary>
    public string FirstLetterToUpper(string input)
    {
        string output = string.Empty;
        foreach (string str in input.Split(' '))
        {
            if (!string.IsNullOrEmpty(str.Trim()))
            {
                if (!string.IsNullOrEmpty(output))
                {
                    output += " ";
                }
                if (str.Length >= 1)
                {
                    output += str.Trim().Substring(0, 1).ToUpper() + str.Trim().Substring(1).ToLower();
                }
                else
                    output += str.ToUpper();
            }
        }
        return output;

    }

    /// <summary>
    /// Same empty-result schema read as GetSchema, through GetData.
    /// </summary>
    public DataTable getTableSchema(string tableName)
    {
        return GetData("SELECT * FROM " + tableName + " WHERE 1 = 2");
    }

    /// <summary>
    /// Lists the table's column names in their order, joined by commas, for example
    /// Id,Name,Phone_No.
    /// </summary>
    public string getColumns(string tableName)
    {
        string columns = string.Empty;
        DataTable dtTable = getTableSchema(tableName);
        for (int i = 0; i < dtTable.Columns.Count; i++)
        {
            columns += columns == string.Empty ? dtTable.Columns[i].ColumnName : "," + dtTable.Columns[i].ColumnName;
        }
        return columns;
    }

    public void bindColumns(ref DropDownList ddlBindColumns, string tableName)
    {
        string sColumns = getColumns(tableName);
        if (!string.IsNullOrEmpty(sColumns))
        {

            string[] localDisplayColumnNames = sColumns.Replace("_", " ").Split(new char[] { ',' });
            string[] localDataColumnNames = sColumns.Split(new char[] { ',' });
        }
    }

    /// <summary>
    /// Removes every run from &lt; to the next &gt;, keeping the text between tags; entities such
    /// as &amp;amp; stay as they are.
    /// </summary>
    public string StripTags(string HTML)
    {
        Regex reg = new Regex("<[^>]*>");
        return reg.Replace(HTML, "");
    }

    /// <summary>
    /// Sends one ICMP echo with the default timeout and reports true only for an echo reply; blank
    /// input returns false without pinging, and a host name that cannot be resolved throws
    /// PingException.
    /// </summary>
    public bool isPing(string ipToPing)
    {
        Ping pingSender = new Ping();
        bool blnConnected = false;
        if (!string.IsNullOrEmpty(ipToPing))
        {
            PingReply reply = pingSender.Send(ipToPing);
            if (reply.Status == IPStatus.Success)
            {
                blnConnected = true;
            }
        }
        return blnConnected;
    }

    /// <summary>
    /// Finds or creates the master row for a phone number in Process_&lt;id&gt;_Master and returns
    /// its Master_Id as text. An exact Phone_No match is tried first; otherwise one batch checks
    /// every column the process marks with Field_Type Phone No and either returns the first match
    /// or inserts a new row tagged Incoming Call and returns its identity.
    /// </summary>
    public string GetMasterId(string ProcessId, string PhoneNo)
    {
        string SQl = " ";
        string sWhereCond = "";
        string sID = "";
        PhoneNo = EscapeSql(PhoneNo);
        // ProcessId must be a plain integer, otherwise FormatException is thrown; the parsed
        // number is what goes into the table names.
        int processId = int.Parse(ProcessId, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture);
        string pkField = ExecuteScalarString("select Primary_Key_Field from process WHERE PID=" + processId);
        string guId = "";
        // When the process names a primary-key field, the new row gets a fresh GUID in it.
        if (pkField != "")
        {
            guId = Guid.NewGuid().ToString();
        }
        // Exact match on Phone_No first; Master_Id comes back as text.
        sID = ExecuteScalarString("SELECT Master_Id FROM Process_" + processId + "_Master WHERE Phone_No ='" + PhoneNo + "'");

        // Empty or non-numeric results count as not found.
        if (StringToInt(sID) == 0)
        {
            DataTable dt = GetData("SELECT Field_Name FROM Process_Master WHERE Pid = " + processId + " AND Field_Type = 'Phone No'");
            // Phone fields Mobile and Alt_Phone give Mobile = 'n' OR Alt_Phone = 'n'; with no such
            // fields Phone_No is used.
            for (int iCounter = 0; iCounter < dt.Rows.Count; iCounter++)
            {
                if (sWhereCond == "")
                {
                    sWhereCond = sWhereCond + dt.Rows[iCounter][0].ToString() + " = '" + PhoneNo + "'";
                }
                else
                {
                    sWhereCond = sWhereCond + " OR " + dt.Rows[iCounter][0].ToString() + " = '" + PhoneNo + "'";
                }
            }
            if (sWhereCond == "")
            {
                sWhereCond = " Phone_No = '" + PhoneNo + "' ";
            }

            // The check and the insert run as one batch on one connection, and both branches end
            // in a SELECT, so either way ExecuteScalarString reads back an id.
            SQl = " if((SELECT COUNT(Master_Id) FROM Process_" + processId + "_Master WHERE " + sWhereCond + " )>0)  SELECT TOP 1 Master_Id FROM Process_" + processId + "_Master WHERE " + sWhereCond + " else  begin ";
            if (pkField.Trim() != "")
            {
                SQl += "INSERT INTO Process_" + processId + "_Master(Phone_No,SAN_InsertDate,SAN_FileName," + pkField + ") " +
                        "VALUES('" + PhoneNo + "',GETDATE(),'Incoming Call','" + guId + "') ";
            }
            else
            {
                SQl += "INSERT INTO Process_" + processId + "_Master(Phone_No,SAN_InsertDate,SAN_FileName) " +
                        "VALUES('" + PhoneNo + "',GETDATE(),'Incoming Call') ";
            }
            // SCOPE_IDENTITY returns the identity created by the insert in this batch.
            SQl += " SELECT SCOPE_IDENTITY()\t end";

            sID = ExecuteScalarString(SQl);
        }
        return sID;
    }

    /// <summary>
    /// Formats seconds as HH:MM:SS with a leading minus for negative input: 3725 gives 1 hour with
    /// 125 seconds left, then 2 minutes and 5 seconds, so 01:02:05. Hours are not capped at 24, and
    /// more than 99 hours print with three or more digits.
    /// </summary>
    public string SecToHour(int ilpSeconds)
    {
        bool blnNeg = false;
        if (ilpSeconds == 0)
        {
            return "00:00:00";
        }
        else
        {
            if (ilpSeconds < 0)
            {
                blnNeg = true;
                ilpSeconds = ilpSeconds * (-1);
            }
            int ilpHrs = ilpSeconds / 3600;
            int ilpMins = ilpSeconds - (ilpHrs * 3600);
            if (ilpMins < 0)
            {
                ilpMins = 0;
            }
            else
                ilpMins = ilpMins / 60;

            int ilpSec = ilpSeconds - (ilpHrs * 3600) - (ilpMins * 60);

            return (blnNeg ? "-" : "") + CharSlNo(ilpHrs, 2) + ":" + CharSlNo(ilpMins, 2) + ":" + CharSlNo(ilpSec, 2);

        }
    }

    /// <summary>
    /// StringToDecimal turns non-numeric text into 0, and the decimal round trip drops leading
    /// zeros before the check. The result must have at most 10 characters and start with 5, 6, 7, 8
    /// or 9; 0, blank text and anything with + fail.
    /// </summary>
    public bool IsMobileNo(string Value)
    {
        string sValue = StringToDecimal(Value.Trim()).ToString();
        if (!string.IsNullOrEmpty(sValue))
        {
            if (sValue.Length > 10)
            {
                return false;
            }
            if (sValue.Substring(0, 1) == "9" || sValue.Substring(0, 1) == "8" || sValue.Substring(0, 1) == "7" || sValue.Substring(0, 1) == "5" || sValue.Substring(0, 1) == "6")
            {
                return true;
            }
            else
                return false;
        }
        else
            return false;
    }

    /// <summary>
    /// Parses H:M:S text: 01:02:05 gives 3600 + 120 + 5 = 3725. Parts equal to 00 are skipped, and
    /// blank text or 00:00:00 gives 0.
    /// </summary>
    public int HourToSec(string strTime)
    {
        int ilpSeconds = 0;
        if (strTime != "00:00:00" && strTime != "")
        {
            // Fewer than three parts throws IndexOutOfRangeException, and non-numeric parts throw
            // FormatException from Convert.ToInt32.
            string[] strTimeParts = strTime.Split(':');
            if (strTimeParts[0] != "00")
            {
                ilpSeconds = ilpSeconds + (Convert.ToInt32(strTimeParts[0]) * 3600);
            }

            if (strTimeParts[1] != "00")
            {
                ilpSeconds = ilpSeconds + (Convert.ToInt32(strTimeParts[1]) * 60);
            }

            if (strTimeParts[2] != "00")
            {
                ilpSeconds = ilpSeconds + (Convert.ToInt32(strTimeParts[2]));
            }
            return ilpSeconds;
        }
        else
        {
            return ilpSeconds;
        }

    }

    /// <summary>
    /// TimeSpan.Hours is the hour within a day, so whole days are left out: 90000 seconds gives
    /// 01:00:00.
    /// </summary>
    public string SecToHHMMSS(string strTime)
    {

        TimeSpan time = TimeSpan.FromSeconds(StringToInt(strTime));
        return string.Format("{0:D2}:{1:D2}:{2:D2}", time.Hours, time.Minutes, time.Seconds, time.Milliseconds);
    }

    /// <summary>
    /// Decides demo status from the first Company_Setup row, whose fields are stored through
    /// EncryptString and read back by applying it again. An isDemo of 2 means full and 1 means
    /// demo, returned at once. Otherwise Software_Key is compared with GetHash of the fingerprint,
    /// the 4-digit agent and module counts and the AMC date with its first two parts swapped and
    /// slashes removed: a match means full, a match with DEMO in place of the fingerprint means
    /// demo, and no match, like no row at all, counts as demo.
    /// </summary>
    public bool isDemoCopyOfSoftware(out string swType)
    {
        DataTable dtTable = GetData("SELECT Max_Agent,Software_Key,SW_Modules,AMC_Upto,Start_Date,isDemo FROM Company_Setup");
        swType = "";
        if (dtTable.Rows.Count > 0)
        {

            // swType receives the decoded isDemo text before any check, so callers see it
            // whichever branch decides the result.
            swType = EncryptString(dtTable.Rows[0]["isDemo"].ToString());
            if (EncryptString(dtTable.Rows[0]["isDemo"].ToString()) == "2")
                return false;
            else if (EncryptString(dtTable.Rows[0]["isDemo"].ToString()) == "1")
                return true;

            string fingerPrint = FunciotnClass.FingerPrint();
            string sKey = EncryptString(dtTable.Rows[0]["Software_Key"].ToString());
            string sMaxAgent = EncryptString(dtTable.Rows[0]["Max_Agent"].ToString());
            string sSWModules = EncryptString(dtTable.Rows[0]["SW_Modules"].ToString());
            string sAMCUpTo = ConvertMdy(EncryptString(dtTable.Rows[0]["AMC_Upto"].ToString()));
            // CharSlNo pads the counts to four digits, so 10 agents and 3 modules add 00100003 to
            // the hash input.
            string sKeyGen = GetHash(fingerPrint + CharSlNo(StringToInt(sMaxAgent), 4) + CharSlNo(StringToInt(sSWModules), 4) + sAMCUpTo.Replace("/", ""));
            string sKeyGen1 = GetHash("DEMO" + CharSlNo(StringToInt(sMaxAgent), 4) + CharSlNo(StringToInt(sSWModules), 4) + sAMCUpTo.Replace("/", ""));


            if (sKey == sKeyGen)
                return false;
            else if (sKey == sKeyGen1)
                return true;


            return true;
        }
        else
            return true;
    }

    /// <summary>
    /// The decoded AMC_Upto text goes to DATEDIFF in days from today; a negative count, or any
    /// error such as an unreadable date, counts as expired.
    /// </summary>
    public bool isAMCExpired()
    {
        try
        {
            string sAMCUpTo = EncryptString(ExecuteScalarString("SELECT AMC_Upto FROM Company_Setup"));
            int daysLeft = ExecuteScalar("SELECT DateDiff(d,GETDATE(),'" + sAMCUpTo + "')");
            if (daysLeft < 0)
                return true;
            else
                return false;
        }
        catch
        {

        }
        return true;
    }

    /// <summary>
    /// Days from today to the decoded AMC date, negative once it has passed; any error returns 0,
    /// the same value as a date of today.
    /// </summary>
    public int AMCExpiringDays()
    {
        try
        {
            string sAMCUpTo = EncryptString(ExecuteScalarString("SELECT AMC_Upto FROM Company_Setup"));
            return ExecuteScalar("SELECT DateDiff(d,GETDATE(),'" + sAMCUpTo + "')");
        }
        catch
        {
        }
        return 0;
    }

    /// <summary>
    /// True when Software_Key matches either the fingerprint hash or the DEMO hash, built as in
    /// isDemoCopyOfSoftware; no Company_Setup row gives false.
    /// </summary>
    public bool isRegisteredCopyOfSoftware()
    {
        DataTable dtTable = GetData("SELECT Max_Agent,Software_Key,SW_Modules,AMC_Upto,Start_Date FROM Company_Setup");
        if (dtTable.Rows.Count > 0)
        {
            string fingerPrint = FunciotnClass.FingerPrint();
            string sKey = EncryptString(dtTable.Rows[0]["Software_Key"].ToString());
            string sMaxAgent = EncryptString(dtTable.Rows[0]["Max_Agent"].ToString());
            string sSWModules = EncryptString(dtTable.Rows[0]["SW_Modules"].ToString());
            string sAMCUpTo = ConvertMdy(EncryptString(dtTable.Rows[0]["AMC_Upto"].ToString()));
            string sKeyGen = GetHash(fingerPrint + CharSlNo(StringToInt(sMaxAgent), 4) + CharSlNo(StringToInt(sSWModules), 4) + sAMCUpTo.Replace("/", ""));
            string sKeyGen1 = GetHash("DEMO" + CharSlNo(StringToInt(sMaxAgent), 4) + CharSlNo(StringToInt(sSWModules), 4) + sAMCUpTo.Replace("/", ""));


            if (sKey == sKeyGen || sKey == sKeyGen1)
                return true;
        }
        return false;
    }

    /// <summary>
    /// Refreshes the license fields at most once per day from a remote registration database.
    /// Status becomes Update after a refresh, No Internet when anything in the remote part fails,
    /// error when the local check fails, and stays empty when the check is skipped or no
    /// registration matches.
    /// </summary>
    public void CheckOnlineRegistration(out string Status)
    {
        string sStatus = "";
        try
        {
            // SELECT 1 yields 1 when Online_Date is today or NULL, which skips the remote check; a
            // missing Company_Setup row yields 0 and triggers it.
            if (ExecuteScalar("SELECT 1 FROM Company_Setup WHERE ISNULL(CONVERT(DATE,Online_Date),CONVERT(DATE,GETDATE())) = CONVERT(DATE,GETDATE())") != 1)
            {
                // The 3-second connection timeout keeps an unreachable registration server from
                // holding up the caller for long.
                using (SqlConnection myConnection = new SqlConnection("Server=db.vendor.example,1435;Initial Catalog=REGISTRATION_DATABASE;User Id=DB_USER;Password=DB_PASSWORD;Connection Timeout=3"))
                {
                    DataTable licenseTable = new DataTable();
                    try
                    {
                        myConnection.Open();
                        // Matches on the decoded Punter client name, with doubled quotes collapsed
                        // before decoding, and on the machine fingerprint. Dates come back in
                        // style 103, day/month/year, and Version_mode and Modules come back
                        // increased by 1.
                        SqlDataAdapter sda = new SqlDataAdapter("SELECT CONVERT(VARCHAR,Date_Of_Registration,103)Date_Of_Registration,Version_mode+1 Version_mode,CONVERT(VARCHAR,Demo_UpTo,103) Demo_UpTo,Modules+1 Modules,Licence,Software_key FROM CRM_Registration WHERE Client_Name='" + EscapeSql(EncryptString(ExecuteScalarString("SELECT Punter FROM Company_Setup").Replace("''", "'"))) + "' AND Hardware_Key='" + EscapeSql(FunciotnClass.FingerPrint()) + "' ", myConnection);
                        sda.Fill(licenseTable);
                        if (licenseTable.Rows.Count > 0)
                        {
                            // Every value is stored through EncryptString, dates after ConvertMdy
                            // swaps them to month/day/year; setting Online_Date to now stops
                            // further remote checks for the rest of the day.
                            string sUpdate = "UPDATE Company_Setup SET Max_Agent = '" + EncryptString(licenseTable.Rows[0]["Licence"].ToString()) +
                           "',Software_Key = '" + EncryptString(licenseTable.Rows[0]["Software_key"].ToString()) +
                           "',SW_Modules = '" + EncryptString(licenseTable.Rows[0]["Modules"].ToString()).Replace("'", "''") +
                           "',AMC_Upto = '" + EncryptString(ConvertMdy(licenseTable.Rows[0]["Demo_UpTo"].ToString())) + "',Start_Date = '" + EncryptString(ConvertMdy(licenseTable.Rows[0]["Date_Of_Registration"].ToString())) +
                           "',isDemo = '" + EncryptString(licenseTable.Rows[0]["Version_mode"].ToString()) + "',Online_Date=GETDATE()";

                            ExecuteCommand(sUpdate);
                            sStatus = "Update";
                            // Records the time of this check on the remote registration row,
                            // through the same remote connection.
                            SqlCommand updateCmd = new SqlCommand("UPDATE CRM_Registration SET Last_Online=GETDATE() WHERE Client_Name='" + EscapeSql(EncryptString(ExecuteScalarString("SELECT Punter FROM Company_Setup").Replace("''", "'"))) + "' AND Hardware_Key='" + EscapeSql(FunciotnClass.FingerPrint()) + "'", myConnection);
                            updateCmd.ExecuteNonQuery();
                        }
                    }
                    catch
                    {
                        myConnection.Close();
                        sStatus = "No Internet";
                    }
                    finally
                    {
                        myConnection.Close();
                    }
                }
            }
        }
        catch
        {
            sStatus = "error";
        }
        Status = sStatus;
    }

    /// <summary>
    /// Returns the mapping row number for a customer in a campaign, creating one if none exists.
    /// File id 1 searches every file of that customer and campaign; any other file id searches only
    /// that file. A new row is inserted with Dialed true and its identity returned.
    /// </summary>
    public int getCampaignSrNo(int iCustomerId, int iProcessId, int iCampaignId, int iFileId)
    {
        int iSrNo = 0;
        if (iFileId == 1)
        {
            // The CASE puts rows from active files before inactive ones, then the highest SrNo
            // first within each group.
            iSrNo = ExecuteScalar("SELECT TOP 1 SrNo FROM Campaign_" + iProcessId + "_Mapping JOIN File_" + iProcessId + "_Master on File_" + iProcessId + "_Master.File_Id = Campaign_" + iProcessId + "_Mapping.File_Id WHERE Customer_Id = " + iCustomerId + " AND Campaign_Id = " + iCampaignId + " ORDER BY CASE WHEN isActive = 1 THEN 0 ELSE 1 END,SrNo DESC");

        }
        else
        {
            iSrNo = ExecuteScalar("SELECT TOP 1 SrNo FROM Campaign_" + iProcessId + "_Mapping WHERE Customer_Id = " + iCustomerId + " AND Campaign_Id = " + iCampaignId + " AND File_Id = " + iFileId + " ORDER BY SrNo DESC");
        }

        if (iSrNo > 0)
            return iSrNo;

        // The INSERT and SCOPE_IDENTITY run in one batch, so the id returned is that of this
        // insert.
        iSrNo = ExecuteScalar("INSERT INTO Campaign_" + iProcessId + "_Mapping(Customer_Id,Campaign_Id,File_Id,Dialed) VALUES(" + iCustomerId + "," + iCampaignId + "," + iFileId + ",'True');SELECT SCOPE_IDENTITY()");

        return iSrNo;
    }

    /// <summary>
    /// Spells a number in words with the Indian groups Hundred, Thousand, Lac and Crore: 123456
    /// gives One Lac plus 23456, which gives Twenty Three Thousand Four Hundred Fifty Six. Each
    /// range splits the number and recurses on both parts, so exact multiples leave trailing
    /// spaces; 0 and negative input give an empty string.
    /// </summary>
    public static string NumToWord(long Num)
    {
        string[] ones = { "", "One", "Two", "Three", "Four", "Five", "Six", "Seven", "Eight", "Nine", "Ten", "Eleven", "Twelve", "Thirteen", "Fourteen", "Fifteen", "Sixteen", "Seventeen", "Eighteen", "Nineteen" };
        string[] tens = { "", "", "Twenty", "Thirty", "Forty", "Fifty", "Sixty", "Seventy", "Eighty", "Ninety" };
        string strWord = "";
        // The ranges do not overlap, so exactly one branch adds words for any positive number.
        if (Num >= 1 && Num < 20)
            strWord += ones[Num];

        if (Num >= 20 && Num <= 99)
            strWord += tens[Num / 10] + " " + ones[Num % 10];

        if (Num >= 100 && Num <= 999)
            strWord += NumToWord(Num / 100) + " Hundred " + NumToWord(Num % 100);

        // Thousand covers up to 99999 because the next group, Lac, starts at 100000.
        if (Num >= 1000 && Num <= 99999)
            strWord += NumToWord(Num / 1000) + " Thousand " + NumToWord(Num % 1000);

        if (Num >= 100000 && Num <= 9999999)
            strWord += NumToWord(Num / 100000) + " Lac " + NumToWord(Num % 100000);

        if (Num >= 10000000)
            strWord += NumToWord(Num / 10000000) + " Crore " + NumToWord(Num % 10000000);

        return strWord;
    }

    /// <summary>
    /// A number not in the process master table is never DNC. Otherwise it is DNC when any of its
    /// rows has SAN_DNC = 1; if none does and the process has Allow_Set_DNC = 1, it is DNC unless
    /// some row has IsDNC NULL or 0.
    /// </summary>
    public bool IsDNCNumber(string pPhoneNo, int pProcessId)
    {
        bool blnValue = false;
        pPhoneNo = EscapeSql(pPhoneNo);
        // The quote-doubled number is reused in every query below.
        if (ExecuteScalar("SELECT Count(Master_Id) FROM Process_" + pProcessId + "_Master WHERE Phone_No = '" + pPhoneNo + "'") > 0)
        {
            if (ExecuteScalar("SELECT Count(Master_Id) FROM Process_" + pProcessId + "_Master WHERE Phone_No = '" + pPhoneNo + "' AND SAN_DNC = 1") >= 1)
            {
                blnValue = true;
            }
            else
            {
                blnValue = false;
            }
            if (!blnValue && ExecuteScalar("SELECT 1 FROM Process WHERE Allow_Set_DNC = 1 AND pid = " + pProcessId) == 1)
            {
                // SELECT 1 returns 1 when at least one row for the number has IsDNC clear, and
                // that one clear row is enough to report the number as not DNC.
                if (ExecuteScalar("SELECT 1 FROM Process_" + pProcessId + "_Master WHERE Phone_No = '" + pPhoneNo + "' AND (IsDNC IS NULL OR IsDNC = 0)") == 1)
                {
                    blnValue = false;
                }
                else
                {
                    blnValue = true;
                }
            }
        }
        return blnValue;
    }

    /// <summary>
    /// Checks an external do-not-disturb table whose name and phone column come from the first
    /// configured Company_Setup row, only when the process has Check_DNC = 1; only rows with
    /// Opstype 'A' count.
    /// </summary>
    public bool IsDNDNumber(string pPhoneNo, int pProcessId)
    {
        bool blnValue = false;
        DataTable dtTable = GetData("SELECT DND_Table_Name,DND_Phone_No_Field_Name FROM Company_Setup WHERE DND_Table_Name IS NOT NULL AND DND_Table_Name !='' AND DND_Phone_No_Field_Name IS NOT NULL AND DND_Phone_No_Field_Name != ''");
        if (dtTable.Rows.Count > 0 && ExecuteScalar("SELECT 1 FROM Process WHERE Check_DNC = 1 AND pid = " + pProcessId) == 1)
        {
            if (GetData("SELECT " + dtTable.Rows[0]["DND_Phone_No_Field_Name"].ToString() + " FROM " + dtTable.Rows[0]["DND_Table_Name"].ToString() + " WHERE Opstype = 'A' and " + dtTable.Rows[0]["DND_Phone_No_Field_Name"].ToString() + " = '" + EscapeSql(pPhoneNo) + "'").Rows.Count > 0)
            {
                blnValue = true;
            }
        }
        return blnValue;
    }

    /// <summary>
    /// Binds the table; for an empty table it adds a blank row to the caller's DataTable so the
    /// grid renders its header, then replaces that row's cells with one cell spanning every column
    /// that shows 0 record(s) found. A null table leaves the grid unchanged.
    /// </summary>
    public void FillGridView(ref GridView gvPara, DataTable paraDt)
    {
        if (paraDt != null)
        {
            if (paraDt.Rows.Count > 0)
            {
                gvPara.DataSource = paraDt;
                gvPara.DataBind();
            }
            else//display heading
            {
                paraDt.Rows.Add(paraDt.NewRow());//add empty row
                gvPara.DataSource = paraDt;
                gvPara.DataBind();
                // The cell count is read from the bound blank row before its cells are cleared, so
                // the new cell spans every column.
                int columnsCount = gvPara.Rows[0].Cells.Count;
                gvPara.Rows[0].Cells.Clear();
                gvPara.Rows[0].Cells.Add(new TableCell());
                gvPara.Rows[0].Cells[0].ColumnSpan = columnsCount;
                gvPara.Rows[0].Cells[0].Text = "0 record(s) found.";
            }
        }
    }

    /// <summary>
    /// Reduces each comma-separated entry of the form Name &lt;address&gt; to the address inside
    /// the angle brackets; entries not in that form are kept as they are, spaces included, and all
    /// are joined with commas. The name must be followed by whitespace before the &lt;.
    /// </summary>
    public string FilterEmailAddress(string sRawEmailAddress)
    {
        string EmailAddresss = string.Empty;

        foreach (string email in sRawEmailAddress.Split(','))
        {
            // When the pattern does not match, the Email group is empty and the whole entry is
            // used.
            Match m = Regex.Match(email, @"^(?<Name>.*)\s\<(?<Email>.*)\>$");
            string sEmail = m.Groups["Email"].Value;
            string sName = m.Groups["Name"].Value;

            if (string.IsNullOrEmpty(sEmail))
            {
                sEmail = email;
            }

            if (string.IsNullOrEmpty(EmailAddresss))
            {
                EmailAddresss = sEmail;
            }
            else
            {
                EmailAddresss += "," + sEmail;
            }
        }

        return EmailAddresss;
    }

    /// <summary>
    /// Keeps the first and last four characters and stars out the rest: a 12-character value shows
    /// 4 characters, 4 stars and 4 characters. Values of 8 characters or fewer are returned
    /// unmasked.
    /// </summary>
    public string Emailmasking(string Email)
    {
        string strMaskedEmail = "";
        if (Email.Length > 8)
        {
            string strFirstBlock = Email.Substring(0, 4);
            string strLastBlock = Email.Substring(Email.Length - 4, 4);
            string strMidBlock = "";
            for (int strCount = 0; Email.Length - 8 > strCount; strCount++)
            {
                strMidBlock = strMidBlock + "*";
            }
            strMaskedEmail = strFirstBlock + strMidBlock + strLastBlock;
        }
        else
        {
            strMaskedEmail = Email;
        }
        return strMaskedEmail;
    }

    /// <summary>
    /// True when any character lies outside a to z and 0 to 9; upper-case letters and spaces count
    /// as special, so Abc returns true.
    /// </summary>
    public bool CheckSpecialCharacter(string str)
    {
        Regex rgx = new Regex("[^a-z0-9]");
        return rgx.IsMatch(str);
    }

    /// <summary>
    /// Rounds i down to a multiple of 8 and adds 28: 10 gives 36 and 16 gives 44.
    /// </summary>
    public int GetEncLen(int i)
    {
        return 28 + ((i / 8) * 8);
    }
    /// <summary>
    /// Reads whole seconds since the Unix epoch in UTC and returns local time; Convert.ToUInt64
    /// rejects negative or fractional text with an exception.
    /// </summary>
    public static DateTime FromUnixTime(string unixTime)
    {
        var epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        return epoch.AddSeconds(Convert.ToUInt64(unixTime)).ToLocalTime();
    }
    /// <summary>
    /// Same as FromUnixTime, counting milliseconds.
    /// </summary>
    public static DateTime FromUnixMsTime(string unixTime)
    {
        var epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        return epoch.AddMilliseconds(Convert.ToUInt64(unixTime)).ToLocalTime();
    }

    /// <summary>
    /// Converts to UTC first, so a DateTime of unspecified kind is treated as local time;
    /// Convert.ToInt64 rounds the seconds to the nearest whole number, halves to even.
    /// </summary>
    public long ToUnixTime(DateTime date)
    {
        var epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        return Convert.ToInt64((date.ToUniversalTime() - epoch).TotalSeconds);
    }

    /// <summary>
    /// SQL-ready form of ConvertMdy: null, empty or the exact text Null give the bare keyword NULL,
    /// and anything else is swapped to month/day/year and wrapped in quotes.
    /// </summary>
    public string ConvertMdyWithNull(string dmy)
    {
        if (string.IsNullOrEmpty(dmy) || dmy == "Null")
            return "NULL";
        string[] arrDt;
        arrDt = dmy.Split(new char[] { '/' });

        string strDate = arrDt[1] + "/" + arrDt[0] + "/" + arrDt[2];
        return "'" + strDate + "'";

    }

    /// <summary>
    /// Appends one line to LogType_ddMMyyyy.txt in the LogFolder setting, creating the folder when
    /// needed; the line starts with the 12-hour time without AM or PM, followed by action and
    /// response separated by @@. Every error, a missing setting included, is swallowed so logging
    /// never interrupts the caller.
    /// </summary>
    public void _CaptureLog(string response, string action, string LogType)
    {
        try
        {
            string strDir = AppSettings["LogFolder"].ToString();
            if (!Directory.Exists(strDir))
            { Directory.CreateDirectory(strDir); }
            File.AppendAllText(strDir + "\\" + LogType + "_" + DateTime.Now.ToString("ddMMyyyy") + ".txt", (DateTime.Now.ToString("hh:mm:ss ")) + " @@ " + action + " @@ " + response + Environment.NewLine);
        }
        catch (Exception e1) { }
    }

    /// <summary>
    /// Builds the JSON by hand: status is written as true or false, Message is quoted and escaped
    /// by JsonConvert.ToString, and Error has apostrophes, double quotes and CRLF pairs replaced by
    /// spaces before quoting. When ds is given it is added under Data as Json.NET's serialization
    /// of the DataTable, an array with one object per row.
    /// </summary>
    public string JSONResponse(bool status, string Message, string Error, DataTable ds = null)
    {
        if (ds == null)
            return "{\"Status\":" + status.ToString().ToLower() + " , \"Message\":" + Newtonsoft.Json.JsonConvert.ToString(Message) + " ,\"Error\":" + Newtonsoft.Json.JsonConvert.ToString(Error.Replace("'", " ").Replace("\"", " ").Replace("\r\n", " ")) + "}";
        else
            return "{\"Status\":" + status.ToString().ToLower() + " , \"Message\":" + Newtonsoft.Json.JsonConvert.ToString(Message) + " ,\"Error\":" + Newtonsoft.Json.JsonConvert.ToString(Error.Replace("'", " ").Replace("\"", " ").Replace("\r\n", " ")) + ",\"Data\": " + Newtonsoft.Json.JsonConvert.SerializeObject(ds) + "}";
    }

    public string GetDomain(string url)
    {
        int startIndex = url.IndexOf("//");
        return url.Substring(startIndex < 0 ? 0 : startIndex + 2).Split('/')[0];
    }

    /// <summary>
    /// Encrypts the UTF-8 bytes with Triple DES in ECB mode and PKCS7 padding and returns Base64.
    /// The key is the UTF-8 bytes of key and must be 16 or 24 bytes long, otherwise setting it
    /// throws CryptographicException; Decrypt needs the same key.
    /// </summary>
    public static string Encrypt(string input, string key)
    {
        byte[] inputArray = UTF8Encoding.UTF8.GetBytes(input);
        TripleDESCryptoServiceProvider tripleDES = new TripleDESCryptoServiceProvider();
        tripleDES.Key = UTF8Encoding.UTF8.GetBytes(key);
        tripleDES.Mode = CipherMode.ECB;
        tripleDES.Padding = PaddingMode.PKCS7;
        byte[] crypto = tripleDES.CreateEncryptor().TransformFinalBlock(inputArray, 0, inputArray.Length);
        tripleDES.Clear();
        return Convert.ToBase64String(crypto, 0, crypto.Length);
    }

    /// <summary>
    /// Reverses Encrypt: Base64 to bytes, decryption with the same mode, padding and key, then
    /// UTF-8 text. A wrong key typically fails the padding check with CryptographicException.
    /// </summary>
    public static string Decrypt(string input, string key)
    {
        byte[] inputArray = Convert.FromBase64String(input);
        TripleDESCryptoServiceProvider tripleDES = new TripleDESCryptoServiceProvider();
        tripleDES.Key = UTF8Encoding.UTF8.GetBytes(key);
        tripleDES.Mode = CipherMode.ECB;
        tripleDES.Padding = PaddingMode.PKCS7;
        byte[] resultArray = tripleDES.CreateDecryptor().TransformFinalBlock(inputArray, 0, inputArray.Length);
        tripleDES.Clear();
        return UTF8Encoding.UTF8.GetString(resultArray);
    }

}
