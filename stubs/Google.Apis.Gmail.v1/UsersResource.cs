// Stand-in for Google.Apis.Gmail.v1's UsersResource, written for this project from its callers.
using System;

namespace Google.Apis.Gmail.v1
{
    /// <summary>The "users" collection of the Gmail service.</summary>
    public class UsersResource
    {
        public UsersResource()
        {
            Messages = new MessagesResource();
        }

        public MessagesResource Messages { get; }

        /// <summary>The "users.messages" collection.</summary>
        public class MessagesResource
        {
            /// <summary>A request to send body (its Raw holds the base64url RFC 2822 message) as userId ("me": the signed-in user).</summary>
            public SendRequest Send(Data.Message body, string userId)
            {
                if (body == null)
                    throw new ArgumentNullException(nameof(body));
                if (userId == null)
                    throw new ArgumentNullException(nameof(userId));
                return new SendRequest();
            }

            /// <summary>users.messages.send.</summary>
            public class SendRequest
            {
                /// <summary>Always fails: there is no Gmail client in this build.</summary>
                public Data.Message Execute()
                {
                    throw new NotSupportedException("The Gmail service is not available in this build.");
                }
            }
        }
    }
}
