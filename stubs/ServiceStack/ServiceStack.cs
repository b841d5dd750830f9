// Stand-in for ServiceStack 3, which no package registry here serves: the attributes and
// interfaces that NativeService's contracts use.
using System;

namespace ServiceStack.ServiceHost
{
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class RouteAttribute : Attribute
    {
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
}
