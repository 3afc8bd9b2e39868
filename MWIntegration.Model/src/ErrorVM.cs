/*
 * One error entry, collected in ExceptionVM.Errors and ResultVM.ValidationErrors.
 */
namespace MWIntegration.Model
{
    public class ErrorVM
    {
        public int ErrorCode { get; set; }
        public string Message { get; set; }
        public string MemberName { get; set; }
    }
}
