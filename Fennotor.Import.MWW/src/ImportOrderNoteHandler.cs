/*
 * Imports one order note, given as serialized text in Data, into the client's Notes table and
 * links it to its remote note. DoImport first runs Validate, parses ExternalID as the remote
 * integer id, then loads the sync settings used to build the remote client and the registry
 * history helper. The note row is inserted or updated inside a transaction. A history mapping is
 * then written and the remote note is patched with the local id. Any failure sets Error, rolls
 * back and returns false; the commit comes only after every step succeeds.
 */
using ADO.NetWrapper;
using Fennotor.Import.Data;
using Fennotor.Import.Data.UniV3.Orders;
using Fennotor.Import.MWW.Model;
using Fennotor.Interop.UniV3.UserConnections;
using Fennotor.Sync.MWW.Helpers;
using Fennotor.Sync.MWW.History;
using MWIntegrationClient;
using System;
using System.Collections.Generic;
using System.Data;
using System.Text;

namespace Fennotor.Import.MWW
{
    public class ImportOrderNoteHandler : IImportOrderNoteHandler
    {
        /// <summary>
        /// Supplies the client number, SQL access and the connection that ManageUSTransaction runs
        /// the transaction on.
        /// </summary>
        public IUniClientConnection Connection { get; set; }
        public DataTable ImportData { get; set; }
        /// <summary>
        /// Set by DoImport to the local note ID, then used as the history key and sent to the
        /// remote side.
        /// </summary>
        public string InternalID { get; set; }
        /// <summary>
        /// Must parse as an int; that value is the remote note id used in the history mapping and
        /// in the PATCH path.
        /// </summary>
        public string ExternalID { get; set; }
        public string Data { get; set; }
        /// <summary>
        /// Holds the message of the failed step; Validate always overwrites it, with an empty
        /// string when nothing was wrong.
        /// </summary>
        public string Error { get; set; }
        public int DataID { get; set; }
        public int Import_HandlerRef { get; set; }
        public int Import_SourceRef { get; set; }

        public void ShowDetails()
        {

        }

        /// <summary>
        /// Returns false when Data does not deserialize to an OrderNoteModel or the model has no
        /// FK_ID; an exception while deserializing is caught and only its message is kept.
        /// </summary>
        public bool Validate()
        {
            bool validated;
            var errorBuilder = new StringBuilder();
            validated = true;
            try
            {
                OrderNoteModel orderNote =  StringsSerializationMethods.DeserializeFromString<OrderNoteModel>(Data);
                if (orderNote != null)
                {
                    if (!orderNote.FK_ID.HasValue)
                    {
                        errorBuilder.AppendLine("OrdreNr is missing!");
                        validated = false;
                    }
				}
				else
				{
                    validated = false;
                    errorBuilder.AppendLine("Could not load XML to object!");

                }

            }
            catch (Exception ex)
            {
                Error = ex.Message;
                return false;
            }

            // Messages are added with AppendLine, so each ends with a newline.
            Error = errorBuilder.ToString();
            return validated;


        }

        public  bool DoImport()
        {
            if (!Validate())
            {
                return false;
            }
            // For example "4711" gives MwId 4711, while "abc" stops the import before any settings
            // or database work.
            if(!int.TryParse(ExternalID, out var MwId))
			{
                Error = "FEIL: Klarte ikke å parse MwId " + ExternalID + " og kan derfor ikke mappe basert på denne verdien. Avbryter import for ordrenotat.";
                return false;
			}


            var manageTransaction = new Import.MWW.HelpClasses.ManageUSTransaction(Connection);
            var setting = new MobileWorkerSyncSettings(Connection);
            // A null Setting means the settings could not be loaded, so their own error is passed
            // on.
            if (setting.Setting == null)
            {
                Error = setting.Error;
                return false;
            }
            var client = new MWClient(setting.Setting.CompanyMwwGUID, setting.IntegrationCompanyId, setting.Setting.ApiKey);
            var registryHistoryHelp = new RegistryHistoryHelpLib(Connection, client, setting.Setting, setting.MobileWorker_CompanyNumber);
            // Clears the text Validate left in Error.
            Error = "";

            try
            {
                OrderNoteModel orderNote = StringsSerializationMethods.DeserializeFromString<OrderNoteModel>(Data);
                if (orderNote != null)
                {
                    try
                    {
                        int noteId = 0;
                        
                        string tableName = $"Uni_{Connection.ClientNo}..Notes";
						Dictionary<string, object> columnData = new Dictionary<string, object>();
						// A null ID marks a new note that gets a generated ID; otherwise the row
						// with the model's ID is updated.
						bool insert = orderNote.ID == null;
						ADONetWrapper db = new ADONetWrapper(Connection.US.db.Connection1);

						columnData.Add("FK_Type", orderNote.FK_Type);
                        columnData.Add("FK_ID", orderNote.FK_ID);
                        columnData.Add("Title", orderNote.Title);
                        columnData.Add("Message", orderNote.Message);
                        columnData.Add("Dato", orderNote.Dato);

                        
                        // One more than the highest existing ID, or 1 when the table is empty
                        // because MAX gives NULL; for example, a highest ID of 41 gives 42. It is
                        // read before the transaction starts and is used only on insert.
                        noteId = Connection.GetSQL<int>("SELECT ISNULL((SELECT MAX(ID) + 1 FROM c..Notes), 1)");

                        manageTransaction.beginTransaction();

						if (insert)
						{
                            InternalID = noteId.ToString();
							columnData.Add("ID", noteId);
							// An affected-row count of zero or less counts as a failure and
							// reports the database error text.
							if (db.Insert(tableName, columnData) <= 0)
							{
                                Error = "Failed save in c..Notes via SQL: " + Connection.US.db.m_error;
                                manageTransaction.rollbackTransaction();
                                return false;
							}
						}
						else
						{
                            // The update keeps the model's own ID, so InternalID refers to the
                            // existing row.
                            noteId = (int)orderNote.ID;
                            InternalID = noteId.ToString();
                            if (db.Update(tableName, columnData, "ID", noteId) <= 0)
							{
                                Error = "Failed save in c..Notes via SQL: " + Connection.US.db.m_error;
                                manageTransaction.rollbackTransaction();
                                return false;
                            }
						}
					}
                    catch (SyncCreateFailedUniOrderException ex)
                    {
                        Error = ex.Message;
                        manageTransaction.rollbackTransaction();
                        return false;
                    }

                    // Stores the link between InternalID and MwId as an order-note history entry
                    // marked as downloaded; a result of zero or less aborts the import.
                    if (registryHistoryHelp.UpdateOrInsertRegistryHistoryItem(InternalID, (int)Fennotor.Sync.MWW.Global.Common.RegistryHistoryTypes.OrderNote, "1", "", Sync.MWW.History.UpdateRegistryHistoryOptions.SetDownloadedAt, MwId) <= 0)
                    {
                        Error = $"Import feilet å lagre mapping for Notat med MWId {ExternalID} som tilhører ordre {orderNote.FK_ID}. Avbryter import";
                        manageTransaction.rollbackTransaction();
                        return false;
                    }

                    // Sends the local id, formatted with the company number, back to the remote
                    // note so later syncs can match it.
                    var result = client.PATCH($"OrderNotes/{MwId}", new { InternalId = InternalID.MakeExtId(setting.MobileWorker_CompanyNumber), SyncKey = true });
                    if (!result.Success)
                    {
                        Error = "Failed set idext to mobile worker order note: " + ExternalID + " " + result.Message;
                        manageTransaction.rollbackTransaction();
                        return false;
                    }
				}
                else
                {
                    Error = "Failed load XML to OrderNoteModel: Import_Data.ID " + DataID.ToString();
                    manageTransaction.rollbackTransaction();
                    return false;
                }
			}
            catch (Exception ex)
            {
                // Keeps the full exception text, not only the message as Validate does.
                Error = ex.ToString();
                manageTransaction.rollbackTransaction();
                return false;
            }

			manageTransaction.commitTransaction();
			return true;
        }
    }
}
