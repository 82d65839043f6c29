// Stand-in for ASP.NET SignalR 2 and OWIN (their packages can't be restored here): an in-process
// server with the members the notification module calls, and a client connection object that
// takes the place of the network.
using Microsoft.AspNet.SignalR;
using Newtonsoft.Json.Linq;
using Owin;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using System.Threading.Tasks;

namespace Owin
{
    public interface IAppBuilder
    {
        IDictionary<string, object> Properties { get; }
    }

    public static class OwinExtensions
    {
        public static IAppBuilder MapSignalR(this IAppBuilder app)
        {
            // This only records the path in Properties, where ClientConnection checks for it.
            // SignalR's MapSignalR also adds its hub middleware to the OWIN pipeline at /signalr.
            app.Properties["signalr.Path"] = "/signalr";
            return app;
        }
    }
}

namespace Microsoft.Owin
{
    public class AppBuilder : IAppBuilder
    {
        public IDictionary<string, object> Properties { get; } = new Dictionary<string, object>();
    }
}

namespace Microsoft.AspNet.SignalR
{
    public abstract class Hub
    {
        public HubCallerContext Context { get; set; }
        public HubClients Clients { get; set; }

        public virtual Task OnConnected()
        {
            return Task.CompletedTask;
        }

        public virtual Task OnReconnected()
        {
            return Task.CompletedTask;
        }

        public virtual Task OnDisconnected(bool stopCalled)
        {
            return Task.CompletedTask;
        }
    }

    public class HubCallerContext
    {
        public string ConnectionId { get; set; }
        public IEnumerable<KeyValuePair<string, string>> QueryString { get; set; }
    }

    public static class GlobalHost
    {
        public static ConnectionManager ConnectionManager { get; } = new ConnectionManager();
    }

    public class ConnectionManager
    {
        public HubContext GetHubContext<T>() where T : Hub
        {
            return new HubContext { Clients = new HubClients(typeof(T)) };
        }
    }

    public class HubContext
    {
        public HubClients Clients { get; set; }
    }

    /// <summary>
    /// The connected clients of one hub, or the listed ones: a dynamic call on it reaches each.
    /// </summary>
    public class HubClients : DynamicObject
    {
        private readonly Type _hubType;
        private readonly IList<string> _connectionIds;

        public HubClients(Type hubType, IList<string> connectionIds = null)
        {
            _hubType = hubType;
            _connectionIds = connectionIds;
        }

        public dynamic All
        {
            get { return new HubClients(_hubType); }
        }

        public dynamic Clients(IList<string> connectionIds)
        {
            return new HubClients(_hubType, connectionIds);
        }

        public dynamic Client(string connectionId)
        {
            return Clients(new[] { connectionId });
        }

        public override bool TryInvokeMember(InvokeMemberBinder binder, object[] args, out object result)
        {
            foreach (var connection in ClientConnection.Of(_hubType).Where(i => _connectionIds == null || _connectionIds.Contains(i.ConnectionId)))
            {
                connection.Received.Add(new ClientCall { Method = binder.Name, Args = JArray.FromObject(args) });
            }
            result = Task.CompletedTask;
            return true;
        }
    }

    public class ClientCall
    {
        public string Method { get; set; }
        public JArray Args { get; set; }
    }

    /// <summary>
    /// A client's connection to one hub of an app on which MapSignalR was called. Calls pass
    /// through JSON as on the wire; what the server calls on the client lands in Received.
    /// </summary>
    public class ClientConnection
    {
        private static readonly ConcurrentDictionary<string, ClientConnection> Open = new ConcurrentDictionary<string, ClientConnection>();
        private readonly Type _hubType;
        private readonly Dictionary<string, string> _queryString;

        public ClientConnection(IAppBuilder app, Type hubType, string queryString)
        {
            if (!app.Properties.ContainsKey("signalr.Path"))
            {
                throw new InvalidOperationException("SignalR is not mapped on this app.");
            }
            _hubType = hubType;
            _queryString = queryString.Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(i => i.Split(new[] { '=' }, 2))
                .ToDictionary(i => Uri.UnescapeDataString(i[0]), i => i.Length > 1 ? Uri.UnescapeDataString(i[1]) : "");
            Open[ConnectionId] = this;
            NewHub().OnConnected().Wait();
        }

        public string ConnectionId { get; } = Guid.NewGuid().ToString();
        public BlockingCollection<ClientCall> Received { get; } = new BlockingCollection<ClientCall>();

        internal static IEnumerable<ClientConnection> Of(Type hubType)
        {
            return Open.Values.Where(i => i._hubType == hubType);
        }

        public object Invoke(string method, params object[] args)
        {
            var hubMethod = _hubType.GetMethod(method);
            var wire = JArray.FromObject(args);
            var parameters = hubMethod.GetParameters()
                .Select(i => i.ParameterType == typeof(object) ? wire[i.Position] : wire[i.Position].ToObject(i.ParameterType))
                .ToArray();
            return hubMethod.Invoke(NewHub(), parameters);
        }

        public void Reconnect()
        {
            NewHub().OnReconnected().Wait();
        }

        public void Stop()
        {
            ClientConnection removed;
            Open.TryRemove(ConnectionId, out removed);
            NewHub().OnDisconnected(true).Wait();
        }

        private Hub NewHub()
        {
            var hub = (Hub)Activator.CreateInstance(_hubType);
            hub.Context = new HubCallerContext() { ConnectionId = ConnectionId, QueryString = _queryString };
            hub.Clients = new HubClients(_hubType);
            return hub;
        }
    }
}
