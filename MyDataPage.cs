/*
 * Serves as a base Page for data-entry forms. It steps through one table record at a time and adds
 * helpers for grid binding, per-form rights, exports, config encryption and building SQL
 * fragments. A derived page sets TableName and TableOrderBy (or TableQuery), and overrides
 * DisplayData and ClearData. MyButtonClick then moves currentPosition and calls GetData, which
 * loads that single row into dtMain and its timestamp number into rowId, then calls DisplayData
 * and MyRefresh. Session values supply the financial year, group name, branch list, user id and IP
 * address, and every database call goes through FunctionClassObj.
 */
using System;
using System.Configuration;
using System.Data;
using System.Web.Configuration;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI;
using System.Data.SqlClient;
using System.Text;
using System.Web;
using System.Xml.XPath;
using System.Globalization;
using System.IO;
using iTextSharp.text.pdf;
using System.Collections.Generic;
using System.Security.Cryptography;

public class MyDataPage : Page
{
    /// <summary>
    /// Runs every query and command on this page; GetData, the delete logic, the rights checks and
    /// the logging helpers all depend on it.
    /// </summary>
    public FunciotnClass FunctionClassObj = new FunciotnClass();
    public GetIPAddress getIPAddressObj = new GetIPAddress();

    /// <summary>
    /// Holds the single record at currentPosition after each GetData call; navigation checks its
    /// row count to tell whether a position exists.
    /// </summary>
    public DataTable dtMain = new DataTable();
    /// <summary>
    /// Scratch table reused for the MAX(row_no) lookups in the Last and Delete paths.
    /// </summary>
    public DataTable dtTemp = new DataTable();
    public DataTable dtSubTable;
    public DataTable dtUserRights;
    public DataTable dtUserID;
    /// <summary>
    /// One-based row_no of the displayed record within the TableOrderBy ordering; a row_number
    /// sequence starts at 1, so 0 or a value past the end matches no row.
    /// </summary>
    public int currentPosition;
    /// <summary>
    /// Integer form of the current row's time_stamp column, used as the record key for deletes; 0
    /// means no record is loaded.
    /// </summary>
    public int rowId;
    /// <summary>
    /// SQL ORDER BY text placed inside row_number() over (...); it decides which record sits at
    /// each position.
    /// </summary>
    public string TableOrderBy;
    public string TableName;
    public string _Fin_Year;
    /// <summary>
    /// Optional full SELECT that replaces the generated one; it must output row_no and row_id
    /// columns because GetData filters on the first and reads the second.
    /// </summary>
    public string TableQuery;
    public string TableOrderBySearch;

    /// <summary>
    /// Leading spaces let these be appended directly after a column name in an ORDER BY string.
    /// </summary>
    public const string ASCENDING = " ASC";
    public const string DESCENDING = " DESC";
    private string _BranchIds;
    private bool _IsJobWork;
    public string Group_Name
    {
        // Refreshes the backing field from session when a value exists; otherwise returns whatever
        // the field already holds, which is null on a fresh page instance.
        get
        {
            if (Session["Group_Name"] != null)
            {
                GroupName = Convert.ToString(Session["Group_Name"]);
            }   
            return GroupName;
        }
        // Writes only to session; the getter copies the value into the field on its next read.
        set
        {
            Session["Group_Name"] = value;
        }
    }
    private string GroupName;
    public string Fin_Year
    {
        // The session financial year, or "0" by default; with no session value the user is sent to
        // FinancialYear.aspx, and endResponse true ends the request.
        get
        {
            _Fin_Year = "0";
            if (Session["Fin_Year"] != null)
            {
                _Fin_Year = Convert.ToString(Session["Fin_Year"]);
            }
            else
            { 
                Response.Redirect("~/FinancialYear.aspx",true);
            }
            return _Fin_Year;
        }
    }
    /// <summary>
    /// Static variant that works without a page instance through HttpContext.Current; it returns
    /// "0" instead of redirecting when the session has no year.
    /// </summary>
    public static string finyear
    {
        get
        {
            string _finyear = "0";
            if (HttpContext.Current.Session["Fin_Year"] != null)
            {
                _finyear = Convert.ToString(HttpContext.Current.Session["Fin_Year"]);
            }
            return _finyear;
        }
    }
    bool CompCheck;
    string FinStartDate;
    public string pFin_Start_Date
    {
        // Expects Financial_Year to hold a start year in characters 0-3; the start date is 1 April
        // of that year in dd/MM/yyyy text. It keeps its last value if the session entry is
        // missing.
        get
        {
            if (Session["Financial_Year"] != null)
            {
                FinStartDate = "01/04/" + Convert.ToString(Session["Financial_Year"]).Substring(0, 4);
            }
            return FinStartDate;
        }
    }
    string FinEndDate;
    public string pFin_End_Date
    {
        // Reads the end year from characters 5-8 of Financial_Year, so a "YYYY-YYYY" style value
        // is assumed, and builds 31 March of that year.
        get
        {
            if (Session["Financial_Year"] != null)
            {
                FinEndDate = "31/03/" + Convert.ToString(Session["Financial_Year"]).Substring(5, 4);
            }
            return FinEndDate;
        }
    }

    /// <summary>
    /// Loads exactly one record, the one whose row_no equals currentPosition, into dtMain and sets
    /// rowId from its row_id column, or to 0 when no row exists at that position.
    /// </summary>
    public virtual void GetData()
    {
        if (TableName == "")
        {
            DisplayMessage("Provide Table Name or Table Query in form design");
        }
        else
        {
            // The inner query is wrapped so the row_no filter applies after row_number() is
            // computed; a WHERE on row_no inside the same SELECT would not see that alias.
            string Query = "SELECT * FROM (";
            if (!string.IsNullOrEmpty(TableQuery))
            {
                Query = Query + TableQuery;
            }
            else
            {
                // time_stamp is converted to int to give each row a numeric key, and row_number
                // orders rows by TableOrderBy to produce the 1-based positions.
                Query = Query + "SELECT *,Convert(int, time_stamp) as row_id, row_number() over (order by " + TableOrderBy + ") as row_no from " + TableName;
            }
            Query = Query + ") as " + TableName + " where row_no = " + currentPosition.ToString();
            dtMain = FunctionClassObj.GetData(Query);
            if (dtMain.Rows.Count > 0)
            {
                rowId = Convert.ToInt32(dtMain.Rows[0]["row_id"].ToString());
            }
            else
            {
                rowId = 0;
            }
        }
    }
    public virtual void DisplayData()
    {
    }
    public virtual void ClearData()
    {
    }
    /// <summary>
    /// Dispatches toolbar commands. Navigation commands reposition and redisplay before calling
    /// MyRefresh, while Add, Delete, Save and export pass straight to MyRefresh for the derived
    /// page to handle.
    /// </summary>
    public void MyButtonClick(string command)
    {
        switch (command)
        {
            case "Add":
                // Clears the form before MyRefresh so an override sees empty inputs for the new
                // record.
                ClearData();
                MyRefresh("Add");
                break;
            case "Delete":
                MyRefresh("Delete");
                break;
            case "MexporttoExcel":
                MyRefresh("MexporttoExcel");
                break;
            case "Save":
                MyRefresh("Save");
                break;
            case "Cancel":
                cancel();
                break;
            case "First":
                currentPosition = 1;
                GetData();
                DisplayData();
                MyRefresh("First");
                break;
            case "Next":
                // Steps forward and, if that position has no row (already on the last record),
                // steps back and reloads so the display stays on the last record.
                currentPosition++;
                GetData();
                if (dtMain.Rows.Count == 0)
                {
                    currentPosition--;
                    GetData();
                }
                if (currentPosition < 0)
                {
                    currentPosition = 0;
                }
                DisplayData();
                MyRefresh("Next");
                break;
            case "Previous":
                // From position 1 this tries row 0, which row_number never produces, so the empty
                // result moves the position back to 1 and reloads it.
                currentPosition--;
                GetData();
                if (dtMain.Rows.Count == 0)
                {
                    currentPosition++;
                    GetData();
                }
                DisplayData();
                MyRefresh("Previous");
                break;
            case "Last":
                // Finds the highest position by counting rows under the same ordering; this query
                // always uses TableName, even when TableQuery is set.
                dtTemp = FunctionClassObj.GetData("select max(row_no) from (select row_number() over (order by " + TableOrderBy + ") as row_no from " + TableName + ") as " + TableName);
                // On an empty table MAX returns NULL, whose text matches DBNull's, so the form is
                // cleared instead of parsing a number.
                if (dtTemp.Rows[0][0].ToString() == DBNull.Value.ToString())
                {
                    ClearData();
                }
                else
                {
                    currentPosition = Convert.ToInt32(dtTemp.Rows[0][0].ToString());
                    GetData();
                    DisplayData();
                    MyRefresh("Last");
                }
                break;
        }
    }
    /// <summary>
    /// Base handler for post-command work; only Delete acts here, and derived pages override this
    /// to handle Add, Save, export and the others.
    /// </summary>
    public virtual void MyRefresh(string command)
    {
        switch (command)
        {
            case "Add":
                break;
            case "Edit":
                break;
            case "Delete":
                // Deletes only when a record is loaded and CheckTimeStamp on that table and key
                // returns true; otherwise nothing changes.
                if (rowId > 0)
                {
                    if (FunctionClassObj.CheckTimeStamp(TableName, rowId))
                    {
                        // The row is matched by the same int conversion of time_stamp that
                        // produced rowId in GetData.
                        FunctionClassObj.ExecuteCommand("DELETE " + TableName + " WHERE Convert(Int, time_stamp) = " + rowId.ToString());
                        // Reloads the same position, which now shows the record that followed the
                        // deleted one.
                        GetData();
                        // Deleting the last record leaves the position past the end, so the new
                        // maximum position is looked up and shown; if the table is now empty the
                        // position resets to 1 and the form is cleared.
                        if (dtMain.Rows.Count <= 0)
                        {
                            dtTemp = FunctionClassObj.GetData("SELECT MAX(Row_No) FROM (SELECT Row_Number() OVER (ORDER BY " + TableOrderBy + ") AS Row_No FROM " + TableName + ") AS " + TableName);
                            if (dtTemp.Rows[0][0].ToString() == DBNull.Value.ToString())
                            {
                                currentPosition = 1;
                                ClearData();
                            }
                            else
                            {
                                currentPosition = Convert.ToInt32(dtTemp.Rows[0][0].ToString());
                                GetData();
                                DisplayData();
                            }
                        }
                        else
                        {
                            DisplayData();
                        }
                    }
                }
                break;
            case "Save":
                break;
            case "Cancel":
                break;
            case "First":
                break;
            case "Next":
                break;
            case "Previous":
                break;
            case "Last":
                break;
        }
    }
    /// <summary>
    /// Discards unsaved edits by reloading and redisplaying the record at the current position from
    /// the database.
    /// </summary>
    public void cancel()
    {
        GetData();
        DisplayData();
        MyRefresh("Cancel");
    }
    public virtual void DisplayMessage(string msg)
    {
        // Single quotes are stripped because the text is placed inside a single-quoted JavaScript
        // string; a quote would end the literal early.
        msg = msg.Replace("'", "");
        ScriptManager.RegisterClientScriptBlock(this, this.GetType(), "", "alert('" + msg + "')", true);
    }
    /// <summary>
    /// Binds a table to a grid. An empty table gets one blank row first so the grid still renders a
    /// row of its templates, and that blank row stays in the caller's table. A null table leaves
    /// the grid untouched.
    /// </summary>
    public void FillGrid(ref GridView gvPara, DataTable paraDt)
    {
        if (paraDt != null)
        {
            if (paraDt.Rows.Count > 0)
            {
                gvPara.DataSource = paraDt;
                gvPara.DataBind();
            }
            else
            {
                paraDt.Rows.Add(paraDt.NewRow());
                gvPara.DataSource = paraDt;
                gvPara.DataBind();
            }
        }
    }
    /// <summary>
    /// Rebuilds the table from the grid's current inputs, one row per grid row. Each cell's input
    /// is taken as the cell's second child control (Controls[1]), so every cell needs at least two
    /// children or the indexer throws outside any try block.
    /// </summary>
    public void UpdateDtWithGridView(GridView paraGV, DataTable paraDt)
    {
        paraDt.Rows.Clear();
        if (paraGV.Rows.Count > 0)
        {
            for (int i = 0; i < paraGV.Rows.Count; i++)
            {
                // The rows were just cleared and one is added per pass, so this adds exactly one
                // row each time and keeps table row i aligned with grid row i.
                if (paraDt.Rows.Count < paraGV.Rows.Count)
                {
                    paraDt.Rows.Add(paraDt.NewRow());
                }
                for (int j = 0; j < paraGV.Rows[i].Controls.Count; j++)
                {
                    string ControlType = paraGV.Rows[i].Controls[j].Controls[1].GetType().ToString();
                    ControlType = ControlType.Substring(ControlType.LastIndexOf(".") + 1);
                    string strId = paraGV.Rows[i].Controls[j].Controls[1].ID;
                    string strValue = "";
                    if (ControlType == "TextBox")
                    {
                        // Single quotes are doubled so the value can later be placed in a SQL
                        // string literal.
                        strValue = ((TextBox)paraGV.Rows[i].Controls[j].Controls[1]).Text.Trim().Replace("'", "''");
                    }
                    else if (ControlType == "DropDownList")
                    {
                        strValue = ((DropDownList)paraGV.Rows[i].Controls[j].Controls[1]).SelectedValue;
                    }
                    else if (ControlType == "CheckBox")
                    {
                        strValue = ((CheckBox)paraGV.Rows[i].Controls[j].Controls[1]).Checked.ToString();
                    }
                    string ColumnType = "";
                    try
                    {
                        // Reading the cell throws when no column matches the control ID; the empty
                        // catch leaves ColumnType as "" so that control is skipped. A new row's
                        // cell holds DBNull, whose type name is not empty, so matching columns
                        // pass.
                        ColumnType = paraDt.Rows[i][strId].GetType().ToString();
                        ColumnType = ColumnType.Substring(ColumnType.LastIndexOf(".") + 1);
                    }
                    catch { }

                    // Empty inputs are skipped, leaving the cell as DBNull, and a value that the
                    // column type rejects is dropped silently by the catch below.
                    if ((ColumnType != "") && (strValue != ""))
                    {
                        try
                        {
                            paraDt.Rows[i][strId] = strValue;
                        }
                        catch { }
                    }
                }
            }
        }
    }
    /// <summary>
    /// Same grid-to-table copy, but quotes are removed rather than doubled, and any value
    /// containing "/" is stored as a DateTime.
    /// </summary>
    public void UpdateDtWithGridView2(GridView paraGV, DataTable paraDt)
    {
        paraDt.Rows.Clear();
        if (paraGV.Rows.Count > 0)
        {
            for (int i = 0; i < paraGV.Rows.Count; i++)
            {
                if (paraDt.Rows.Count < paraGV.Rows.Count)
                {
                    paraDt.Rows.Add(paraDt.NewRow());
                }
                for (int j = 0; j < paraGV.Rows[i].Controls.Count; j++)
                {
                    string ControlType = paraGV.Rows[i].Controls[j].Controls[1].GetType().ToString();
                    ControlType = ControlType.Substring(ControlType.LastIndexOf(".") + 1);
                    string strId = paraGV.Rows[i].Controls[j].Controls[1].ID;
                    string strValue = "";
                    if (ControlType == "TextBox")
                    {
                        strValue = ((TextBox)paraGV.Rows[i].Controls[j].Controls[1]).Text.Trim().Replace("'", "");
                    }
                    else if (ControlType == "DropDownList")
                    {
                        strValue = ((DropDownList)paraGV.Rows[i].Controls[j].Controls[1]).SelectedValue;
                    }
                    else if (ControlType == "CheckBox")
                    {
                        strValue = ((CheckBox)paraGV.Rows[i].Controls[j].Controls[1]).Checked.ToString();
                    }
                    string ColumnType = "";
                    try
                    {
                        ColumnType = paraDt.Rows[i][strId].GetType().ToString();
                        ColumnType = ColumnType.Substring(ColumnType.LastIndexOf(".") + 1);
                    }
                    catch { }

                    if ((ColumnType != "") && (strValue != ""))
                    {
                        try
                        {
                            // A value with a slash is treated as a date: ConvertMdy must return
                            // MM/dd/yyyy text for ParseExact, and a parse failure is swallowed,
                            // which leaves the cell as DBNull.
                            if (strValue.Contains("/"))
                            {
                                FunctionClassObj.ConvertMdyWithNull(strValue);
                                paraDt.Rows[i][strId] = DateTime.ParseExact(FunctionClassObj.ConvertMdy(strValue), "MM/dd/yyyy", CultureInfo.InvariantCulture);
                            }
                            else
                            {
                                paraDt.Rows[i][strId] = strValue;
                            }
                        }
                        catch { }
                    }
                }
            }
        }
    }
    /// <summary>
    /// Same grid-to-table copy with the raw trimmed text and no quote handling; unlike the other
    /// two variants, a value the column type rejects throws out of this method.
    /// </summary>
    public void UpdateDtWithGridView1(GridView paraGV, DataTable paraDt)
    {
        paraDt.Rows.Clear();
        if (paraGV.Rows.Count > 0)
        {
            for (int i = 0; i < paraGV.Rows.Count; i++)
            {
                if (paraDt.Rows.Count < paraGV.Rows.Count)
                {
                    paraDt.Rows.Add(paraDt.NewRow());
                }
                for (int j = 0; j < paraGV.Rows[i].Controls.Count; j++)
                {
                    string ControlType = paraGV.Rows[i].Controls[j].Controls[1].GetType().ToString();
                    ControlType = ControlType.Substring(ControlType.LastIndexOf(".") + 1);
                    string strId = paraGV.Rows[i].Controls[j].Controls[1].ID;
                    string strValue = "";
                    if (ControlType == "TextBox")
                    {
                        strValue = ((TextBox)paraGV.Rows[i].Controls[j].Controls[1]).Text.Trim();
                    }
                    else if (ControlType == "DropDownList")
                    {
                        strValue = ((DropDownList)paraGV.Rows[i].Controls[j].Controls[1]).SelectedValue;
                    }
                    else if (ControlType == "CheckBox")
                    {
                        strValue = ((CheckBox)paraGV.Rows[i].Controls[j].Controls[1]).Checked.ToString();
                    }
                    string ColumnType = "";
                    try
                    {
                        ColumnType = paraDt.Rows[i][strId].GetType().ToString();
                        ColumnType = ColumnType.Substring(ColumnType.LastIndexOf(".") + 1);
                    }
                    catch { }

                    if ((ColumnType != "") && (strValue != ""))
                    {
                        paraDt.Rows[i][strId] = strValue;
                    }
                }
            }
        }
    }
    /// <summary>
    /// Sets the three right labels for a form from Rights_Master. The labels receive the text of
    /// the bit columns, such as "True" or "False". Users with no rights row, or whose Form_Open is
    /// "False", are redirected to the unauthorized page.
    /// </summary>
    public void IsAuthenticatedUser(string Form_Name, string Form_Desc, string User_Id, ref Label lblAddRight, ref Label lblEditRight, ref Label lblDelRight)
    {
        // The form's Id is looked up by its URL; the rights query below is keyed on that Id and
        // the user.
        int FormId = FunctionClassObj.ExecuteScalar("SELECT Form_Id FROM Menu_Master WHERE Form_Url = '" + SqlText(Form_Name) + "'");

        // User id "1" gets every right without any rights lookup.
        if (User_Id == "1")
        {
            lblDelRight.Text = lblEditRight.Text = lblAddRight.Text = "True";
            // Records the page only after access is granted; both the rights path and the user "1"
            // path set it.
            Session["LastPage"] = Form_Name;
            return;
        }
        
        DataTable RightsDt = FunctionClassObj.GetData("SELECT Form_Open,Form_Insert,Form_Update,Form_Delete FROM Rights_Master WHERE Form_Id = " + FormId + " AND User_Id = '" + SqlText(User_Id) + "'");
        if (RightsDt.Rows.Count > 0)
        {
            if (RightsDt.Rows[0]["Form_Open"].ToString() == "False")
            {
               Response.Redirect("unauthorize.aspx");
            }
            else
            {
                lblAddRight.Text = RightsDt.Rows[0]["Form_Insert"].ToString();
                lblEditRight.Text = RightsDt.Rows[0]["Form_Update"].ToString();
                lblDelRight.Text = RightsDt.Rows[0]["Form_Delete"].ToString();
                Session["LastPage"] = Form_Name;
            }
        }
        else
        {
            Response.Redirect("~//unauthorize.aspx", true);
        }
    }
    /// <summary>
    /// Same check as the six-parameter overload, with an extra label filled from the exportto_excel
    /// column.
    /// </summary>
    public void IsAuthenticatedUser(string Form_Name, string Form_Desc, string User_Id, ref Label lblAddRight, ref Label lblEditRight, ref Label lblDelRight, ref Label lblexporttoExcelRight)
    {
        int FormId = FunctionClassObj.ExecuteScalar("SELECT Form_Id FROM Menu_Master WHERE Form_Url = '" + SqlText(Form_Name) + "'");

        if (User_Id == "1")
        {
            lblDelRight.Text = lblEditRight.Text = lblAddRight.Text = lblexporttoExcelRight.Text = "True";
            Session["LastPage"] = Form_Name;
            return;
        }

        DataTable RightsDt = FunctionClassObj.GetData("SELECT Form_Open,Form_Insert,Form_Update,Form_Delete,exportto_excel FROM Rights_Master WHERE Form_Id = " + FormId + " AND User_Id = '" + SqlText(User_Id) + "'");
        if (RightsDt.Rows.Count > 0)
        {
            if (RightsDt.Rows[0]["Form_Open"].ToString() == "False")
            {
                Response.Redirect("unauthorize.aspx");
            }
            else
            {
                lblAddRight.Text = RightsDt.Rows[0]["Form_Insert"].ToString();
                lblEditRight.Text = RightsDt.Rows[0]["Form_Update"].ToString();
                lblDelRight.Text = RightsDt.Rows[0]["Form_Delete"].ToString();
                lblexporttoExcelRight.Text = RightsDt.Rows[0]["exportto_excel"].ToString();
                Session["LastPage"] = Form_Name;
            }
        }
        else
        {
            Response.Redirect("~//unauthorize.aspx", true);
        }
    }
    /// <summary>
    /// Reverse DNS lookup of the client's address; this is a network call and throws if the address
    /// cannot be resolved.
    /// </summary>
    public string ComputerName()
    {
        return System.Net.Dns.GetHostEntry(Request.ServerVariables["remote_addr"]).HostName;
    }
    public string ComputerIP()
    {
        // Returns the first address in the resolved host entry, which is not always the same as
        // the raw remote_addr.
        return System.Net.Dns.GetHostEntry(Request.ServerVariables["remote_addr"]).AddressList[0].ToString();
    }
    public string RequestingComputer()
    {
        return Convert.ToString(Request.ServerVariables["remote_addr"]);
    }

    /// <summary>
    /// The IP stored in session, or a single space when none has been stored.
    /// </summary>
    public string MyIPAddress()
    {
        if (Session["IPAddress"] != null)
        {
            return Session["IPAddress"].ToString();
        }
        else
        {
            return " ";
        }
    }
    /// <summary>
    /// Left empty so GridView.RenderControl can run in the export methods outside a server form;
    /// the base method would otherwise throw.
    /// </summary>
    public override void VerifyRenderingInServerForm(Control control)
    {
    }

    /// <summary>
    /// Sends a grid to the browser as a download. fileFormat picks the content type; Excel, Word
    /// and PowerPoint receive the grid's rendered HTML, while CSV is built from header texts and
    /// cell texts. Any exception is shown as an alert.
    /// </summary>
    public void ExportData(GridView gridViewToExport, string fileName, string fileFormat)
    {
        try
        {
            StringWriter stingWrite = new StringWriter();
            HtmlTextWriter htmlWrite = new HtmlTextWriter(stingWrite);
            StringBuilder sb = new StringBuilder();
            Response.Clear();
            Response.AddHeader("content-disposition", "attachment;filename=" + fileName);
            Response.Charset = "";
            // View state is turned off so the hidden view state field is not part of the rendered
            // grid output.
            this.Page.EnableViewState = false;
            switch (fileFormat)
            {
                case "Excel":
                    Response.ContentType = "application/vnd.ms-excel";
                    gridViewToExport.RenderControl(htmlWrite);
                    Response.Write(stingWrite.ToString());
                    // Flushing, suppressing further content and completing the request ends the
                    // download without the exception that Response.End raises.
                    HttpContext.Current.Response.Flush(); // Sends all currently buffered output to the client.
                    HttpContext.Current.Response.SuppressContent = true;  // Gets or sets a value indicating whether to send HTTP content to the client.
                    HttpContext.Current.ApplicationInstance.CompleteRequest(); // Causes ASP.NET to bypass all events and filtering in the HTTP pipeline chain of execution and directly execute the EndRequest event.                        
                    break;
                case "Word":
                    Response.ContentType = "application/vnd.word";
                    gridViewToExport.RenderControl(htmlWrite);
                    Response.Write(stingWrite.ToString());
                    Response.End();
                    break;
                case "Power Point":
                    Response.ContentType = "application/vnd.ms-powerpoint";
                    gridViewToExport.RenderControl(htmlWrite);
                    Response.Write(stingWrite.ToString());
                    Response.End();
                    break;
                case "Text":
                    Response.ContentType = "application/vnd.text";
                    break;
                case "CSV":
                    Response.ContentType = "application/vnd.text";
                    for (int k = 0; k <= gridViewToExport.Columns.Count - 1; k++)
                    {
                        // Header cells may render as "&nbsp;"; that entity is replaced with a
                        // space so it does not appear literally in the CSV.
                        sb.Append(gridViewToExport.Columns[k].HeaderText.Replace("&nbsp;", " "));
                        if (k != gridViewToExport.Columns.Count - 1)
                        {
                            sb.Append(",");
                        }
                    }
                    sb.Append(htmlWrite.NewLine);
                    for (int k = 0; k <= gridViewToExport.Rows.Count - 1; k++)
                    {
                        for (int j = 0; j <= gridViewToExport.Rows[k].Cells.Count - 1; j++)
                        {
                            // Cell Text is written as rendered, so HTML-encoded characters and
                            // values with commas are not escaped; values are joined with ", ".
                            sb.Append(gridViewToExport.Rows[k].Cells[j].Text);
                            if (j != gridViewToExport.Rows[k].Cells.Count - 1)
                            {
                                sb.Append(", ");
                            }
                        }
                        sb.Append(htmlWrite.NewLine);
                    }
                    htmlWrite = new HtmlTextWriter(stingWrite);
                    // A StringWriter built over sb returns sb's contents from ToString, which is
                    // what gets written to the response.
                    stingWrite = new StringWriter(sb);
                    Response.Write(stingWrite.ToString());
                    Response.End();
                    break;
                case "PDF":
                    break;
                default:
                    DisplayMessage("No suitable file format found!!");
                    break;
            }
        }
        catch (Exception exc)
        {
            DisplayMessage(exc.Message);
        }
    }

    /// <summary>
    /// Builds a PDF in memory with one table cell per DataTable value, in row order, and sends it
    /// as a download; exceptions are shown as an alert. Every cell is marked as a header cell.
    /// </summary>
    public void CreatePdfFile(DataTable dtpdf, string fileName, string fileFormat)
    {
        try
        {
            HtmlTextWriter htmlWrite = new HtmlTextWriter(new StringWriter());
            StringBuilder sb = new StringBuilder();

            Response.Clear();
            Response.AddHeader("content-disposition", "attachment;filename=" + fileName);
            Response.Charset = "";
            this.Page.EnableViewState = false;


            iTextSharp.text.Document doc = new iTextSharp.text.Document();

            MemoryStream pdfStream = new MemoryStream();
            PdfWriter.GetInstance(doc, pdfStream);

            doc.Open();

            // The table is sized to the DataTable's column and row counts, so cells fill it left
            // to right, one DataTable row per table row.
            iTextSharp.text.Table table = new iTextSharp.text.Table(dtpdf.Columns.Count, dtpdf.Rows.Count);

            table.Cellpadding = 1;
            table.Cellspacing = 1;


            for (int i = 0; i <= dtpdf.Rows.Count - 1; i++)
            {

                for (int j = 0; j <= dtpdf.Columns.Count - 1; j++)
                {

                    iTextSharp.text.Cell c = new iTextSharp.text.Cell(dtpdf.Rows[i][j].ToString());
                    c.Header = true;

                    table.AddCell(c);
                }

            }

            doc.Add(table);
            // The PDF is complete only after Close, so the bytes are read afterwards;
            // MemoryStream.ToArray still works once the stream is closed.
            doc.Close();
            Response.ContentType = "application/pdf";
            Response.BinaryWrite(pdfStream.ToArray());
            Response.End();



        }
        catch (Exception exc)
        {
            DisplayMessage(exc.Message);
        }
    }
    #region Configuration Settings
    /// <summary>
    /// Encrypts a named section of the application's web.config with the given provider and saves
    /// the file. It does nothing if the section is missing or already protected.
    /// </summary>
    public void ProtectConfigSection(string sectionName, string provider)
    {

        Configuration config =
            WebConfigurationManager.OpenWebConfiguration(Request.ApplicationPath);
        ConfigurationSection section =
            config.GetSection(sectionName);


        if ((section != null) &&
               !section.SectionInformation.IsProtected)
        {


            section.SectionInformation.ProtectSection(provider);
            config.Save();

        }
    }

    /// <summary>
    /// Decrypts a protected web.config section and saves the file; missing or unprotected sections
    /// are left alone.
    /// </summary>
    public void UnProtectConfigSection(string sectionName)
    {
        Configuration config =
                WebConfigurationManager.OpenWebConfiguration(Request.ApplicationPath);
        ConfigurationSection section =
            config.GetSection(sectionName);


        if ((section != null) &&
            section.SectionInformation.IsProtected)
        {

            section.SectionInformation.UnprotectSection();
            config.Save();

        }
    }
    #endregion

    /// <summary>
    /// Builds a SQL fragment that limits Branch_Id to the session's branch list. An optional table
    /// alias is placed before the column name.
    /// </summary>
    public string BranchCondition(string tableName)
    {
        string lReturnValue = string.Empty;
        if (!string.IsNullOrEmpty(tableName))
        {
            tableName = tableName + ".";
        }
        // Without any BranchId in session, only branch 0 rows are allowed.
        if (Session["BranchId"] == null)
        {
            lReturnValue = " AND " + tableName + "Branch_Id = 0";
        }
        else if (Convert.ToString(Session["BranchId"]) == string.Empty)
        {
            // An empty BranchId string adds no condition at all, so every branch is included.
            lReturnValue = string.Empty;
        }
        else
        {
            // The list is split on commas, and branch 0 is always included. The loop starts at
            // index 1: with "3,5,7" the result is " AND ( Branch_Id = 0 OR Branch_Id = 5 OR
            // Branch_Id = 7)". int.Parse throws on a non-integer entry from index 1 onward.
            string[] BranchArray = Convert.ToString(Session["BranchId"]).Split(',');
            lReturnValue = " AND ( " + tableName + "Branch_Id = 0";
            for (int i = 1; i < BranchArray.Length; i++)
            {
                lReturnValue = lReturnValue + " OR " + tableName + "Branch_Id = " + int.Parse(BranchArray[i], NumberStyles.Integer, CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture);
            }
            lReturnValue = lReturnValue + ")";
        }
        return lReturnValue;
    }

    public string BranchCondition()
    {
        return this.BranchCondition(string.Empty);
    }

    public void AddUserLog(string Log)
    {
        // The user id and log text have their quotes doubled, and GetDate() stamps the row with
        // the database server's time.
        FunctionClassObj.ExecuteCommand("INSERT INTO User_Log(User_Id,Log_Date,Log_Desc) values('" + SqlText(Convert.ToString(Session["UserId"])) + "',GetDate(),'" + Log.Replace("'", "''") + "')");
    }

    public void AddTicketActionLog(string ticketid,string loginid,string action,string Details)
    {
        // Ticket and login ids go through StringToInt, so they enter the SQL as numbers, and the
        // text fields are quote-escaped.
        FunctionClassObj.ExecuteCommand("INSERT INTO Ticket_Action_Log(log_date,ticket_id,login_id,log_Action,Action_Detail)" +
            "values(GetDate()," + FunctionClassObj.StringToInt(ticketid) + "," + FunctionClassObj.StringToInt(loginid) + ",'" + SqlText(action) + "','" + SqlText(Details) + "')");
    }
    
    /// <summary>
    /// Reports whether any listed table has a row where field equals fieldvalue. The loop checks
    /// every table, so _table ends up naming the last matching table in list order and keeps its
    /// incoming value when none match.
    /// </summary>
    public bool UseTableRecord(List<string> lsttables, string field, string fieldvalue,ref string _table)
    {
        bool returnvalue = false;
        foreach (string table in lsttables)
        {
            // The table and field names are inserted as given; only the value is quote-escaped.
            if (FunctionClassObj.ExecuteScalar("select count(*) from " + table + " where " + field + "='" + SqlText(fieldvalue) + "'") > 0)
            {
                returnvalue = true;
                _table = table;
            }
        }
        return returnvalue;
    }

    /// <summary>
    /// Doubles single quotes so the value can sit inside a SQL string literal; null stays null.
    /// </summary>
    private static string SqlText(string value)
    {
        return value == null ? null : value.Replace("'", "''");
    }

    /// <summary>
    /// All three parts are inserted verbatim as SQL, so literals must already be quoted by the
    /// caller.
    /// </summary>
    public string SqlIIF(string Condition, string lpFirst, string lpSecond)
    {
        return "CASE WHEN " + Condition + " THEN " + lpFirst + " ELSE " + lpSecond + " END";
    }

    /// <summary>
    /// Formats an amount with a ledger side. If StringToDecimal yields 250 the result is "250 Dr",
    /// -250 gives "250 Cr", and zero gives an empty string.
    /// </summary>
    public string ReturnDrCr(string Amount)
    {
        decimal _Tamount = FunctionClassObj.StringToDecimal(Amount);
        if (_Tamount > 0)
            { return Convert.ToString(_Tamount) + " Dr"; }
        else if (_Tamount < 0)
            { return Convert.ToString(_Tamount * -1) + " Cr"; }
        else
        return "";
    }

    /// <summary>
    /// Fills a repeater with pager links showing at most five page numbers around currentPage, plus
    /// First, &lt;&lt;, &gt;&gt; and Last where they apply. The current page's number item is
    /// disabled. pageSize must be nonzero, or the decimal division throws.
    /// </summary>
    public void PopulatePager(int recordCount, int currentPage,int pageSize,Repeater rptPager)
    {
        List<ListItem> pages = new List<ListItem>();
        int startIndex, endIndex;
        int pagerSpan = 5;
        //Calculate the Start and End Index of pages to be displayed.
        int pageCount = (int)Math.Ceiling((double)((decimal)recordCount / pageSize));
        // currentPage cannot be above 1 and also below 1 here, so startIndex starts at 1 and is
        // moved by the window logic below.
        startIndex = currentPage > 1 && currentPage + pagerSpan - 1 < pagerSpan ? currentPage : 1;
        endIndex = pageCount > pagerSpan ? pagerSpan : pageCount;
        // pagerSpan % 2 is 1, so this branch covers every page after the first. For page 2 the
        // window ends at 5; for page 6 of 10 it ends at 8, two pages ahead.
        if (currentPage > pagerSpan % 2)
        {
            if (currentPage == 2)
            {
                endIndex = pagerSpan;
            }
            else
            {
                endIndex = currentPage + 2;
            }
        }
        else
        {
            endIndex = (pagerSpan - currentPage) + 1;
        }

        // The start is pulled up so the window is five pages wide: for an end of 8, the start
        // becomes 4, showing pages 4 to 8.
        if (endIndex - (pagerSpan - 1) > startIndex)
        {
            startIndex = endIndex - (pagerSpan - 1);
        }

        // Clamps the window to the real page count, keeping five pages where possible. On page 10
        // of 10 the end of 12 becomes 10 and the start becomes 6.
        if (endIndex > pageCount)
        {
            endIndex = pageCount;
            startIndex = ((endIndex - pagerSpan) + 1) > 0 ? (endIndex - pagerSpan) + 1 : 1;
        }

        //Add First Page Item
        if (currentPage > 1)
        {
            pages.Add(new ListItem("First", "1"));
        }

        //Add Previous Page Item
        if (currentPage > 1)
        {
            pages.Add(new ListItem("<<", (currentPage - 1).ToString()));
        }

        for (int i = startIndex; i <= endIndex; i++)
        {
            pages.Add(new ListItem(i.ToString(), i.ToString(), (i != currentPage)));
        }

        //Add Next Page Item
        if (currentPage < pageCount)
        {
            pages.Add(new ListItem(">>", (currentPage + 1).ToString()));
        }

        //Add Last Page Item
        if (currentPage != pageCount)
        {
            pages.Add(new ListItem("Last", pageCount.ToString()));
        }

        rptPager.DataSource = pages;
        rptPager.DataBind();
    }

    /// <summary>
    /// Returns the field and direction to sort by, flipping the direction when the same field is
    /// sorted again. The previous field and direction are kept in the grid's Attributes. When
    /// either attribute is missing, neither is written here, so the caller must seed them for
    /// toggling to take effect.
    /// </summary>
    public void SortGridview(GridView gridView, GridViewSortEventArgs e, out SortDirection sortDirection, out string sortField)
    {
        sortField = e.SortExpression;
        sortDirection = e.SortDirection;

        if (gridView.Attributes["CurrentSortField"] != null && gridView.Attributes["CurrentSortDirection"] != null)
        {
            if (sortField == gridView.Attributes["CurrentSortField"])
            {
                if (gridView.Attributes["CurrentSortDirection"] == "ASC")
                {
                    sortDirection = SortDirection.Descending;
                }
                else
                {
                    sortDirection = SortDirection.Ascending;
                }
            }
            gridView.Attributes["CurrentSortField"] = sortField;
            gridView.Attributes["CurrentSortDirection"] = sortDirection == SortDirection.Ascending ? "ASC" : "DESC";
        }
    }
    /// <summary>
    /// Streams a DataTable as tab-separated text under an Excel content type: first a header line
    /// of column names, then one line per row. Values are written as-is. An exception ends the
    /// response.
    /// </summary>
    public void ExportDatatableToExcel(DataTable dt, string filename)
    {
        try
        {
            HttpContext.Current.ApplicationInstance.Response.ClearContent();
            HttpContext.Current.ApplicationInstance.Response.Buffer = true;
            HttpContext.Current.ApplicationInstance.Response.AddHeader("content-disposition", string.Format("attachment; filename={0}", filename));
            HttpContext.Current.ApplicationInstance.Response.ContentType = "application/ms-excel";

            // str is empty before the first value and a tab after it, so tabs appear only between
            // values on each line.
            string str = string.Empty;
            foreach (DataColumn dtcol in dt.Columns)
            {
                HttpContext.Current.ApplicationInstance.Response.Write(str + dtcol.ColumnName);
                str = "\t";
            }
            HttpContext.Current.ApplicationInstance.Response.Write("\n");


            foreach (DataRow dr in dt.Rows)
            {
                str = "";
                
                for (int j = 0; j < dt.Columns.Count; j++)
                {
                    HttpContext.Current.ApplicationInstance.Response.Write(str + Convert.ToString(dr[j]));
                    str = "\t";
                }
                HttpContext.Current.ApplicationInstance.Response.Write("\n");
            }
            
            HttpContext.Current.Response.Flush(); // Sends all currently buffered output to the client.
            HttpContext.Current.Response.SuppressContent = true;  // Gets or sets a value indicating whether to send HTTP content to the client.
            HttpContext.Current.ApplicationInstance.CompleteRequest(); // Causes ASP.NET to bypass all events and filtering in the HTTP pipeline chain of execution and directly execute the EndRequest event.

        }
        catch (Exception ex)
        {
            Response.End();
        }
    }
    /// <summary>
    /// Writes the table to a file as an HTML table that Excel can open, with a bold header row of
    /// column names. false overwrites any existing file.
    /// </summary>
    private void ExportToExcel11(DataTable table, string filePath)
    {
        StreamWriter wr = new StreamWriter(filePath, false);

        wr.Write("<!DOCTYPE HTML PUBLIC \"-//W3C//DTD HTML 4.0 Transitional//EN\">");

        wr.Write("<font style='font-size:10.0pt; font-family:Calibri;'>");
        
        

        wr.Write("<BR><BR><BR>");

        wr.Write("<Table border='1' bgColor='#ffffff' " +
                  "borderColor='#000000' cellSpacing='0' cellPadding='0' " +
                  "style='font-size:10.0pt; font-family:Calibri; background:white;'> <TR>");

        int columnscount = table.Columns.Count;

        for (int j = 0; j < columnscount; j++)
        {
            wr.Write("<Td>");
            wr.Write("<B>");
            wr.Write(table.Columns[j].ToString());
            wr.Write("</B>");
            wr.Write("</Td>");
        }

        wr.Write("</TR>");



        foreach (DataRow row in table.Rows)
        {
            wr.Write("<TR>");

            for (int i = 0; i < table.Columns.Count; i++)
            {
                wr.Write("<Td>");
                wr.Write(row[i].ToString());
                wr.Write("</Td>");
            }

            wr.Write("</TR>");
        }

        wr.Write("</Table>");


        wr.Write("</font>");


        wr.Close();
    }
    /// <summary>
    /// These static fields hold one value shared by every request and user in the application, not
    /// per session.
    /// </summary>
    public static string _billparty;
    public static string _partytable;
    public static string _finyear;
    private string _Type;
    private string _BillAdjGp_Name;
    private string _GrpPaymentReminder;
}
public static class Extention
{
    /// <summary>
    /// Joins entries as key=value pairs separated by "&amp;" in the dictionary's sorted key order,
    /// with no URL encoding; {a:1, b:2} gives "a=1&amp;b=2". Null or empty input returns an empty
    /// string.
    /// </summary>
    public static string ToWebString(this SortedDictionary<string, string> reqParam)
    {
        string reqParams = "";
        if (reqParam == null)
            return reqParams;

        foreach (KeyValuePair<string, string> entry in reqParam)
        {
            if (reqParams == "")
                reqParams = entry.Key + "=" + entry.Value;
            else
                reqParams = reqParams + "&" + entry.Key + "=" + entry.Value;
        }
        return reqParams;
    }
}
