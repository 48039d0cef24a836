/*
 * Declares a result model class with no properties, fields or methods.
 */
namespace SerialPortWPF.Models
{
    public class SaveLivraisonResult
    {
    }
}
