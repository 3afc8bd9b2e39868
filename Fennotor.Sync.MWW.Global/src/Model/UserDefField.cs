/*
 * Holds a user-defined field's numeric id and its name.
 */
namespace Fennotor.Sync.MWW.Global.Model
{
    public class UserDefField
    {
        public int Id { get; set; }
        public string Name { get; set; }
    }
}
