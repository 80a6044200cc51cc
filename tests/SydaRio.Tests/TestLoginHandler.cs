/*
 * Gives out one fixed login; after the first Invalidate call, every later GetCredentials returns
 * null, so a refused login is never offered again. The other members do nothing or return fixed
 * answers, and host keys are denied.
 */
using SydaRio.Communication;
using SydaRio.Data;
using SydaRio.ViewModels.Dialogs;

namespace SydaRio.Tests
{
    /// <summary>Hands out one login; once it is refused, there is nobody to ask for another.</summary>
    internal class TestLoginHandler : ILoginHandler
    {
        private readonly Credentials _credentials;
        private bool _invalidated;

        public TestLoginHandler(string user, string password)
        {
            _credentials = new Credentials(user, password);
        }

        /// <summary>
        /// The same Credentials instance is returned each time until invalidation, whatever
        /// credential type or controller is asked for.
        /// </summary>
        public Credentials GetCredentials(CredentialType type, string controllerString, LoginType loginType) => _invalidated ? null : _credentials;
        public void Invalidate(CredentialType type) => _invalidated = true;
        public void PushCredentials(CredentialType type, Credentials credentials, string controllerString) { }
        public void InitDefaultCredentials() { }
        public bool CanQueryUser => false;
        public void SetKnownGood(CredentialType type, string controllerString, Credentials credentials) { }
        public AcceptHostKeyChoice QueryAcceptHostKey(string address) => AcceptHostKeyChoice.Deny;
    }
}
