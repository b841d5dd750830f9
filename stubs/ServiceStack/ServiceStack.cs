// Stand-in for ServiceStack 3, which no package registry here serves: the attributes and
// interfaces that NativeService's contracts use, and a self-host that serves each [Route] DTO
// on HttpListener with JSON from ServiceStack.Text, by the Post method of its Service class.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading;
using ServiceStack.ServiceHost;
using ServiceStack.ServiceInterface;
using ServiceStack.Text;

namespace ServiceStack.ServiceHost
{
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class RouteAttribute : Attribute
    {
        /// <summary>
        /// This stub has only the path-and-verbs constructor; ServiceStack's RouteAttribute also
        /// takes a path alone.
        /// </summary>
        public RouteAttribute(string path, string verbs)
        {
            Path = path;
            Verbs = verbs;
        }
        public string Path { get; set; }
        public string Verbs { get; set; }
    }

    public interface IReturn<T>
    {
    }
}

namespace ServiceStack.ServiceInterface
{
    [AttributeUsage(AttributeTargets.Class)]
    public class AuthenticateAttribute : Attribute
    {
    }

    /// <summary>
    /// Empty here, unlike ServiceStack's Service, which gives handlers the current request,
    /// response and other helpers.
    /// </summary>
    public class Service
    {
    }
}

namespace ServiceStack.WebHost.Endpoints
{
    public abstract class AppHostHttpListenerBase
    {
        private Assembly[] assemblies;
        private Dictionary<string, Type> routes = new Dictionary<string, Type>();
        private Dictionary<Type, MethodInfo> postMethods = new Dictionary<Type, MethodInfo>();
        private HttpListener listener;

        protected AppHostHttpListenerBase(string serviceName, params Assembly[] assembliesWithServices)
        {
            assemblies = assembliesWithServices;
            Users = new Dictionary<string, string>();
        }

        public Dictionary<string, string> Users { get; set; }

        public abstract void Configure();

        public void Init()
        {
            foreach (Assembly assembly in assemblies)
            {
                foreach (Type type in assembly.GetTypes())
                {
                    foreach (RouteAttribute route in type.GetCustomAttributes(typeof(RouteAttribute), false))
                    {
                        foreach (string verb in route.Verbs.Split(','))
                        {
                            routes[verb.Trim().ToUpperInvariant() + " " + route.Path.ToLowerInvariant()] = type;
                        }
                    }
                    if (type.IsSubclassOf(typeof(Service)))
                    {
                        foreach (MethodInfo method in type.GetMethods())
                        {
                            // Only one-parameter methods named Post become handlers in this stub,
                            // whereas ServiceStack also dispatches Get, Put, Delete and Any
                            // methods.
                            if (method.Name == "Post" && method.GetParameters().Length == 1)
                            {
                                postMethods[method.GetParameters()[0].ParameterType] = method;
                            }
                        }
                    }
                }
            }
            Configure();
        }

        public void Start(string urlBase)
        {
            listener = new HttpListener();
            listener.Prefixes.Add(urlBase);
            listener.Start();
            Thread thread = new Thread(Listen);
            thread.IsBackground = true;
            thread.Start();
        }

        public void Stop()
        {
            listener.Close();
        }

        private void Listen()
        {
            while (true)
            {
                HttpListenerContext context;
                try
                {
                    context = listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }
                ThreadPool.QueueUserWorkItem(Handle, context);
            }
        }

        private bool IsUser(string authorization)
        {
            if (authorization == null || !authorization.StartsWith("Basic "))
            {
                return false;
            }
            string[] credentials = Encoding.UTF8.GetString(Convert.FromBase64String(authorization.Substring(6))).Split(new char[] { ':' }, 2);
            string password;
            return credentials.Length == 2 && Users.TryGetValue(credentials[0], out password) && password == credentials[1];
        }

        private void Handle(object state)
        {
            HttpListenerContext context = (HttpListenerContext)state;
            if (context.Request.HttpMethod == "POST" && !context.Request.HasEntityBody && context.Request.Headers["Content-Length"] == null)
            {
                // HttpListener has answered 411 Length Required already
                return;
            }
            HttpListenerResponse response = context.Response;
            string answer = "";
            try
            {
                Type requestType;
                if (!routes.TryGetValue(context.Request.HttpMethod + " " + context.Request.Url.AbsolutePath.ToLowerInvariant(), out requestType)
                    || !postMethods.ContainsKey(requestType))
                {
                    response.StatusCode = 404;
                }
                else if (requestType.IsDefined(typeof(AuthenticateAttribute), false) && !IsUser(context.Request.Headers["Authorization"]))
                {
                    response.StatusCode = 401;
                    response.AddHeader("WWW-Authenticate", "Basic realm=\"NativeService\"");
                }
                else
                {
                    string body = new StreamReader(context.Request.InputStream).ReadToEnd();
                    object request = JsonSerializer.DeserializeFromString(body == "" ? "{}" : body, requestType);
                    MethodInfo method = postMethods[requestType];
                    object result = method.Invoke(Activator.CreateInstance(method.DeclaringType), new object[] { request });
                    answer = JsonSerializer.SerializeToString(result, method.ReturnType);
                    response.ContentType = "application/json";
                }
            }
            catch (Exception e)
            {
                // Errors go out as status 500 with the bare exception message as text, whereas
                // ServiceStack serializes an error response carrying a ResponseStatus.
                response.StatusCode = 500;
                answer = (e.InnerException ?? e).Message;
            }
            byte[] bytes = Encoding.UTF8.GetBytes(answer);
            response.OutputStream.Write(bytes, 0, bytes.Length);
            response.Close();
        }
    }
}
