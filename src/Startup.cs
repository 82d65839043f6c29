/*
 * OWIN startup that maps SignalR's hub endpoints into the application pipeline.
 */
using Microsoft.Owin;
using Owin;

namespace RalbeTor.Notification
{

    public class Startup
    {
        public void Configuration(IAppBuilder app)
        {
            app.MapSignalR();
        }
    }
}
