/*
 * Runs at the start of a sync session to prepare shared state on the MWWSyncManager and to decide
 * whether the other handlers may run. DoSync loads the connection info, creates the database log,
 * clears the previous session's logged errors, records this machine's library version, and reads
 * the company number, GUID and ID from the MSSettings table. If the ID is missing but the GUID is
 * present, it rewrites older settings and looks the ID up remotely before checking that all three
 * values are set. It then creates the API client once and calls the Configuration endpoint to
 * verify the key. Any failed check sets DisableAllHandlersinThisSession, while this handler itself
 * still returns a Done result.
 */
using System;
using System.Linq;
using MWIntegration.Model;
using MWIntegrationClient;
using Fennotor.Common.Utils;
using Fennotor.Common.Utils.MSLog;
using System.Collections.Generic;
using Fennotor.Sync.MWW.Global.Common;
using MobileWorker.Api.Models;
using System.Net;
using MobileWorker.Api.Client;

namespace Fennotor.Sync.MWW
{
    internal class MWWSetupHandler : MWSyncCommonHandler
    {
        public override int Type { get { return (int)RegistryTypes.MWWSetup; } }

        public MWWSetupHandler(ISyncManager syncManager)
            : base(syncManager)
        {
            this.Name = "MWWSetupHandler";
            this.DisplayName = "Synk konfigurere";
            this.Description = "Uni Økonomi og Mobile Worker synk konfigurere";
        }

        /// <summary>
        /// Order matters here. InitLogObject must come before any OnMessage call with a log type,
        /// since those calls write through sm.MSLog. The old entries are also deleted before this
        /// session writes new ones.
        /// </summary>
        protected override SyncRegisterResult DoSync(SyncRegisterArgs args)
        {
            var sm = this.SyncManager as MWWSyncManager;

            sm.UniConnectionInfo = new Fennotor.Connections.USInterop.USUniConnectionInfo(sm.Connection.US);

            sm.InitLogObject();

            // Removes only entries with the message text that OnMessage writes, so each session's
            // log holds just its own errors and warnings.
            DeletePreviousSyncSessionMSLogEntries(sm);
            LogAndShowIntegrationVersion(sm);
            // A version mismatch disables every handler for the session, yet this handler still
            // reports Done through EmptySyncRegisterResult.
            if (StopIntegrationRunBecauseOfVersion(sm))
            {
                sm.DisableAllHandlersinThisSession = true;
                return EmptySyncRegisterResult();
            }

            // The three company values come from MSSettings by key; an absent or empty value fails
            // the check below and ends the session.
            sm.MobileWorker_CompanyNumber = sm.Connection.GetSQL<string>(string.Format("select SValue from t..MSSettings where SKey='{0}';", Global.Constants.MOBILE_WORKER_COMPANY_NUMBER));
            sm.MobileWorker_CompanyGUID = sm.Connection.GetSQL<string>(string.Format("select SValue from t..MSSettings where SKey='{0}';", Global.Constants.MOBILE_WORKER_COMPANY_GUID));
            sm.MobileWorker_CompanyID = sm.Connection.GetSQL<string>(string.Format("select SValue from t..MSSettings where SKey='{0}';", Global.Constants.MOBILE_WORKER_COMPANY_ID));

            // Must run before the completeness check, so that a company ID found remotely lets the
            // session continue.
            NormalizeUpgradeToVersion3(sm);

            if (string.IsNullOrEmpty(sm.MobileWorker_CompanyGUID) || string.IsNullOrEmpty(sm.MobileWorker_CompanyID) || string.IsNullOrEmpty(sm.MobileWorker_CompanyNumber))
            {
                OnMessage("Mobile Worker konfigurasjon dårlig. Avbryte synk...", MSLogType.Warning);
                sm.DisableAllHandlersinThisSession = true;
                return EmptySyncRegisterResult();
            }

            // When the configured address contains a particular public host, a fixed internal API
            // address is used instead; any other value serves as the base URI itself.
            var companyUri = sm.SyncConnectionInfo.CompanyMwwGUID.Contains("https://my.fieldapp.example") ? "https://api-internal-uo.fieldapp.example" : sm.SyncConnectionInfo.CompanyMwwGUID;
            // The client is created only while it is null; if it already exists, the address
            // computed above is not applied to it.
            if (sm.integrationClient == null)
            {
                sm.integrationClient = new MWClient(companyUri, sm.MobileWorker_CompanyID, sm.SyncConnectionInfo.ApiKey);
            }

            // A failed check inside disables the handlers but does not change the result returned
            // here.
            VerifyMobileWorkerConnection(sm);

            return EmptySyncRegisterResult();
        }

        /// <summary>
        /// Prints this machine's name and library version and writes them as an Info entry. It then
        /// reads back the newest such entry for each workstation and prints each one.
        /// </summary>
        private void LogAndShowIntegrationVersion(MWWSyncManager sm)
        {
            var version = String.Empty;
            version = ProjectVersion.FullVersion;
            var syncLibraryVersion = String.Format("Sync ver. {0}", version);
            OnMessage(String.Format("Current machine: {0} {1}", System.Environment.MachineName, syncLibraryVersion));
            var logEntry = new MSLogEntry();
            logEntry.Description = String.Format("Machine={0},UniUserID={1},Version={2}", System.Environment.MachineName, sm.Connection.UniUserID, syncLibraryVersion);
            sm.MSLog.Write(MSLogType.Info, 0, 3, "Mobile Worker integration library version", logEntry);
            // The query matches entries by the exact message text written just above, so the two
            // texts must stay identical. It takes the row with the highest id for each distinct
            // workstation under agent id 1800.
            var allLibraryVersionSql = @"
select (SELECT top 1 Description FROM t..[MSLog] where Message = 'Mobile Worker integration library version' and Workstation = servers.Workstation and agentid = 1800 order by id desc) SyncVersion
from (SELECT distinct [Workstation] FROM t..[MSLog] where agentid = 1800 ) as servers
";
            var otherWorkstationVersions = sm.Connection.GetList<string>(allLibraryVersionSql);
            foreach (var workstationVersion in otherWorkstationVersions)
            {
                OnMessage(workstationVersion);
            }
        }

        /// <summary>
        /// Runs only when LogErrorsToDB is on, which is the same flag that lets OnMessage write
        /// these entries.
        /// </summary>
        private void DeletePreviousSyncSessionMSLogEntries(MWWSyncManager sm)
        {
            if (sm.SyncConnectionInfo.LogErrorsToDB)
            {
                var deleteInSql = $"DELETE FROM t..MSLOG WHERE AgentID = {Global.Constants.INTEGRATION_MSLOG_AGENT_ID} AND Message = '{Global.Constants.INTEGRATION_MSLOG_ENTRY_MESSAGE}'";
                sm.Connection.Execute(deleteInSql);
            }
        }

        /// <summary>
        /// Acts only when the GUID is stored but the company ID is not; if both or neither are
        /// present, nothing happens.
        /// </summary>
        private void NormalizeUpgradeToVersion3(MWWSyncManager sm)
        {
            if (string.IsNullOrEmpty(sm.MobileWorker_CompanyID) && !string.IsNullOrEmpty(sm.MobileWorker_CompanyGUID))
            {
                CoruptSettingsThatIntegrationV2StopRun(sm);
                SetMobileWorkerCompanyIdToSettings(sm);
            }
        }

        /// <summary>
        /// Reads the stored ConnectionInfo for the integration's sync type. When it holds the
        /// MwwServicesUrl marker, the in-memory CompanyMwwGUID is set to a fixed API address and
        /// the whole settings object is serialized and written back.
        /// SetMobileWorkerCompanyIdToSettings and the client creation in DoSync then use that new
        /// address.
        /// </summary>
        private void CoruptSettingsThatIntegrationV2StopRun(MWWSyncManager sm)
        {
            var getSqlSettings = $"SELECT ConnectionInfo FROM t..SyncSettings WHERE SyncTypeRef = {Global.Constants.MobileWorkerIntegrationSyncTypeId}";
            var curentConnectionInfo = sm.Connection.GetSQL<string>(getSqlSettings);
            var currentConnectionInSettings = curentConnectionInfo.IndexOf("MwwServicesUrl");
            // IndexOf gives -1 when the marker is absent, so only a match at position 2 or later
            // leads to the rewrite.
            if (currentConnectionInSettings > 1)
            {
                sm.SyncConnectionInfo.CompanyMwwGUID = "https://api.fieldapp.example";
                var newSettings = Helpers.HelpFunctions.SerializeToString(sm.SyncConnectionInfo);
                // Single quotes are doubled so that the serialized text stays one SQL string
                // literal.
                var updateSettingSql = $"UPDATE t..SyncSettings SET ConnectionInfo = '{newSettings?.Replace("'", "''")}' WHERE SyncTypeRef = {Global.Constants.MobileWorkerIntegrationSyncTypeId}";
                sm.Connection.Execute(updateSettingSql);
            }
        }

        /// <summary>
        /// Asks the remote company list, filtered by the stored GUID, for the matching company ID,
        /// then saves that ID in MSSettings and on the manager.
        /// </summary>
        private void SetMobileWorkerCompanyIdToSettings(MWWSyncManager sm)
        {
            // An empty company ID is passed because the ID is what this call is looking up.
            var client = new MWClient(sm.SyncConnectionInfo.CompanyMwwGUID, "", sm.SyncConnectionInfo.ApiKey);
            var query = MWIntegrationClient.OQuery.From("/integration/v1/user/companies").Where($"m => m.CompanyGUID eq '{sm.MobileWorker_CompanyGUID}'");
            var result = client.GET<List<UserCompanyModel>>(query.ToString());
            // On failure the ID stays empty, so DoSync then stops the session as badly configured;
            // this message goes only to the base output, not the database log.
            if (result.Success == false)
            {
                OnMessage("Retrieve mobile worker company id failed: " + result.Message);
                return;
            }

            var linq = from t in result.Data
                       select t.CompanyId;
            // With no matching company, FirstOrDefault yields the type's default, which fails the
            // check below, so nothing is written.
            var first = linq.FirstOrDefault();

            if (first > 0)
            {
                var insertInSql = $"INSERT INTO t..MSSettings (Svalue,SKey,TimeStamp,Enabled) VALUES ('{first}','{Global.Constants.MOBILE_WORKER_COMPANY_ID}',GETDATE(),1)";
                // The UPDATE runs first, and the INSERT runs only if the UPDATE changed no rows.
                // The manager gets the ID only when one of them affected a row; for example, an
                // existing key updates one row and the INSERT is skipped.
                if (sm.Connection.Execute("UPDATE t..MSSettings SET SValue = @1 WHERE SKey = @2", first.ToString(), Global.Constants.MOBILE_WORKER_COMPANY_ID) > 0 || sm.Connection.Execute(insertInSql) > 0)
                {
                    sm.MobileWorker_CompanyID = first.ToString();
                }
            }
        }

        /// <summary>
        /// Returns true when VersionHandler, given this library's version, reports that version as
        /// not acceptable; the messages then name the required version.
        /// </summary>
        private bool StopIntegrationRunBecauseOfVersion(MWWSyncManager sm)
        {
            var versionInVersionTable = new Version(ProjectVersion.FullVersion);
            var versionHandler = new HelpClasses.VersionHandler(sm.Connection, versionInVersionTable);
            if (!versionHandler.IsVersionOK)
            {
                OnMessage("Synchronization stopped!", MSLogType.Info);
                OnMessage("Please upgrade integration to version: " + versionHandler.VersionReguired.ToString(), MSLogType.Warning);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Calls the Configuration endpoint once and branches on the HTTP status. OK passes only if
        /// the key belongs to the configured company and is registered for external system 1.
        /// Unauthorized and other errors except 500 count toward a stored retry limit. Every
        /// failing path sets DisableAllHandlersinThisSession.
        /// </summary>
        private void VerifyMobileWorkerConnection(MWWSyncManager sm)
        {
            var client = sm.integrationClient;
            var query = MWIntegrationClient.OQuery.From("Configuration").Take(1);
            var result = client.GET<ConfigurationApiModel>(query.ToString());
            if (result.StatusCode == HttpStatusCode.OK)
            {
                try
                {
                    // A successful check clears the stored count of failed authorizations, so the
                    // limit below counts only failures since the last success.
                    sm.SettingProvider.ResetAuthorizationRetryCount();
                }
                catch (System.Data.SqlClient.SqlException ex)
                {
                    OnMessage($"FEIL: En SQL feil har oppstått! Vennligst installer den nyeste Timereg Servicepakken fra filer.fennotor.no og eventuelt kjør siste oppdatering av Uni på nytt.\r\n{ex}");
                    sm.DisableAllHandlersinThisSession = true;
                    return;
                }

                // The key owner's company ID is compared as text with the ID read from MSSettings;
                // a mismatch stops the session.
                var uoAPIKeyOwnerCompanyId = result.Data.CompanyId;
                if (uoAPIKeyOwnerCompanyId.ToString() != sm.MobileWorker_CompanyID)
                {
                    OnMessage("FEIL: Autentiseringen feilet å verifisere at denne Uni klienten eier den registrerte API nøkkelen. Vi ber om å generere API nøkkelen på nytt på Mobile Worker og legge den nye nøkkelen til i Synkinnstillingene.");
                    sm.DisableAllHandlersinThisSession = true;
                    return;
                }

                // Only keys registered for external system 1 are accepted.
                var supportedExternalSystemIds = 1;
                if (result.Data.ExternalSystemId != supportedExternalSystemIds)
                {
                    OnMessage("FEIL: API nøkkelen er registrert mot feil type. Vi ber om å generere API nøkkelen på nytt på Mobile Worker med 'Uni Økonomi v3' som eksternt system og legge den nye nøkkelen til i Synkinnstillingene.");
                    sm.DisableAllHandlersinThisSession = true;
                    return;
                }
            }
            else if (result.StatusCode == HttpStatusCode.Unauthorized)
            {
                int retryCounter;
                try
                {
                    retryCounter = sm.SettingProvider.IncrementAuthorizationRetryCount();
                }
                catch (System.Data.SqlClient.SqlException ex)
                {
                    OnMessage($"FEIL: En SQL feil har oppstått! Vennligst installer den nyeste Timereg Servicepakken fra filer.fennotor.no og eventuelt kjør siste oppdatering av Uni på nytt.\r\n{ex}");
                    sm.DisableAllHandlersinThisSession = true;
                    return;
                }

                // Five or more failures disable the sync setting itself, which outlasts this
                // session. For example, a count of 4 only stops this session, while a count of 5
                // also disables the setting.
                if (retryCounter >= 5)
                {
                    OnMessage("FEIL: Feilet tilkobling til Mobile Worker flere ganger. Deaktiverer synk. Vennligst verifiser at API nøkkelen er gyldig og aktiver synken på nytt.");
                    sm.SettingProvider.DisableSetting("Feilet tilkobling til Mobile Worker flere ganger. Deaktiverer synk. Vennligst verifiser at API nøkkelen er gyldig og aktiver synken på nytt.");
                }
                else
                {
                    OnMessage("FEIL: Autentisering feilet. Vennligst kontroller at API-nøkkelen og URL er gyldig. Stopper synkronisering.");
                }
                sm.DisableAllHandlersinThisSession = true;
            }
            else
            {
                // A server error stops the session without changing the retry count.
                if (result.StatusCode == HttpStatusCode.InternalServerError)
                {
                    OnMessage("Intern server feil. Avbryter synk");
                    sm.DisableAllHandlersinThisSession = true;
                }
                else
                {
                    // The session is disabled before the count update, so a SQL error in the catch
                    // below still leaves it stopped.
                    sm.DisableAllHandlersinThisSession = true;
                    OnMessage($"ERROR: Authentication returned an error. First make sure to verify that the employee with the e-mail {result.Data?.UserName} whom created the API key is an active employee.\r\nIf the user is not intended to be active, please create a new API key and replace it with the old API key in the sync settings.\r\nIf the issue still persists, please report it to Mobile Worker with a screenshot.\r\nHttpErrorCode: {result.StatusCode} - {result.Message}");
                    int retryCounter;
                    try
                    {
                        retryCounter = sm.SettingProvider.IncrementAuthorizationRetryCount();
                    }
                    catch (System.Data.SqlClient.SqlException ex)
                    {
                        OnMessage($"FEIL: En SQL feil har oppstått! Vennligst installer den nyeste Timereg Servicepakken fra filer.fennotor.no og eventuelt kjør siste oppdatering av Uni på nytt.\r\n{ex}");
                        return;
                    }

                    // Uses the same limit of five as the Unauthorized branch.
                    if (retryCounter >= 5)
                    {
                        OnMessage("FEIL: Feilet tilkobling til Mobile Worker flere ganger. Deaktiverer synk. Vennligst verifiser at API nøkkelen er gyldig og aktiver synken på nytt.");
                        sm.SettingProvider.DisableSetting("Feilet tilkobling til Mobile Worker flere ganger. Deaktiverer synk. Vennligst verifiser at API nøkkelen er gyldig og aktiver synken på nytt.");
                    }
                    else
                    {
                        OnMessage("FEIL: API nøkkel eller URL er feil. Stopper synkronisering.");
                    }
                }
            }
        }
    }
}
