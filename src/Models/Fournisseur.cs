namespace SerialPortWPF.Models
{
    /// <summary>
    /// A supplier's code and name. ToString shows "code - name" in the supplier combo, and
    /// Matricule keys its drivers.
    /// </summary>
    public class Fournisseur
    {
        public string Matricule { get; set; }
        public string Nom { get; set; }

        public override string ToString() => Matricule + " - " + Nom;
    }
}
