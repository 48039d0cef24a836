/*
 * Holds one row that pairs an employee and quantity with a set of measurement values, and notifies
 * bound views when those measurements change.
 */
using System.ComponentModel;

namespace SerialPortWPF.Models
{
    public class AnalyseRow : INotifyPropertyChanged
    {
        public string Matricule_emp { get; set; }
        public string Nom { get; set; }
        public string Qte { get; set; }
        public string n_bonc { get; set; }

        public string ID { get; set; }
        public string ReportUrl { get; set; }

        /// <summary>
        /// Concatenates with a separator, so "A1" and "X" give "A1 - X"; it raises no change
        /// notification, so edits to either part don't refresh bindings.
        /// </summary>
        public string DisplayName => Matricule_emp + " - " + Nom;
        /// <summary>
        /// True only when ID is neither null nor empty.
        /// </summary>
        public bool HasAnalyse => !string.IsNullOrEmpty(ID);

        private string _densite;
        /// <summary>
        /// Only the six measurement properties raise PropertyChanged, and each passes its own
        /// property name so bindings match.
        /// </summary>
        public string Densite { get => _densite; set { _densite = value; Notify("Densite"); } }

        private string _mg;
        public string MG { get => _mg; set { _mg = value; Notify("MG"); } }

        private string _acidite;
        public string Acidite { get => _acidite; set { _acidite = value; Notify("Acidite"); } }

        private string _ph;
        public string PH { get => _ph; set { _ph = value; Notify("PH"); } }

        private string _mp;
        public string MP { get => _mp; set { _mp = value; Notify("MP"); } }

        private string _h2o;
        public string H2O { get => _h2o; set { _h2o = value; Notify("H2O"); } }

        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// With no subscriber the null-conditional call simply does nothing.
        /// </summary>
        private void Notify(string name) { PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name)); }
    }
}
