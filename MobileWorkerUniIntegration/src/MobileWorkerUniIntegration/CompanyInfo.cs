/*
 * Holds a pair of company identifier strings in settable properties, both null until assigned.
 */
namespace MobileWorkerUniIntegration
{
    internal class CompanyInfo
    {
        public  string CompanyGuid
        {
            get;
            set;
        }

        public  string CompanyId
        {
            get;
            set;
        }
        public CompanyInfo()
        {
        }
    }
}
