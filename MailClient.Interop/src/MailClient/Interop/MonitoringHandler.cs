/*
 * Keeps a last-change timestamp in local time, set on construction and reset by each
 * UpdateLastChange call.
 */
using System;

namespace MailClient.Interop;

public class MonitoringHandler : MarshalByRefObject
{
    public DateTime LastChange { get; set; }

    public MonitoringHandler()
    {
        UpdateLastChange();
    }

    public void UpdateLastChange()
    {
        LastChange = DateTime.Now;
    }
}
