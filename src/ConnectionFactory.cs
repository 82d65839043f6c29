/*
 * Keeps process-wide, thread-safe registries of live client connections, keyed by connection id,
 * and of pending value requests, keyed by identifier. Opening a connection creates or refreshes
 * its entry, and closing removes it and stamps its end time. Pushing a request registers it and
 * popping removes it, so each request can be popped only once. Lookups filter the connection
 * registry by session or by query-string value.
 */
using RalbeTor.Core;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace RalbeTor.Notification
{
    public static class ConnectionFactory
    {

        private static ConcurrentDictionary<string, ConnectionDetail> _ConnectedIds { get; set; }
        private static ConcurrentDictionary<string, GetValueRequest> _GetValueRequests { get; set; }


        static ConnectionFactory()
        {
            _ConnectedIds = new ConcurrentDictionary<string, ConnectionDetail>();
            _GetValueRequests = new ConcurrentDictionary<string, GetValueRequest>();
        }

        public static IEnumerable<ConnectionDetail> GetConnections()
        {
            return _ConnectedIds.Values;
        }
        /// <summary>
        /// Scans every entry. A connection whose nullable SessionId was never set has no value, so
        /// it never matches.
        /// </summary>
        internal static IEnumerable<ConnectionDetail> GetConnections(int sessionId)
        {
            foreach (var connectedIdPair in _ConnectedIds)
            {
                if (connectedIdPair.Value.SessionId == sessionId)
                {
                    yield return connectedIdPair.Value;
                }
            }
        }
        /// <summary>
        /// Matches only connections that carry a query string containing key with exactly this
        /// value. String == compares ordinally, so "Abc" and "abc" differ.
        /// </summary>
        internal static IEnumerable<ConnectionDetail> GetConnections(string key, string value)
        {
            foreach (var connectedIdPair in _ConnectedIds)
            {
                if (connectedIdPair.Value.QueryString != null)
                {
                    if (connectedIdPair.Value.QueryString.ContainsKey(key))
                    {
                        if (connectedIdPair.Value.QueryString[key] == value)
                        {
                            yield return connectedIdPair.Value;
                        }
                    }
                }

            }
        }

        /// <summary>
        /// On first sight the entry is created with StartDate set. Later calls for the same id keep
        /// the stored StartDate and only refresh ConnectionId and LatestConnectionDate, so every
        /// hub call that opens a connection also acts as a touch.
        /// </summary>
        internal static ConnectionDetail OpenConnection(string connectionId)
        {
            var connection = _ConnectedIds.GetOrAdd(connectionId, new ConnectionDetail() { StartDate = DateTimeOffset.Now });
            connection.ConnectionId = connectionId;
            connection.LatestConnectionDate = DateTimeOffset.Now;
            return connection;
        }

        /// <summary>
        /// Returns null when the id is unknown, for example when it was already closed. Otherwise
        /// it returns the removed entry with EndDate set.
        /// </summary>
        internal static ConnectionDetail CloseConnection(string connectionId)
        {
            ConnectionDetail connection;
            _ConnectedIds.TryRemove(connectionId, out connection);

            if (connection != null)
            {
                connection.EndDate = DateTimeOffset.Now;
            }
            return connection;
        }

        /// <summary>
        /// An existing request under the same identifier is reused and its PushTime is reset,
        /// rather than being replaced.
        /// </summary>
        internal static GetValueRequest PushRequest(string identifier)
        {
            var request = _GetValueRequests.GetOrAdd(identifier, new GetValueRequest());

            request.Identifier = identifier;
            request.PushTime = DateTimeOffset.Now;

            return request;

        }

        /// <summary>
        /// Because the entry is removed, a second pop for the same identifier returns null, and
        /// callers must tolerate that.
        /// </summary>
        internal static GetValueRequest PopRequest(string identifier)
        {
            GetValueRequest request;
            _GetValueRequests.TryRemove(identifier, out request);

            if (request != null)
            {
                request.PopTime = DateTimeOffset.Now;
            }

            return request;

        }

    }
}
