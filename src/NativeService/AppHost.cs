/*
 * Sets up the host: it registers the basic-auth user from the settings and resets all shared
 * NativeServices state, so every new host starts with no registered key, no orders and a fresh
 * heartbeat.
 */
using System.Collections.Generic;
using ServiceStack.WebHost.Endpoints;

namespace NativeService
{
    public class AppHost : AppHostHttpListenerBase
    {
        private Settings settings;

        public AppHost(Settings settings)
            : base("NativeService", typeof(AppHost).Assembly)
        {
            this.settings = settings;
        }

        public override void Configure()
        {
            Users[settings.UserName] = settings.Password;
            NativeServices.Settings = settings;
            NativeServices.HeartBeat = new HeartBeatResponse();
            NativeServices.Orders = new List<NativeOrder>();
            NativeServices.PublicKey = null;
            NativeServices.CryptBall = null;
        }
    }
}
