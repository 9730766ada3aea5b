// Stand-in for Google.Apis.Gmail.v1's GmailService, written for this project from its callers.
using System;
using Google.Apis.Services;

namespace Google.Apis.Gmail.v1
{
    /// <summary>
    /// The Gmail service as the mail plug-in reaches it. This build has no Gmail client: sending
    /// fails with NotSupportedException.
    /// </summary>
    public class GmailService
    {
        public GmailService(BaseClientService.Initializer initializer)
        {
            if (initializer == null)
                throw new ArgumentNullException(nameof(initializer));
            Users = new UsersResource();
        }

        public UsersResource Users { get; }

        /// <summary>OAuth scopes of the Gmail API.</summary>
        public static class Scope
        {
            /// <summary>Send messages only.</summary>
            public const string GmailSend = "https://www.googleapis.com/auth/gmail.send";
        }
    }
}
