/*
 * Holds one selectable PLC command with its display text and tooltip, and reports changes to its
 * selection or hidden state through PropertyChanged. Each reported change also raises
 * UpdateButtonsRequired, but only while something listens to PropertyChanged.
 */
using System;
using System.ComponentModel;
using Oblerio.DRM.Client;

namespace SydaRio.ViewModels
{
    public class CommandEntry : INotifyPropertyChanged
    {
        private bool _isCommandSelected;

        public CommandEntry(string text, PlcHandlerNet.PlcCommand command, string tooltip)
        {
            this.Text = text;
            this.Command = command;
            this.Tooltip = tooltip;
        }

        public bool IsCommandSelected
        {
            get => _isCommandSelected;
            set
            {
                // Because of this equality check, assigning the current value raises no events,
                // which is what lets an owner write an unchanged value back without looping.
                if (_isCommandSelected != value)
                {
                    _isCommandSelected = value;
                    OnPropertyChanged("IsCommandSelected");
                }
            }
        }

        public event EventHandler<EventArgs> UpdateButtonsRequired;
        public virtual void OnUpdateButtonsRequired()
        {
            EventArgs e = new EventArgs();
            if (this.UpdateButtonsRequired != null)
            {
                this.UpdateButtonsRequired(this, e);
            }
        }

        public CommandEntry Clone()
        {
            // The copy carries the text, command, tooltip and selection but no event subscribers,
            // so setting its selection here notifies nobody.
            return new CommandEntry(Text, Command, Tooltip)
            {
                IsCommandSelected = this.IsCommandSelected
            };
        }

        // Properties.
        public string Text { get; set; }
        public PlcHandlerNet.PlcCommand Command { get; set; }
        public string Tooltip { get; set; }

        private bool _isHidden;
        public bool IsHidden
        {
            get { return _isHidden; }
            // Unlike IsCommandSelected, this raises PropertyChanged on every assignment, even when
            // the value is unchanged.
            set { _isHidden = value; OnPropertyChanged(nameof(IsHidden)); }
        }

        // This method is called by the Set accessor of each property.
        public event PropertyChangedEventHandler PropertyChanged;
        protected virtual void OnPropertyChanged(string name)
        {
            if (this.PropertyChanged != null)
            {
                this.PropertyChanged(this, new PropertyChangedEventArgs(name));
                // This call sits inside the subscriber check, so an entry with no PropertyChanged
                // listener never raises UpdateButtonsRequired.
                OnUpdateButtonsRequired();
            }
        }
    }
}
