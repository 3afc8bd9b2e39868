namespace MWIntegration.Model
{
    public class ProductTagModel
    {
        /// <summary>
        /// Tag_ID
        /// </summary>
        public int? TagId { get; set; } // TagID (Primary key)
    }
}
