/*
 * Carries messages to a service over TCP, one JSON line per message, with the .NET type name
 * inside so the receiver can rebuild the concrete message class. RequestChannel connects lazily on
 * the first send and retries up to MaxRetries times. It drops the connection after a failed or
 * missing reply, so the next send reconnects rather than reading a late answer. MessageBinder
 * limits which embedded type names deserialization will turn into objects.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using Keysight.LORROVIK.CommFabric.Messages;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace Keysight.LORROVIK.CommFabric.Transport
{
    /// <summary>
    /// One request at a time over TCP, each message one line of JSON, one reply line for each request
    /// </summary>
    public class RequestChannel
    {
        /// <summary>
        /// TypeNameHandling.Objects writes a $type for every object, so a reply read as
        /// IMessagePayload becomes its concrete class. The peer must read and write with matching
        /// settings.
        /// </summary>
        static readonly JsonSerializerSettings mSerializerSettings = new JsonSerializerSettings { TypeNameHandling = TypeNameHandling.Objects, SerializationBinder = new MessageBinder() };

        readonly object mLock = new object();
        TcpClient mClient;
        StreamReader mReader;
        StreamWriter mWriter;

        public string Address { get; set; }
        public int Port { get; set; }
        /// <summary>
        /// With a value of zero or less, Connect makes no attempt and throws at once.
        /// </summary>
        public int MaxRetries { get; set; }
        /// <summary>
        /// How long one connection attempt may take, in milliseconds
        /// </summary>
        public int Timeout { get; set; }

        /// <summary>
        /// Starts clean: the first send opens the connection
        /// </summary>
        public void Start()
        {
            // Disposes any open connection. The leftover reader and writer are replaced by the
            // next Connect.
            Stop();
        }

        public void Stop()
        {
            lock (mLock)
            {
                mClient?.Dispose();
                mClient = null;
            }
        }

        public IMessagePayload SendMessageWaitForReply(IMessagePayload message, TimeSpan timeout)
        {
            lock (mLock)
            {
                if (mClient == null)
                {
                    Connect();
                }
                try
                {
                    // This is set on every call, so it bounds only this reply's read. A zero
                    // TimeSpan gives 0, which TcpClient treats as no limit. An expired read
                    // surfaces from ReadLine as an IOException.
                    mClient.ReceiveTimeout = (int)timeout.TotalMilliseconds;
                    mWriter.WriteLine(JsonConvert.SerializeObject(message, mSerializerSettings));
                    string reply = mReader.ReadLine();
                    // ReadLine returns null when the peer has closed the stream.
                    if (reply != null)
                    {
                        return JsonConvert.DeserializeObject<IMessagePayload>(reply, mSerializerSettings);
                    }
                }
                catch (IOException)
                {
                }
                // The request may already have been handled, but the connection is thrown away, so
                // a reply arriving late is never taken as the answer to the next request.
                mClient.Dispose();
                mClient = null;
                throw new TimeoutException($"No reply from {Address}:{Port} within {timeout}");
            }
        }

        void Connect()
        {
            for (int attempt = 0; attempt < MaxRetries; ++attempt)
            {
                TcpClient client = new TcpClient();
                try
                {
                    // Wait returns false if the attempt is still pending after Timeout ms. A
                    // refused connection faults the task, so Wait throws AggregateException, which
                    // is caught so the loop tries again with a new TcpClient.
                    if (client.ConnectAsync(Address, Port).Wait(Timeout))
                    {
                        mClient = client;
                        mReader = new StreamReader(client.GetStream());
                        // AutoFlush pushes each request onto the socket before ReadLine starts
                        // waiting for its reply.
                        mWriter = new StreamWriter(client.GetStream()) { AutoFlush = true };
                        return;
                    }
                }
                catch (AggregateException)
                {
                }
                client.Dispose();
            }
            throw new TimeoutException($"No connection to {Address}:{Port} after {MaxRetries} attempts");
        }
    }

    /// <summary>
    /// Resolves the type names of the messages and of the string maps that they carry, and no others
    /// </summary>
    public class MessageBinder : DefaultSerializationBinder
    {
        public override Type BindToType(string assemblyName, string typeName)
        {
            Type type = base.BindToType(assemblyName, typeName);
            // Any other resolved type named in a $type, or a name that resolves to nothing, ends
            // deserialization with this exception.
            if (typeof(IMessagePayload).IsAssignableFrom(type) || type == typeof(Dictionary<string, string>))
            {
                return type;
            }
            throw new JsonSerializationException($"{typeName} is not a message");
        }
    }
}
