/*
 * Declares a state enum whose values match the Windows service state constants, and a struct whose
 * seven fields follow the SERVICE_STATUS layout, with the state field typed as that enum so a
 * state read into it can be compared by name.
 */
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using static System.Runtime.CompilerServices.RuntimeHelpers;

namespace SvcSentinel
{
    #region ServiceStatus

    // Numeric values mirror the Windows SERVICE_STATUS state constants.
    public enum ServiceState
    {
        SERVICE_STOPPED         = 0x00000001,
        SERVICE_START_PENDING   = 0x00000002,
        SERVICE_STOP_PENDING    = 0x00000003,
        SERVICE_RUNNING         = 0x00000004,
        SERVICE_CONTINUE_PENDING= 0x00000005,
        SERVICE_PAUSE_PENDING   = 0x00000006,
        SERVICE_PAUSED          = 0x00000007,
    }

    // The service_status structure from winsvc.h, used to query a service's running state.
    public struct ServiceStatus
    {
        public Int32 dwServiceType;
        /// <summary>
        /// The enum's default int underlying type keeps this field the same size as the Int32
        /// fields around it.
        /// </summary>
        public ServiceState dwCurrentState;
        public Int32 dwControlsAccepted;
        public Int32 dwWin32ExitCode;
        public Int32 dwServiceSpecificExitCode;
        public Int32 dwCheckPoint;
        public Int32 dwWaitHint;
    }
    #endregion
}
