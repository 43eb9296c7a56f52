/*
 * Pairs an id with a display name for a product group.
 */
namespace DSACore.Models
{
    public class ProductGroup
    {
        public int Id { get; set; }
        public string Name { get; set; }
    }
}
