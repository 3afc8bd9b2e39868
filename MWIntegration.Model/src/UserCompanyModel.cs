/*
 * Company id, name, and GUID held as a string.
 */
namespace MWIntegration.Model
{
    public class UserCompanyModel
    {
        public int CompanyId { get; set; }
        public string CompanyName { get; set; }
        public string CompanyGUID { get; set; }
    }
}
