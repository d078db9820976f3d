/*
 * Describes one bus message as public fields, and ToString renders the whole instance as JSON.
 */
using Newtonsoft.Json;
namespace Torvonix.MessageBus.Messages
{
    public class MbMessage
    {
        public string Id;
        public string Subject;
        public string ReplySubject;
        public string User;
        public string Application;
        public string Tenant;
        /// <summary>
        /// RequestsManager matches a reply to its waiting request by this value.
        /// </summary>
        public string RequestId;
        public string Endpoint;
        public string Data;

        public override string ToString()
        {
            return JsonConvert.SerializeObject(this);
        }
    }
}
