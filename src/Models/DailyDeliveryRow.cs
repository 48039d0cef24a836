/*
 * One row of morning, evening and summed quantities, all kept as text.
 */
namespace SerialPortWPF.Models
{
    public class DailyDeliveryRow
    {
        public string Qte_matin { get; set; }
        public string Qte_Soir { get; set; }
        public string Somme { get; set; }
    }
}
