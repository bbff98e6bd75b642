/*
 * Combinable role bits, one power of two each from 1 to 128, so a client can hold several roles at
 * once; for example, Agent | Supervisor equals 3.
 */
using System;

namespace Belnolia.Client
{
    [Flags]
    public enum ClientRoles
    {
        None = 0,
        Agent = 1,
        Supervisor = 2,
        Administrator = 4,
        SysAdmin = 8,
        ReportViewer = 16,
        WallDisplay = 32,
        QualityController = 64,
        Listen = 128
    }
}
