/*
 * Holds the company number and company id passed to the constructor, so derived converters can
 * read them when building external ids.
 */
using Fennotor.Sync.MWW.Helpers;

namespace Fennotor.Sync.MWW.ModelConverter
{
    public class BaseModelConverter
    {
        public string CompanyNumber { get; protected set; }
        public string CompanyId { get; protected set; }

        public BaseModelConverter(string companyNumber, string companyId)
        {
            this.CompanyNumber = companyNumber;
            this.CompanyId = companyId;
        }
    }
}
