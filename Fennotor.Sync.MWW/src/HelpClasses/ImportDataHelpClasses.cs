/*
 * Builds and runs SQL against the connection's t.. database. GlobalSettings reads company flags
 * and key/value settings as strings. ImportTransDataHelpLib turns one hours DataRow, plus an
 * optional table of salary-type rows, into a single T-SQL batch and executes it. The batch first
 * calls spM_Import_TransMain_Update and keeps its return value in @Import_TransMain_ID, which the
 * later payroll and link statements read, so the statements must stay in one batch and in this
 * order. Database errors are caught and mostly recorded in a public ErrorMessage string rather
 * than thrown.
 */
using System;
using System.Data;
using Fennotor.Interop.UniV3.UserConnections;

namespace Fennotor.Sync.MWW.HelpClasses
{
    /// <summary>
    /// Reads single configuration values as strings. On a database error the company reads return
    /// "0" and append the exception text to ErrorMessage, which keeps accumulating across calls
    /// until a new instance is made.
    /// </summary>
    public class GlobalSettings
    {
        public IUniClientConnection Connection { get; set; }
        /// <summary>
        /// Only the company reads append to this; GetMSSettings discards its errors.
        /// </summary>
        public string ErrorMessage = "";
        public string sqlHoursRecord = "";
        public string sqlSalaryTypeRecord = "";

        public GlobalSettings(IUniClientConnection connection)
        {
            ErrorMessage = "";
            Connection = connection;
        }


        public string CompanyPublishingOn()
        {
            // Takes the first company row. ISNULL turns a missing flag into 0 and abs drops the
            // sign, so a stored -1 is reported as "1".
            string sql = "select top 1 abs(ISNULL(PublishingOn,0)) as PublishingOn from t..company;";
            int res = 0;
            try
            {
                res = Connection.GetSQL<int>(sql);
            }
            catch (Exception Err)
            {
                // The message is appended, not replaced, and the method reports "0", the same as a
                // cleared flag, so callers can tell the two apart only through ErrorMessage.
                this.ErrorMessage += Err.Message.ToString(); res = 0;
            }
            return res.ToString();
        }

        public string GetMSSettings(string SKey)
        {
            string res = "";
            DataTable dt = null;
            string sql = "";

            // Single quotes in the key are doubled so it stays one string literal; only the first
            // matching row's SValue is read.
            sql = "select top 1 SValue as it from t..MSSettings where SKey = '" + SKey?.Replace("'", "''") + "';";
            try
            {
                dt = Connection.ExecuteDataTable(sql);
                if (dt != null && dt.Rows.Count > 0)
                {
                    // The value is trimmed. A missing row, an empty result or any exception all
                    // yield an empty string, and no error is recorded.
                    return dt.Rows[0]["it"].ToString().Trim();
                }
            }
            catch
            {
                return "";
            }
            return "";
        }

        /// <summary>
        /// These wrappers only fix the settings key; they return whatever SValue holds, or "" when
        /// there is none.
        /// </summary>
        public string GetMSSettings_TimeregMobilWeb_UploadProjectFromDimension()
        {
            return GetMSSettings("TimeregMobilWeb_UploadProjectFromDimension");
        }
        public string GetMSSettings_TimeregMobilClientRegOrdrePublishing()
        {
            return GetMSSettings("TimeregMobilClientRegOrdrePublishing");
        }

        public string CompanyClientUseChangeStatusInTimeregForm()
        {
            // Same pattern as CompanyPublishingOn: first company row, null read as 0, sign dropped
            // by abs, errors appended and reported as "0".
            string sql = "select top 1 abs(ISNULL(ClientUseChangeStatusInTimeregForm,0)) as ClientUseChangeStatusInTimeregForm from t..company;";
            int res = 0;
            try
            {
                res = Connection.GetSQL<int>(sql);
            }
            catch (Exception Err)
            {
                this.ErrorMessage += Err.Message.ToString(); res = 0;
            }
            return res.ToString();
        }

        public string GetMSSettings_TimeregWebClientRegOrderLines()
        {
            return GetMSSettings("TimeregWebClientRegOrderLines");
        }

    }

    /// <summary>
    /// ImportTransMainManage only builds the import SQL, though it does run the payroll lookup
    /// query while doing so. AddHoursToImport_TransMain builds that SQL and executes it.
    /// </summary>
    public class ImportTransDataHelpLib
    {
        public IUniClientConnection Connection { get; set; }
        public string ErrorMessage = "";
        public string sqlHoursRecord = "";
        public string sqlSalaryTypeRecord = "";

        public ImportTransDataHelpLib(IUniClientConnection connection)
        {
            ErrorMessage = "";
            Connection = connection;
        }

        /// <summary>
        /// Returns true only when the whole batch executes without an exception; on failure
        /// ErrorMessage holds the message followed by the batch text. ErrorMessage is cleared
        /// before the batch is built, so a lookup error appended during building stays in it even
        /// when this returns true. An exception thrown while building, such as a failed DateTime
        /// cast, is not caught here.
        /// </summary>
        public bool AddHoursToImport_TransMain(DataRow dr, DataTable dtSalaryType)
        {
            bool res = false;
            string sql = "";
            ErrorMessage = "";
            sql = ImportTransMainManage(dr, dtSalaryType);

            try
            {
                Connection.Execute(sql);
                res = true;
            }
            catch (Exception Err)
            {
                res = false; ErrorMessage = Err.Message.ToString() + "; sql: " + sql;
            }
            return res;
        }

        public string ImportTransMainManage(DataRow dr, DataTable dtSalaryType)
        {

            // nLoop is the salary-type row count, 0 when the table is null or empty. It decides
            // below whether payroll lines and the salary-based duty path are used.
            int nLoop = 0;
            if (dtSalaryType != null && dtSalaryType.Rows.Count > 0)
            {
                nLoop = dtSalaryType.Rows.Count;
            }
            string result = "";
            string strTransmain = "";
            string GroupArchiveRef = "";
            string TaskEventType = "";
            string EmployeeNumber = "";
            string str = "";
            // The connection's user id is sent as @AdmUserRef.
            string objuser = Connection.UniUserID.ToString();
            string _tempParametersStr = "";
            // The "m" standard format uses MonthDayPattern, so overriding it makes ToString("m",
            // ...) produce day.month.year, and for the time variant day.month.year hours:minutes.
            // This matches the set dateformat dmy line at the top of the batch.
            System.Globalization.DateTimeFormatInfo dtfDate = new System.Globalization.DateTimeFormatInfo();
            dtfDate.MonthDayPattern = "dd.MM.yyyy";
            System.Globalization.DateTimeFormatInfo dtfTime = new System.Globalization.DateTimeFormatInfo();
            dtfTime.MonthDayPattern = "dd.MM.yyyy HH:mm";

            // Each column is optional and a missing column adds nothing; for most columns a blank
            // value also adds nothing, leaving the procedure's default. Every fragment starts with
            // a comma because it follows the fixed @ImportAgentRef argument.
            if (dr.Table.Columns.Contains("GroupArchiveRef"))
            {
                // GroupArchiveRef is later quoted by hand as @ImportExternalBatchId, so its quotes
                // are doubled here; an absent column sends an empty string.
                GroupArchiveRef = dr["GroupArchiveRef"].ToString().Replace("'", "''");
            }
            if (dr.Table.Columns.Contains("TaskEventId") && dr["TaskEventId"].ToString().Trim() != "")
            {
                // A non-blank TaskEventId sends @TransMainRef as NULL alongside the id as
                // @ImportExternalID.
                _tempParametersStr += " ,@TransMainRef=NULL,@ImportExternalID = " + ToSqlLiteral(dr["TaskEventId"].ToString());
            }
            if (dr.Table.Columns.Contains("EmployeeNumber") && dr["EmployeeNumber"].ToString().Trim() != "")
            {
                // EmployeeNumber is kept raw because it is reused as the duty import's
                // @EmployeeRef.
                EmployeeNumber = dr["EmployeeNumber"].ToString();
                _tempParametersStr += " ,@EmployeeRef = " + ToSqlLiteral(dr["EmployeeNumber"].ToString());
            }
            if (dr.Table.Columns.Contains("Date") && dr["Date"].ToString().Trim() != "")
            {
                // The cell must hold a DateTime; any other non-blank type makes the cast throw.
                _tempParametersStr += " ,@Date = '" + ((DateTime)dr["Date"]).ToString("m", dtfDate).Replace("'", "''") + "'";
            }
            if (dr.Table.Columns.Contains("From") && dr["From"].ToString().Trim() != "")
            {
                _tempParametersStr += " ,@FromTime = '" + ((DateTime)dr["From"]).ToString("m", dtfTime).Replace("'", "''") + "'";
            }
            if (dr.Table.Columns.Contains("To") && dr["To"].ToString().Trim() != "")
            {
                _tempParametersStr += " ,@ToTime = '" + ((DateTime)dr["To"]).ToString("m", dtfTime).Replace("'", "''") + "'";
            }
            if (dr.Table.Columns.Contains("TaskEventType") && dr["TaskEventType"].ToString().Trim() != "")
            {
                // TaskEventType is kept because, through CheckOrTimeartHaveLonnsarts, it decides
                // whether payroll and duty lines are added.
                TaskEventType = dr["TaskEventType"].ToString();
                _tempParametersStr += " ,@HourActivityRef = " + ToSqlLiteral(dr["TaskEventType"].ToString());
            }
            if (dr.Table.Columns.Contains("OrderNumber") && dr["OrderNumber"].ToString().Trim() != "")
            {
                _tempParametersStr += " ,@OrderRef = " + ToSqlLiteral(dr["OrderNumber"].ToString());
            }
            if (dr.Table.Columns.Contains("Description") && dr["Description"].ToString().Trim() != "")
            {
                _tempParametersStr += " ,@Remark = '" + dr["Description"].ToString().Replace("'", "''") + "'";
            }
            // Quantity, ArticleRef, DepartmentRef, Responsible, the Dim4 to Dim10 columns and
            // ItemNr differ from the rest: when the column exists but is blank, they send an
            // explicit NULL instead of leaving the parameter out.
            if (dr.Table.Columns.Contains("Quantity"))
            {
                if (dr["Quantity"].ToString().Trim() != "")
                {
                    // Commas become dots so a decimal comma survives SQL conversion: "7,5" is sent
                    // as '7.5'.
                    _tempParametersStr += " ,@Amount = " + ToSqlLiteral(dr["Quantity"].ToString().Replace(",", "."));
                }
                else
                {
                    _tempParametersStr += " ,@Amount = NULL";
                }
            }
            if (dr.Table.Columns.Contains("ProjectNo") && dr["ProjectNo"].ToString().Trim() != "")
            {
                _tempParametersStr += " ,@Dim1 = " + ToSqlLiteral(dr["ProjectNo"].ToString());
            }
            string Duty_Uniques_ID = "";
            if (dr.Table.Columns.Contains("DutyRef") && dr["DutyRef"].ToString().Trim() != "")
            {
                // The duty id is not sent with the TransMain call. @Import_DutyRef goes in as NULL
                // here and is set by the linking update once the duty record exists.
                Duty_Uniques_ID = dr["DutyRef"].ToString();
                _tempParametersStr += " ,@Import_DutyRef=NULL";
            }
            string DutyActivityID = "";
            if (dr.Table.Columns.Contains("DutyActivityID") && dr["DutyActivityID"].ToString().Trim() != "")
            {
                // DutyActivityID and DutyActivityTypeRef are only used for the duty import when
                // there are no salary-type rows.
                DutyActivityID = dr["DutyActivityID"].ToString().Replace("'", "''");
            }
            string DutyActivityTypeRef = "";
            if (dr.Table.Columns.Contains("DutyActivityTypeRef") && dr["DutyActivityTypeRef"].ToString().Trim() != "")
            {
                DutyActivityTypeRef = dr["DutyActivityTypeRef"].ToString().Replace("'", "''");
            }
            if (dr.Table.Columns.Contains("ArticleRef"))
            {
                if (dr["ArticleRef"].ToString().Trim() != "")
                {
                    _tempParametersStr += " ,@ArticleRef='" + dr["ArticleRef"].ToString().Replace("'", "''") + "'";
                }
                else
                {
                    _tempParametersStr += " ,@ArticleRef = NULL";
                }
            }
            if (dr.Table.Columns.Contains("DepartmentRef"))
            {
                if (dr["DepartmentRef"].ToString().Trim() != "")
                {
                    _tempParametersStr += " ,@Dim2 = " + ToSqlLiteral(dr["DepartmentRef"].ToString());
                }
                else
                {
                    _tempParametersStr += " ,@Dim2 = NULL";
                }
            }
            if (dr.Table.Columns.Contains("Responsible"))
            {
                if (dr["Responsible"].ToString().Trim() != "")
                {
                    _tempParametersStr += " ,@Dim3 = " + ToSqlLiteral(dr["Responsible"].ToString());
                }
                else
                {
                    _tempParametersStr += " ,@Dim3 = NULL";
                }
            }
            if (dr.Table.Columns.Contains("y_Dimensjon_DimType4"))
            {
                if (dr["y_Dimensjon_DimType4"].ToString().Trim() != "")
                {
                    _tempParametersStr += " ,@Dim4 = " + ToSqlLiteral(dr["y_Dimensjon_DimType4"].ToString());
                }
                else
                {
                    _tempParametersStr += " ,@Dim4 = NULL";
                }
            }
            if (dr.Table.Columns.Contains("y_Dimensjon_DimType5"))
            {
                if (dr["y_Dimensjon_DimType5"].ToString().Trim() != "")
                {
                    _tempParametersStr += " ,@Dim5 = " + ToSqlLiteral(dr["y_Dimensjon_DimType5"].ToString());
                }
                else
                {
                    _tempParametersStr += " ,@Dim5 = NULL";
                }
            }
            if (dr.Table.Columns.Contains("y_Dimensjon_DimType6"))
            {
                if (dr["y_Dimensjon_DimType6"].ToString().Trim() != "")
                {
                    _tempParametersStr += " ,@Dim6 = " + ToSqlLiteral(dr["y_Dimensjon_DimType6"].ToString());
                }
                else
                {
                    _tempParametersStr += " ,@Dim6 = NULL";
                }
            }
            if (dr.Table.Columns.Contains("y_Dimensjon_DimType7"))
            {
                if (dr["y_Dimensjon_DimType7"].ToString().Trim() != "")
                {
                    _tempParametersStr += " ,@Dim7 = " + ToSqlLiteral(dr["y_Dimensjon_DimType7"].ToString());
                }
                else
                {
                    _tempParametersStr += " ,@Dim7 = NULL";
                }
            }
            if (dr.Table.Columns.Contains("y_Dimensjon_DimType8"))
            {
                if (dr["y_Dimensjon_DimType8"].ToString().Trim() != "")
                {
                    _tempParametersStr += " ,@Dim8 = " + ToSqlLiteral(dr["y_Dimensjon_DimType8"].ToString());
                }
                else
                {
                    _tempParametersStr += " ,@Dim8 = NULL";
                }
            }
            if (dr.Table.Columns.Contains("y_Dimensjon_DimType9"))
            {
                if (dr["y_Dimensjon_DimType9"].ToString().Trim() != "")
                {
                    _tempParametersStr += " ,@Dim9 = " + ToSqlLiteral(dr["y_Dimensjon_DimType9"].ToString());
                }
                else
                {
                    _tempParametersStr += " ,@Dim9 = NULL";
                }
            }
            if (dr.Table.Columns.Contains("y_Dimensjon_DimType10"))
            {
                if (dr["y_Dimensjon_DimType10"].ToString().Trim() != "")
                {
                    _tempParametersStr += " ,@Dim10 = " + ToSqlLiteral(dr["y_Dimensjon_DimType10"].ToString());
                }
                else
                {
                    _tempParametersStr += " ,@Dim10 = NULL";
                }
            }
            if (dr.Table.Columns.Contains("ItemNr"))
            {
                if (dr["ItemNr"].ToString().Trim() != "")
                {
                    _tempParametersStr += " ,@ItemNo = " + ToSqlLiteral(dr["ItemNr"].ToString());
                }
                else
                {
                    _tempParametersStr += " ,@ItemNo = NULL";
                }
            }
            if (dr.Table.Columns.Contains("Rate") && dr["Rate"].ToString().Trim() != "")
            {
                // Rate is sent as @InvoicePrice, with the same comma-to-dot conversion as
                // Quantity.
                _tempParametersStr += ",@InvoicePrice=" + ToSqlLiteral(dr["Rate"].ToString().Replace(",", "."));
            }
            strTransmain = _tempParametersStr;
            // The prefix makes the dd.MM.yyyy strings parse day-first and declares the variables
            // later statements read. @curr_SysDate gives the duty import one timestamp for both
            // touch-in and touch-out.
            result += "set dateformat dmy;\n";
            result += "declare @Import_TransMain_ID int,@Import_Duty_ID int;\n";
            result += "declare @curr_SysDate as smalldatetime;\n";
            result += "set @curr_SysDate=getdate();\n";
            // The procedure's return value goes into @Import_TransMain_ID, which every payroll
            // line and the linking update below rely on, so this statement must come first.
            // @ImportAgentRef and @Status are fixed for every row.
            result +=
                "exec @Import_TransMain_ID= t..spM_Import_TransMain_Update @ImportAgentRef=1100 " +  strTransmain +",@AdmUserRef='" + objuser +
                "',@Status=0,@ImportExternalBatchId='" + GroupArchiveRef + "';\n";

            string payrollRef2DutyImport = "";
            // When the lookup finds payroll rows for this activity, the batch ends after the
            // TransMain call with no payroll or duty lines. A failed lookup counts as none found.
            if (!CheckOrTimeartHaveLonnsarts(TaskEventType))
            {
                if (Duty_Uniques_ID.Trim() != "")
                {
                    // With a duty id and salary rows, the batch gets one payroll line per usable
                    // salary row, then the duty record, then the link.
                    if (nLoop > 0)
                    {
                        foreach (DataRow row in dtSalaryType.Rows)
                        {
                            if (dr.Table.Columns.Contains("currSTTemplateType"))
                            {
                                // currSTTemplateType is read from the hours row, not the salary
                                // row, so every iteration sets the same value. It becomes both the
                                // duty's activity and its activity type, and is empty when the
                                // column is absent.
                                payrollRef2DutyImport = dr["currSTTemplateType"].ToString().Replace("'", "''");
                            }
                            str = "";
                            // Rows lacking PayrollID or STAmount return "" and add nothing.
                            str = ImportTransPayrollManage(row);
                            if (str != "")
                            {
                                result += str;
                            }
                        }
                        if (Duty_Uniques_ID.Trim() != "")
                        {
                            // The duty's return id is captured in @Import_Duty_ID, and the next
                            // statement writes it into the TransMain record.
                            result +=
                                "exec @Import_Duty_ID = t..spM_Import_Duty_Update @ImportAgentRef=1000,@ImportExternalID=" +
                                ToSqlLiteral(Duty_Uniques_ID) + ",@EmployeeRef=" + ToSqlLiteral(EmployeeNumber) + ",@RegTouchIn=@curr_SysDate" +
                                ",@RegTouchOut=@curr_SysDate,@Ended='1',@ActivityRef='" + payrollRef2DutyImport +
                                "',@ActivityTypeRef='" + payrollRef2DutyImport + "';\n";
                            result += "exec t..spM_Import_TransMain_Update @ID = @Import_TransMain_ID" +
                                      ",@Import_DutyRef = @Import_Duty_ID ;\n";
                        }
                    }
                    else
                    {
                        // Without salary rows, a duty is created only when DutyActivityTypeRef is
                        // non-blank; DutyActivityID may be empty.
                        if (DutyActivityTypeRef.Trim() != "" && Duty_Uniques_ID.Trim() != "")
                        {
                            result +=
                                "exec @Import_Duty_ID = t..spM_Import_Duty_Update @ImportAgentRef=1000,@ImportExternalID=" +
                                ToSqlLiteral(Duty_Uniques_ID) + ",@EmployeeRef=" + ToSqlLiteral(EmployeeNumber) + ",@RegTouchIn=@curr_SysDate" +
                                ",@RegTouchOut=@curr_SysDate,@Ended='1',@ActivityRef='" + DutyActivityID +
                                "',@ActivityTypeRef='" + DutyActivityTypeRef + "';\n";
                            result += "exec t..spM_Import_TransMain_Update @ID = @Import_TransMain_ID" +
                                      ",@Import_DutyRef = @Import_Duty_ID ;\n";
                        }
                    }
                }
                else
                {
                    // Without a duty id only payroll lines are added, and none at all when the
                    // salary table is empty.
                    if (nLoop > 0)
                    {
                        foreach (DataRow row in dtSalaryType.Rows)
                        {
                            str = "";
                            str = ImportTransPayrollManage(row);
                            if (str != "")
                            {
                                result += str;
                            }

                        }
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Counts Payroll rows whose activitiesref equals the given activity, excluding id 499 and
        /// rows with a non-zero ActivityTypeRef. A count of "0", no row or an empty value gives
        /// false; any other count gives true.
        /// </summary>
        private bool CheckOrTimeartHaveLonnsarts(string inTimeart)
        {
            bool bResult = false;
            string sql = "";

            sql = @"SELECT count(*) as CNT FROM t..Payroll WHERE isnull(activitiesref,0)='" + inTimeart?.Replace("'", "''") + @"' AND id <> 499 AND IsNull(ActivityTypeRef,0)=0;";

            DataTable dt = null;
            try
            {
                dt = Connection.ExecuteDataTable(sql);
                if (dt != null && dt.Rows.Count > 0)
                {
                    string row_value = dt.Rows[0]["CNT"].ToString().Trim();
                    if (row_value != "")
                    {
                        if (row_value == "0")
                        {
                            bResult = false;
                        }
                        else
                        {
                            bResult = true;
                        }
                    }
                }
            }
            catch (Exception Err)
            {
                // The error is appended to ErrorMessage and false is returned, so the caller
                // carries on as if no payroll rows matched.
                this.ErrorMessage += Err.Message.ToString(); bResult = false;
            }
            return bResult;
        }

        private string ImportTransPayrollManage(DataRow dr)
        {
            string result = "";
            string GridColRef = "";
            string Amount = "";
            string Rate = "";
            string Cost = "";
            if (dr.Table.Columns.Contains("PayrollID") && dr["PayrollID"].ToString().Trim() != "")
            {
                GridColRef = dr["PayrollID"].ToString().Trim();
            }
            if (dr.Table.Columns.Contains("STAmount") && dr["STAmount"].ToString().Trim() != "")
            {
                Amount = dr["STAmount"].ToString().Replace(",", ".").Trim();
            }
            if (dr.Table.Columns.Contains("PayrollPrice") && dr["PayrollPrice"].ToString().Trim() != "")
            {
                // Rate and Cost are sent as quoted text, or '' when absent. Commas become dots, so
                // "125,50" is sent as '125.50'.
                Rate = dr["PayrollPrice"].ToString().Replace(",", ".").Replace("'", "''").Trim();
            }
            if (dr.Table.Columns.Contains("Cost") && dr["Cost"].ToString().Trim() != "")
            {
                Cost = dr["Cost"].ToString().Replace(",", ".").Replace("'", "''").Trim();
            }
            if (GridColRef != "" && Amount != "")
            {
                result += "exec t..spM_Import_TransPayroll_Update @Amount=" + ToSqlLiteral(Amount) + ",@GridColRef=" + ToSqlLiteral(GridColRef) + ",@Import_TransMainRef=@Import_TransMain_ID" + ",@Rate='" + Rate + "',@Cost='" + Cost + "';\n";
            }
            return result;
        }

        /// <summary>
        /// Wraps text as a T-SQL string literal with single quotes doubled, so a'b becomes 'a''b';
        /// null becomes ''.
        /// </summary>
        private static string ToSqlLiteral(string value)
        {
            return "'" + (value ?? "").Replace("'", "''") + "'";
        }
    }

}
