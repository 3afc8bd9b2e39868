/*
 * Holds an employee number and name, and Fody adds property-change notification to both.
 */
using PropertyChanged;

namespace TimMobileWorkerOrderTabWindow.ViewModel
{
    [AddINotifyPropertyChangedInterface]
    public class ResponsibleViewModel
    {
        public int EmployeeNumber { get; set; }

        public string Name { get; set; }

    }
}
