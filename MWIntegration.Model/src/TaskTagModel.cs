namespace MWIntegration.Model
{
    public class TaskTagModel
    {
        /// <summary>
        /// Tag_ID
        /// </summary>
        public int? TagId { get; set; } // TagID (Primary key)
    }
}
