/*
 * Validates order notes in both directions. The MW model needs a positive user id and a note of at
 * most 2048 characters. The import model needs its FK_ID set. Each failed check yields one
 * ValidationResult.
 */
using System.Collections.Generic;
using Fennotor.Interop.UniV3.UserConnections;
using Fennotor.Sync.MWW.Global.Common;
using MWIntegration.Model;

namespace Fennotor.Sync.MWW.ModelValidator
{
    /// <summary>
    /// Logic object. Do validations
    /// </summary>
    public class UniOrderNoteToMWOrderNoteValidator
    {

        private IUniClientConnection _connection;
        public UniOrderNoteToMWOrderNoteValidator(IUniClientConnection connection)
        {
            _connection = connection;
        }

        public IEnumerable<ValidationResult> Validate(OrderNoteModel item)
        {
            if (item.UserId <= 0)
            {
                yield return new ValidationResult(true, "User is not set!");
            }


            // A note of exactly 2048 characters passes, and a null or empty note is not
            // length-checked.
            if (!string.IsNullOrEmpty(item.Note) && item.Note.Length > 2048)
            {
                // User-facing message saying the note exceeds the 2048-character limit and should
                // be shortened or split across two notes.
                string errortext = @"Notat kunne ikke opplastes da innholdet overtsiger over 2048 tegn som er maks begrensning på Mobile Worker.
For å kunne eksportere notaten, vennligst kutt ned innholdet eller splitt innholdet over to notater.";
                yield return new ValidationResult(true, errortext);
            }
        }

        public IEnumerable<ValidationResult> Validate(Fennotor.Import.MWW.Model.OrderNoteModel item)
        {
            // A null FK_ID means the parent order has no imported link yet.
            if (item.FK_ID == null)
            {
                yield return new ValidationResult(true, "Order not imported!");
            }
        }
    }
}
