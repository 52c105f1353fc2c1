/*
 * Holds one purchased line's data: quantity, description, unit of measure, UPC and commodity code,
 * with net value and unit cost as doubles.
 */
namespace CCHandling
{
    public class CCLineItem
    {
        public int Quantity { get; set; }
        
        public string Description { get; set; }
        
        public double NetValue { get; set; }
        
        public string UnitOfMeasure { get; set; }
        
        public string UPC { get; set; }
        
        public string LineItemCommodityCode { get; set; }
        
        public double LineItemUnitCost { get; set; }
    }
}
