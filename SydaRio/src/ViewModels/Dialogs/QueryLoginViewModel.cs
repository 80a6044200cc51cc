using System;

using SydaRio.Communication;
using SydaRio.Data;

namespace SydaRio.ViewModels.Dialogs
{
    using static Properties.Resources;

    /// <summary>
    /// Viewmodel for a login dialog.
    /// </summary>
    public class QueryLoginViewModel
    {
        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="type">Query login type (see <see cref="LoginType"/>)</param>
        /// <param name="initialCredentials">Optional initial credentials</param>
        /// <param name="controllerString">Optional name to describe the controller</param>
        public QueryLoginViewModel(LoginType type, Credentials initialCredentials = null, string controllerString = null)
        {
            Type = type;
            // A missing argument gets a fresh empty Credentials, so User and Password can be read
            // and written without a null check.
            Credentials = initialCredentials ?? new Credentials();
            ControllerString = controllerString;
        }

        /// <summary>
        /// Login credentials.
        /// </summary>
        public Credentials Credentials { get; set; }

        /// <summary>
        /// Login dialog title
        /// </summary>
        public string Title
        {
            get
            {
                // Any login type outside these three yields a null title.
                switch (Type)
                {
                    case LoginType.Ftp:
                        return LoginDialog_Title_Ftp;

                    case LoginType.Plc:
                        return LoginDialog_Title_Plc;

                    case LoginType.Wbm:
                        return LoginDialog_Title_Wbm;
                }

                // Null is returned for an unlisted type rather than throwing, so the dialog simply
                // shows no title.
                return null;
            }
        }

        /// <summary>
        /// Login dialog header.
        /// </summary>
        public string Header => string.Format(LoginDialog_Header, ControllerString);

        /// <summary>
        /// The login type.
        /// </summary>
        public LoginType Type { get; set; }

        /// <summary>
        /// a name to describe a controller
        /// </summary>
        public string ControllerString { get; private set; }

        /// <summary>
        /// If set, login credentials should be remembered.
        /// </summary>
        public bool RememberLogin { get; set; }

        #region shortcuts
        /// <summary>
        /// Login user name.
        /// </summary>
        public string User
        {
            // These shortcuts read and write the current Credentials object, so replacing
            // Credentials redirects them too.
            get => Credentials.User;
            set => Credentials.User = value;
        }

        /// <summary>
        /// Login passord.
        /// </summary>
        public string Password
        {
            get => Credentials.Password;
            set => Credentials.Password = value;
        }
        #endregion
    }
}
