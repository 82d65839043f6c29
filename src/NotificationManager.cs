/*
 * Delivers notifications to users by SMS, hub push, stored in-app notification and email, and
 * records when a user has seen a stored notification. The single-group and single-user entry
 * points widen into the group-and-user form, passing an empty array on the other side. Each
 * channel asks the notification for its own request object and returns without sending when that
 * object is null. Push and in-app messages reach only users with a LastSessionId, through the
 * resolved HubNotificationManager. Stored notifications are linked to users in the database so
 * that Seen can later mark them by id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RalbeTor.Core;
using Newtonsoft.Json;
namespace RalbeTor.Notification
{
    public partial class NotificationManager : INotificationManager, IAutoRegisterable
    {
        public void NotifyGroup<T>(int groupId, T notification) where T : Core.Notification
        {
            this.NotifyGroupsAndUsers<T>(new[] { groupId }, new int[0], notification);
        }

        public void NotifyUser<T>(int userId, T notification) where T : Core.Notification
        {
            this.NotifyGroupsAndUsers<T>(new int[0], new[] { userId }, notification);
        }

        /// <summary>
        /// Returns without sending when no ISMSManager resolves or when the notification gives no
        /// SMS request.
        /// </summary>
        private void SendSMS(List<NotificationUser> userList, ISMSNotification notification)
        {
            var smsManager = DependencyFactory.Resolve<ISMSManager>();
            if (smsManager == null)
                return;

            var smsRequest = notification.GetSMSRequest();
            if (smsRequest == null)
                return;

            // Recipients are the request's own To numbers, or an empty set when it has none, plus
            // each listed user's phone number.
            var To = smsRequest.To;
            if (To == null)
                To = new PhoneNumbers();

            if (userList != null)
            {
                To.Add(userList.Select(i => i.PhoneNumber));
            }

            smsManager.Send(new SMSMessage()
            {
                Message = smsRequest.Message,
                DisplayName = smsRequest.DisplayName,
                To = To,
            }, null, true);
        }
        private void SendPush(IEnumerable<NotificationUser> users, IPushNotification notification)
        {
            var pushRequest = notification.GetPushRequest();
            if (pushRequest == null)
                return;

            var hub = DependencyFactory.Resolve<HubNotificationManager>(true);

            foreach (var user in users)
            {
                // Users without a LastSessionId are skipped and get no push.
                if (user.LastSessionId.HasValue)
                {
                    hub.Information(user.LastSessionId.Value, new NotifyMessage()
                    {
                        Details = pushRequest.Details,
                        Message = pushRequest.Message,
                        Title = pushRequest.Title,
                        Source = "RalbeTor.Notification.NotificationManager.SendPush"
                    });
                }

            }
        }

        private void SendApplication(IEnumerable<NotificationUser> users, IApplicationNotification notification)
        {
            var hub = DependencyFactory.Resolve<HubNotificationManager>(true);
            var applicationRequest = notification.GetApplicationRequest();
            if (applicationRequest == null)
                return;


            //save notification
            var db = notification.Db;
            var notificationType = notification.GetType();
            // The stored type is looked up by the class name minus its last "Notification". For
            // example, MeetingNotification gives index 7 and the name Meeting. First requires a
            // matching IRalbeTorNotificationType row.
            var index = notificationType.Name.LastIndexOf("Notification");
            var name = notificationType.Name.Remove(index);
            var ralbeTorNotificationType = db.ResolveGet<IRalbeTorNotificationType>(i => i.Name == name).First();
            var ralbeTorNotification = DependencyFactory.Resolve<IRalbeTorNotification>(true);
            ralbeTorNotification.RalbeTorNotificationTypeId = ralbeTorNotificationType.RalbeTorNotificationTypeId;
            ralbeTorNotification.JsonData = JsonConvert.SerializeObject(notification.Data);
            ralbeTorNotification.Date = DateTimeOffset.Now;
            db.ResolveInsert<IRalbeTorNotification>(ralbeTorNotification);
            // This save runs before the user rows are built, because each user row and each pushed
            // message carries ralbeTorNotification.RalbeTorNotificationId.
            db.Save();

            //send notification
            var addedUsers = new HashSet<int>();
            foreach (var user in users)
            {
                if (!addedUsers.Contains(user.UserId))
                {
                    addedUsers.Add(user.UserId);
                    var ralbeTorNotificationUser = DependencyFactory.Resolve<IRalbeTorNotificationUser>(true);
                    ralbeTorNotificationUser.RalbeTorNotificationId = ralbeTorNotification.RalbeTorNotificationId;
                    ralbeTorNotificationUser.UserId = user.UserId;
                    db.ResolveInsert<IRalbeTorNotificationUser>(ralbeTorNotificationUser);
                }

                if (user.LastSessionId.HasValue)
                {
                    // NotificationId is the same id that Seen later receives as
                    // NotificationSeenRequest.NotificationId.
                    hub.Notify(user.LastSessionId.Value, "ApplicationNotification", "RalbeTor.Notification.NotificationManager.SendApplication", new NotificationResponse()
                    {
                        Title = applicationRequest.Title,
                        RedirectUrl = applicationRequest.RedirectUrl,
                        IconClass = applicationRequest.IconClass,
                        ColorClass = applicationRequest.ColorClass,
                        Count = applicationRequest.Count,
                        NotificationId = ralbeTorNotification.RalbeTorNotificationId
                    });
                }

            }
            // The second save commits the user link rows added in the loop.
            db.Save();
        }

        private void SendEmail(IEnumerable<NotificationUser> users, IEmailNotification notification)
        {
            var emailRequest = notification.GetEmailRequest();
            if (emailRequest == null)
                return;

            var emailManager = DependencyFactory.Resolve<IEmailManager>(true);

            // Users go into Bcc, alongside the request's own To and Cc, so recipients do not see
            // one another's addresses. Any Bcc entries from the request are kept.
            var Bcc = emailRequest.Bcc;
            if (Bcc == null)
                Bcc = new EmailAddresses();

            if (users != null)
            {
                Bcc.Add(users.Select(i => i.Email));
            }



            emailManager.Send(new Email()
            {
                Attachments = emailRequest.Attachments,
                Body = emailRequest.Body,
                DisplayName = emailRequest.DisplayName,
                From = emailRequest.From,
                IsBodyHtml = emailRequest.IsBodyHtml,
                Subject = emailRequest.Subject,
                Cc = emailRequest.Cc,
                To = emailRequest.To,
                Bcc = Bcc,
                FirmId = emailRequest.FirmId,
            }, null, true, emailRequest.FirmId);
        }

        /// <summary>
        /// Records at most one seen row per user and notification. When the current session has no
        /// user, or the row already exists, nothing is written, and an empty response is returned
        /// either way.
        /// </summary>
        public NotificationSeenResponse Seen(NotificationSeenRequest request)
        {
            var sessionManager = DependencyFactory.Resolve<SessionManager>(true);
            var session = sessionManager.GetSession();
            var userId = session.UserId;

            if (userId.HasValue)
            {
                // The data context is resolved fresh here and disposed by the using block after
                // the optional save.
                using (var db = DependencyFactory.Resolve<QueryableDataContext>())
                {
                    var any = db.ResolveGet<IRalbeTorNotificationSeen>(i => i.UserId == userId.Value && i.RalbeTorNotificationId == request.NotificationId).Any();
                    if (!any)
                    {
                        var seen = DependencyFactory.Resolve<IRalbeTorNotificationSeen>(true);
                        seen.UserId = userId.Value;
                        seen.SeenDate = DateTimeOffset.Now;
                        seen.RalbeTorNotificationId = request.NotificationId;
                        db.ResolveInsert<IRalbeTorNotificationSeen>(seen);
                        db.Save();
                    }
                }
            }

            return new NotificationSeenResponse();
        }
    }
}
