/*
 * Decides whether the current Uni client year is open for syncing by running three checks in
 * order: the connection's year must be the client's highest year, the year must not be ended, and
 * the year must have imported data. The first check that fails ends the method and returns a
 * reason text, with any exception details appended. Only when all three checks pass does it return
 * "OK", which callers compare against after trimming.
 */
using Fennotor.Interop.UniV3.UserConnections;
using System;
using System.Data;

namespace Fennotor.Sync.MWW
{
    public class SystemHelpLib
    {
        public IUniClientConnection Connection { get; set; }

        public string ErrorMessage = "";

        public SystemHelpLib(IUniClientConnection connection)
        {

            ErrorMessage = "";
            Connection = connection;
        }

        /// <summary>
        ///  Henter maks år på kunden
        /// </summary>
        /// <param name="inClientRef">Klientreferanse</param>
        /// <returns>Maks år</returns>
        private int GetMaxYearOfCustomer(int inClientRef)
        {
            // MAX over no matching rows yields one row holding DBNull, whose ToString is empty, so
            // Int32.Parse throws; the caller catches that and treats it as a failed check.
            string sqlCmd = "SELECT MAX(ac.year) maxyear FROM uniadmin..adm_Client ac WHERE ac.number = " + inClientRef.ToString() + ";";
            string outYear = "0";

            DataTable dtMaks = Connection.ExecuteDataTable(sqlCmd);

            if (dtMaks != null && dtMaks.Rows.Count > 0)
            {
                outYear = dtMaks.Rows[0]["maxyear"].ToString();
            }
            return System.Int32.Parse(outYear);
        }

        public string CheckYearEndingAndCompleting()
        {
            string t = "";

            bool okStatus = false;

            t = "";

            // This query is used only in the error text below; the actual lookup runs in
            // GetMaxYearOfCustomer.
            string sqlCmd = "SELECT MAX(ac.year) maxyear FROM uniadmin..adm_Client ac WHERE ac.number = " + Connection.ClientNo.ToString() + ";";
            int currYear = Connection.ClientYear;

            try
            {
                int maxYearForClient = GetMaxYearOfCustomer(Connection.ClientNo); //Henter maks år tilknyttet kunden

                // Passes only on an exact match, so a connection one year below the client's
                // highest year fails this check.
                if (maxYearForClient == currYear)
                {
                    okStatus = true;
                }
            }
            catch (Exception e1)
            {
                // The reason then includes the query, the connection year and the exception text.
                t = sqlCmd + "|" + currYear.ToString() + "|" + e1.ToString();
                okStatus = false;
            }

            if (!okStatus)
            {
                return "Item deaktivert fordi inneværende års tilkobling er annerledes, enn maks året av klienten. " + t;
            }

            bool yearIsEnded;

            yearIsEnded = false;
            t = "";
            try
            {
                // ABS(ISNULL(...,0)) turns NULL into 0, so only a stored 1 or -1 counts as ended;
                // a query failure counts as not ended and lets the check pass.
                if (Connection.GetSQL<int>(@"SELECT TOP 1 ABS(ISNULL(s.IsYearEnded,0)) IsYearEnded FROM ty..System s;") == 1)
                {
                    yearIsEnded = true;
                }
            }
            catch (Exception e1)
            {
                t = e1.ToString();
                yearIsEnded = false;
            }

            if (yearIsEnded)
            {
                return "Item deaktivert fordi inneværende år er avsluttet. " + t;
            }

            bool hasImportedData;

            hasImportedData = false;
            t = "";
            try
            {
                // A query failure here counts as having no imported data, so the check fails with
                // the exception text appended.
                if (Connection.GetSQL<int>(@"SELECT TOP 1 ABS(ISNULL(s.HasImportedData,0)) HasImportedData FROM ty..System s;") == 1)
                {
                    hasImportedData = true;
                }
            }
            catch (Exception e1)
            {
                t = e1.ToString();
                hasImportedData = false;
            }

            if (!hasImportedData)
            {
                return "Item deaktivert fordi inneværende år ikke er satt opp og har ikke importert data. Trenger for å fullføre Timereg Oppsett. " + t;
            }

            // Reached only after all three checks pass.
            return "OK";
        }
    }
}
