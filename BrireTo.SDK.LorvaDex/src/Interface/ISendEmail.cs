/*
 * Sends an email with an attachment, all described by a single JObject.
 */
namespace BrireTo.SDK.LorvaDex.Interface
{
    using Newtonsoft.Json.Linq;

    public interface ISendEmail
    {
        void SendEmailWithAttachment(JObject info);
    }
}
