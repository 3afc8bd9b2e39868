/*
 * One company's subscription limits; CompanyId is a plain int that reads 0 when unset, while the
 * others may be null.
 */
using MWIntegration.Model.Enums;
using System;

namespace MWIntegration.Model
{
    public class SubscriptionApiModel
    {
        public int? SubscriptionId { get; set; }
        public int CompanyId { get; set; }
        public int? MaxUsers { get; set; }
        public DateTime? ExpirationDate { get; set; }
        public DateTime? StartDate { get; set; }
    }
}
