/*
 * Builds and runs the SQL that selects employees for Mobile Worker and counts those without a
 * standard e-mail, joining name, e-mail, phone, status, seller and registry history rows. The
 * inherited date helpers choose between a first-run query, which takes only active employees, and
 * an incremental one, keyed on LastEdit newer than the stored date or an id in the retry list.
 * DimensionTypeAsDepartamentId and ExcludeNotValidRecords must be set before GetSyncData is
 * called, since they shape its SQL. Each query opens its own connection from the connection info,
 * while the max-date lookup uses the client connection.
 */
using System.Collections.Generic;
using System;
using System.Linq;
using Fennotor.Connections.Uni.Extensions;
using Fennotor.Interop.UniV3.UserConnections;
using Fennotor.Sync.MWW.Data.UniModels;
using Fennotor.Connections.Uni;
using Fennotor.Sync.MWW.Global.Common;
using Fennotor.Sync.MWW.Helpers;
using Dapper;

namespace Fennotor.Sync.MWW.Data.Repositories {
    public class EmployeeRepository : BaseRepository {

        #region "Fields"
        private readonly IUniClientConnection _connection;
        private readonly IUniConnectionInfo _connectionInfo;
        #endregion


        #region "Properties"
        /// <summary>
        /// Identifies Dimension type that are representing department
        /// </summary>
        public int? DimensionTypeAsDepartamentId { get; set; }
        #endregion

        #region "Constructor"
        public EmployeeRepository(IUniClientConnection connection, IUniConnectionInfo connectionInfo) {
            this._connection = connection;
            this._connectionInfo = connectionInfo;
        }
        #endregion

        #region "Public methods"
        /// <summary>
        /// Gets employees that need to be downloaded to Mobile Worker
        /// </summary>
        /// <param name="lastModify">The most recent date/time when record was downloaded</param>
        public List<UniEmployeeModel> GetSyncData(DateTime? lastModify, List<object> includeIds, MWWSyncConnectionInfo mwwSyncConnectionInfo) {
            const int RegType = (int)RegistryHistoryTypes.Employee;
            var notInitialStart = IsNotInitialStart(lastModify);
            var normalizedLastModify = GetNormalizedLastModifyDate(lastModify);
            var filterRows = string.Empty;
            // Incremental run: rows edited after the stored date or listed in FailedIds, limited
            // to active employees unless ExcludeAllInactiveEmployees is false, in which case
            // inactive ones that already have a registry history row also pass, so their NotActive
            // value is returned.
            if (notInitialStart) {
                filterRows = $@" AND (convert(datetime,tle.LastEdit,121)>convert(datetime, @LastRegisterCompleted,121) OR tle.EmployeeNumber IN @FailedIds)
AND (NOT EXISTS(SELECT * FROM y..LN_EmployeeDetails AS ed1 WHERE ed1.EmpNo = tle.EmployeeNumber AND ed1.empstatus <> 0)
" + (!mwwSyncConnectionInfo.ExcludeAllInactiveEmployees ? " OR rh.ID IS NOT NULL) " : " ) ");
            }
            else {
                // First run: no date filter, only employees with no status row whose empstatus is
                // nonzero; an employee with no LN_EmployeeDetails row counts as active.
                filterRows = $@"AND NOT EXISTS(SELECT * FROM y..LN_EmployeeDetails AS ed1 WHERE ed1.EmpNo = tle.EmployeeNumber AND ed1.empstatus <> 0)";
            }
            // RegType is written into the text as a constant while the other values go in as
            // Dapper parameters; LEFT JOINs keep employees that lack name, mail, phones or
            // history, leaving those columns null.
            var sql = $@"
set dateformat dmy;
SELECT
    tle.EmployeeNumber
    , ISNULL(cn.Name,'') as Name
    , tle.TitleRef
    , ce.MailAdr
    , cp1.Phone as 'Telephone'
    , cp2.Phone as 'MobilePhone'
    , cp3.Phone as 'Telefax'
    , abs(ISNULL(LNED.empstatus,0)) as NotActive   /*if 1 = not active, otherwise active*/
    , sel.Nr SelgerNr
    , rh.ID RegHistoryId
    , rh.MwId
    , tle.PID
    , d.DimTall DepartmentId
    , tle.BirthDate
    , tle.LastEdit
FROM c..tl_Employee tle
LEFT JOIN c..c_Name cn
    ON cn.ID=tle.NameID
LEFT JOIN c..C_Email ce
    ON (tle.nameid=ce.NameLink and ce.Standard <> 0)
LEFT JOIN c..C_Phone as cp1
    ON (tle.nameid=cp1.NameLink and cp1.phonetype='150101' and cp1.Standard <> 0)
LEFT JOIN c..C_Phone as cp2
    ON (tle.nameid=cp2.NameLink and cp2.phonetype='150102' and cp2.Standard <> 0)
LEFT JOIN c..C_Phone as cp3
    ON (tle.nameid=cp3.NameLink and cp3.phonetype='150103' and cp3.Standard <> 0)
LEFT JOIN y..LN_EmployeeDetails LNED
    ON LNED.EmpNo = tle.EmployeeNumber
LEFT JOIN c..Selger sel
    ON TRY_CONVERT(int, sel.Ansatt_nr) = tle.EmployeeNumber
LEFT JOIN t..MobileWorkerRegistryHistory rh
    ON rh.IDRef = tle.EmployeeNumber AND rh.TypeRef = {RegType}
";
            // The dimension type id becomes part of a column name, so a value of 3 reads tle.Dim3
            // and matches Dimensjon rows of DimType 3.
            if (DimensionTypeAsDepartamentId != null) {
                sql = $@"{sql} LEFT JOIN y..Dimensjon d
    ON tle.Dim{DimensionTypeAsDepartamentId} = d.DimTall AND d.DimType = {DimensionTypeAsDepartamentId}
LEFT JOIN t..MobileWorkerRegistryHistory ed
    ON rh.IDRef = d.DimTall AND ed.IDRef2 = d.DimType AND rh.TypeRef = 23
";
            }
            else {
                // Without a department type, a one-row derived table named d keeps the d.DimTall
                // select column valid and gives every row a null DepartmentId.
                sql += " , (select NULL DimTall) as d ";
            }
            // WHERE 1=1 lets each optional filter begin with AND; rows marked deleted in registry
            // history are dropped.
            sql = $@" {sql}
WHERE 1=1
AND ISNULL(rh.Deleted, 0) <> 1
{filterRows}
";
            if (ExcludeNotValidRecords) {
                sql += " AND ce.MailAdr IS NOT NULL";
            }
            var items = new List<UniEmployeeModel>();
            using (var c = _connectionInfo.OpenConnection()) {
                // The date is passed as a string and converted back with style 121 in the SQL;
                // Dapper expands FailedIds into an IN list.
                items = c.Query<UniEmployeeModel>(sql, new { LastRegisterCompleted = HelpFunctions.DateTime2CustomStringFormat(normalizedLastModify), FailedIds = includeIds }).ToList();
            }
            return items;
        }

        /// <summary>
        /// Gets employees' max updated date directly from DB
        /// </summary>
        public DateTime GetItemLastModifyDate() {
            // Returns the current server time when the table has no rows, because MAX over no rows
            // is null.
            return _connection.GetSQL<DateTime>("select isnull(MAX(LastEdit),getdate()) from c..tl_Employee;");
        }

        /// <summary>
        /// Gets count of employees without mail attribute
        /// </summary>
        public int GetCountEmployeesWithoutMail(DateTime? lastModify, List<object> includeIds) {
            var notInitialStart = IsNotInitialStart(lastModify);
            var normalizedLastModify = GetNormalizedLastModifyDate(lastModify);
            var filterRows = string.Empty;

            // Unlike GetSyncData, the incremental count has no active-status filter and does not
            // use the department setting.
            if (notInitialStart) {
                filterRows = $@"AND (convert(datetime,tle.LastEdit,121)>convert(datetime, @LastRegisterCompleted,121) OR tle.EmployeeNumber IN @FailedIds)";
            }
            else {
                filterRows = $@"AND NOT EXISTS(SELECT * FROM y..LN_EmployeeDetails AS ed1 WHERE ed1.EmpNo = tle.EmployeeNumber AND ed1.empstatus <> 0)";
            }
            var sql = $@"
set dateformat dmy;
SELECT
   COUNT(0) as NotValidRecordsCount
FROM c..tl_Employee tle
LEFT JOIN c..C_Email ce
    ON (tle.nameid=ce.NameLink and ce.Standard <> 0)
LEFT JOIN y..LN_EmployeeDetails LNED
    ON LNED.EmpNo = tle.EmployeeNumber
WHERE 1=1
{filterRows}
AND ce.MailAdr IS NULL
";
            var count = 0;
            using (var c = _connectionInfo.OpenConnection()) {
                count = c.QuerySingle<int>(sql, new { LastRegisterCompleted = HelpFunctions.DateTime2CustomStringFormat(normalizedLastModify), FailedIds = includeIds });
            }
            return count;
        }
        #endregion
    }
}
