namespace SerialPortWPF.Models
{
    /// <summary>
    /// A driver and truck pair. ToString shows them as "driver - truck" in lists, and the dashboard
    /// copies Camion into its truck box.
    /// </summary>
    public class ChauffeurVehicule
    {
        public string Chauffeur { get; set; }
        public string Camion { get; set; }

        public override string ToString() => Chauffeur + " - " + Camion;
    }
}
