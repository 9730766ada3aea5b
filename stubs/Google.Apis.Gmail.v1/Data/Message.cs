// Stand-in for Google.Apis.Gmail.v1's Message resource, written for this project from its callers.
namespace Google.Apis.Gmail.v1.Data
{
    /// <summary>A Gmail message; Raw is the whole RFC 2822 message in base64url.</summary>
    public class Message
    {
        public string Raw { get; set; }
    }
}
