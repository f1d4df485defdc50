/*
 * Distinguishes consumer from business products, as exposed by IDataService.ProductType.
 */
namespace seltevan.Model
{
    public enum ProductType
    {
        Consumer,
        Business
    }
}
