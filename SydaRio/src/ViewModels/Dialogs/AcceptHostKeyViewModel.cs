/*
 * View models for a dialog that asks the user whether to trust a host key. The dialog works either
 * for one address, whose key details come from SecurityManager, or for a batch of addresses. Each
 * constructor fills the caption and texts and builds one choice view model per allowed option.
 * Each choice holds a back-reference to the parent, so calling its Accept records the choice on
 * the parent and raises WantsToClose. The view should subscribe to WantsToClose to close the
 * dialog and then read Choice.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using SydaRio.Communication;

namespace SydaRio.ViewModels.Dialogs
{
    public class AcceptHostKeyViewModel : INotifyPropertyChanged
    {

        // Properties -------------------------------------------------

        public List<AcceptHostKeyChoiceViewModel> Choices { get; private set; }
        /// <summary>
        /// Starts as Deny from Init and changes only through Accept, so a dialog closed without a
        /// pick reads as Deny.
        /// </summary>
        public AcceptHostKeyChoice Choice { get; private set; }

        public string Caption { get; private set; }
        public string ControllerText { get; private set; }
        public string Description { get; private set; }
        public string HostKeyText { get; private set; }
        /// <summary>
        /// Null unless a known key exists and differs from the presented key, which lets the view
        /// hide it.
        /// </summary>
        public string KnownHostKeyText { get; private set; }


        // Constructors -------------------------------------------------

        public AcceptHostKeyViewModel(string address, SecurityManager security)
        {
            // Runs before the lookup so Choices and Choice are set even when no key info is found.
            Init(_singleChoices);
            var info = security.GetInfo(address);
            Caption = SydaRio.Properties.Resources.AcceptHostKeyViewModel_Caption;
            ControllerText = string.Format(SydaRio.Properties.Resources.AcceptHostKeyViewModel_ControllerText, address);
            // When GetInfo returns null, HostKeyText, KnownHostKeyText and Description stay null,
            // and only the caption and controller text are filled.
            if (info != null)
            {
                HostKeyText = string.Format(SydaRio.Properties.Resources.AcceptHostKeyViewModel_HostKeyText, info.Key.GetDisplayFingerprint());
                KnownHostKeyText = info.KnownKey != null && !info.Key.Equals(info.KnownKey)
                    ? string.Format(SydaRio.Properties.Resources.AcceptHostKeyViewModel_KnownHostKeyText, info.KnownKey.GetDisplayFingerprint())
                    : null;
                // The resource key is built from the state's name, so a state named X looks up
                // "SecurityManager_SecurityState_X". A missing entry makes GetString return null,
                // which formats as empty text.
                Description = string.Format(SydaRio.Properties.Resources.AcceptHostKeyViewModel_Description, SydaRio.Properties.Resources.ResourceManager.GetString(string.Format("SecurityManager_SecurityState_{0}", info.CurrentState), SydaRio.Properties.Resources.Culture));
            }
        }

        public AcceptHostKeyViewModel(string[] addresses) : this(addresses, false)
        {
        }

        /// <summary>
        /// Only the number of addresses is used, so three addresses fill the controller text with
        /// 3. A null array throws here.
        /// </summary>
        public AcceptHostKeyViewModel(string[] addresses, bool continueMode)
        {
            Init(_multiChoices);
            if (continueMode)
            {
                Caption = SydaRio.Properties.Resources.AcceptHostKeyViewModel_ContinueMode_Caption;
                Description = SydaRio.Properties.Resources.AcceptHostKeyViewModel_ContinueMode_Description;
            }
            else
            {
                Caption = SydaRio.Properties.Resources.AcceptHostKeyViewModel_Multi_Caption;
                Description = SydaRio.Properties.Resources.AcceptHostKeyViewModel_Multi_Description;
            }
            ControllerText = string.Format(SydaRio.Properties.Resources.AcceptHostKeyViewModel_Multi_ControllerText, addresses.Length);
        }

        private void Init(IEnumerable<AcceptHostKeyChoice> choices)
        {
            // ToList creates each choice view model once, in array order, which is the order the
            // dialog lists them.
            Choices = choices.Select(choice => new AcceptHostKeyChoiceViewModel(choice, this)).ToList();
            Choice = AcceptHostKeyChoice.Deny;
        }


        // INotifyPropertyChanged ---------------------------------------

        public event PropertyChangedEventHandler PropertyChanged;
        protected virtual void OnPropertyChanged(string propertyName)
        {
            // Copying the handler first means a handler removed between the check and the call
            // can't cause a null call.
            var h = PropertyChanged;
            if (h != null) h(this, new PropertyChangedEventArgs(propertyName));
        }


        // Internal methods ---------------------------------------------

        internal void Accept(AcceptHostKeyChoice choice)
        {
            // The choice is stored before the close event, so handlers reading Choice see the
            // final value.
            Choice = choice;
            OnClose();
        }


        // Events -------------------------------------------------------

        public event EventHandler WantsToClose;
        private void OnClose()
        {
            if (WantsToClose != null)
                WantsToClose(this, EventArgs.Empty);
        }


        /// <summary>
        /// The single-address list includes AcceptAll and DenyAll. The multi-address list below
        /// leaves both out.
        /// </summary>
        private static readonly AcceptHostKeyChoice[] _singleChoices = {AcceptHostKeyChoice.AcceptPermanently, AcceptHostKeyChoice.AcceptTemporarily, AcceptHostKeyChoice.Deny, AcceptHostKeyChoice.AcceptAll, AcceptHostKeyChoice.DenyAll, AcceptHostKeyChoice.DisableSecurity};
        private static readonly AcceptHostKeyChoice[] _multiChoices =  {AcceptHostKeyChoice.AcceptPermanently, AcceptHostKeyChoice.AcceptTemporarily, AcceptHostKeyChoice.Deny, AcceptHostKeyChoice.DisableSecurity};
    }

    public class AcceptHostKeyChoiceViewModel : INotifyPropertyChanged
    {
        private readonly AcceptHostKeyViewModel _parent;

        internal AcceptHostKeyChoiceViewModel(AcceptHostKeyChoice choice, AcceptHostKeyViewModel parent)
        {
            // Texts are looked up by the enum name, so Deny reads
            // "SecurityManager_AcceptHostKeyChoice_Deny_Text" and the matching Description key.
            Text = SydaRio.Properties.Resources.ResourceManager.GetString(string.Format("SecurityManager_AcceptHostKeyChoice_{0}_Text", choice), SydaRio.Properties.Resources.Culture);
            Description = SydaRio.Properties.Resources.ResourceManager.GetString(string.Format("SecurityManager_AcceptHostKeyChoice_{0}_Description", choice), SydaRio.Properties.Resources.Culture);
            Choice = choice;
            _parent = parent;
        }

        // Properties -------------------------------------------------

        public string Text { get; private set; }
        public string Description { get; private set; }
        internal AcceptHostKeyChoice Choice { get; private set; }


        // INotifyPropertyChanged ---------------------------------------

        public event PropertyChangedEventHandler PropertyChanged;
        protected virtual void OnPropertyChanged(string propertyName)
        {
            var h = PropertyChanged;
            if (h != null) h(this, new PropertyChangedEventArgs(propertyName));
        }


        // Public methods -------------------------------------------------

        public void Accept()
        {
            // Hands the choice to the parent, which stores it and raises WantsToClose.
            _parent.Accept(Choice);
        }
    }
}
