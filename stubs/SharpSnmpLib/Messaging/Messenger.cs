// Stand-in (not part of the program): the SNMP v2c request/response members of
// Lextm.SharpSnmpLib.Messaging that MiviRa's SNMPDiscovery calls, speaking BER over UDP.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace Lextm.SharpSnmpLib.Messaging
{
    /// <summary>
    /// No reply came within the timeout.
    /// </summary>
    public class TimeoutException : SnmpException
    {
        public TimeoutException(string message) : base(message)
        {
        }
    }

    /// <summary>
    /// The agent answered with a non-zero error status.
    /// </summary>
    public class ErrorException : SnmpException
    {
        public ErrorException(string message) : base(message)
        {
        }
    }

    /// <summary>
    /// How far a walk goes.
    /// </summary>
    public enum WalkMode
    {
        Default,
        WithinSubtree,
    }

    /// <summary>
    /// Synchronous SNMP operations against one agent.
    /// </summary>
    public static class Messenger
    {
        private static int _nextRequestId = new Random().Next(1, int.MaxValue / 2);

        /// <summary>
        /// Sends one GetRequest for the variables and returns the bindings of the reply.
        /// </summary>
        public static IList<Variable> Get(VersionCode version, IPEndPoint endpoint, OctetString community, IList<Variable> variables, int timeout)
        {
            SnmpPdu reply = Exchange(version, endpoint, community, Ber.GetRequestTag, variables, timeout);
            return reply.Variables;
        }

        /// <summary>
        /// Walks the subtree under table with GetNextRequests, adding each binding to list; returns
        /// how many were added.
        /// </summary>
        public static int Walk(VersionCode version, IPEndPoint endpoint, OctetString community, ObjectIdentifier table, IList<Variable> list, int timeout, WalkMode mode)
        {
            int count = 0;
            ObjectIdentifier next = table;
            while (true)
            {
                SnmpPdu reply = Exchange(version, endpoint, community, Ber.GetNextRequestTag, new List<Variable> { new Variable(next) }, timeout);
                if (reply.Variables.Count == 0)
                {
                    return count;
                }
                Variable variable = reply.Variables[0];
                if ((variable.Data is MarkerData marker && marker.IsEndOfMibView) || !variable.Id.IsBelow(table))
                {
                    return count;
                }
                list.Add(variable);
                count++;
                next = variable.Id;
            }
        }

        private static SnmpPdu Exchange(VersionCode version, IPEndPoint endpoint, OctetString community, byte pduType, IList<Variable> variables, int timeout)
        {
            int requestId = Interlocked.Increment(ref _nextRequestId);
            byte[] request = Ber.EncodeRequest(version, community, pduType, requestId, variables);
            using (var socket = new Socket(endpoint.AddressFamily, SocketType.Dgram, ProtocolType.Udp))
            {
                socket.SendTo(request, endpoint);
                byte[] buffer = new byte[65535];
                Stopwatch watch = Stopwatch.StartNew();
                while (true)
                {
                    int remaining = timeout - (int)watch.ElapsedMilliseconds;
                    if (remaining <= 0 || !socket.Poll(remaining * 1000, SelectMode.SelectRead))
                    {
                        throw new TimeoutException(string.Format("Request timed out after {0}-ms.", timeout));
                    }
                    EndPoint from = new IPEndPoint(endpoint.AddressFamily == AddressFamily.InterNetworkV6 ? IPAddress.IPv6Any : IPAddress.Any, 0);
                    int received;
                    try
                    {
                        received = socket.ReceiveFrom(buffer, ref from);
                    }
                    catch (SocketException e) when (e.SocketErrorCode == SocketError.ConnectionReset)
                    {
                        // ICMP port unreachable: nothing listens there, which the caller sees as
                        // no answer.
                        throw new TimeoutException(string.Format("Request timed out after {0}-ms.", timeout));
                    }
                    SnmpPdu reply = Ber.DecodeMessage(buffer, received);
                    if (reply.Type != Ber.ResponseTag || reply.RequestId != requestId)
                    {
                        continue;
                    }
                    if (reply.ErrorStatus != 0)
                    {
                        throw new ErrorException(string.Format("error in response: status {0}, index {1}", reply.ErrorStatus, reply.ErrorIndex));
                    }
                    return reply;
                }
            }
        }
    }

    /// <summary>
    /// Carries the address of an agent that answered a discovery request.
    /// </summary>
    public sealed class AgentFoundEventArgs : EventArgs
    {
        public AgentFoundEventArgs(IPEndPoint agent)
        {
            Agent = agent;
        }

        public IPEndPoint Agent { get; }
    }

    /// <summary>
    /// Finds agents by sending one GetRequest (sysObjectID.0) to an address, usually a broadcast
    /// one, and reporting each agent that answers within the interval.
    /// </summary>
    public sealed class Discoverer
    {
        private const string DiscoveryOid = "1.3.6.1.2.1.1.2.0";

        public event EventHandler<AgentFoundEventArgs> AgentFound;

        /// <summary>
        /// Sends the request and waits interval milliseconds for answers.
        /// </summary>
        public void Discover(VersionCode version, IPEndPoint broadcastAddress, OctetString community, int interval)
        {
            int requestId = new Random().Next(1, int.MaxValue);
            byte[] request = Ber.EncodeRequest(version, community, Ber.GetRequestTag, requestId, new List<Variable> { new Variable(new ObjectIdentifier(DiscoveryOid)) });
            var found = new HashSet<IPEndPoint>();
            using (var socket = new Socket(broadcastAddress.AddressFamily, SocketType.Dgram, ProtocolType.Udp))
            {
                if (broadcastAddress.AddressFamily == AddressFamily.InterNetwork)
                {
                    socket.EnableBroadcast = true;
                }
                socket.SendTo(request, broadcastAddress);
                byte[] buffer = new byte[65535];
                Stopwatch watch = Stopwatch.StartNew();
                while (true)
                {
                    int remaining = interval - (int)watch.ElapsedMilliseconds;
                    if (remaining <= 0 || !socket.Poll(remaining * 1000, SelectMode.SelectRead))
                    {
                        return;
                    }
                    EndPoint from = new IPEndPoint(broadcastAddress.AddressFamily == AddressFamily.InterNetworkV6 ? IPAddress.IPv6Any : IPAddress.Any, 0);
                    int received;
                    SnmpPdu reply;
                    try
                    {
                        received = socket.ReceiveFrom(buffer, ref from);
                        reply = Ber.DecodeMessage(buffer, received);
                    }
                    catch (SocketException)
                    {
                        continue;
                    }
                    catch (SnmpException)
                    {
                        continue;
                    }
                    var agent = (IPEndPoint)from;
                    if (reply.Type == Ber.ResponseTag && reply.RequestId == requestId && found.Add(agent))
                    {
                        AgentFound?.Invoke(this, new AgentFoundEventArgs(agent));
                    }
                }
            }
        }

        /// <summary>
        /// Discover on a background task.
        /// </summary>
        public Task DiscoverAsync(VersionCode version, IPEndPoint broadcastAddress, OctetString community, int interval)
        {
            return Task.Run(() => Discover(version, broadcastAddress, community, interval));
        }
    }
}
