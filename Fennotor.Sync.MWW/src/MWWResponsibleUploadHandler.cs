using Fennotor.Common.Utils.MSLog;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Fennotor.Sync.MWW
{
	
	[Serializable]
	internal class MWWResponsibleUploadHandler : MWSyncCommonHandler
	{


		public override int Type
		{
			get { return (int)RegistryTypes.MWWResponsibleUpload; }
		}

		public MWWResponsibleUploadHandler(ISyncManager syncManager)
			: base(syncManager)
		{
			this.Name = "MWWResponsibleUploadHandler";
			DisplayName = "Opplasting av Selger";
			this.Description = DisplayName;
		}

	

		protected override SyncRegisterResult DoSync(SyncRegisterArgs args)
		{

			var mwwSyncManager = this.SyncManager as MWWSyncManager;
			var companyNumber = mwwSyncManager.MobileWorker_CompanyNumber;

			SyncHandlerStatus status = SyncHandlerStatus.DONE_WITHOUT_ERROR;
			string statusDescription = "Status description";
			List<SyncRecordResult> recordResults = new List<SyncRecordResult>();
		
			#region LastReferenceDate
			// We set --LastReferenceDate-- as the earliest possible date.
			DateTime LastReferenceDate = new DateTime(1999, 1, 1);

			// The LastChange status from the latest completed import/export. We use this to find the newly changed items.
			DateTime testdate = args.LastChange ?? DateTime.MinValue;
			
			// We have to keep track of the biggest date found, because we cannot trust the system clock.
			DateTime BiggestDT = DateTime.Now;

			// We also check the between 'Testdate' above and 'LastReferenceDate'. We cannot go lower. 
			bool IsLastRefUsed = true;
			if (testdate < LastReferenceDate)
			{
				IsLastRefUsed = false;
				testdate = LastReferenceDate;
			}

			// We want to start with the bigger date 
			BiggestDT = testdate;
			#endregion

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
