// Stands for the enums of the outside PLC handler library (PlcHandlerNet): the members the project
// names, written from its callers. Names that mean the same thing share one value.
using System;

namespace PlcHandlerNet
{
    /// <summary>Result of a call.</summary>
    public enum Error
    {
        Ok = 0,
        ErrOk = Ok,
        ErrorGeneral = 1,
        ErrorCommunication = 2,
        ErrorAuthenticationFailed = 3,
    }

    /// <summary>Result of a login; a login with admin rights is the successful one.</summary>
    public enum LoginState
    {
        Success = 0,
        LoggedIn = Success,
        BROWSER_ADMIN = Success,
        BROWSER_GUEST = 1,
        AlreadyLoggedIn = 2,
        LoginNotNecessary = 3,
        InvalidCredentials = 4,
        AuthTimeout = 5,
        Cancelled = 6,
    }

    /// <summary>A PLC command; each command is its own bit, so sets of them combine.</summary>
    [Flags]
    public enum PlcCommand
    {
        None = 0,
        NoCommand = None,
        Noop = None,
        Stop = 1 << 0,
        Reset = 1 << 1,
        RESET_COLDSTART = Reset,
        ResetCold = 1 << 2,
        RESET_COLDSTART_VARIANT = ResetCold,
        ResetOrigin = 1 << 3,
        RESET_ORIGINS = ResetOrigin,
        Load = 1 << 4,
        Start = 1 << 5,
        Run = Start,
        ReStart = 1 << 6,
        RESET_WARMSTART = ReStart,
        INIT = 1 << 7,
        EnterPlcConfigurationMode = INIT,
        OnlineCmdBootprjDelete = 1 << 8,
        BAK_AS_STOPAPPLICATION = 1 << 9,
        BAK_AS_RESTARTIFSTOPPED = 1 << 10,
    }
}
