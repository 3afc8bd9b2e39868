/*
 * Reads projects changed since the last run from the Uni database with Dapper, uploads each one to
 * Mobile Worker through MWClient, and records the resulting Mobile Worker IDs in registry history.
 * The date bound and the setting ClientNotUseContractingModule pick one of two SQL shapes:
 * OrderContract rows, or Dimensjon rows. Both shapes map to UniProjectModel. For each row,
 * RegistryHistoryHelpLib resolves the supervisor, customer and project IDs, and the project is
 * then PATCHed if a history row exists or POSTed otherwise. Individual failures go only into
 * RecordResults. An exception fails the whole run and disables the session's handlers.
 */
using Dapper;
using MWIntegration.Model;
using MWIntegration.Model.Enums;
using MWIntegrationClient;
using Fennotor.Connections.Uni;
using Fennotor.Connections.Uni.Extensions;
using Fennotor.Sync.MWW.History;
using Fennotor.Sync.MWW.UniModels;
using Fennotor.Common.Utils.MSLog;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using Fennotor.Sync.MWW.Helpers;

namespace Fennotor.Sync.MWW
{
	
	[Serializable]
	internal class MWWProjectUploadHandler : MWSyncCommonHandler
	{

		/// <summary>
		/// The sync framework identifies this handler by the MWWProjectUpload registry type value.
		/// </summary>
		public override int Type
		{
			get { return (int)RegistryTypes.MWWProjectUpload; }
		}

		public MWWProjectUploadHandler(ISyncManager syncManager)
			: base(syncManager)
		{
			this.Name = nameof(MWWProjectUploadHandler);
			// DisplayName also labels the first progress event sent from DoSync.
			DisplayName = "Prosjekt - Opplasting";
			this.Description = DisplayName;
		}

		

		/// <summary>
		/// Status stays DONE_WITHOUT_ERROR unless an exception reaches the outer catch. The
		/// returned LastChange is the largest LastEdit among the fetched rows, or testDate when no
		/// row raises it.
		/// </summary>
		protected override SyncRegisterResult DoSync(SyncRegisterArgs args)
		{
			// Every connection, the client and every setting below come through this manager, so
			// the handler depends on SyncManager being an MWWSyncManager.
			MWWSyncManager mwwSyncManager = this.SyncManager as MWWSyncManager;

			SyncHandlerStatus status = SyncHandlerStatus.DONE_WITHOUT_ERROR;
			string statusDescription = "Status description";
			List<SyncRecordResult> recordResults = new List<SyncRecordResult>();

			#region LastReferenceDate
			// We set --LastReferenceDate-- as the earliest possible date.
			DateTime LastReferenceDate = new DateTime(1999, 1, 1);

			// The LastChange status from the latest completed import/export. We use this to find the newly changed items.
			DateTime testDate = args.LastChange ?? DateTime.MinValue;
			
			// We have to keep track of the biggest date found, because we cannot trust the system clock.
			DateTime BiggestDT = DateTime.Now;

			// We also check the between 'Testdate' above and 'LastReferenceDate'. We cannot go lower. 
			bool IsLastRefUsed = true;
			// Example: a null LastChange becomes DateTime.MinValue, which is below the reference
			// date, so testDate is raised to it and IsLastRefUsed becomes false; that later adds
			// the open-projects filter.
			if (testDate < LastReferenceDate)
			{
				IsLastRefUsed = false;
				testDate = LastReferenceDate;
			}

			// We want to start with the bigger date 
			BiggestDT = testDate;
			#endregion

			OnProgress(new SyncProgressEventArgs(new SyncProgress(0, 0, 1, 1, DisplayName)));
			string sql = string.Empty;
			try
			{
				// DefaultIfEmpty(-1) keeps the list non-empty, so Dapper's expansion of IN
				// @FailedIds always has at least one value. A non-SyncFailedRecord element makes
				// Cast throw, and the outer catch handles it.
				var failedIds = args.IncludeIDs.Cast<SyncFailedRecord>().Select(x => x.ID as Object).DefaultIfEmpty(-1).ToList();
				// A row qualifies if it was edited after the previous run or if its key is among
				// the earlier failed IDs. The key column is DimTall without the contracting module
				// and ID with it.
				string failedClause = "AND (convert(datetime,oc.LastEdit,121)>convert(datetime, @LastRegisterCompleted,121) OR " + ((mwwSyncManager.SyncConnectionInfo.ClientNotUseContractingModule)? "oc.DimTall" : "oc.ID") + " IN @FailedIds)";
				// When the date was raised to the reference, only open projects are selected:
				// Ended null or 0, or SystemStatus not 111209, the value mapped to Closed further
				// down.
				if (!IsLastRefUsed)
				{
					if (mwwSyncManager.SyncConnectionInfo.ClientNotUseContractingModule)
					{
						failedClause += " and isnull(oc.Ended,0) = 0 ";
					}
					else
					{
						failedClause += " and oc.SystemStatus<>111209 ";
					}
				}
				// CaseWorker comes from the seller's Ansatt_nr, or 0 when that value is not
				// numeric. A project qualifies if at least one of its orders has a head with
				// Export not 0, or if it already has an MwId, and in either case its history row
				// must not be marked deleted.
				if (!mwwSyncManager.SyncConnectionInfo.ClientNotUseContractingModule)
				{
					sql += string.Format(@"set dateformat dmy;
 select oc.ID
    , oc.Name
    , oc.Description
    , oc.SystemStatus
    , oc.DateCreated
    , oc.StartDate
    , oc.FinishDate
    , oc.LastEdit
    , oc.Dim1,oc.Dim2,oc.Dim3,oc.Dim4,oc.Dim5,oc.Dim6,oc.Dim7,oc.Dim8,oc.Dim9,oc.Dim10
    , oc.MainCustomerNo
    , (CASE
		WHEN ISNUMERIC(s.Ansatt_nr) = 1 THEN ISNULL(s.Ansatt_nr,0)
		ELSE 0
      END) as CaseWorker
    , rh.ID RegHistoryId
    , rh.MwId
    , rh.downloadedAt AS DownloadedAt
 from c..OrderContract oc
 left join c..Selger s on oc.CaseWorker=s.Nr
 left join t..MobileWorkerRegistryHistory rh on rh.IDRef = oc.ID AND rh.TypeRef = {0}
 where ((isnull((select count(0) from c..Ordre o inner join t..mw_OrdreHead oh on o.Ordrenr = oh.Ordrenr where o.Dim1 = oc.ID and oh.Export <> 0),0)>0
    OR rh.MWId IS NOT NULL) AND ISNULL(rh.Deleted, 0) <> 1)
    {1}", (int)Global.Common.RegistryHistoryTypes.Project, failedClause);
				}
				else
				{
					// Without the module, projects are Dimensjon rows with DimType 1. An Ended
					// value of 1 or -1 yields 111209. Dim1 to Dim10 are zero so that the columns
					// match the other shape.
					sql += @"set dateformat dmy;
 select DimTall as ID
    , ISNULL(Navn,'') as Name
    , ISNULL(Notat,'') as Description
    , (CASE WHEN (1=ABS(ISNULL(Ended,0))) THEN 111209 ELSE 111200 END) as SystemStatus
    , ISNULL(FromDate,getdate()) DateCreated
    , FromDate StartDate
    , ToDate FinishDate
    , oc.LastEdit AS LastEdit
    , 0 Dim1,0 Dim2,0 Dim3,0 Dim4,0 Dim5,0 Dim6,0 Dim7,0 Dim8,0 Dim9,0 Dim10
    , ";
					// The customer is optionally taken from an order on this dimension; otherwise
					// it is 0, and a 0 customer is never looked up as an error.
					if (mwwSyncManager.SyncConnectionInfo.SetProjectCustomerEqualFirstOrderCustomer)
					{
						sql += @" ISNULL((SELECT TOP 1 o1.Kundenr FROM c..ORDRE AS o1 WHERE o1.dim1 = oc.DimTall AND oc.DimType =1), 0) AS MainCustomerNo, ";
					} else
					{
						sql += @" 0 MainCustomerNo, ";
					}

					// With the supervisor option off, CaseWorker is 0, and the later lookup only
					// runs for values above 0.
					if (mwwSyncManager.SyncConnectionInfo.SetProjectSupervisorEqualFirstOrderSupervisor)
					{
						sql += @" ISNULL((SELECT TOP 1 oh1.SupervisorId FROM c..ORDRE AS o1 LEFT JOIN t..mw_OrdreHead AS oh1 ON o1.Ordrenr = oh1.Ordrenr WHERE o1.dim1 = oc.DimTall AND oc.DimType =1), 0) AS CaseWorker, ";
					} else
                    {
						sql += @" 0 as CaseWorker, ";
					}
	
	
			// Each earlier fragment ends in a comma, so this tail supplies the remaining columns.
			// SQL applies AND before OR, so a row with an MwId passes the inner group on its own.
			// The join already excludes deleted history rows.
			sql += $@"
    rh.downloadedAt AS DownloadedAt
    , rh.ID RegHistoryId
    , rh.MwId
 from y..Dimensjon oc
 left join t..MobileWorkerRegistryHistory rh on rh.IDRef = oc.DimTall AND rh.TypeRef = 15 AND ISNULL(rh.Deleted, 0) <> 1
 where oc.DimType=1
    and (isnull((select count(0) from c..Ordre o inner join t..mw_OrdreHead oh on o.Ordrenr = oh.Ordrenr where o.Dim1 = oc.DimTall and oc.DimType=1 and oh.Export <> 0),0)>0
    AND ISNULL(rh.Deleted, 0) <> 1 OR rh.MWId IS NOT NULL)
    {failedClause}";
				}
				List<UniProjectModel> records = new List<UniProjectModel>();
				// This connection is disposed right after the query; RegistryHistoryHelpLib works
				// on mwwSyncManager.Connection instead.
				using (DbConnection connection = mwwSyncManager.UniConnectionInfo.OpenConnection())
				{
					// Dapper maps columns to UniProjectModel properties by name. The date is sent
					// as a string, and the SQL converts it with style 121.
					records = connection.Query<UniProjectModel>(sql, new { LastRegisterCompleted = testDate.DateTime2CustomStringFormat(), FailedIds = failedIds }).ToList();
				}
				// With no rows there are no uploads, and LastChange stays at testDate.
				if (records.Count > 0)
				{
					MWClient client = mwwSyncManager.integrationClient;
					RegistryHistoryHelpLib libReg = new RegistryHistoryHelpLib(mwwSyncManager.Connection, client, mwwSyncManager.SyncConnectionInfo, mwwSyncManager.MobileWorker_CompanyNumber);
					// The counter includes skipped rows, so both progress and the every-tenth lock
					// call follow the row's position in records.
					int counter = 0;
					foreach (UniProjectModel rec in records)
					{
						counter++;
						// A row is skipped when its download time, as local time, is at or after
						// its last Uni edit. Skipped rows add nothing to recordResults.
						if (rec.DownloadedAt != null && rec.LastEdit != null && rec.DownloadedAt.Value.LocalDateTime >= rec.LastEdit)
						{
							continue;
						}

						OnProgress(new SyncProgressEventArgs(new SyncProgress(0, 0, counter, records.Count, "Prosjekt")));
						// The result starts as an error, and only the explicit success or "deleted
						// in Mobile Worker" paths change it to DONE_WITHOUT_ERROR.
						SyncRecordResult currSyncRecordResult = new SyncRecordResult()
						{
							PK = rec.ID.ToString(),
							Status = SyncHandlerStatus.DONE_WITH_ERROR,
							StatusDescription = "Failed!"
						};

						ProjectModel projectModel = new ProjectModel()
						{
							ProjectKey = rec.ID.ToString(),
						};
						String name = rec.Name;
						name = (!string.IsNullOrWhiteSpace(name)) ? name : "missing";
						// Example: ID 1234 with name Bygg gives "1234 Bygg" when the location
						// setting is "2" and "Bygg (1234)" otherwise. Later messages use the same
						// name.
						if (mwwSyncManager.SyncConnectionInfo.AddProjectNumberToProjectName)
						{
							if (mwwSyncManager.SyncConnectionInfo.ProjectOrderNumLocation == "2")
							{
								name = $"{rec.ID} {name}";
							} else
							{
								name = $"{name} ({rec.ID})";
							}
						}

						projectModel.Name = name;

						if (!mwwSyncManager.SyncConnectionInfo.ClientNotUseContractingModule && mwwSyncManager.SyncConnectionInfo.SyncProjectDescription)
						{
							projectModel.Description = rec.Description;
						}

						// Only closing is pushed here. A new project is POSTed with WorkStatus New
						// whatever its status is.
						if (rec.SystemStatus == 111209)
						{
							projectModel.WorkStatus = WorkStatusEnum.Closed;
						}

						// The employee's Mobile Worker ID is read from registry history. If it is
						// missing, the employee is flagged for sync and the project is reported as
						// an error and not uploaded in this run.
						if (rec.CaseWorker > 0 && mwwSyncManager.SyncConnectionInfo.SyncProjectResponsible)
						{
							int? workerIDfromMW = libReg.FindMwIdFromUniId(rec.CaseWorker.ToString(), string.Empty, (int)Global.Common.RegistryHistoryTypes.Employee);
							if (workerIDfromMW == null)
							{
								string errorLine = libReg.FlagRecordForSync(rec.CaseWorker.ToString(), string.Empty, (int)Global.Common.RegistryHistoryTypes.Employee);
								string description = string.Format("FEIL: Kunne ikke finne eller parse ansatt {0} sin MwId for Prosjektnummer {1} - {2}. {3}", rec.CaseWorker, projectModel.ProjectKey, projectModel.Name,errorLine);
								OnMessage(description);
								currSyncRecordResult.StatusDescription = description;
								currSyncRecordResult.Status = SyncHandlerStatus.DONE_WITH_ERROR;
								recordResults.Add(currSyncRecordResult);
								continue;
							}
							projectModel.SupervisorId = workerIDfromMW;
						}

						// The lookup also runs for customer 0, but a null result only counts as an
						// error when the number is above 0, so a project with customer 0 uploads
						// with CustomerId null.
						int? customerIdfromMw = libReg.FindMwIdFromUniId(rec.MainCustomerNo.ToString(), string.Empty, (int)Global.Common.RegistryHistoryTypes.Customer);

						if (customerIdfromMw == null && rec.MainCustomerNo > 0)
						{
							string errorLine = libReg.FlagRecordForSync(rec.MainCustomerNo.ToString(), string.Empty, (int)Global.Common.RegistryHistoryTypes.Customer);
							string description = string.Format("FEIL: Kunne ikke finne eller parse kunde {0} sin MwId for Prosjektnummer {1} - {2}. {3}", rec.MainCustomerNo, projectModel.ProjectKey, projectModel.Name, errorLine);
							OnMessage(description);
							currSyncRecordResult.StatusDescription = description;
							currSyncRecordResult.Status = SyncHandlerStatus.DONE_WITH_ERROR;
							recordResults.Add(currSyncRecordResult);
							continue;
						}

						projectModel.CustomerId = customerIdfromMw;
						

						projectModel.Start = rec.StartDate;
						projectModel.End = rec.FinishDate;
						// When the start is later than the end, the start is kept and the end is
						// dropped, so the pair is never sent reversed.
						if (projectModel.Start != null && projectModel.End != null)
						{
							if (projectModel.Start > projectModel.End)
							{
								projectModel.End = null;
							}
						}

						// sjekk om det finnes i mwwus
						int? mwIdIfFound = rec.MwId;

						// A history row without a usable MwId (null or 0) is first resolved with
						// MapMwId. If no data comes back, the history row is deleted and the
						// record counts as done without error, so it no longer takes the PATCH
						// branch.
						if (rec.RegHistoryId != null && (rec.MwId == null || rec.MwId == 0))
						{
							RegistryHistoryHelpLib.MappingResult mappingResult = libReg.MapMwId(projectModel.ProjectKey, string.Empty, (int)Global.Common.RegistryHistoryTypes.Project);
							if (mappingResult.IsError)
							{
								OnMessage(mappingResult.ErrorMessage);
								currSyncRecordResult.StatusDescription = mappingResult.ErrorMessage;
								currSyncRecordResult.Status = SyncHandlerStatus.DONE_WITH_ERROR;
								recordResults.Add(currSyncRecordResult);
								continue;
							}

							if (mappingResult.IsNoDataReturned)
							{
								libReg.DeleteRegistryHistoryItem(projectModel.ProjectKey, (int)Global.Common.RegistryHistoryTypes.Project);
								string description = "FEIL: " + projectModel.ProjectKey + " - " + projectModel.Name + " kunne ikke bli funnet i Mobile Worker da data har blitt slettet.";

								OnMessage(description);
								currSyncRecordResult.StatusDescription = description;
								currSyncRecordResult.Status = SyncHandlerStatus.DONE_WITHOUT_ERROR;
								recordResults.Add(currSyncRecordResult);
								continue;
							} 

							mwIdIfFound = mappingResult.MwId;
						}

						ExecuteResult<ProjectModel> executeResult;
						// A history row means the project exists, so it is PATCHed at the resolved
						// MwId; otherwise it is POSTed.
						if (rec.RegHistoryId != null)
						{
							// patch
							executeResult = client.PATCH<ProjectModel>($"Projects/{mwIdIfFound}", projectModel);
							// If Mobile Worker rejects the start/finish combination, one retry is
							// sent with both dates cleared.
							if (!executeResult.Success && executeResult.Exception?.Errors?.Exists(x => x.ErrorCode == (int)ValidationErrorCodeEnum.ValidationMsgStartDateCannotBeGreaterThanFinish) == true)
							{
								// ugyldig start/slutt dato -> prøv å patch uten Start/Sluttdato
								string message = "INFO: " + projectModel.ProjectKey + " - '" + projectModel.Name + "' Uni Start dato er høyere en Mobile Worker Slutt dato og er blokkert fra opplastning.\r\n" +
									"For å synkronisere slutt og start dato, definer begge feltene i Uni, nullstill sluttdato funnet i Mobile Worker eller sett Uni Start dato til lavere dato en Slutt dato i Mobile Worker.\r\n" +
									"Prøver å eksportere prosjekt på nytt uten Start og Slutt dato...";
								OnMessage(message);
								projectModel.Start = null;
								projectModel.End = null;
								executeResult = client.PATCH<ProjectModel>($"Projects/{mwIdIfFound}", projectModel);
							}
						} else
						{
							// post
							projectModel.WorkStatus = WorkStatusEnum.New;
							executeResult = client.POST<ProjectModel>("Projects", projectModel);

							RegistryHistoryHelpLib.MappingResult mappingResult = new RegistryHistoryHelpLib.MappingResult();
							if (!executeResult.Success)
							{
								// When the key is already in use, the project is mapped to the
								// existing Mobile Worker project by key instead of being counted
								// as failed.
								if (executeResult.Exception?.Errors?.Exists(x => x.ErrorCode == (int)ValidationErrorCodeEnum.ExtIdAlreadyUsed) == true)
								{
									OnMessage("INFO: Prøvde å opprette " + projectModel.ProjectKey + " - " + projectModel.Name + " men nøkkelen er allerede i bruk. Forsøker å mappe data opp mot eksisterende Key på Mobile Worker.");
									mappingResult = libReg.MapMwIdFromKey(projectModel.ProjectKey, (int)Global.Common.RegistryHistoryTypes.Project);
									if (mappingResult.IsError)
									{
										OnMessage(mappingResult.ErrorMessage);
										currSyncRecordResult.StatusDescription = mappingResult.ErrorMessage;
										currSyncRecordResult.Status = SyncHandlerStatus.DONE_WITH_ERROR;
										recordResults.Add(currSyncRecordResult);
										continue;
									}

									if (mappingResult.IsNoDataReturned)
									{
										string description = "FEIL: " + projectModel.ProjectKey + " - " + projectModel.Name + " kunne ikke bli funnet i Mobile Worker da data har blitt slettet.";

										OnMessage(description);
										currSyncRecordResult.StatusDescription = description;
										currSyncRecordResult.Status = SyncHandlerStatus.DONE_WITHOUT_ERROR;
										recordResults.Add(currSyncRecordResult);
										continue;
									}
								}
							}

							// After a successful POST or a successful key mapping, a PATCH sets
							// ProjectExtId from the ID and company number. A failed PATCH after a
							// good POST keeps the POST result as the outcome. A successful PATCH
							// replaces the outcome, and that is how a mapped key becomes a
							// success.
							if (executeResult.Success || mappingResult.IsRetrievedSuccessfully)
							{
								projectModel.ProjectExtId = HelpFunctions.MakeExtId(rec.ID.ToString(), mwwSyncManager.MobileWorker_CompanyNumber);
								int? projectId = (executeResult.Success ? (int?)executeResult.Data.ProjectId : mappingResult.MwId);
								ExecuteResult<ProjectModel> patchExtId = client.PATCH<ProjectModel>($"Projects/{projectId}", projectModel);
								if (executeResult.Success && !patchExtId.Success)
								{
									OnMessage("INFO: " + projectModel.ProjectKey + " - " + projectModel.Name + " ble eksportert men feilet å sette ExtId for SyncPoint");
								} else if (patchExtId.Success)
								{
									executeResult = patchExtId;
								}
							}
						}

						

						if (executeResult.Success)
						{
							OnMessage($"Prosjekt {rec.ID} - {name} oppdatert.", MSLogType.Information);
							currSyncRecordResult.Status = SyncHandlerStatus.DONE_WITHOUT_ERROR;
							currSyncRecordResult.StatusDescription = "OK";
							// The history row is upserted with the Mobile Worker ProjectId and
							// ModifyDate taken from whichever call produced executeResult.
							libReg.UpdateOrInsertRegistryHistoryItem(rec.ID.ToString(), (int)Global.Common.RegistryHistoryTypes.Project, "1", "", UpdateRegistryHistoryOptions.SetUploadedAt, executeResult.Data.ProjectId, executeResult.Data.ModifyDate);
						} else if (executeResult.Exception?.Errors?.Exists(x => x.ErrorCode == (int)ValidationErrorCodeEnum.ItemAlreadyExists) == true)
						{
							currSyncRecordResult.StatusDescription = "Item does not exists in MobileWorkerRegistryhistory table, but exists on MobileWorker";
							OnMessage($"Opplasting av prosjekt {rec.ID} - {name} feilet på grun av Register historie mangler. Prøver igjen ved neste synk");
							// The history row is written with no MwId, so the next run takes the
							// MapMwId path above. This record stays an error.
							libReg.UpdateOrInsertRegistryHistoryItem(rec.ID.ToString(), (int)Global.Common.RegistryHistoryTypes.Project, "1", "", UpdateRegistryHistoryOptions.None, null, null);
						} else
						{
							OnMessage($"Prosjekt \"{rec.ID} - {name}\" opplasting feilet: " + executeResult.Message, MSLogType.Error);
							// The OR keeps a fatal error from any record; a later success cannot
							// clear it.
							mwwSyncManager.DisableAllHandlersinThisSession |= executeResult.FatalError;
						}
						recordResults.Add(currSyncRecordResult);
						// Every tenth row that reaches this point calls GetLock. A failure there
						// is logged and the loop goes on.
						if (counter%10==0) {
						try {
							mwwSyncManager.SettingProvider.GetLock();
						} 
						catch (Exception e) {
							OnMessage(e.Message, MSLogType.Error);
						}
						}
					}
					// Rows with a null LastEdit count as BiggestDT, so the result never drops
					// below testDate. Skipped and failed rows also count.
					DateTime maxDT = records.Max(x => x.LastEdit ?? BiggestDT);
					BiggestDT = maxDT > BiggestDT ? maxDT : BiggestDT;
				}
			}
			catch (Exception ex)
			{
				status = SyncHandlerStatus.DONE_WITH_ERROR;
				statusDescription = ex.Message.ToString();
				OnMessage(ex.ToString(), MSLogType.Error);
				mwwSyncManager.DisableAllHandlersinThisSession = true;
				// Resetting to testDate makes the next run query the same window again. Record
				// results gathered before the exception are still returned.
				BiggestDT = testDate;
			}
			return new SyncRegisterResult()
			{
				Status = status,
				StatusDescription = statusDescription,
				RecordResults = recordResults,
				LastChange = BiggestDT
			};
		}
	}

	internal class ProjectExt
	{
		/// <summary>
		/// The only member is an external ID string, with the same name as the property set on
		/// ProjectModel above.
		/// </summary>
		public string ProjectExtId { get; set; }
	}
}
