/*
 * Holds whether to skip execution and why; both values are set only by the constructor.
 */
namespace Fennotor.Sync.MWW.Global.Common
{
    public class ValidationResult
    {
        public ValidationResult(bool skipExecution, string message)
        {
            SkipExecution = skipExecution;
            Message = message;
        }

        public bool SkipExecution { get; private set; }

        public string Message { get; private set; }
    }
}
