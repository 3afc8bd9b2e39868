/*
 * Uploads Uni dimension values of types 2 to 10 to the MW API as tags, but only for dimension
 * types enabled in the sync settings. DoSync first checks the year-end state and the
 * configuration. It then queries dimensions edited since the last completed run together with
 * previously failed ids. Each dimension is PATCHed when a registry-history row exists and POSTed
 * when none does, and the outcome is written back through RegistryHistoryHelpLib. The returned
 * LastChange is the newest LastEdit seen; an exception resets it and disables every handler for
 * the session.
 */
using Dapper;
using Fennotor.Connections.Uni.Extensions;
using Fennotor.Sync.MWW.History;
using Fennotor.Sync.MWW.UniModels;
using MWIntegration.Model;
using MWIntegrationClient;
using System;
using System.Collections.Generic;
using System.Linq;
using Fennotor.Common.Utils.MSLog;
using Fennotor.Sync.MWW.Helpers;
using Fennotor.Sync.MWW.Global.Model;

namespace Fennotor.Sync.MWW
{
	/// <summary>
	/// Ved opprettelse, sletting eller endring av dimensjonsverdi i Uni sendes erstattende dimensjonsverdi til Mobile Worker
	/// Denne synken sender dimensjonsverdi fra Uni til Mobile Worker
	/// </summary>
	class MWWDimensjonAsTagUploadHandler : MWSyncCommonHandler
	{
		/// <summary>
		/// Pairs a Uni dimension type with a tag group id. GetDimensionsToUploadFromConfigList sets
		/// the group to 0 when it falls back to the plain DimensionsList.
		/// </summary>
		private class DimensionTypeItem
		{
			public int DimensionTypeId { get; private set; }
			public int TagGroupId { get; private set; }

			public DimensionTypeItem(int dimensionTypeId, int tagGroupId)
			{
				DimensionTypeId = dimensionTypeId;
				TagGroupId = tagGroupId;
			}
		}

		public override int Type => (int)RegistryTypes.DimensjonAsTag;

		public MWWDimensjonAsTagUploadHandler(ISyncManager syncManager) : base(syncManager)
		{
			Name = "MWWDimensjonAsTagUploadHandler";
			DisplayName = "Dimensjon som etikett - Opplasting";
			Description = DisplayName;
		}

		protected override SyncRegisterResult DoSync(SyncRegisterArgs args)
		{
			MWWSyncManager sm = SyncManager as MWWSyncManager;
			var recordResults = new List<SyncRecordResult>();
			string errmsg = "";
			SyncHandlerStatus status = SyncHandlerStatus.OK;
			DateTime BiggestDT = DateTime.Now;
			// A null LastChange becomes MinValue and is then clamped to 1 Jan 1999, so a first run
			// picks up every dimension edited after that date. BiggestDT starts at the clamped
			// value, so a run that finds no rows returns an unchanged LastChange.
			var minDT = new DateTime(1999, 1, 1, 0, 0, 0, 0);
			var lastsync = args.LastChange ?? DateTime.MinValue;
			bool disabled = false;
			List<DimensionTypeItem> dimensionTypes = null;

			if (lastsync <= minDT) lastsync = minDT;
			BiggestDT = lastsync;

			SystemHelpLib sh = new SystemHelpLib(SyncManager.Connection);

			// Both checks always run. When both fail, the "not activated" message overwrites the
			// year-end message.
			string yearEndingAndCompletingRes = sh.CheckYearEndingAndCompleting();
			if (yearEndingAndCompletingRes.Trim() != "OK")
			{
				disabled = true;
				errmsg = "Handler har stoppet! Grunnet: " + yearEndingAndCompletingRes;
			}

			dimensionTypes = GetDimensionsToUploadFromConfigList(sm);
			if (dimensionTypes.Count == 0)
			{
				disabled = true;
				errmsg = "Handler ikke aktivert!";
			}

			if (disabled)
			{
				OnMessage(errmsg, MSLogType.Information);
				// A disabled handler reports Error with no record results and returns the
				// unchanged LastChange, so the next run queries the same window again.
				return new SyncRegisterResult { Status = SyncHandlerStatus.Error, StatusDescription = errmsg, RecordResults = new List<SyncRecordResult>(), LastChange = lastsync };
			}

			// merge with failed
			var fails = args.IncludeIDs.Cast<SyncFailedRecord>().Select(x => x.ID).ToList().DefaultIfEmpty(-1).ToList();

			// A row qualifies when it was edited strictly after the last completed run or when its
			// ID is among the failed ids. Both sides go through convert style 121, so the
			// formatted parameter must be a string SQL Server accepts in that style.
			var includeFailedAndLastCompletedSchedSyncDate = @"AND (convert(datetime,d.LastEdit,121)>convert(datetime, @LastRegisterCompleted,121) OR d.Id IN @FailedIds)";
			// The left join lets dimensions that were never uploaded come back with a null
			// RegHistoryId, which later selects POST. ISNULL keeps those rows while dropping
			// dimensions whose history row is marked deleted. Rows are ordered by type and then
			// value.
			string query = $@" set dateformat dmy;
Select d.ID
    , d.DimTall
    , d.DimType
    , d.Navn
    , isnull(d.Ended,0) Ended
    , d.LastEdit
    , dt.Navn DimensjonTypeName
    , rh.ID RegHistoryId
    , rh.DownloadedAt AS DownloadedAt
    , rh.MwId
from y..Dimensjon d
inner join y..Dimensjonstype dt on d.Dimtype = dt.ID
left join t..MobileWorkerRegistryHistory rh on rh.IDRef = d.DimTall AND rh.IDRef2 = d.DimType AND rh.TypeRef = {(int)Global.Common.RegistryHistoryTypes.Dimension}
where d.DimType between 2 and 10
    AND ISNULL(rh.Deleted, 0) <> 1
    {includeFailedAndLastCompletedSchedSyncDate}
    AND d.DimType IN @DimItems
ORDER BY d.DimType,d.DimTall";

			var submittedIds = dimensionTypes.Select(x => x.DimensionTypeId).ToList().DefaultIfEmpty(-1).ToList();

			try
			{
				List<UniDimensionAsTagModel> newlyCreatedOrModifiedItems = new List<UniDimensionAsTagModel>();

				using (var con = sm.UniConnectionInfo.OpenConnection())
				{
					newlyCreatedOrModifiedItems = con.Query<UniDimensionAsTagModel>(query, new { LastRegisterCompleted = HelpFunctions.DateTime2CustomStringFormat(lastsync), FailedIds = fails, DimItems = submittedIds }).ToList();
				}

				if (newlyCreatedOrModifiedItems.Count > 0)
				{
					MWClient client = sm.integrationClient;
					RegistryHistoryHelpLib helper = new RegistryHistoryHelpLib(sm.Connection, client, sm.SyncConnectionInfo, sm.MobileWorker_CompanyNumber);

					int count = 0;
					int totalcount = newlyCreatedOrModifiedItems.Count;
					foreach (var uniDimension in newlyCreatedOrModifiedItems)
					{
						count++;

						// Skips rows whose history DownloadedAt, converted to local time, is at or
						// after LastEdit, because the current value came from MW. For example, an
						// edit at 10:00 and a download at 10:05 is skipped. Skipped rows add no
						// SyncRecordResult.
						if (uniDimension.DownloadedAt != null && uniDimension.LastEdit != null && uniDimension.DownloadedAt.Value.LocalDateTime >= uniDimension.LastEdit.Value)
						{
							// skip records already downloaded from mw
							continue;
						}

						OnProgress(new SyncProgressEventArgs(new SyncProgress(0, 0, count, totalcount, DisplayName)));
						var recordResult = new SyncRecordResult();
						recordResult.PK = uniDimension.Id;
						// The record starts as Error, so every path that does not explicitly set
						// OK reports a failure.
						recordResult.Status = SyncHandlerStatus.Error;

						TagModel tagItem = new TagModel();
						tagItem.IsActive = !uniDimension.Ended;
						tagItem.Name = uniDimension.Navn;
						// The ExtId is built from the type and value, e.g. type 3, value 120 gives
						// "dimtype3dim120". The hours download handler strips the same prefix when
						// it reads tags back.
						tagItem.TagExtId = HelpFunctions.MakeExtId($"dimtype{uniDimension.DimType}dim{uniDimension.DimTall}", sm.MobileWorker_CompanyNumber);
						// The tag group is the MW id recorded for the dimension type itself. If it
						// is missing, the type is flagged for a new sync and this record fails.
						int? groupid = helper.FindMwIdFromUniId(uniDimension.DimType.ToString(), String.Empty, (int)Global.Common.RegistryHistoryTypes.DimensionTypeAsTag);

						if (groupid == null)
						{
							var flag = helper.FlagRecordForSync(uniDimension.DimType.ToString(), String.Empty, (int)Global.Common.RegistryHistoryTypes.DimensionTypeAsTag);
							var errMsg = $"FEIL: Kunne ikke finne eller parse Taggruppe {uniDimension.DimType} sin MWId for Tag {uniDimension.DimTall} - {tagItem.Name}: {flag}";
							OnMessage(errMsg);
							recordResult.StatusDescription = errMsg;
							recordResult.Status = SyncHandlerStatus.Error;
							recordResults.Add(recordResult);
							continue;
						}

						tagItem.TagGroupId = groupid;

						// update or create in mobileworker
						int? mwId = uniDimension.MwId;
						var itemText = $"Dimensjon som etikett {uniDimension.DimensjonTypeName} {uniDimension.DimTall} - \"{uniDimension.Navn}\"";

						ExecuteResult<TagModel> result;
						if (uniDimension.RegHistoryId != null)
						{
							// A history row without an MW id is resolved through MapMwId. If
							// MapMwId reports no data, the history row is deleted and the record
							// counts as OK with an explanatory message, instead of counting as a
							// failure.
							if (mwId == null || mwId == 0)
							{
								var getMapping = helper.MapMwId(uniDimension.DimTall.ToString(), uniDimension.DimType.ToString(), (int)Global.Common.RegistryHistoryTypes.Dimension);

								if (getMapping.IsError)
								{
									OnMessage(getMapping.ErrorMessage);
									recordResult.StatusDescription = getMapping.ErrorMessage;
									recordResult.Status = SyncHandlerStatus.Error;
									recordResults.Add(recordResult);
									continue;
								}

								if (getMapping.IsNoDataReturned)
								{
									helper.DeleteRegistryHistoryItem2(uniDimension.DimTall.ToString(), uniDimension.DimType.ToString(), (int)Global.Common.RegistryHistoryTypes.Dimension);
									var errMsg = $"FEIL: {uniDimension.DimTall} - {tagItem.Name} kunne ikke bli funnet i Mobile Worker da data har blitt slettet.";
									OnMessage(errMsg);
									recordResult.StatusDescription = errMsg;
									recordResult.Status = SyncHandlerStatus.OK;
									recordResults.Add(recordResult);
									continue;
								}

								mwId = getMapping.MwId;
							}

							result = client.PATCH<TagModel>($"Tags/{mwId}", tagItem);
						}
						else
						{
							result = client.POST<TagModel>("Tags", tagItem);
						}

						if (result.Success)
						{
							OnMessage($"{itemText} oppdatert.", MSLogType.Information);
							recordResult.Status = SyncHandlerStatus.OK;
							recordResult.StatusDescription = "OK";

							helper.UpdateOrInsertRegistryHistoryItem2(uniDimension.DimTall.ToString(), uniDimension.DimType.ToString(), (int)Global.Common.RegistryHistoryTypes.Dimension, "1", "", UpdateRegistryHistoryOptions.SetDownloadedAt, result.Data.TagId, result.Data.ModifyDate);
						}
						else
						{
							// ItemAlreadyExists or ExtIdAlreadyUsed means the tag exists on MW
							// without a history row. A history row is written without MW id
							// arguments, so a later pass over this dimension takes the PATCH
							// branch and resolves the id through MapMwId. The record itself stays
							// Error.
							var missingInRegistryHistory = result.Exception?.Errors?.Exists(x => x.ErrorCode == (int)MWIntegration.Model.Enums.ValidationErrorCodeEnum.ItemAlreadyExists || x.ErrorCode == (int)MWIntegration.Model.Enums.ValidationErrorCodeEnum.ExtIdAlreadyUsed);
							if (missingInRegistryHistory != null && (bool)missingInRegistryHistory)
							{
								recordResult.StatusDescription = "Item does not exists in MobileWorkerRegistryhistory table, but exists on MobileWorker";
								OnMessage($"Opplasting av dimensjon som etikett {uniDimension.DimTall} - {uniDimension.Navn} feilet på grun av Register historie mangler. Prøver igjen ved neste synk");
								helper.UpdateOrInsertRegistryHistoryItem2(uniDimension.DimTall.ToString(), uniDimension.DimType.ToString(), (int)Global.Common.RegistryHistoryTypes.Dimension, "1", "");
							}
							else
							{
								OnMessage($"{itemText} opplasting feilet: {result.Message}", MSLogType.Error);
								// FatalError is ORed into the session flag, so one fatal response
								// disables the other handlers for the rest of the session. Nothing
								// here clears the flag.
								sm.DisableAllHandlersinThisSession |= result.FatalError;
								recordResult.StatusDescription = result.Message;
							}
						}

						recordResults.Add(recordResult);
					}

					// The maximum runs over every queried row, including skipped and failed ones,
					// and a null LastEdit counts as the current BiggestDT. For example, with
					// lastsync on 1 Mar and rows from 3 Mar and null, the result is 3 Mar.
					var newMax = newlyCreatedOrModifiedItems.Max(x => x.LastEdit ?? BiggestDT);
					BiggestDT = (newMax > BiggestDT) ? newMax : BiggestDT;
				}
			}
			catch (Exception e)
			{
				status = SyncHandlerStatus.Error;
				errmsg = e.Message.ToString();
				OnMessage(e.ToString(), MSLogType.Error);
				sm.DisableAllHandlersinThisSession = true;
				BiggestDT = lastsync;
			}

			return new SyncRegisterResult { Status = status, StatusDescription = errmsg, RecordResults = recordResults, LastChange = BiggestDT };
		}

		/// <summary>
		/// A non-empty DimensionAsTagGroupUploadList takes priority, and only its non-deactivated
		/// entries are used. If every entry is deactivated, the list comes back empty with no
		/// fallback, and DoSync reports the handler as not activated.
		/// </summary>
		private List<DimensionTypeItem> GetDimensionsToUploadFromConfigList(MWWSyncManager sm)
		{
			var rList = new List<DimensionTypeItem>();

			if (sm.SyncConnectionInfo.DimensionAsTagGroupUploadList.Count > 0)
			{
				foreach (DimensionAsTagGroupIntegrationSettingModel di in sm.SyncConnectionInfo.DimensionAsTagGroupUploadList)
				{
					if (!di.Deactivated)
					{
						rList.Add(new DimensionTypeItem(di.DimensionTypeId, di.TagGroupId));
					}
				}
			}
			else if (sm.SyncConnectionInfo.DimensionsList.Count > 0)
			{
				foreach (int dt in sm.SyncConnectionInfo.DimensionsList)
				{
					rList.Add(new DimensionTypeItem(dt, 0));
				}
			}

			return rList;
		}
	}
}
