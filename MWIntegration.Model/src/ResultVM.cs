/*
 * Operation outcome envelope: a success flag, an untyped payload, exception details and a list of
 * validation errors.
 */
using System;
using System.Collections.Generic;

namespace MWIntegration.Model
{
    public class ResultVM
    {
        public ResultVM()
        {
            // Success is the default, so failing code has to set IsSuccess to false.
            IsSuccess = true;
            ValidationErrors = new List<ErrorVM>();
        }
        public bool IsSuccess { get; set; }
        public object Data { get; set; }
        public ExceptionVM Exception { get; set; }
        public List<ErrorVM> ValidationErrors { get; set; }
    }
}
