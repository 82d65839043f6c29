/*
 * Pushes notifications from server code to clients connected to NotificationHub through SignalR. A
 * message can go to one session (every connection ConnectionFactory lists for it), to one
 * connection id, or to all clients. Each call gets the hub context from GlobalHost, then calls a
 * client-side method of the same name through a dynamic proxy. GetValue adds a request–response
 * round trip that is tracked by a fresh GUID.
 */
using System.Collections.Generic;
using System.Linq;
using RalbeTor.Core;
using Newtonsoft.Json.Linq;
using Microsoft.AspNet.SignalR;
namespace RalbeTor.Notification
{
    public class SignalRNotificationManager : HubNotificationManager, IAutoRegisterable
    {
        /// <summary>
        /// Collects the connection ids ConnectionFactory holds for the session and returns a proxy
        /// that targets only those connections.
        /// </summary>
        private dynamic GetClientsFromSessionId(int sessionId)
        {
            var hubContext = GlobalHost.ConnectionManager.GetHubContext<NotificationHub>();
            var connections = ConnectionFactory.GetConnections(sessionId);
            return hubContext.Clients.Clients(connections.Select(i => i.ConnectionId).ToList());
        }
        private dynamic GetClientsFromConnectionId(string connectionId)
        {
            var hubContext = GlobalHost.ConnectionManager.GetHubContext<NotificationHub>();
            return hubContext.Clients.Client(connectionId);
        }
        private dynamic GetAllClients()
        {
            var hubContext = GlobalHost.ConnectionManager.GetHubContext<NotificationHub>();
            return hubContext.Clients.All;
        }
        public override void Notify(int sessionId, string eventName, string source, object data)
        {
            // The data is converted to a JObject so the client receives a JSON object.
            // JObject.FromObject throws on null, and on values that do not serialize to an object,
            // such as a bare string or number.
            GetClientsFromSessionId(sessionId).Notify(eventName, source, JObject.FromObject(data));
        }
        public override void NotifyAll(string eventName, string source, object data)
        {
            GetAllClients().Notify(eventName, source,JObject.FromObject(data));
        }
        
        /// <summary>
        /// The severity methods call a client handler with the same name (Information, Warning,
        /// Error, Success) and pass the NotifyMessage as it is.
        /// </summary>
        public override void Information(int sessionId, NotifyMessage message)
        {
            GetClientsFromSessionId(sessionId).Information(message);
        }

        public override void Warning(int sessionId, NotifyMessage message)
        {
            GetClientsFromSessionId(sessionId).Warning(message);
        }

        public override void Error(int sessionId, NotifyMessage message)
        {
            GetClientsFromSessionId(sessionId).Error(message);
        }

        public override void Success(int sessionId, NotifyMessage message)
        {
            GetClientsFromSessionId(sessionId).Success(message);
        }
        /// <summary>
        /// The overloads from here on address a single connection id instead of every connection of
        /// a session.
        /// </summary>
        public override void Notify(string connectionId, string eventName, string source, object data)
        {
            GetClientsFromConnectionId(connectionId).Notify(eventName, source, JObject.FromObject(data));
        }
        public override void Information(string connectionId, NotifyMessage message)
        {
            GetClientsFromConnectionId(connectionId).Information(message);
        }

        public override void Warning(string connectionId, NotifyMessage message)
        {
            GetClientsFromConnectionId(connectionId).Warning(message);
        }

        public override void Error(string connectionId, NotifyMessage message)
        {
            GetClientsFromConnectionId(connectionId).Error(message);
        }

        public override void Success(string connectionId, NotifyMessage message)
        {
            GetClientsFromConnectionId(connectionId).Success(message);
        }

        public override T GetValue<T>(int sessionId, string eventName, string source, object data, int timeout = 120)
        {
            // The GUID links this waiting request to the client's reply. It is sent to the client
            // along with the event.
            var uniqueKey = System.Guid.NewGuid().ToString();
            // The request is registered before the client is invoked, so it already exists when
            // the client is asked.
            var request = ConnectionFactory.PushRequest(uniqueKey);
            try
            {
                GetClientsFromSessionId(sessionId).GetValue(eventName, source, uniqueKey, JObject.FromObject(data));
                // Blocks until a response of type T is available or the timeout (default 120) runs
                // out.
                return request.WaitResponse<T>(timeout);
            }
            finally
            {
                // The finally block removes the pending entry whether the response arrives, the
                // wait fails or the send throws, so unanswered keys do not pile up.
                ConnectionFactory.PopRequest(uniqueKey);
            }
        }

        /// <summary>
        /// Same round trip as the session overload, but only this one connection is asked.
        /// </summary>
        public override T GetValue<T>(string connectionId, string eventName, string source, object data, int timeout = 120)
        {
            var uniqueKey = System.Guid.NewGuid().ToString();
            var request = ConnectionFactory.PushRequest(uniqueKey);
            try
            {
                GetClientsFromConnectionId(connectionId).GetValue(eventName, source, uniqueKey, JObject.FromObject(data));
                return request.WaitResponse<T>(timeout);
            }
            finally
            {
                ConnectionFactory.PopRequest(uniqueKey);
            }
        }

        /// <summary>
        /// Both overloads pass straight through to ConnectionFactory. The key/value form leaves the
        /// matching to the factory.
        /// </summary>
        public override IEnumerable<ConnectionDetail> GetCurrentConnections()
        {
            return ConnectionFactory.GetConnections();
        }
        public override IEnumerable<ConnectionDetail> GetCurrentConnections(string key, string value)
        {
            return ConnectionFactory.GetConnections(key, value);
        }

    }
}
