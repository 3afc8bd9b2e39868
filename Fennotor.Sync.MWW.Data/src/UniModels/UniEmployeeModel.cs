/*
 * Row shape for the employee sync query, filled by Dapper by column name; values from LEFT JOINed
 * tables are nullable, NotActive comes from abs(empstatus), and DepartmentId stays null without a
 * department dimension type.
 */
using System;

namespace Fennotor.Sync.MWW.Data.UniModels {
    public class UniEmployeeModel {
        public int EmployeeNumber { get; set; }
        public string Name { get; set; }
        public int? TitleRef { get; set; }
        public string MailAdr { get; set; }
        public string Telephone { get; set; }
        public string MobilePhone { get; set; }
        public string Telefax { get; set; }
        public bool NotActive { get; set; }
        public int? SelgerNr { get; set; }
        public int? RegHistoryId { get; set; }
        public int? MwId { get; set; }
        public string PID { get; set; }
        public int? DepartmentId { get; set; }
        public DateTime? BirthDate { get; set; }
        public DateTime? LastEdit { get; set; }
    }
}
