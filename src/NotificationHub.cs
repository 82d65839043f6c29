/*
 * Receives client connection events and calls over SignalR and mirrors them into
 * ConnectionFactory. Every entry point first opens or refreshes the caller's connection entry, so
 * the registry record exists before session, query-string or response data is attached to it.
 * Disconnection removes the entry. Clients report their session id, ask every connection of their
 * session to close message boxes, and answer pending server value requests by request id.
 */
using RalbeTor.Core;
using Microsoft.AspNet.SignalR;
using System.Linq;
using System.Threading.Tasks;

namespace RalbeTor.Notification
{
    public class NotificationHub : Hub
    {
        public void SetSessionId(int sessionId)
        {
            var connection = ConnectionFactory.OpenConnection(Context.ConnectionId);
            connection.SessionId = sessionId;
        }
        public void CloseMessageBoxes(string identifier)
        {
            var currentConnection = ConnectionFactory.OpenConnection(Context.ConnectionId);
            // A caller that has not yet called SetSessionId has no session, so nothing is
            // broadcast. Otherwise every connection with the same session id receives
            // CloseMessageBoxes with the identifier, the caller included.
            if (currentConnection.SessionId.HasValue)
            {
                var connections = ConnectionFactory.GetConnections(currentConnection.SessionId.Value);
                Clients.Clients(connections.Select(i => i.ConnectionId).ToList()).CloseMessageBoxes(identifier);
            }



        }
        public void ClientToServer(string requestId, object data)
        {
            var connection = ConnectionFactory.OpenConnection(Context.ConnectionId);
            if (Context.QueryString != null)
            {
                // The query string is copied again on each call, so filtering by key and value
                // sees the latest values.
                connection.QueryString = Context.QueryString.ToDictionary(i => i.Key, i => i.Value);
            }
            // Pops the request pushed under requestId. An unknown or already answered id yields
            // null, and the data is dropped.
            var request = ConnectionFactory.PopRequest(requestId);
            request?.SetResponse(data);

        }


        public override Task OnConnected()
        {
            var connection = ConnectionFactory.OpenConnection(Context.ConnectionId);
            if (Context.QueryString != null)
            {
                connection.QueryString = Context.QueryString.ToDictionary(i => i.Key, i => i.Value);
            }

            return base.OnConnected();
        }

        public override Task OnReconnected()
        {
            var connection = ConnectionFactory.OpenConnection(Context.ConnectionId);
            if (Context.QueryString != null)
            {
                connection.QueryString = Context.QueryString.ToDictionary(i => i.Key, i => i.Value);
            }
            return base.OnReconnected();
        }

        public override Task OnDisconnected(bool stopCalled)
        {
            // The entry is removed whether or not the client stopped deliberately. A later call on
            // the same connection id would open a fresh entry with a new StartDate.
            ConnectionFactory.CloseConnection(Context.ConnectionId);


            return base.OnDisconnected(stopCalled);
        }
    }
}
