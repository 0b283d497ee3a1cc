/*
 * Callback contract telling a consumer whether a connection attempt succeeded or why it failed.
 */
using System;

namespace galrovo.network
{
    interface ConnectionConsumer
    {
        void connected(ConnectionManager connection);
        void notConnected(String reason);
    }
}
