namespace SerialPortWPF.Models
{
    /// <summary>
    /// A centre login answer. On failure LoginPage shows Message; on success it builds the session
    /// from CentreId and UserName.
    /// </summary>
    public class LoginResult
    {
        public bool Success { get; set; }
        public string Message { get; set; }
        public string CentreId { get; set; }
        public string UserName { get; set; }
    }
}
