/*
 * Declares a model class in SerialPortWPF.Models that has no properties.
 */
namespace SerialPortWPF.Models
{
    public class ClientItem
    {
    }
}
