/*
 * Tests NotificationManager through INotificationManager on users seeded once: users 1 and 2 in
 * group 3, with session 47 as user 1's last session, plus a TaskAssigned notification type.
 * SMSManager and EmailManager record what they send in static lists that each test clears. The
 * tests check that a group notification reaches every member on each channel, that a request left
 * null sends nothing on its channel, and that Seen stores one row for the session's user.
 */
using RalbeTor.Core;
using System.Linq;
using Xunit;

namespace RalbeTor.Notification.Tests
{
    /// <summary>
    /// Each Get method returns its property exactly as set, so a test can leave a channel null;
    /// NotifyUserSendsOnlyByTheChannelsWithARequest expects such a channel to be skipped.
    /// </summary>
    public class TaskAssignedNotification : Core.Notification, ISMSNotification, IPushNotification, IApplicationNotification, IEmailNotification
    {
        public SMSRequest SMS { get; set; }
        public PushRequest Push { get; set; }
        public ApplicationRequest Application { get; set; }
        public EmailRequest Email { get; set; }

        public SMSRequest GetSMSRequest()
        {
            return SMS;
        }

        public PushRequest GetPushRequest()
        {
            return Push;
        }

        public ApplicationRequest GetApplicationRequest()
        {
            return Application;
        }

        public EmailRequest GetEmailRequest()
        {
            return Email;
        }
    }

    public class ReminderNotification : Core.Notification, IPushNotification
    {
        public PushRequest GetPushRequest()
        {
            return new PushRequest() { Title = "Reminder" };
        }
    }

    public class NotificationManagerTests
    {
        /// <summary>
        /// The field is static, so the seed rows go into the shared tables once per run; seeding
        /// again would add duplicate users and duplicate recipients.
        /// </summary>
        private static readonly int TaskAssignedTypeId = Seed();
        /// <summary>
        /// Without required, Resolve gives null when nothing implements the interface, and the
        /// tests then fail with a NullReferenceException.
        /// </summary>
        private readonly INotificationManager _manager = DependencyFactory.Resolve<INotificationManager>();
        /// <summary>
        /// Each test gets a new context, but the tables are static, so this context sees the seed
        /// and every row saved by other tests.
        /// </summary>
        private readonly QueryableDataContext _db = new QueryableDataContext();

        public NotificationManagerTests()
        {
            // xUnit builds a new instance for each test, so this clearing of the shared Sent lists
            // runs before every test.
            SMSManager.Sent.Clear();
            EmailManager.Sent.Clear();
        }

        private static int Seed()
        {
            var db = new QueryableDataContext();
            db.ResolveInsert<IRalbeTorUser>(new RalbeTorUser() { UserId = 1, PhoneNumber = "111", Email = "one@example.com", LastSessionId = 47 });
            db.ResolveInsert<IRalbeTorUser>(new RalbeTorUser() { UserId = 2, PhoneNumber = "222", Email = "two@example.com" });
            db.ResolveInsert<IRalbeTorUserGroup>(new RalbeTorUserGroup() { UserId = 1, GroupId = 3 });
            db.ResolveInsert<IRalbeTorUserGroup>(new RalbeTorUserGroup() { UserId = 2, GroupId = 3 });
            var type = new RalbeTorNotificationType() { Name = "TaskAssigned" };
            db.ResolveInsert<IRalbeTorNotificationType>(type);
            // Save sets RalbeTorNotificationTypeId to the table's row count plus one (1 for an
            // empty table), so the id can only be read after it. The user and group rows have no
            // key property and keep their ids.
            db.Save();
            return type.RalbeTorNotificationTypeId;
        }

        [Fact]
        public void NotifyGroupReachesEveryMemberByEachChannel()
        {
            // Session 47 is user 1's LastSessionId, so this client stands for user 1's open
            // session.
            var client = TestHost.Connect("", 47);

            _manager.NotifyGroup(3, new TaskAssignedNotification()
            {
                Db = _db,
                Data = new { TaskId = 5 },
                SMS = new SMSRequest() { Message = "Task 5", To = new PhoneNumbers() { "999" } },
                Push = new PushRequest() { Title = "Task 5" },
                Application = new ApplicationRequest() { Title = "Task 5" },
                Email = new EmailRequest() { Subject = "Task 5", Bcc = new EmailAddresses() { "boss@example.com" } },
            });

            // The expected result is one SMS whose recipients are the request's own number
            // followed by users 1 and 2, and likewise for the email Bcc list.
            Assert.Equal(new[] { "999", "111", "222" }, SMSManager.Sent.Single().To);
            Assert.Equal(new[] { "boss@example.com", "one@example.com", "two@example.com" }, EmailManager.Sent.Single().Bcc);
            // The saved row is found by the Data object serialized to JSON, and the test expects
            // one link row for each of users 1 and 2.
            var saved = _db.ResolveGet<IRalbeTorNotification>(i => i.JsonData == "{\"TaskId\":5}").Single();
            Assert.Equal(TaskAssignedTypeId, saved.RalbeTorNotificationTypeId);
            Assert.Equal(new[] { 1, 2 }, _db.ResolveGet<IRalbeTorNotificationUser>(i => i.RalbeTorNotificationId == saved.RalbeTorNotificationId).Select(i => i.UserId));
            var calls = client.Received.ToList();
            // The push request is expected as an Information call, and the application request as
            // a Notify with event ApplicationNotification whose data carries the saved
            // notification's id.
            Assert.Equal(new[] { "Information", "Notify" }, calls.Select(i => i.Method));
            Assert.Equal("Task 5", (string)calls[0].Args[0]["Title"]);
            Assert.Equal("ApplicationNotification", (string)calls[1].Args[0]);
            Assert.Equal(saved.RalbeTorNotificationId, (int)calls[1].Args[2]["NotificationId"]);
        }

        [Fact]
        public void NotifyUserSendsOnlyByTheChannelsWithARequest()
        {
            var client = TestHost.Connect("", 47);
            // Other tests save rows into the same static tables, so the notification count is
            // compared before and after instead of against zero.
            var saved = _db.ResolveGet<IRalbeTorNotification>(i => true).Count();

            // Only SMS is set, so the expected result is one SMS to user 1's number, no email, no
            // saved notification and no call to the hub client.
            _manager.NotifyUser(1, new TaskAssignedNotification() { Db = _db, SMS = new SMSRequest() { Message = "Task 6" } });
            Assert.Equal(new[] { "111" }, SMSManager.Sent.Single().To);
            Assert.Empty(EmailManager.Sent);
            Assert.Equal(saved, _db.ResolveGet<IRalbeTorNotification>(i => true).Count());
            Assert.Empty(client.Received);

            // ReminderNotification has no SMS interface and no Db. The SMS list keeps only its
            // earlier message, and exactly one push call arrives.
            _manager.NotifyUser(1, new ReminderNotification());
            Assert.Single(SMSManager.Sent);
            Assert.Equal("Reminder", (string)TestHost.Next(client).Args[0]["Title"]);
            Assert.Empty(client.Received);
        }

        [Fact]
        public void SeenIsRecordedOnceForTheSessionsUserAndNotWithoutOne()
        {
            // SessionManager.Current is static; the test expects Seen to store one row for user 1
            // even though it is called twice, and none when the session has no user.
            SessionManager.Current = new Session() { UserId = 1 };
            _manager.Seen(new NotificationSeenRequest() { NotificationId = 900 });
            _manager.Seen(new NotificationSeenRequest() { NotificationId = 900 });
            SessionManager.Current = new Session();
            _manager.Seen(new NotificationSeenRequest() { NotificationId = 901 });

            // Notification ids from 900 up are used only by this test, which keeps the query clear
            // of other tests' rows.
            var seen = _db.ResolveGet<IRalbeTorNotificationSeen>(i => i.RalbeTorNotificationId >= 900).ToList();
            Assert.Equal(1, seen.Single().UserId);
            Assert.Equal(900, seen.Single().RalbeTorNotificationId);
        }
    }
}
