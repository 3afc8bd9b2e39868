/*
 * Plain data holder with three settable string properties and no behavior.
 */
namespace Fennotor.Import.MWW
{
    public class ProjectExt
    {
        public string Name { get; set; }
        public string ProjectExtId { get; set; }
        public string ProjectKey { get; set; }
    }
}
