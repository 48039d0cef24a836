namespace SerialPortWPF.Models
{
    public class SaveSerialResult
    {
        /// <summary>Delivery note number, named as in <see cref="AnalyseRow"/>.</summary>
        public string n_bonc { get; set; }

        /// <summary>The ticket, a PDF sent base64.</summary>
        public string Pdf { get; set; }
    }
}
