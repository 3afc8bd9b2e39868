/*
 * Holds an employee number, a Dim2 group id and a last edit time.
 */
using System;

namespace Fennotor.Sync.MWW.UniModels;

public class UniUserAssignToUserGroupModel
{
    public int EmployeeNumber { get; set; }
    public int Dim2GroupId { get; set; }
    public DateTime LastEdit { get; set; }
}
