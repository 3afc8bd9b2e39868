/*
 * Holds a task's external id with a nullable exported flag.
 */
namespace Fennotor.Sync.MWW
{
    internal class TaskExported
	{
        public bool? IsExported { get; set; }
        public string TaskExtId { get; set; }
	}
}
