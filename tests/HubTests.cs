/*
 * Tests the HubNotificationManager against clients connected to NotificationHub. TestHost builds
 * one app for the whole run and connects clients, optionally calling SetSessionId on them; Next
 * waits for the next call a client received. Connections from earlier tests stay open unless they
 * were stopped, so each test uses its own session ids and user names. The tests check the
 * connection list, session-addressed and connection-addressed messages, CloseMessageBoxes, and the
 * GetValue round trip and its timeout.
 */
using Microsoft.AspNet.SignalR;
using Microsoft.Owin;
using RalbeTor.Core;
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RalbeTor.Notification.Tests
{
    public static class TestHost
    {
        /// <summary>
        /// The field is static, so Startup.Configuration runs once per process and every test
        /// connects to the same app.
        /// </summary>
        private static readonly AppBuilder App = Configure();

        private static AppBuilder Configure()
        {
            var app = new AppBuilder();
            new Startup().Configuration(app);
            return app;
        }

        /// <summary>
        /// When sessionId is null, SetSessionId is never invoked, so the client belongs to no
        /// session.
        /// </summary>
        public static ClientConnection Connect(string queryString, int? sessionId = null)
        {
            var client = new ClientConnection(App, typeof(NotificationHub), queryString);
            if (sessionId.HasValue)
            {
                client.Invoke("SetSessionId", sessionId.Value);
            }
            return client;
        }

        public static ClientCall Next(ClientConnection client)
        {
            ClientCall call;
            // TryTake waits up to 5 seconds, so a missing call fails the assertion instead of
            // blocking the test forever.
            Assert.True(client.Received.TryTake(out call, TimeSpan.FromSeconds(5)));
            return call;
        }
    }

    public class HubTests
    {
        /// <summary>
        /// With required set to true, building the test class throws when no concrete
        /// HubNotificationManager is registered.
        /// </summary>
        private readonly HubNotificationManager _hub = DependencyFactory.Resolve<HubNotificationManager>(true);

        [Fact]
        public void ConnectedClientIsRecordedWithItsQueryString()
        {
            var client = TestHost.Connect("userName=ada");

            var detail = _hub.GetCurrentConnections().Single(i => i.ConnectionId == client.ConnectionId);

            Assert.Equal("ada", detail.QueryString["userName"]);
        }

        [Fact]
        public void ConnectionsAreListedFilteredRefreshedAndRemoved()
        {
            var grace = TestHost.Connect("userName=grace");
            var alan = TestHost.Connect("userName=alan");

            // Filtering by the userName key and its value leaves grace's connection only, even
            // though alan and clients from other tests are still open.
            Assert.Equal(new[] { grace.ConnectionId }, _hub.GetCurrentConnections("userName", "grace").Select(i => i.ConnectionId));
            Assert.Contains(_hub.GetCurrentConnections(), i => i.ConnectionId == alan.ConnectionId);

            var detail = _hub.GetCurrentConnections("userName", "grace").Single();
            var connected = detail.LatestConnectionDate;
            // The 20 ms pause puts the reconnect time strictly after the connect time, so the
            // comparison below can succeed.
            Thread.Sleep(20);
            grace.Reconnect();
            // The test reads the same detail object it fetched before Reconnect, so it expects the
            // manager to update that instance in place.
            Assert.True(detail.LatestConnectionDate > connected);

            grace.Stop();
            Assert.Empty(_hub.GetCurrentConnections("userName", "grace"));
        }

        /// <summary>
        /// Clients come back in the order session s, session s, session s+1, no session, which is
        /// the order of the expected counts in the tests.
        /// </summary>
        private static ClientConnection[] TwoInSessionOneInTheNextOneWithout(int sessionId)
        {
            return new[] { TestHost.Connect("", sessionId), TestHost.Connect("", sessionId), TestHost.Connect("", sessionId + 1), TestHost.Connect("") };
        }

        [Fact]
        public void SessionMessageReachesEveryConnectionOfThatSessionOnly()
        {
            var clients = TwoInSessionOneInTheNextOneWithout(7);

            _hub.Information(7, new NotifyMessage() { Title = "Saved" });

            // Both connections of session 7 get exactly one message, while session 8 and the
            // client without a session get none.
            Assert.Equal(new[] { 1, 1, 0, 0 }, clients.Select(i => i.Received.Count));
        }

        [Fact]
        public void CloseMessageBoxesReachesTheCallersSessionAndNobodyWithoutOne()
        {
            var clients = TwoInSessionOneInTheNextOneWithout(17);

            // The call from clients[0] reaches both session-17 connections, the caller included.
            // The call from clients[3], which has no session, reaches nobody, so the counts are 1,
            // 1, 0, 0.
            clients[0].Invoke("CloseMessageBoxes", "box1");
            clients[3].Invoke("CloseMessageBoxes", "box2");

            Assert.Equal(new[] { 1, 1, 0, 0 }, clients.Select(i => i.Received.Count));
            var call = clients[1].Received.Single();
            Assert.Equal("CloseMessageBoxes", call.Method);
            Assert.Equal("box1", (string)call.Args[0]);
        }

        [Fact]
        public void ServerMessagesArriveBySessionConnectionAndToAll()
        {
            var client = TestHost.Connect("", 27);
            var id = client.ConnectionId;
            var message = new NotifyMessage() { Title = "Title" };

            // Session 27 and the connection id both address this one client, so all ten calls
            // arrive here in order. Notify calls carry the event name, source and data as Args 0
            // to 2, and the message methods carry the NotifyMessage as Args[0].
            _hub.Notify(27, "Changed", "test", new { Id = 1 });
            _hub.Notify(id, "Changed", "test", new { Id = 2 });
            _hub.NotifyAll("Changed", "test", new { Id = 3 });
            _hub.Information(id, message);
            _hub.Warning(27, message);
            _hub.Warning(id, message);
            _hub.Error(27, message);
            _hub.Error(id, message);
            _hub.Success(27, message);
            _hub.Success(id, message);

            var calls = client.Received.ToList();
            Assert.Equal(new[] { "Notify", "Notify", "Notify", "Information", "Warning", "Warning", "Error", "Error", "Success", "Success" }, calls.Select(i => i.Method));
            Assert.All(calls.Take(3), i => Assert.Equal("Changed", (string)i.Args[0]));
            Assert.Equal(new[] { 1, 2, 3 }, calls.Take(3).Select(i => (int)i.Args[2]["Id"]));
            Assert.All(calls.Skip(3), i => Assert.Equal("Title", (string)i.Args[0]["Title"]));
        }

        [Fact]
        public async Task GetValueReturnsTheClientsAnswer()
        {
            var client = TestHost.Connect("", 37);

            // GetValue blocks until it is answered, so it runs on a pool thread while the test
            // plays the client. The string in Args[2] of the pushed call is passed back as the
            // first argument of ClientToServer to match the answer to the request.
            var number = Task.Run(() => _hub.GetValue<int>(37, "AskNumber", "test", new { Question = 1 }, 10));
            var call = TestHost.Next(client);
            Assert.Equal("AskNumber", (string)call.Args[0]);
            client.Invoke("ClientToServer", (string)call.Args[2], 42);
            Assert.Equal(42, await number);
            // A second answer for the same identifier arrives after GetValue has returned; Invoke
            // would rethrow a hub exception, so the test expects it to be ignored without error.
            client.Invoke("ClientToServer", (string)call.Args[2], 43);

            // This time the request goes by connection id with a class type, and the answer's
            // Title is expected to survive the trip.
            var message = Task.Run(() => _hub.GetValue<NotifyMessage>(client.ConnectionId, "AskMessage", "test", new { Question = 2 }, 10));
            client.Invoke("ClientToServer", (string)TestHost.Next(client).Args[2], new NotifyMessage() { Title = "Answer" });
            Assert.Equal("Answer", (await message).Title);
        }

        [Fact]
        public void GetValueWithNoAnswerReturnsDefaultWhenTheTimeoutRunsOut()
        {
            var client = TestHost.Connect("");
            var watch = Stopwatch.StartNew();

            // With no answer and a 1-second timeout, GetValue gives default(int), which is 0. The
            // 0.9-second bound allows for timer precision while still showing that it waited.
            Assert.Equal(0, _hub.GetValue<int>(client.ConnectionId, "AskNumber", "test", new { Question = 1 }, 1));
            Assert.True(watch.Elapsed >= TimeSpan.FromSeconds(0.9));
        }
    }
}
