/*
 * Defines a stock upload handler that moves no data. It clamps the previous LastChange to the
 * reference date, returns an error result when ProductsRegisteringActivated is off, and otherwise
 * returns an empty successful result. In both cases LastChange is the clamped date.
 */
using System;
using System.Collections.Generic;
using Fennotor.Sync.MWW.Data;
using Fennotor.Common.Utils.MSLog;
using Dapper;
using Fennotor.Sync.MWW.UniModels;
using MWIntegration.Model;
using MWIntegrationClient;
using Fennotor.Sync.MWW.History;
using System.Data.Common;
using Fennotor.Connections.Uni;

namespace Fennotor.Sync.MWW
{
	[Serializable]
	internal class MWWStockUploadSyncHandler : MWSyncCommonHandler
	{
		public override int Type
		{
			// The type is a plain literal rather than a RegistryTypes member.
			get { return 94; }
		}

		public MWWStockUploadSyncHandler(ISyncManager syncManager)
			: base(syncManager)
		{
			this.Name = "MWWStockUploadHandler";
			this.DisplayName = "Opplasting av VareLager";
			this.Description = DisplayName;
		}
		
		protected override SyncRegisterResult DoSync(SyncRegisterArgs args)
		{
			#region INITIALISATION
			var         mwwSyncManager      = this.SyncManager as MWWSyncManager;
			List<SyncRecordResult> recordResults = new List<SyncRecordResult>();
			string      statusDescription   = string.Empty;
			SyncHandlerStatus status = SyncHandlerStatus.DONE_WITHOUT_ERROR;
			DateTime    BiggestDT           = DateTime.Now;               // Setter DetteTidspunktetsDatoTid som star fra dato 
			DateTime    LastReferenceDate   = new DateTime(1999, 1, 1);   // Tidligste mulige dato
			DateTime    testdate            = args.LastChange ?? DateTime.MinValue;
			bool        IsLastRefUsed = true;

			// Example: a null LastChange becomes DateTime.MinValue, which is raised to the
			// reference date. A later date passes unchanged.
			if (testdate < LastReferenceDate)
			{
				IsLastRefUsed = false;
				testdate = LastReferenceDate;
			}
			BiggestDT = testdate;
			#endregion
			#region Verify handler is enabled
			// When the setting is off, the run reports an error with no records, and its
			// LastChange equals the clamped input date.
			if (!mwwSyncManager.SyncConnectionInfo.ProductsRegisteringActivated)
			{
				String strIssueWithProducts = "Handler ikke aktivert!";
				this.OnMessage(strIssueWithProducts);
                return new SyncRegisterResult()
                {
                    Status = SyncHandlerStatus.DONE_WITH_ERROR,
                    StatusDescription = strIssueWithProducts,
                    RecordResults = new List<SyncRecordResult>(),
                    LastChange = testdate
                };
            }

            #endregion

            // No rows are read, so BiggestDT still equals testdate and the stored date does not
            // move forward.
            return new SyncRegisterResult()
            {
                Status = status,
                StatusDescription = statusDescription,
                RecordResults = recordResults,
                LastChange = BiggestDT
            };

        }
	}
}
