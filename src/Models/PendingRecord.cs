/*
 * Every field holds text as typed on the dashboard, and only the supplier code, name and quantity
 * are checked for emptiness. Records are built before each send so that a failed send can be
 * queued unchanged.
 */
namespace SerialPortWPF.Models
{
    /// <summary>A delivery waiting in the offline queue: the arguments of ApiService.SaveAndPrintSerialAsync.</summary>
    public class PendingRecord
    {
        /// <summary>
        /// Left null until the record is queued. Queuing sets it to a 32-digit GUID, and
        /// SyncPendingAsync removes the record by it.
        /// </summary>
        public string Id { get; set; }
        public string Centre { get; set; }
        public string CodeEmp { get; set; }
        public string NomEmp { get; set; }
        public string Qte { get; set; }
        public string Chauffeur { get; set; }
        public string Camion { get; set; }
        public string Densite { get; set; }
        public string Mg { get; set; }
        public string Acidite { get; set; }
        public string Ph { get; set; }
        public string Mp { get; set; }
        public string H2o { get; set; }
    }
}
