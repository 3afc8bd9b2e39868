/*
 * Converts order notes in both directions between the Uni and MobileWorker models, and builds the
 * id-only model needed to delete a note. The external id is made from the note id plus the
 * inherited company number, and the reverse direction extracts the id from it again.
 */
using Fennotor.Import.MWW.Model;
using Fennotor.Sync.MWW.Data.UniModels;
using Fennotor.Sync.MWW.Helpers;
using MWIntegration.Model;
using System;
using System.Data;

namespace Fennotor.Sync.MWW.ModelConverter
{
    public class UniOrderNoteToMWOrderNoteConverter : BaseModelConverter
    {
        string _employeeNumber;

        public UniOrderNoteToMWOrderNoteConverter(
            string companyNumber, string companyId, string employeeNumber) : base(companyNumber, companyId)
        {
            _employeeNumber = employeeNumber;
        }

        /// <summary>
        /// Dato must have a value. It is converted to universal time for ModifyTimestamp. A blank
        /// title or message is sent as "-".
        /// </summary>
        public MWIntegration.Model.OrderNoteModel Convert(UniOrderNoteModel uniOrderNote)
        {
            MWIntegration.Model.OrderNoteModel converted = new MWIntegration.Model.OrderNoteModel
            {
                OrderNoteExtId = HelpFunctions.MakeExtId(uniOrderNote.ID, CompanyNumber),
                Title = String.IsNullOrWhiteSpace(uniOrderNote.Title) ? "-" : uniOrderNote.Title,
                Note = String.IsNullOrWhiteSpace(uniOrderNote.Message) ? "-" : uniOrderNote.Message,
                ModifyTimestamp = uniOrderNote.Dato.Value.ToUniversalTime(),
            };

            return converted;
        }

        /// <summary>
        /// ModifyTimestamp must have a value, and its local date and time become Dato. The title is
        /// cut to 200 characters, while the message is copied in full.
        /// </summary>
        public Fennotor.Import.MWW.Model.OrderNoteModel Convert(MWIntegration.Model.OrderNoteModel item)
        {
            Fennotor.Import.MWW.Model.OrderNoteModel converted = new Fennotor.Import.MWW.Model.OrderNoteModel
            {
                FK_Type = "ordre.ordrenr",
                ID = HelpFunctions.ExtractIdAsInt(item.OrderNoteExtId),
                Title = HelpFunctions.TruncateString(item.Title, 200),
                Message = item.Note,
                Dato = item.ModifyTimestamp.Value.LocalDateTime
            };

            return converted;
        }

        /// <summary>
        /// Only the external id is set, built from the row's "ID" column read as a string.
        /// </summary>
        public MWIntegration.Model.OrderNoteModel ConvertForDelete(DataRow drItem)
        {
            MWIntegration.Model.OrderNoteModel model = new MWIntegration.Model.OrderNoteModel()
            {
                OrderNoteExtId = HelpFunctions.MakeExtId(drItem.Field<string>("ID"), CompanyNumber)
            };

            return model;
        }
    }
}
