/*
 * Carries an FTP login's success flag, address and user, with value equality that ignores case in
 * address and user.
 */
using System;

namespace SydaRio.Communication.Ftp{ /// <summary>
                                        /// Provides additional information for Ftp Login events
                                        /// </summary>
    public class LoginEventArgs
    {
        /// <summary>
        /// Success must match exactly, while both strings compare ignoring case under invariant
        /// culture, so two null strings count as equal.
        /// </summary>
        protected bool Equals(LoginEventArgs other){return Success == other.Success && string.Equals(Address, other.Address, StringComparison.InvariantCultureIgnoreCase)
            && string.Equals(User, other.User, StringComparison.InvariantCultureIgnoreCase);}
        /// <summary>
        /// The exact type check keeps a subclass instance from ever equaling a base instance.
        /// </summary>
        public override bool Equals(object obj){if (ReferenceEquals(null, obj)) return false;if (ReferenceEquals(this, obj)) return true;if (obj.GetType() != this.GetType()) return false;return Equals((LoginEventArgs)obj);}
        /// <summary>
        /// Uses the same case-insensitive comparer as Equals, so equal instances hash alike, and a
        /// null string adds 0.
        /// </summary>
        public override int GetHashCode(){return (((Success.GetHashCode() * 397) ^ (Address != null ? StringComparer.InvariantCultureIgnoreCase.GetHashCode(Address) : 0)) * 397) ^ (User != null ? StringComparer.InvariantCultureIgnoreCase.GetHashCode(User) : 0);}
        public LoginEventArgs(bool success, string address, string user){Success = success;Address = address;User = user;}
        public bool Success { get; }

        public string Address { get; }

        public string User { get; }
    }
}
