/*
 * The session kept after login. LoginPage fills only the centre and user name; the work schedule
 * is not filled there.
 */
using System.Collections.Generic;

namespace SerialPortWPF.Models
{
    public class SessionData
    {
        public string CentreId { get; set; }
        public string UserName { get; set; }
        public List<WorkScheduleRow> WorkSchedule { get; set; }
    }
}
