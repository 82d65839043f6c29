/*
 * Sends one notification to the users named directly and to every member of the listed groups. It
 * reads each user's id, email, phone number and last session id into one list, which is then
 * handed to every channel the notification implements. A notification with several channel
 * interfaces goes out on all of them, in the order SMS, push, application, email.
 */
using System.Collections.Generic;
using System.Linq;
using RalbeTor.Core;
namespace RalbeTor.Notification
{
    public partial class NotificationManager
    {
        private void NotifyGroupsAndUsers<T>(int[] groupIds, int[] userIds, T notification) where T : Core.Notification
        {
            var userList = new List<NotificationUser>();
            using (var db = DependencyFactory.Resolve<QueryableDataContext>())
            {
                // The user query filters the user table instead of joining, so a user who is both
                // listed and a group member, or is in two groups, still gets one entry per user
                // row.
                var memberIds = db.ResolveGet<IRalbeTorUserGroup>(i => groupIds.Contains(i.GroupId)).Select(i => i.UserId).ToList();
                userList.AddRange(db.ResolveGet<IRalbeTorUser>(i => userIds.Contains(i.UserId) || memberIds.Contains(i.UserId)).Select(i => new NotificationUser()
                {
                    UserId = i.UserId,
                    Email = i.Email,
                    PhoneNumber = i.PhoneNumber,
                    LastSessionId = i.LastSessionId,
                }));
            }

            if (notification is ISMSNotification smsNotification)
                SendSMS(userList, smsNotification);
            if (notification is IPushNotification pushNotification)
                SendPush(userList, pushNotification);
            if (notification is IApplicationNotification applicationNotification)
                SendApplication(userList, applicationNotification);
            if (notification is IEmailNotification emailNotification)
                SendEmail(userList, emailNotification);
        }
    }
}
