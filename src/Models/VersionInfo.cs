namespace SerialPortWPF.Models
{
    /// <summary>
    /// The server's version answer: the minimum and latest versions and the installer's download
    /// URL.
    /// </summary>
    public class VersionInfo
    {
        public string MinimumVersion { get; set; }
        public string LatestVersion { get; set; }
        public string DownloadUrl { get; set; }
    }
}
