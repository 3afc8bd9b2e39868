/*
 * Groups ErrorVM entries under one tag and is carried by ResultVM.Exception.
 */
using System.Collections.Generic;

namespace MWIntegration.Model
{
    public class ExceptionVM
    {
        public ExceptionVM()
        {
            // Starts empty so callers can add entries without a null check.
            Errors = new List<ErrorVM>();
        }
        public List<ErrorVM> Errors { get; set; }
        public string ExceptionTag { get; set; }
    }
}
