/*
 * Event argument types for a controller scan: a progress percentage, a scanned device with a flag
 * saying whether it was identified as a controller, and a communication event with its source.
 */
using System;
using SydaRio.ViewModels;

namespace SydaRio.Communication
{
    public class ProgressEventArgs : EventArgs
    {
        /// <summary>
        /// ControllerPing passes a value from 0 to 100.
        /// </summary>
        public int Progress { get; private set; }

        public ProgressEventArgs(int progress)
        {
            Progress = progress;
        }
    }

    public class ControllerRespondedEventArgs : EventArgs
    {
        public ControllerRespondedEventArgs(ControllerViewItem controller, bool controllerExists)
        {
            Controller = controller;
            ControllerExists = controllerExists;
        }

        public ControllerViewItem Controller { get; private set; }
        /// <summary>
        /// True only for devices whose full information was read; everything else is reported with
        /// false.
        /// </summary>
        public bool ControllerExists { get; private set; }
    }

    public class CommunicationEventOccuredEventArgs : EventArgs
    {
        public CommunicationEventType Type { get; set; }
        /// <summary>
        /// ControllerPing keys its status lines by Source.Address.
        /// </summary>
        public IControllerCommunication Source { get; set; }
    }
}
