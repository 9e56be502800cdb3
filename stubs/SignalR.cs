// Stand-in for the ASP.NET SignalR 2 server (Microsoft.AspNet.SignalR), whose package does not restore
// here. It holds only what ChatHub calls, and speaks SignalR's long-polling transport at /signalr so that
// real SignalR clients connect, call hub methods and receive the hub's calls.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Dynamic;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using System.Web.Routing;
using Microsoft.AspNet.SignalR.Hubs;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Microsoft.AspNet.SignalR.Hubs
{
    [AttributeUsage(AttributeTargets.Class)]
    public class HubNameAttribute : Attribute
    {
        public HubNameAttribute(string hubName)
        {
            HubName = hubName;
        }

        public string HubName { get; private set; }
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class HubMethodNameAttribute : Attribute
    {
        public HubMethodNameAttribute(string methodName)
        {
            MethodName = methodName;
        }

        public string MethodName { get; private set; }
    }

    public class HubCallerContext
    {
        public HubCallerContext(string connectionId, NameValueCollection queryString)
        {
            ConnectionId = connectionId;
            QueryString = queryString;
        }

        public string ConnectionId { get; private set; }

        public NameValueCollection QueryString { get; private set; }
    }

    public class HubConnectionContext
    {
        private readonly string hubName;

        public HubConnectionContext(string hubName)
        {
            this.hubName = hubName;
        }

        public dynamic All
        {
            get { return new ClientProxy(hubName, null); }
        }

        public dynamic Client(string connectionId)
        {
            return new ClientProxy(hubName, connectionId);
        }
    }

    // Turns a dynamic call such as Clients.All.broadcastMessage(a, b) into a message queued for the
    // connections it names.
    public class ClientProxy : DynamicObject
    {
        private readonly string hubName;
        private readonly string connectionId;

        public ClientProxy(string hubName, string connectionId)
        {
            this.hubName = hubName;
            this.connectionId = connectionId;
        }

        /// <summary>
        /// Every connection in the table gets the message, whichever hubs it joined, whereas
        /// SignalR delivers a hub's client calls only to connections that subscribed to that hub.
        /// </summary>
        public override bool TryInvokeMember(InvokeMemberBinder binder, object[] args, out object result)
        {
            var message = new JObject(new JProperty("H", hubName), new JProperty("M", binder.Name), new JProperty("A", JArray.FromObject(args)));
            foreach (var connection in LongPollingHandler.Connections)
            {
                if (connectionId == null || connection.Key == connectionId)
                {
                    connection.Value.Enqueue(message);
                }
            }
            result = Task.FromResult<object>(null);
            return true;
        }
    }
}

namespace Microsoft.AspNet.SignalR
{
    public abstract class Hub
    {
        public HubConnectionContext Clients { get; set; }

        public HubCallerContext Context { get; set; }

        public virtual Task OnConnected()
        {
            return Task.FromResult<object>(null);
        }

        public virtual Task OnReconnected()
        {
            return Task.FromResult<object>(null);
        }

        internal static string NameOf(Type hubType)
        {
            var attribute = (HubNameAttribute)Attribute.GetCustomAttribute(hubType, typeof(HubNameAttribute));
            return attribute == null ? hubType.Name : attribute.HubName;
        }
    }

    public interface IHubContext
    {
        HubConnectionContext Clients { get; }
    }

    public class HubContext : IHubContext
    {
        public HubContext(string hubName)
        {
            Clients = new HubConnectionContext(hubName);
        }

        public HubConnectionContext Clients { get; private set; }
    }

    public class ConnectionManager
    {
        public IHubContext GetHubContext<T>() where T : Hub
        {
            return new HubContext(Hub.NameOf(typeof(T)));
        }
    }

    public static class GlobalHost
    {
        public static readonly ConnectionManager ConnectionManager = new ConnectionManager();
    }

    // One client connection: the messages waiting for its next poll.
    public class ClientConnection
    {
        private readonly Queue<JObject> messages = new Queue<JObject>();

        public void Enqueue(JObject message)
        {
            lock (messages)
            {
                messages.Enqueue(message);
                Monitor.PulseAll(messages);
            }
        }

        public JArray Take(TimeSpan wait)
        {
            lock (messages)
            {
                if (messages.Count == 0)
                {
                    Monitor.Wait(messages, wait);
                }
                var taken = new JArray(messages.ToArray());
                messages.Clear();
                return taken;
            }
        }
    }

    public class LongPollingHandler : IHttpHandler, IRouteHandler
    {
        public static readonly ConcurrentDictionary<string, ClientConnection> Connections = new ConcurrentDictionary<string, ClientConnection>();

        private static readonly ConcurrentDictionary<string, Type> HubTypes = new ConcurrentDictionary<string, Type>(StringComparer.OrdinalIgnoreCase);

        private static long cursor;

        public bool IsReusable
        {
            get { return true; }
        }

        public IHttpHandler GetHttpHandler(RequestContext requestContext)
        {
            return this;
        }

        public void ProcessRequest(HttpContext context)
        {
            string operation = context.Request.Path.TrimEnd('/');
            operation = operation.Substring(operation.LastIndexOf('/') + 1).ToLowerInvariant();
            string token = context.Request.QueryString["connectionToken"];
            ClientConnection connection = null;
            if (token != null)
            {
                Connections.TryGetValue(token, out connection);
            }
            context.Response.ContentType = "application/json; charset=UTF-8";
            context.Response.Cache.SetCacheability(HttpCacheability.NoCache);
            object answer;
            switch (operation)
            {
                case "negotiate":
                    // The connection token is the bare connection id here, whereas SignalR hands
                    // out a protected token that it unprotects to find the connection.
                    string id = Guid.NewGuid().ToString();
                    // A null KeepAliveTimeout tells clients that keep-alive is off, whereas
                    // SignalR by default keeps connections alive and reports a 20-second timeout.
                    answer = new
                    {
                        Url = context.Request.ApplicationPath.TrimEnd('/') + "/signalr",
                        ConnectionToken = id,
                        ConnectionId = id,
                        KeepAliveTimeout = (double?)null,
                        DisconnectTimeout = 30.0,
                        ConnectionTimeout = 110.0,
                        TryWebSockets = false,
                        ProtocolVersion = context.Request.QueryString["clientProtocol"] ?? "1.5",
                        TransportConnectTimeout = 5.0,
                        LongPollDelay = 0.0
                    };
                    break;
                case "connect":
                case "reconnect":
                    if (token == null || (context.Request.QueryString["transport"] ?? "longPolling") != "longPolling")
                    {
                        context.Response.StatusCode = 400;
                        return;
                    }
                    connection = Connections.GetOrAdd(token, key => new ClientConnection());
                    foreach (string hubName in JArray.Parse(context.Request.QueryString["connectionData"] ?? "[]").Select(hub => (string)hub["name"] ?? (string)hub["Name"]))
                    {
                        Hub hub = CreateHub(hubName, token, context);
                        Task done = operation == "connect" ? hub.OnConnected() : hub.OnReconnected();
                        done.Wait();
                    }
                    answer = operation == "connect"
                        ? (object)new { C = NextCursor(), S = 1, M = new JArray() }
                        : new { C = NextCursor(), M = connection.Take(TimeSpan.FromSeconds(5)) };
                    break;
                case "start":
                    answer = new { Response = "started" };
                    break;
                case "ping":
                    answer = new { Response = "pong" };
                    break;
                case "poll":
                    if (connection == null)
                    {
                        answer = new { C = NextCursor(), D = 1, M = new JArray() };
                        break;
                    }
                    // A poll waits at most five seconds for messages, while SignalR holds a long
                    // poll open for up to its connection timeout.
                    answer = new { C = NextCursor(), M = connection.Take(TimeSpan.FromSeconds(5)) };
                    break;
                case "send":
                    // The .NET client sends the form without a Content-Type, so the body is read as it is.
                    string body = new System.IO.StreamReader(context.Request.InputStream).ReadToEnd();
                    answer = Invoke(JObject.Parse(HttpUtility.ParseQueryString(body)["data"]), token, context);
                    break;
                case "abort":
                    // Abort only drops the connection's queue and runs no hub disconnect event,
                    // unlike SignalR, which calls OnDisconnected on each hub of the connection.
                    Connections.TryRemove(token ?? "", out connection);
                    return;
                default:
                    // Other paths, /signalr/hubs among them, get 404 here, whereas SignalR serves
                    // the generated JavaScript hub proxy at /signalr/hubs.
                    context.Response.StatusCode = 404;
                    return;
            }
            context.Response.Write(JsonConvert.SerializeObject(answer));
        }

        private static string NextCursor()
        {
            return Interlocked.Increment(ref cursor).ToString();
        }

        private static Hub CreateHub(string hubName, string connectionId, HttpContext context)
        {
            // Hub types are looked up once by name; every later call of the hub reuses the type found.
            Type hubType = HubTypes.GetOrAdd(hubName, name => AppDomain.CurrentDomain.GetAssemblies()
                .SelectMany(assembly => { try { return assembly.GetTypes(); } catch (ReflectionTypeLoadException e) { return e.Types.Where(t => t != null).ToArray(); } })
                .FirstOrDefault(type => typeof(Hub).IsAssignableFrom(type) && !type.IsAbstract && string.Equals(Hub.NameOf(type), name, StringComparison.OrdinalIgnoreCase)));
            if (hubType == null)
            {
                throw new InvalidOperationException("'" + hubName + "' Hub could not be resolved.");
            }
            Hub hub = (Hub)Activator.CreateInstance(hubType);
            hub.Clients = new HubConnectionContext(Hub.NameOf(hubType));
            hub.Context = new HubCallerContext(connectionId, context.Request.QueryString);
            return hub;
        }

        private static object Invoke(JObject data, string connectionId, HttpContext context)
        {
            string callId = (string)data["I"];
            try
            {
                Hub hub = CreateHub((string)data["H"], connectionId, context);
                string methodName = (string)data["M"];
                JArray args = (JArray)data["A"] ?? new JArray();
                MethodInfo method = hub.GetType().GetMethods(BindingFlags.Public | BindingFlags.Instance).FirstOrDefault(m =>
                {
                    var attribute = (HubMethodNameAttribute)Attribute.GetCustomAttribute(m, typeof(HubMethodNameAttribute));
                    return string.Equals(attribute == null ? m.Name : attribute.MethodName, methodName, StringComparison.OrdinalIgnoreCase) && m.GetParameters().Length == args.Count;
                });
                if (method == null)
                {
                    throw new InvalidOperationException("'" + methodName + "' method could not be resolved.");
                }
                object[] values = method.GetParameters().Select((p, i) => args[i].ToObject(p.ParameterType)).ToArray();
                object result = method.Invoke(hub, values);
                if (method.ReturnType == typeof(void))
                {
                    return new { I = callId };
                }
                return new { I = callId, R = result };
            }
            catch (Exception e)
            {
                Exception error = e is TargetInvocationException && e.InnerException != null ? e.InnerException : e;
                // The exception's own message always goes to the client, whereas SignalR passes it
                // on only when detailed errors are enabled and otherwise sends a generic message.
                return new { I = callId, E = error.Message };
            }
        }
    }
}

namespace System.Web.Routing
{
    public static class SignalRRouteExtensions
    {
        public static RouteBase MapHubs(this RouteCollection routes)
        {
            var route = new Route("signalr/{*operation}", new Microsoft.AspNet.SignalR.LongPollingHandler());
            routes.Add("signalr.hubs", route);
            return route;
        }
    }
}
