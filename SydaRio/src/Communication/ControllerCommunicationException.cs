using System;

namespace SydaRio.Communication
{
    /// <summary>
    /// A controller could not be reached or did not do what was asked.
    /// </summary>
    public class ControllerCommunicationException : Exception
    {
        public ControllerCommunicationException(string message)
            : base(message)
        {
            ErrorCode = CommunicationErrorCode.Message;
        }

        public ControllerCommunicationException(string message, Exception innerException)
            : base(message, innerException)
        {
            ErrorCode = CommunicationErrorCode.Message;
        }

        public ControllerCommunicationException(CommunicationErrorCode errorCode)
            : base(errorCode.ToString())
        {
            ErrorCode = errorCode;
        }

        public CommunicationErrorCode ErrorCode { get; private set; }

        /// <summary>
        /// True when the controller may just be restarting, so trying again later can succeed.
        /// </summary>
        public bool MaybeReboot { get; set; }
    }
}
