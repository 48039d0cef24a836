namespace SerialPortWPF.Models
{
    /// <summary>
    /// A centre's morning, evening and total quantities for the day, held as text.
    /// </summary>
    public class TotalQte
    {
        public string Qte_matin { get; set; }
        public string Qte_Soir { get; set; }
        public string Somme { get; set; }
    }
}
