namespace SerialPortWPF.Models
{
    /// <summary>
    /// Declares a model class in SerialPortWPF.Models that has no properties.
    /// </summary>
    public class StockDuJour
    {
    }
}
