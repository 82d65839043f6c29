/*
 * Runs the notification module in one process: configures an app through Startup and connects one
 * client to NotificationHub with a user name. The client calls SetSessionId with 1, session 1 is
 * sent an Information message through the resolved HubNotificationManager, and the program prints
 * what the client received.
 */
using Microsoft.AspNet.SignalR;
using Microsoft.Owin;
using RalbeTor.Core;
using RalbeTor.Notification;
using System;

namespace Host
{
    // The web host's part: builds the app through Startup; one client connects and gets a message.
    public static class Program
    {
        public static void Main()
        {
            var app = new AppBuilder();
            new Startup().Configuration(app);

            var client = new ClientConnection(app, typeof(NotificationHub), "userName=ada");
            client.Invoke("SetSessionId", 1);

            // With required set to true, Resolve throws InvalidOperationException when no concrete
            // HubNotificationManager is found, instead of returning null.
            var hub = DependencyFactory.Resolve<HubNotificationManager>(true);
            hub.Information(1, new NotifyMessage() { Title = "Hello", Message = "Welcome, ada." });

            // Take blocks with no timeout until a server call lands in Received.
            var call = client.Received.Take();
            Console.WriteLine("ada received " + call.Method + ": " + call.Args[0]["Title"] + " - " + call.Args[0]["Message"]);
        }
    }
}
