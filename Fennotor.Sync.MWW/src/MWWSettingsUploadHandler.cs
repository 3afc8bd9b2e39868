/*
 * Registers a settings upload handler under RegistryTypes.MWWSettingsUpload whose sync does
 * nothing. DoSync returns the base class's EmptySyncRegisterResult without reading args or opening
 * any connection.
 */
using System;
using Fennotor.Import.Data;
using Fennotor.Common.Utils.MSLog;
using MWIntegrationClient;
using Fennotor.Sync.MWW.Data;
using Dapper;
using MWIntegration.Model;
using Fennotor.Sync.MWW.History;
using System.Data.Common;
using Fennotor.Connections.Uni;

namespace Fennotor.Sync.MWW
{
	[Serializable]
	internal class MWWSettingsUploadHandler : MWSyncCommonHandler
	{


		public override int Type
		{
			get { return (int)RegistryTypes.MWWSettingsUpload; }
		}

		public MWWSettingsUploadHandler(ISyncManager syncManager)
			: base(syncManager)
		{
			this.Name = "MWWSettingsUploadHandler";
			DisplayName = "Innsttilinger - Opplasting";
			this.Description = DisplayName;
		}

		protected override SyncRegisterResult DoSync(SyncRegisterArgs args)
		{
			return EmptySyncRegisterResult();

		}
	}
}
