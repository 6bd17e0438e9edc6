/*
 * Contract for fire-and-forget e-mail sending; callers get no delivery result.
 */
using System.Linq;

namespace Drasatro.EmailSenders
{
    public interface IEmailSender
    {
        void SendAsyncEmail(string from, string to, string password, string subject, string body);
    }
}
