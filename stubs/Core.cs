// Stand-in for RalbeTor.Core, the application's core library, which is not to be had here: the
// types and members the notification module uses, working in memory. SMSManager and EmailManager
// stand in for the SMS gateway and the mail server, outside servers: each keeps what it is given.
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Threading;

namespace RalbeTor.Core
{
    public interface IAutoRegisterable
    {
    }

    public static class DependencyFactory
    {
        private static readonly Lazy<List<Type>> Registered = new Lazy<List<Type>>(AutoRegistered);

        /// <summary>
        /// A new instance of the IAutoRegisterable class that fits T, or of T itself when concrete.
        /// </summary>
        public static T Resolve<T>(bool required = false)
        {
            var type = typeof(T).IsAbstract ? Registered.Value.FirstOrDefault(i => typeof(T).IsAssignableFrom(i)) : typeof(T);
            if (type != null)
            {
                return (T)Activator.CreateInstance(type);
            }
            if (required)
            {
                throw new InvalidOperationException(typeof(T).FullName + " is not registered.");
            }
            return default(T);
        }

        // A web host has loaded every assembly of its bin folder; here those that use this one are.
        private static List<Type> AutoRegistered()
        {
            var core = typeof(IAutoRegisterable).Assembly;
            Func<Assembly, bool> usesCore = i => i == core || i.GetReferencedAssemblies().Any(n => n.FullName == core.FullName);
            foreach (var name in AppDomain.CurrentDomain.GetAssemblies().Where(usesCore).SelectMany(i => i.GetReferencedAssemblies()).ToList())
            {
                Assembly.Load(name);
            }
            return AppDomain.CurrentDomain.GetAssemblies().Where(usesCore).SelectMany(i => i.GetTypes())
                .Where(i => typeof(IAutoRegisterable).IsAssignableFrom(i) && !i.IsAbstract).ToList();
        }
    }

    /// <summary>
    /// Tables held in memory and shared by every context; inserted rows join them on Save.
    /// </summary>
    public class QueryableDataContext : IDisposable
    {
        private static readonly ConcurrentDictionary<Type, List<object>> Tables = new ConcurrentDictionary<Type, List<object>>();
        private readonly List<KeyValuePair<Type, object>> _inserted = new List<KeyValuePair<Type, object>>();

        public IQueryable<T> ResolveGet<T>(Expression<Func<T, bool>> predicate)
        {
            lock (Tables)
            {
                return Tables.GetOrAdd(typeof(T), new List<object>()).Cast<T>().ToList().AsQueryable().Where(predicate);
            }
        }

        public void ResolveInsert<T>(T row)
        {
            _inserted.Add(new KeyValuePair<Type, object>(typeof(T), row));
        }

        /// <summary>
        /// Gives each new row whose table has a key (its name less the "I", then "Id") the next id.
        /// </summary>
        public void Save()
        {
            lock (Tables)
            {
                foreach (var row in _inserted)
                {
                    var table = Tables.GetOrAdd(row.Key, new List<object>());
                    var key = row.Key.GetProperty(row.Key.Name.Substring(1) + "Id");
                    if (key != null && (int)key.GetValue(row.Value) == 0)
                    {
                        key.SetValue(row.Value, table.Count + 1);
                    }
                    table.Add(row.Value);
                }
                _inserted.Clear();
            }
        }

        public void Dispose()
        {
        }
    }

    public interface IRalbeTorNotificationType
    {
        int RalbeTorNotificationTypeId { get; set; }
        string Name { get; set; }
    }

    public interface IRalbeTorNotification
    {
        int RalbeTorNotificationId { get; set; }
        int RalbeTorNotificationTypeId { get; set; }
        string JsonData { get; set; }
        DateTimeOffset Date { get; set; }
    }

    public interface IRalbeTorNotificationUser
    {
        int RalbeTorNotificationId { get; set; }
        int UserId { get; set; }
    }

    public interface IRalbeTorNotificationSeen
    {
        int RalbeTorNotificationId { get; set; }
        int UserId { get; set; }
        DateTimeOffset SeenDate { get; set; }
    }

    public interface IRalbeTorUser
    {
        int UserId { get; set; }
        string Email { get; set; }
        string PhoneNumber { get; set; }
        int? LastSessionId { get; set; }
    }

    public interface IRalbeTorUserGroup
    {
        int UserId { get; set; }
        int GroupId { get; set; }
    }

    public class RalbeTorNotificationType : IRalbeTorNotificationType, IAutoRegisterable
    {
        public int RalbeTorNotificationTypeId { get; set; }
        public string Name { get; set; }
    }

    public class RalbeTorNotification : IRalbeTorNotification, IAutoRegisterable
    {
        public int RalbeTorNotificationId { get; set; }
        public int RalbeTorNotificationTypeId { get; set; }
        public string JsonData { get; set; }
        public DateTimeOffset Date { get; set; }
    }

    public class RalbeTorNotificationUser : IRalbeTorNotificationUser, IAutoRegisterable
    {
        public int RalbeTorNotificationId { get; set; }
        public int UserId { get; set; }
    }

    public class RalbeTorNotificationSeen : IRalbeTorNotificationSeen, IAutoRegisterable
    {
        public int RalbeTorNotificationId { get; set; }
        public int UserId { get; set; }
        public DateTimeOffset SeenDate { get; set; }
    }

    public class RalbeTorUser : IRalbeTorUser, IAutoRegisterable
    {
        public int UserId { get; set; }
        public string Email { get; set; }
        public string PhoneNumber { get; set; }
        public int? LastSessionId { get; set; }
    }

    public class RalbeTorUserGroup : IRalbeTorUserGroup, IAutoRegisterable
    {
        public int UserId { get; set; }
        public int GroupId { get; set; }
    }

    public class Session
    {
        public int? UserId { get; set; }
    }

    public class SessionManager
    {
        public static Session Current { get; set; } = new Session();

        public Session GetSession()
        {
            return Current;
        }
    }

    public abstract class Notification
    {
        public QueryableDataContext Db { get; set; }
        public object Data { get; set; }
    }

    public interface INotificationManager
    {
        void NotifyGroup<T>(int groupId, T notification) where T : Notification;
        void NotifyUser<T>(int userId, T notification) where T : Notification;
        NotificationSeenResponse Seen(NotificationSeenRequest request);
    }

    public class NotificationSeenRequest
    {
        public int NotificationId { get; set; }
    }

    public class NotificationSeenResponse
    {
    }

    public class NotificationUser
    {
        public int UserId { get; set; }
        public string Email { get; set; }
        public string PhoneNumber { get; set; }
        public int? LastSessionId { get; set; }
    }

    public interface ISMSNotification
    {
        SMSRequest GetSMSRequest();
    }

    public class SMSRequest
    {
        public PhoneNumbers To { get; set; }
        public string Message { get; set; }
        public string DisplayName { get; set; }
    }

    public class PhoneNumbers : List<string>
    {
        public void Add(IEnumerable<string> numbers)
        {
            AddRange(numbers);
        }
    }

    public class SMSMessage : SMSRequest
    {
    }

    public interface ISMSManager
    {
        void Send(SMSMessage message, object state, bool background);
    }

    public interface IPushNotification
    {
        PushRequest GetPushRequest();
    }

    public class PushRequest
    {
        public string Title { get; set; }
        public string Message { get; set; }
        public string Details { get; set; }
    }

    public interface IApplicationNotification
    {
        ApplicationRequest GetApplicationRequest();
        QueryableDataContext Db { get; }
        object Data { get; }
    }

    public class ApplicationRequest
    {
        public string Title { get; set; }
        public string RedirectUrl { get; set; }
        public string IconClass { get; set; }
        public string ColorClass { get; set; }
        public int Count { get; set; }
    }

    public interface IEmailNotification
    {
        EmailRequest GetEmailRequest();
    }

    public class EmailAddresses : List<string>
    {
        public void Add(IEnumerable<string> addresses)
        {
            AddRange(addresses);
        }
    }

    public class EmailRequest
    {
        public string From { get; set; }
        public string DisplayName { get; set; }
        public EmailAddresses To { get; set; }
        public EmailAddresses Cc { get; set; }
        public EmailAddresses Bcc { get; set; }
        public string Subject { get; set; }
        public string Body { get; set; }
        public bool IsBodyHtml { get; set; }
        public List<string> Attachments { get; set; }
        public int? FirmId { get; set; }
    }

    public class Email : EmailRequest
    {
    }

    public interface IEmailManager
    {
        void Send(Email email, object state, bool background, int? firmId);
    }

    public class NotifyMessage : PushRequest
    {
        public string Source { get; set; }
    }

    public class NotificationResponse : ApplicationRequest
    {
        public int NotificationId { get; set; }
    }

    public class ConnectionDetail
    {
        public string ConnectionId { get; set; }
        public int? SessionId { get; set; }
        public Dictionary<string, string> QueryString { get; set; }
        public DateTimeOffset StartDate { get; set; }
        public DateTimeOffset LatestConnectionDate { get; set; }
        public DateTimeOffset? EndDate { get; set; }
    }

    public class GetValueRequest
    {
        private readonly ManualResetEventSlim _answered = new ManualResetEventSlim();
        private object _response;

        public string Identifier { get; set; }
        public DateTimeOffset PushTime { get; set; }
        public DateTimeOffset? PopTime { get; set; }

        public void SetResponse(object data)
        {
            _response = data;
            _answered.Set();
        }

        /// <summary>
        /// Blocks until the answer comes or timeout seconds pass; with no answer, gives default(T).
        /// </summary>
        public T WaitResponse<T>(int timeout)
        {
            if (!_answered.Wait(TimeSpan.FromSeconds(timeout)) || _response == null)
            {
                return default(T);
            }
            return JToken.FromObject(_response).ToObject<T>();
        }
    }

    public abstract class HubNotificationManager
    {
        public abstract void Notify(int sessionId, string eventName, string source, object data);
        public abstract void Notify(string connectionId, string eventName, string source, object data);
        public abstract void NotifyAll(string eventName, string source, object data);
        public abstract void Information(int sessionId, NotifyMessage message);
        public abstract void Information(string connectionId, NotifyMessage message);
        public abstract void Warning(int sessionId, NotifyMessage message);
        public abstract void Warning(string connectionId, NotifyMessage message);
        public abstract void Error(int sessionId, NotifyMessage message);
        public abstract void Error(string connectionId, NotifyMessage message);
        public abstract void Success(int sessionId, NotifyMessage message);
        public abstract void Success(string connectionId, NotifyMessage message);
        public abstract T GetValue<T>(int sessionId, string eventName, string source, object data, int timeout = 120);
        public abstract T GetValue<T>(string connectionId, string eventName, string source, object data, int timeout = 120);
        public abstract IEnumerable<ConnectionDetail> GetCurrentConnections();
        public abstract IEnumerable<ConnectionDetail> GetCurrentConnections(string key, string value);
    }

    public class SMSManager : ISMSManager, IAutoRegisterable
    {
        public static readonly List<SMSMessage> Sent = new List<SMSMessage>();

        public void Send(SMSMessage message, object state, bool background)
        {
            Sent.Add(message);
        }
    }

    public class EmailManager : IEmailManager, IAutoRegisterable
    {
        public static readonly List<Email> Sent = new List<Email>();

        public void Send(Email email, object state, bool background, int? firmId)
        {
            Sent.Add(email);
        }
    }
}
