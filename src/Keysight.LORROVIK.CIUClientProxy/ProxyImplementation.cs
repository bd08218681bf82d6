/*
 * Forwards converter, calibration, diagnostic, reference, DDS and sequencing calls to a remote CIU
 * service, sending each as a request message over one RequestChannel and blocking until a reply
 * arrives or a timeout passes. The call order is Open, which builds the channel, then Initialize,
 * which starts it and pings until the server reports Running, then any requests, then Shutdown or
 * Dispose. Error replies become CiuFaultException or ApplicationException, and most members also
 * rewrap a TimeoutException as CiuFaultException. The down-conversion members share a one-entry
 * cache of the last request and its result. ConfigureUpConversion, the downlink SelectPath and the
 * sequencing calls clear that cache or switch it on and off.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Keysight.LORROVIK.CommFabric.Messages;
using Keysight.LORROVIK.CommFabric.Transport;
using Keysight.LORROVIK.mmWave.Calibration;
using Keysight.LORROVIK.mmWave.ClientProxy;
using Keysight.LORROVIK.mmWave.ClientProxy.Configuration;
using Keysight.LORROVIK.mmWave.Status;
using Newtonsoft.Json;
using Messages = Keysight.LORROVIK.CommFabric.Messages;

namespace Keysight.LORROVIK.mmWave.ClientProxy
{
    /// <summary>
    /// Each listed interface is served by message exchange rather than local hardware. Interface
    /// members that share a name, such as the three SelectPath variants, are implemented explicitly
    /// so that each one sends a different Direction value.
    /// </summary>
    public sealed class CiuProxy : ICiuDevice, IUpConverter, IDownConverter, IHardwareConfig, IInternalCalibration, ICalibrationCollection, IRrhDiagnostics, IReference, IAuxiliaryPathMultiplexer, IDdsConfig, ISequencing, IDisposable
    {
        /// <summary>
        /// Holds the last down-conversion request that got a non-error reply, paired with
        /// mCachedDownConversionInfo. The cache-hit test requires this field to be non-null, so
        /// clearing only this field is enough to force the next call to the server.
        /// </summary>
        Messages.DownConversion mCachedDownConversion;
        /// <summary>
        /// The result built for mCachedDownConversion. A cache hit returns this same object, so
        /// repeated identical calls hand back one shared instance.
        /// </summary>
        FrequencyConversionInfo mCachedDownConversionInfo;

        /// <summary>
        /// Gates the down-conversion short circuit. It starts true. Initialize sets it to the
        /// inverse of UseDutIFTddPort, BeginSequenceDefinition clears it, and
        /// EndSequenceDefinitionAndProgram derives it again from UseDutIFTddPort.
        /// </summary>
        bool CachingEnabled { get; set; } = true;
        #region Data each client can update after the call to Open(...)
        /// <summary>
        ///     How long should Open() wait for the CiuService to become operational if it is still in the process of initializing
        /// </summary>
        public double InitializeTimeoutInMinutes { private get; set; } = 4;
        #endregion

        /// <summary>
        /// a distinct timeout for communication
        /// </summary>
        private readonly TimeSpan standardTimeout = new TimeSpan(0, 0, 0, 10);
        /// <summary>
        /// Two minutes. It is used by ResynchronizeClocks, by the range forms of ReadCalTable and
        /// WriteCalTable, and by ManageCalTable. Every other request uses the 10 second
        /// standardTimeout.
        /// </summary>
        private readonly TimeSpan longTimeout = new TimeSpan(0, 0, 2, 0);

        /// <summary>
        /// Bound to the shared CalibrationCollection instance. TryGetCableOffset answers from it
        /// locally, while TryGetPortOffset asks the server.
        /// </summary>
        public ICalibrationCollection CalibrationData { get; } = CalibrationCollection.Instance;

        /// <summary>
        /// The last text reported by the server. Initialize and UpdateServerStatus overwrite it,
        /// and the InformationalMessage getter refreshes it before returning it.
        /// </summary>
        string mInformationalMessage = string.Empty;

        /// <summary>
        /// No channel is created here, and Proxy stays unset until one of the Open overloads runs,
        /// so Open must come before any request.
        /// </summary>
        public CiuProxy()
        {
            State = eState.None;
        }

        #region IDisposable

        /// <summary>
        /// Makes Dispose idempotent: only the first call shuts down and drops the channel.
        /// </summary>
        bool mDisposed;

        /// <summary>
        /// Shutdown stops the channel only if Initialize reached Running. After that the channel
        /// reference is dropped and later calls do nothing.
        /// </summary>
        public void Dispose()
        {
            if (!mDisposed)
            {
                Shutdown();
                Proxy = null;
                mDisposed = true;
            }
        }

        #endregion

        /// <summary>
        /// The single channel that every request goes through. Each Open call replaces it with a
        /// new channel.
        /// </summary>
        RequestChannel Proxy { get; set; }

        #region IUpConverter

        /// <summary>
        /// Sends an UpConversion request and copies IfFrequency, Level, LoFrequency and
        /// SpectrumInverted from the ConversionInformation reply into a new object. It also clears
        /// the down-conversion cache key, so the next ConfigureDownConversion goes to the server
        /// even with arguments identical to the cached ones.
        /// </summary>
        public IFrequencyConversionInfo ConfigureUpConversion(string id, string path, double frequency, double level, double rms)
        {
            Messages.UpConversion request = new Messages.UpConversion {Frequency = frequency, Id = id, Level = level, Path = path, Rms = rms};

            try
            {
                // An Error reply carries its text in ErrorMessage, which is rethrown as
                // CiuFaultException. If the reply is not an ErrorMessage the exception gets a null
                // message.
                IMessagePayload reply = Proxy.SendMessageWaitForReply(request, standardTimeout);
                if (reply.MessageType == Messages.eMessageType.Error)
                {
                    throw new CiuFaultException((reply as ErrorMessage)?.Message);
                }
                ConversionInformation info = reply as ConversionInformation;
                FrequencyConversionInfo freqInfo = new FrequencyConversionInfo();
                freqInfo.IfFrequency = info.IfFrequency;
                freqInfo.Level = info.Level;
                freqInfo.LoFrequency = info.LoFrequency;
                freqInfo.SpectrumInverted = info.SpectrumInverted;
                mCachedDownConversion = null; //refresh the short circuit

                return freqInfo;
            }
            catch (TimeoutException ex)
            {
                // The original TimeoutException is kept as the inner exception, so callers of
                // these members need to catch only CiuFaultException for both server errors and
                // timeouts.
                throw new CiuFaultException("A timeout occurred communicating with the CIU.", ex);
            }
        }

        #endregion

        #region IDownConverter

        /// <summary>
        /// The request is built before anything is sent, so it can double as the cache key. If the
        /// call succeeds, the request is stored and later requests are compared against it.
        /// </summary>
        public IFrequencyConversionInfo ConfigureDownConversion(string id, string path, double frequency, double level, double papr, bool terminate)
        {
            Messages.DownConversion request = new Messages.DownConversion
            {
                Frequency = frequency,
                Id = id,
                Level = level,
                Path = path,
                Papr = papr,
                Terminate = terminate
            };
            // Short circuit: when caching is on and AreEqual matches the last successful request,
            // the cached info is returned with no message sent. For example, two calls with the
            // same id, path, frequency, level, papr and terminate make one round trip, and the
            // second call returns the first call's object.
            if (CachingEnabled && mCachedDownConversion != null && request.AreEqual(mCachedDownConversion))
                return mCachedDownConversionInfo;

            try
            {
                // Reached only on a cache miss or with caching off. Each successful reply here
                // replaces the cached entry.
                IMessagePayload reply = Proxy.SendMessageWaitForReply(request, standardTimeout);
                if (reply.MessageType == Messages.eMessageType.Error)
                {
                    throw new CiuFaultException((reply as ErrorMessage)?.Message);
                }
                ConversionInformation info = reply as ConversionInformation;
                var output = new FrequencyConversionInfo
                {
                    IfFrequency = info.IfFrequency,
                    Level = info.Level,
                    LoFrequency = info.LoFrequency,
                    SpectrumInverted = info.SpectrumInverted
                };
                // The cache is updated only after a non-error reply. An error or a timeout throws
                // before this point, leaving the previous cache entry in place.
                mCachedDownConversionInfo = output;
                mCachedDownConversion = request;
                return output;
            }
            catch (TimeoutException ex)
            {
                throw new CiuFaultException("A timeout occurred communicating with the CIU.", ex);
            }
        }

        /// <summary>
        /// Clears both cache fields before sending anything. Even if the path selection fails or
        /// times out, the next ConfigureDownConversion goes to the server.
        /// </summary>
        void IDownConverter.SelectPath(string id, string path)
        {
            mCachedDownConversionInfo = null;
            mCachedDownConversion = null;
            SelectPath request = new SelectPath {Id = id, Path = path, Direction = Messages.eDirection.Downlink};

            try
            {
                IMessagePayload reply = Proxy.SendMessageWaitForReply(request, standardTimeout);
                if (reply.MessageType == Messages.eMessageType.Error)
                {
                    throw new CiuFaultException((reply as ErrorMessage)?.Message);
                }
            }
            catch (TimeoutException ex)
            {
                throw new CiuFaultException("A timeout occurred communicating with the CIU.", ex);
            }
        }

        #endregion

        /// <summary>
        /// Sends the same SelectPath message with the Uplink direction. Unlike the downlink
        /// variant, it leaves the down-conversion cache untouched.
        /// </summary>
        void IUpConverter.SelectPath(string id, string path)
        {
            SelectPath request = new SelectPath { Id = id, Path = path, Direction = Messages.eDirection.Uplink };

            try
            {
                IMessagePayload reply = Proxy.SendMessageWaitForReply(request, standardTimeout);
                if (reply.MessageType == Messages.eMessageType.Error)
                {
                    throw new CiuFaultException((reply as ErrorMessage)?.Message);
                }
            }
            catch (TimeoutException ex)
            {
                throw new CiuFaultException("A timeout occurred communicating with the CIU.", ex);
            }
        }

        /// <summary>
        /// Answered entirely from the local calibration collection; no message is sent.
        /// </summary>
        public bool TryGetCableOffset(string id, string path, out IFCableOffset cableOffsets)
        {
            return CalibrationData.TryGetCableOffset(id, path, out cableOffsets);
        }

        /// <summary>
        /// Asks the server for port flatness. It returns true with the reply's frequency and offset
        /// arrays only when the reply is a PortFlatness whose HasFlatness is set.
        /// </summary>
        public bool TryGetPortOffset(string id, string path, out PortOffset portOffsets)
        {
            GetPortFlatness request = new GetPortFlatness {Id = id, Path = path};
            try
            {
                IMessagePayload reply = Proxy.SendMessageWaitForReply(request, standardTimeout);
                if (reply.MessageType == Messages.eMessageType.Error)
                {
                    throw new CiuFaultException((reply as ErrorMessage)?.Message);
                }
                PortFlatness result = reply as PortFlatness;
                if (result != null && result.HasFlatness)
                {
                    portOffsets = new PortOffset(result.Frequency, result.Offsets);
                    return true;
                }

                // When no flatness exists, the out parameter is still set, to a PortOffset with
                // two empty arrays rather than null, and false is returned.
                portOffsets = new PortOffset(new double[] { }, new double[] { });
                return false;
            }
            catch (TimeoutException ex)
            {
                throw new CiuFaultException("A timeout occurred communicating with the CIU.", ex);
            }
        }

        /// <summary>
        /// Unlike the other SelectPath variants, this one expects a SelectPathAcknowledgement and
        /// checks its Success flag. A failed acknowledgement throws with the server's ErrorMessage
        /// text appended.
        /// </summary>
        void IAuxiliaryPathMultiplexer.SelectPath(string id, string path, string pathSelector)
        {
            SelectPath request = new SelectPath { Id = id, Path = path, PathSelector = pathSelector, Direction = Messages.eDirection.Multiplexer };

            try
            {
                IMessagePayload reply = Proxy.SendMessageWaitForReply(request, standardTimeout);
                if (Messages.eMessageType.SelectPathAcknowledgement == reply.MessageType)
                {
                    SelectPathAcknowledgement result = reply as SelectPathAcknowledgement;
                    if (result.Success)
                    {
                        return;
                    }
                    throw new CiuFaultException($" Path selection failed: {result.ErrorMessage}");
                }
                // Any reply other than the acknowledgement ends up here. The exception message is
                // the ErrorMessage text, or null if the reply is some other type.
                throw new CiuFaultException((reply as ErrorMessage)?.Message);
            }
            catch (TimeoutException ex)
            {
                throw new CiuFaultException("A timeout occurred communicating with the CIU.", ex);
            }
        }

        #region Data related to proxy maintenance

        /// <summary>
        /// Lifecycle of the proxy: None after construction, Created after Open, Running once
        /// Initialize sees the server running, and Stopped after a failed Initialize or after
        /// Shutdown.
        /// </summary>
        enum eState
        {
            None,
            Created,
            Running,
            Stopped
        }

        eState State { get; set; }

        #endregion

        /// <summary>
        /// Starts from localhost and port 5701, lets GetConnectionSettings overwrite either value
        /// from the settings file, then delegates to the two-argument overload.
        /// </summary>
        public void Open()
        {
            int port = 5701;
            string host = "localhost";
            GetConnectionSettings(ref host, ref port);

            Open(host, port);
        }

        /// <summary>
        /// Only builds the channel. No network traffic happens until Initialize calls Start. The
        /// channel's own retry count and timeout are fixed here, separately from the per-request
        /// timeouts passed on each send.
        /// </summary>
        public void Open(string hostName, int port = 5701)
        {
            Proxy = new RequestChannel {Address = hostName, MaxRetries = 5, Port = port, Timeout = 5000};
            State = eState.Created;
        }

        /// <summary>
        /// Reads ConnectionSettings.xml from the common application data folder and deserializes it
        /// into Settings. Entries whose lower-cased key is "host" or "port" overwrite the ref
        /// arguments, and any other keys are ignored. Any exception, such as a missing file or
        /// malformed XML, is swallowed, leaving whatever values were set up to that point.
        /// </summary>
        void GetConnectionSettings(ref string host, ref int port)
        {
            string file = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Keysight", "S9100A", "ConnectionSettings.xml");
            try
            {
                using (System.IO.FileStream fs = new System.IO.FileStream(file, System.IO.FileMode.Open, System.IO.FileAccess.Read))
                using (System.Xml.XmlReader reader = System.Xml.XmlReader.Create(fs))
                {
                    System.Xml.Serialization.XmlSerializer serializer = new System.Xml.Serialization.XmlSerializer(typeof(Settings));
                    Settings settings = serializer.Deserialize(reader) as Settings;
                    if (settings == null)
                        return;
                    foreach (Entry entry in settings.Entry)
                    {
                        // ToLower makes key matching case-insensitive, so "Host", "HOST" and
                        // "host" all match.
                        switch (entry.Key.ToLower())
                        {
                            case "host":
                                host = entry.Value;
                                break;
                            case "port":
                                // int.TryParse sets its out argument to 0 when parsing fails, so a
                                // port entry such as "abc" leaves port at 0 rather than the
                                // default.
                                int.TryParse(entry.Value, out port);
                                break;
                        }
                    }
                }
            }
            catch { }

            // An empty or whitespace host, for example from an entry with an empty Value, is
            // replaced by the local machine's DNS host name.
            if (string.IsNullOrEmpty(host) || string.IsNullOrWhiteSpace(host))
                host = System.Net.Dns.GetHostName();
        } 

        /// <summary>
        /// Returns at once if already Running. Otherwise it starts the channel and runs two polling
        /// phases under one deadline. The first phase pings until any Acknowledgement arrives, and
        /// the second pings until a PingAcknowledgement reports Running. On success it sets
        /// CachingEnabled from UseDutIFTddPort, which costs one more round trip.
        /// </summary>
        public void Initialize()
        {
            if (State == eState.Running)
            {
                return;
            }
            Proxy.Start();
            TimeSpan oneSecond = new TimeSpan(0, 0, 0, 1);
            TimeSpan pingTimeout = new TimeSpan(0, 0, 0, 5);
            // Incremented after every attempt and once between the phases, so each ping carries a
            // distinct Id.
            int messageId = 1;

            //First make sure the CiuService listener port is reachable
            DateTime endTime = DateTime.Now + TimeSpan.FromMinutes(InitializeTimeoutInMinutes);
            Ping pingMessage = new Ping();
            bool pingSuccess = false;
            // Phase one. Exceptions and non-Acknowledgement replies are both ignored, and a new
            // ping is sent until the deadline passes. Progress goes to the console on each
            // attempt.
            while (DateTime.Now <= endTime)
            {
                pingMessage.Id = messageId.ToString();
                try
                {
                    Console.WriteLine(string.Format("Sending ping {0}", messageId));
                    IMessagePayload reply = Proxy.SendMessageWaitForReply(pingMessage, pingTimeout);
                    if (reply.MessageType == Messages.eMessageType.Acknowledgement)
                    {
                        pingSuccess = true;
                        break;
                    }
                }
                catch { }
                ++messageId;
            }
            // No acknowledgement arrived before the deadline. The state becomes Stopped and the
            // caller gets a CiuFaultException.
            if (!pingSuccess)
            {
                State = eState.Stopped;
                throw new CiuFaultException("The remote CIU Server listener is not reachable.");
            }
            ++messageId;

            //now wait for the CIUService to initialize
            bool keepPinging = true;
            // Phase two reuses the same Ping object and deadline. Initializing sleeps one second
            // before the next ping, Running ends the loop, and Faulted records the status and
            // message and then throws.
            do
            {
                try
                {
                    pingMessage.Id = messageId.ToString();
                    Console.WriteLine(string.Format("Pinging for operational status {0}", messageId));
                    // A reply that is not a PingAcknowledgement becomes null and is skipped. The
                    // loop then pings again without sleeping.
                    PingAcknowledgement reply = Proxy.SendMessageWaitForReply(pingMessage, pingTimeout) as PingAcknowledgement;
                    if (reply != null)
                    {
                        switch (reply.ServerStatus)
                        {
                            case Messages.eServerStatus.Initializing:
                                System.Threading.Thread.Sleep(oneSecond);
                                break;
                            case Messages.eServerStatus.Running:
                                State = eState.Running;
                                mServerStatus = ServerStatus.Running;
                                mInformationalMessage = "The CIU Server is running";
                                keepPinging = false;
                                break;
                            case Messages.eServerStatus.Faulted:
                                State = eState.Stopped;
                                mServerStatus = ServerStatus.Faulted;
                                mInformationalMessage = reply.InformationalMessage;
                                keepPinging = false;
                                throw new CiuFaultException("The CIU Server has faulted due to : " + reply.InformationalMessage);
                        }
                        // Runs for every case that did not throw. On the Running path it
                        // overwrites the fixed text set above with the server's own
                        // InformationalMessage.
                        mServerStatus = Translate(reply.ServerStatus);
                        mInformationalMessage = reply.InformationalMessage;
                    }
                }
                catch (CiuFaultException)
                {
                    // Rethrown so the Faulted exception escapes. The bare catch below swallows
                    // everything else, including transport errors and Translate's
                    // ArgumentOutOfRangeException for an unknown status, and keeps pinging.
                    throw;
                }
                catch { }
                ++messageId;
            } while (keepPinging && DateTime.Now <= endTime);
            // keepPinging is still true only if the deadline passed while the server was
            // Initializing or not replying.
            if (keepPinging)
            {
                State = eState.Stopped;
                throw new CiuFaultException("The CIU Server did not start running in time.");
            }

            // special case for OSS - read current status from the server to avoid a long format load calibration time (~120 s) when the instrument 
            // is in use and a new OSS session starts.
            this.CachingEnabled = !UseDutIFTddPort;
        }

        /// <summary>
        /// Stops the channel only from Running. The state always ends as Stopped, so a proxy that
        /// was opened but never initialized moves to Stopped without Stop being called.
        /// </summary>
        public void Shutdown()
        {
            if (State == eState.Running)
            {
                Proxy.Stop();
            }
            State = eState.Stopped;
        }

        /// <summary>
        /// Every read calls UpdateServerStatus, which sends pings, so this getter can block for up
        /// to about 10 seconds.
        /// </summary>
        public ServerStatus Status
        {
            get
            {
                UpdateServerStatus();
                return mServerStatus;
            }
        }

        /// <summary>
        /// Also pings first, so reading Status and then InformationalMessage makes two separate
        /// exchanges.
        /// </summary>
        public string InformationalMessage
        {
            get
            {
                UpdateServerStatus();
                return mInformationalMessage;
            }
        }

        /// <summary>
        /// Holds its default value until Initialize or UpdateServerStatus assigns it.
        /// </summary>
        ServerStatus mServerStatus;

        /// <summary>
        /// Sends pings with a 500 ms timeout until one send completes without throwing, within a 10
        /// second window. It returns after that first completed send even when the reply is not an
        /// Acknowledgement, in which case both fields keep their old values. Only if every attempt
        /// throws until the deadline does it record Faulted with a fixed message.
        /// </summary>
        void UpdateServerStatus()
        {
            int messageId = 1;
            DateTime endTime = DateTime.Now + TimeSpan.FromSeconds(10);
            TimeSpan timeout = TimeSpan.FromMilliseconds(500);
            Ping pingMessage = new Ping();
            while (DateTime.Now <= endTime)
            {
                pingMessage.Id = messageId.ToString();
                try
                {
                    IMessagePayload reply = Proxy.SendMessageWaitForReply(pingMessage, timeout);
                    if (reply.MessageType == Messages.eMessageType.Acknowledgement)
                    {
                        PingAcknowledgement result = reply as PingAcknowledgement;
                        if (null != result)
                        {
                            mServerStatus = Translate(result.ServerStatus);
                            mInformationalMessage = result.InformationalMessage;
                        }
                    }
                    return;
                }
                catch
                {
                }
                ++messageId;
            }
            mServerStatus = ServerStatus.Faulted;
            mInformationalMessage = "The CIU Server failed to respond to a Ping message";
        }

        /// <summary>
        /// Translates the local message server status enum to the public enum
        /// interface where the public enum interface participates in API versioning
        /// while the local message version does not. 
        /// 
        /// e.g. if Ping count is included in a message in a later version
        /// of the software, the messaging will need to be versioned and a standard
        /// enum will not match the message payload
        /// </summary>
        private static ServerStatus Translate(Messages.eServerStatus replyMsgServerStatus)
        {
            // Maps each of the four known values one-to-one. Any other value throws
            // ArgumentOutOfRangeException, which the bare catch blocks in Initialize and
            // UpdateServerStatus absorb by pinging again.
            switch (replyMsgServerStatus)
            {
                case Messages.eServerStatus.Running:
                    return ServerStatus.Running;
                case Messages.eServerStatus.Shutdown:
                    return ServerStatus.Shutdown;
                case Messages.eServerStatus.Faulted:
                    return ServerStatus.Faulted;
                case Messages.eServerStatus.Initializing:
                    return ServerStatus.Initializing;
                default:
                    throw new ArgumentOutOfRangeException("replyMsgServerStatus", replyMsgServerStatus, null);
            }
        }

        #region IDdsConfig

        /// <summary>
        /// A query request (Query true) that reads OutputEnabled from the
        /// DdsConfigurationAcknowledgement. All DDS members throw ApplicationException on an Error
        /// reply and do not wrap timeouts.
        /// </summary>
        public bool IsEnabled(DdsChannel channel)
        {
            var request = new DdsConfigurationRequest { Query = true, DdsChannel = (int) channel};
            var reply = Proxy.SendMessageWaitForReply(request, standardTimeout);
            if (reply.MessageType == Messages.eMessageType.Error)
            {
                throw new ApplicationException((reply as ErrorMessage)?.Message);
            }

            var response = reply as DdsConfigurationAcknowledgement;
            return response.OutputEnabled;
        }

        /// <summary>
        /// A set request changes one field. OutputEnabled carries the bool's text ("True" or
        /// "False"), while Amplitude and Frequency carry NaN placeholders.
        /// </summary>
        public void Enable(DdsChannel channel, bool value)
        {
            var request = new DdsConfigurationRequest
            {
                Query = false,
                DdsChannel = (int) channel,
                OutputEnabled = value.ToString(),
                Amplitude = double.NaN,
                Frequency = double.NaN
            };

            var reply = Proxy.SendMessageWaitForReply(request, standardTimeout);
            if (reply.MessageType == Messages.eMessageType.Error)
            {
                throw new ApplicationException((reply as ErrorMessage)?.Message);
            }
        }

        /// <summary>
        /// Sends the same query as IsEnabled and Amplitude, so reading all three values costs three
        /// round trips.
        /// </summary>
        public double Frequency(DdsChannel channel)
        {
            var request = new DdsConfigurationRequest { Query = true, DdsChannel = (int)channel };
            var reply = Proxy.SendMessageWaitForReply(request, standardTimeout);
            if (reply.MessageType == Messages.eMessageType.Error)
            {
                throw new ApplicationException((reply as ErrorMessage)?.Message);
            }

            var response = reply as DdsConfigurationAcknowledgement;
            return response.Frequency;
        }

        /// <summary>
        /// Frequency carries the new value, with OutputEnabled left as an empty string and
        /// Amplitude as NaN.
        /// </summary>
        public void Frequency(DdsChannel channel, double frequency)
        {
            var request = new DdsConfigurationRequest
            {
                Query = false,
                DdsChannel = (int)channel,
                OutputEnabled = String.Empty,
                Amplitude = double.NaN,
                Frequency = frequency
            };

            var reply = Proxy.SendMessageWaitForReply(request, standardTimeout);
            if (reply.MessageType == Messages.eMessageType.Error)
            {
                throw new ApplicationException((reply as ErrorMessage)?.Message);
            }
        }

        /// <summary>
        /// The limits request names its property as the text "Frequency". Both out values come from
        /// one DdsLimitsAcknowledgement.
        /// </summary>
        public void FrequencyLimits(DdsChannel channel, out double min, out double max)
        {
            var request = new DdsLimitsRequest() {  DdsChannel = (int)channel, Property = "Frequency" };
            var reply = Proxy.SendMessageWaitForReply(request, standardTimeout);
            if (reply.MessageType == Messages.eMessageType.Error)
            {
                throw new ApplicationException((reply as ErrorMessage)?.Message);
            }

            var response = reply as DdsLimitsAcknowledgement;
            min = response.Minimum;
            max = response.Maximum;
        }

        /// <summary>
        /// Sends the same query as IsEnabled and Frequency but returns the Amplitude field.
        /// </summary>
        public double Amplitude(DdsChannel channel)
        {
            var request = new DdsConfigurationRequest { Query = true, DdsChannel = (int)channel };
            var reply = Proxy.SendMessageWaitForReply(request, standardTimeout);
            if (reply.MessageType == Messages.eMessageType.Error)
            {
                throw new ApplicationException((reply as ErrorMessage)?.Message);
            }

            var response = reply as DdsConfigurationAcknowledgement;
            return response.Amplitude;
        }

        /// <summary>
        /// Amplitude carries the new value, with OutputEnabled left as an empty string and
        /// Frequency as NaN.
        /// </summary>
        public void Amplitude(DdsChannel channel, double amplitude)
        {
            var request = new DdsConfigurationRequest
            {
                Query = false,
                DdsChannel = (int)channel,
                OutputEnabled = String.Empty,
                Amplitude = amplitude,
                Frequency = double.NaN
            };

            var reply = Proxy.SendMessageWaitForReply(request, standardTimeout);
            if (reply.MessageType == Messages.eMessageType.Error)
            {
                throw new ApplicationException((reply as ErrorMessage)?.Message);
            }
        }

        /// <summary>
        /// Works the same way as FrequencyLimits, with the property named "Amplitude".
        /// </summary>
        public void AmplitudeLimits(DdsChannel channel, out double min, out double max)
        {
            var request = new DdsLimitsRequest() { DdsChannel = (int)channel, Property = "Amplitude" };
            var reply = Proxy.SendMessageWaitForReply(request, standardTimeout);
            if (reply.MessageType == Messages.eMessageType.Error)
            {
                throw new ApplicationException((reply as ErrorMessage)?.Message);
            }

            var response = reply as DdsLimitsAcknowledgement;
            min = response.Minimum;
            max = response.Maximum;
        }

        #endregion

        /// <summary>
        /// Sends the client id and head count. Only error replies and timeouts are checked, and the
        /// content of a successful reply is not read.
        /// </summary>
        public void RegisterClient(string id, int heads)
        {
            RegisterClient request = new RegisterClient { Id = id, Heads = heads };

            try
            {
                IMessagePayload reply = Proxy.SendMessageWaitForReply(request, standardTimeout);
                if (reply.MessageType == Messages.eMessageType.Error)
                {
                    throw new CiuFaultException((reply as ErrorMessage).Message);
                }
            }
            catch (TimeoutException ex)
            {
                throw new CiuFaultException("A timeout occurred communicating with the CIU.", ex);
            }
        }

        public List<Hashtable> GetPortConfiguration(string id)
        {
            GetPortConfiguration request = new GetPortConfiguration { Id = id };

            try
            {
                IMessagePayload reply = Proxy.SendMessageWaitForReply(request, standardTimeout);
                if (reply.MessageType == Messages.eMessageType.Error)
                {
                    throw new CiuFaultException((reply as ErrorMessage).Message);
                }
                PortConfiguration message = reply as PortConfiguration;
                // Capacity is pre-sized to the number of ports, with one Hashtable added per port.
                var results = new List<Hashtable>(message.Ports.Count);
                foreach (var port in message.Ports)
                {
                    Hashtable entry = new Hashtable();
                    foreach (var key in port.Keys)
                    {
                        object value;
                        switch (key)
                        {
                            case "MinFreq":
                            case "MaxFreq":
                            case "AmplitudeMax":
                                {
                                    value = Convert.ToDouble(port[key]);
                                    break;
                                }
                            default:
                                value = port[key];
                                break;
                        }
                        entry.Add(key, value);
                    }
                    results.Add(entry);
                }
                return results;
            }
            catch (TimeoutException ex)
            {
                throw new CiuFaultException("A timeout occurred communicating with the CIU.", ex);
            }
        }

        /// <summary>
        /// The level is sent unchanged, with no range check on this side.
        /// </summary>
        public void SetMaximumInputPower(double level)
        {
            SetMaximumInputPower request = new SetMaximumInputPower { Level = level };

            try
            {
                IMessagePayload reply = Proxy.SendMessageWaitForReply(request, standardTimeout);
                if (reply.MessageType == Messages.eMessageType.Error)
                {
                    throw new CiuFaultException((reply as ErrorMessage).Message);
                }
            }
            catch (TimeoutException ex)
            {
                throw new CiuFaultException("A timeout occurred communicating with the CIU.", ex);
            }
        }

        /// <summary>
        /// Always throws for this proxy; nothing is sent.
        /// </summary>
        public void UpdateFpga(int index, string file)
        {
            throw new NotSupportedException("This feature is not supported for remote operation");
        }

        /// <summary>
        /// Always throws for this proxy; nothing is sent.
        /// </summary>
        public void UpdateFw(int index, string file)
        {
            throw new NotSupportedException("This feature is not supported for remote operation");
        }

        /// <summary>
        /// Sends the integer offset for the given id and path. Success is judged only by the
        /// absence of an Error reply.
        /// </summary>
        public void SetAttModOffset(string id, string path, int offset)
        {
            SetAttModOffset request = new SetAttModOffset { Id = id, Path = path, Offset = offset };

            try
            {
                IMessagePayload reply = Proxy.SendMessageWaitForReply(request, standardTimeout);
                if (reply.MessageType == Messages.eMessageType.Error)
                {
                    throw new CiuFaultException((reply as ErrorMessage).Message);
                }
            }
            catch (TimeoutException ex)
            {
                throw new CiuFaultException("A timeout occurred communicating with the CIU.", ex);
            }
        }

        /// <summary>
        /// The reply's Status field is a JSON string. The reply's MessageType chooses which of the
        /// two concrete status classes Newtonsoft.Json deserializes it into. Any other reply type
        /// throws ApplicationException, which is not wrapped in CiuFaultException.
        /// </summary>
        public ISystemStatus SystemStatus()
        {
            SystemStatus request = new SystemStatus();

            try
            {
                IMessagePayload reply = Proxy.SendMessageWaitForReply(request, standardTimeout);
                if (reply.MessageType == Messages.eMessageType.Error)
                {
                    throw new CiuFaultException((reply as ErrorMessage).Message);
                }

                switch (reply.MessageType)
                {
                    case Messages.eMessageType.SystemStatusE7770:
                        return JsonConvert.DeserializeObject<E7770BasedCIUSystemStatus>((reply as SystemStatusE7770Acknowledgement).Status);
                    case Messages.eMessageType.SystemStatus:
                        return JsonConvert.DeserializeObject<S9100ASystemStatus>((reply as SystemStatusAcknowledgement).Status);
                    default:
                        throw new ApplicationException(string.Format("Received an unexpected message response {0}", reply.MessageType));
                }
            }
            catch (TimeoutException ex)
            {
                throw new CiuFaultException("A timeout occurred communicating with the CIU.", ex);
            }
        }

        /// <summary>
        /// Fetched from the server on every get with nothing cached, and the reply's dictionary is
        /// returned as is.
        /// </summary>
        public Dictionary<string, string> Characteristics
        {
            get
            {
                try
                {
                    CharacteristicsRequestMessage request = new CharacteristicsRequestMessage();
                    IMessagePayload reply = Proxy.SendMessageWaitForReply(request, standardTimeout);
                    if (reply.MessageType == Messages.eMessageType.Error)
                    {
                        throw new CiuFaultException((reply as ErrorMessage).Message);
                    }
                    return (reply as CharacteristicsAcknowledgementMessage).Characteristics;
                }
                catch (TimeoutException ex)
                {
                    throw new CiuFaultException("A timeout occurred communicating with the CIU.", ex);
                }
            }
        }

        /// <summary>
        /// Uses the Uplink direction and returns Voltage from a DetectorVoltagePower reply. The
        /// same reply type also serves TxPathDetectorCalibratedPower, which reads its Power field,
        /// and MeasureTxPowerDetector.
        /// </summary>
        public double TxPathDetectorTargetVoltage(string id, string path, double frequency)
        {
            DetectorTargetVoltage request = new DetectorTargetVoltage { Direction = eDirection.Uplink, Id = id, Path = path, Frequency = frequency };
            try
            {
                IMessagePayload reply = Proxy.SendMessageWaitForReply(request, standardTimeout);
                if (reply.MessageType == Messages.eMessageType.Error)
                {
                    throw new CiuFaultException((reply as ErrorMessage).Message);
                }
                DetectorVoltagePower message = reply as DetectorVoltagePower;
                return message.Voltage;
            }
            catch (TimeoutException ex)
            {
                throw new CiuFaultException("A timeout occurred communicating with the CIU.", ex);
            }
        }

        /// <summary>
        /// The receive-path counterpart always throws here; nothing is sent.
        /// </summary>
        public double RxPathDetectorTargetVoltage(string id, string path, double frequency)
        {
            throw new NotSupportedException("This feature is not supported for remote operation");
        }

        /// <summary>
        /// Sends the uplink detector request for the frequency and returns the Power field of the
        /// shared DetectorVoltagePower reply.
        /// </summary>
        public double TxPathDetectorCalibratedPower(string id, string path, double frequency)
        {
            DetectorCalibratedPower request = new DetectorCalibratedPower { Direction = eDirection.Uplink, Id = id, Path = path, Frequency = frequency };

            try
            {
                IMessagePayload reply = Proxy.SendMessageWaitForReply(request, standardTimeout);
                if (reply.MessageType == Messages.eMessageType.Error)
                {
                    throw new CiuFaultException((reply as ErrorMessage).Message);
                }
                DetectorVoltagePower message = reply as DetectorVoltagePower;
                return message.Power;
            }
            catch (TimeoutException ex)
            {
                throw new CiuFaultException("A timeout occurred communicating with the CIU.", ex);
            }
        }

        /// <summary>
        /// Always throws for this proxy; nothing is sent.
        /// </summary>
        public double RxPathDetectorCalibratedPower(string id, string path, double frequency)
        {
            throw new NotSupportedException("This feature is not supported for remote operation");
        }

        /// <summary>
        /// Takes a live uplink detector reading and returns its Voltage, not Power.
        /// </summary>
        public double MeasureTxPowerDetector(string id, string path)
        {
            MeasureDetector request = new MeasureDetector { Direction = eDirection.Uplink, Id = id, Path = path };
            try
            {
                IMessagePayload reply = Proxy.SendMessageWaitForReply(request, standardTimeout);
                if (reply.MessageType == Messages.eMessageType.Error)
                {
                    throw new CiuFaultException((reply as ErrorMessage).Message);
                }
                DetectorVoltagePower message = reply as DetectorVoltagePower;
                return message.Voltage;
            }
            catch (TimeoutException ex)
            {
                throw new CiuFaultException("A timeout occurred communicating with the CIU.", ex);
            }
        }

        /// <summary>
        /// Sends the loopback flag for the given id and path. Only error replies and timeouts are
        /// checked.
        /// </summary>
        public void SetIfLoopback(string id, string path, bool value)
        {
            SetIfLoopback request = new SetIfLoopback { Id = id, Path = path, Loopback = value };
            
            try
            {
                IMessagePayload reply = Proxy.SendMessageWaitForReply(request, standardTimeout);
                if (reply.MessageType == Messages.eMessageType.Error)
                {
                    throw new CiuFaultException((reply as ErrorMessage).Message);
                }
            }
            catch (TimeoutException ex)
            {
                throw new CiuFaultException("A timeout occurred communicating with the CIU.", ex);
            }
        }

        /// <summary>
        /// Reads and writes a named diagnostic property whose value travels as text. The setter
        /// sends bool.ToString ("True" or "False"), and the getter uses bool.Parse, which accepts
        /// those strings in any letter case. A non-error reply of another type reads as false.
        /// </summary>
        public bool UseTemperatureCompensation
        {
            get
            {
                Messages.GetDiagnosticProperty request = new Messages.GetDiagnosticProperty { Name = "UseTemperatureCompensation" };
                try
                {
                    IMessagePayload reply = Proxy.SendMessageWaitForReply(request, standardTimeout);
                    if (reply.MessageType == Messages.eMessageType.Error)
                    {
                        throw new CiuFaultException((reply as ErrorMessage)?.Message);
                    }
                    Messages.GetDiagnosticPropertyAcknowledgement message = reply as Messages.GetDiagnosticPropertyAcknowledgement;
                    if (message != null)
                    {
                        return bool.Parse(message.Value);
                    }
                    return false;
                }
                catch (TimeoutException ex)
                {
                    throw new CiuFaultException("A timeout occurred communicating with the CIU.", ex);
                }
            }
            set
            {
                Messages.SetDiagnosticProperty request = new Messages.SetDiagnosticProperty { Name = "UseTemperatureCompensation", Value = value.ToString() };
                try
                {
                    IMessagePayload reply = Proxy.SendMessageWaitForReply(request, standardTimeout);
                    if (reply.MessageType == Messages.eMessageType.Error)
                    {
                        throw new CiuFaultException((reply as ErrorMessage)?.Message);
                    }
                }
                catch (TimeoutException ex)
                {
                    throw new CiuFaultException("A timeout occurred communicating with the CIU.", ex);
                }
            }
        }

        /// <summary>
        /// Uses the two-minute longTimeout instead of the standard 10 seconds.
        /// </summary>
        public void ResynchronizeClocks()
        {
            Messages.ResynchronizeClocksRequest request = new Messages.ResynchronizeClocksRequest();
            try
            {
                IMessagePayload reply = Proxy.SendMessageWaitForReply(request, longTimeout);
                if (reply.MessageType == Messages.eMessageType.Error)
                {
                    throw new CiuFaultException((reply as ErrorMessage).Message);
                }
            }
            catch (TimeoutException ex)
            {
                throw new CiuFaultException("A timeout occurred communicating with the CIU.", ex);
            }
        }

        /// <summary>
        /// Uses the same diagnostic-property exchange as UseTemperatureCompensation but is
        /// read-only and returns false on an Error reply instead of throwing. Initialize and
        /// EndSequenceDefinitionAndProgram read it, each read being a separate round trip.
        /// </summary>
        public bool UseDutIFTddPort
        {
            get
            {
                Messages.GetDiagnosticProperty request = new Messages.GetDiagnosticProperty { Name = "UseDutIFTddPort" };
                try
                {
                    IMessagePayload reply = Proxy.SendMessageWaitForReply(request, standardTimeout);
                    if (reply.MessageType == Messages.eMessageType.Error)
                    {
                        // This call is not supported in older versions of the CIU -  return false to indicate that no the instrument is not
                        // in the use Dut If Port mode.
                        return false;
                    }
                    Messages.GetDiagnosticPropertyAcknowledgement message = reply as Messages.GetDiagnosticPropertyAcknowledgement;
                    if (message != null)
                    {
                        return bool.Parse(message.Value);
                    }
                    return false;
                }
                catch (TimeoutException ex)
                {
                    throw new CiuFaultException("A timeout occurred communicating with the CIU.", ex);
                }
            }
        }

        /// <summary>
        /// The reply's Values array holds rows of Header.Length columns, one after another. The
        /// loop steps one row at a time and builds a BandDefinition from the first three columns,
        /// converting the third to an int. For example, 3 header names and 6 values give 2 bands,
        /// from indices 0 to 2 and 3 to 5. The values out parameter receives the header names. A
        /// reply of any other type, including an error, throws the fixed message.
        /// </summary>
        public void ConversionBandDefinitions(string id, out List<string> values, out List<BandDefinition> bands)
        {
            Messages.BandDefinitionRequest request = new Messages.BandDefinitionRequest { Id = id };
            try
            {
                Messages.BandDefinitionAcknowledgement message = Proxy.SendMessageWaitForReply(request, standardTimeout) as Messages.BandDefinitionAcknowledgement;
                if (message == null)
                {
                    throw new CiuFaultException("The band definition request wasn't handled by the CIU Service");
                }
                values = new List<string>(message.Header);
                bands = new List<BandDefinition>();
                for (int index = 0; index < message.Values.Length; index += message.Header.Length)
                {
                    bands.Add(new BandDefinition(message.Values[index], message.Values[index + 1], Convert.ToInt32(message.Values[index + 2])));
                }
            }
            catch (TimeoutException ex)
            {
                throw new CiuFaultException("A timeout occurred communicating with the CIU.", ex);
            }
        }

        /// <summary>
        /// Sent with an empty Id. A reply that is neither an error nor a
        /// ReferenceLockedAcknowledgement reads as false.
        /// </summary>
        public bool Locked
        {
            get
            {
                var request = new Messages.ReferenceLocked
                {
                    Id = string.Empty
                };

                var reply = Proxy.SendMessageWaitForReply(request, standardTimeout);
                if (reply.MessageType == Messages.eMessageType.Error)
                {
                    throw new ApplicationException((reply as ErrorMessage)?.Message);
                }


                return (reply as Messages.ReferenceLockedAcknowledgement)?.Locked ?? false;
            }
        }

        /// <summary>
        /// The source can only be set, since there is no getter. The value is sent as given with an
        /// empty Id.
        /// </summary>
        public ReferenceSource Source
        {
            set
            {
                var request = new Messages.SetReferenceSource
                {
                    Id = string.Empty,
                    Source = value
                };

                var reply = Proxy.SendMessageWaitForReply(request, standardTimeout);
                if (reply.MessageType == Messages.eMessageType.Error)
                {
                    throw new ApplicationException((reply as ErrorMessage)?.Message);
                }
            }
        }

        /// <summary>
        /// names is null when the reply is not a GetLatchNamesResponse.
        /// </summary>
        public void GetLatchNames(out string[] names)
        {
            var request = new Messages.GetLatchNames
            {
                Id = string.Empty
            };

            var reply = Proxy.SendMessageWaitForReply(request, standardTimeout);
            if (reply.MessageType == Messages.eMessageType.Error)
            {
                throw new ApplicationException((reply as ErrorMessage)?.Message);
            }


            names = (reply as Messages.GetLatchNamesResponse)?.Names;
        }

        /// <summary>
        /// Sets the lock state of the latch with the given name. Only an Error reply is treated as
        /// failure.
        /// </summary>
        public void WriteLatchLock(string name, bool state)
        {
            var request = new Messages.WriteLatchLock
            {
                Name = name,
                State = state
            };

            var reply = Proxy.SendMessageWaitForReply(request, standardTimeout);
            if (reply.MessageType == Messages.eMessageType.Error)
            {
                throw new ApplicationException((reply as ErrorMessage)?.Message);
            }
        }

        /// <summary>
        /// Writes the full 64-bit value to the latch with the given name.
        /// </summary>
        public void WriteLatch(string name, ulong value)
        {
            var request = new Messages.WriteLatch
            {
                Name = name,
                Value = value
            };

            var reply = Proxy.SendMessageWaitForReply(request, standardTimeout);
            if (reply.MessageType == Messages.eMessageType.Error)
            {
                throw new ApplicationException((reply as ErrorMessage)?.Message);
            }
        }

        /// <summary>
        /// Reads the latch value from a ReadLatchAcknowledgement reply.
        /// </summary>
        public void ReadLatch(string name, out ulong value)
        {
            var request = new Messages.ReadLatch
            {
                Name = name
            };

            var reply = Proxy.SendMessageWaitForReply(request, standardTimeout);
            if (reply.MessageType == Messages.eMessageType.Error)
            {
                throw new ApplicationException((reply as ErrorMessage)?.Message);
            }


            value = (reply as Messages.ReadLatchAcknowledgement).Value;
        }

        /// <summary>
        /// Reads the lock state from a ReadLatchLockAcknowledgement reply.
        /// </summary>
        public void ReadLatchLock(string name, out bool state)
        {
            var request = new Messages.ReadLatchLock
            {
                Name = name
            };

            var reply = Proxy.SendMessageWaitForReply(request, standardTimeout);
            if (reply.MessageType == Messages.eMessageType.Error)
            {
                throw new ApplicationException((reply as ErrorMessage)?.Message);
            }


            state = (reply as Messages.ReadLatchLockAcknowledgement).State;
        }

        /// <summary>
        /// Returns true whenever no exception is thrown. Failure surfaces only as an
        /// ApplicationException.
        /// </summary>
        public bool GetAnalogTestPoints(out string[] names)
        {
            var request = new Messages.GetAnalogTestPoints();

            var reply = Proxy.SendMessageWaitForReply(request, standardTimeout);
            if (reply.MessageType == Messages.eMessageType.Error)
            {
                throw new ApplicationException((reply as ErrorMessage)?.Message);
            }
            var response = reply as Messages.GetAnalogTestPointsAcknowledgement;
            names = response.Names;

            return true;
        }

        /// <summary>
        /// Same contract as GetAnalogTestPoints: true on any non-error reply, with the reading in
        /// value.
        /// </summary>
        public bool MeasureAnalogTestPoint(string name, out double value)
        {
            var request = new Messages.MeasureAnalogTestPoint
            {
                Name = name
            };

            var reply = Proxy.SendMessageWaitForReply(request, standardTimeout);
            if (reply.MessageType == Messages.eMessageType.Error)
            {
                throw new ApplicationException((reply as ErrorMessage)?.Message);
            }
            var response = reply as Messages.MeasureAnalogTestPointAcknowledgement;
            value = response.Value;

            return true;
        }

        /// <summary>
        /// A single-entry read sends the same index as both start and end and returns element 0 of
        /// the reply. For example, index 7 requests 7 to 7. It uses standardTimeout, unlike the
        /// range overload.
        /// </summary>
        public bool ReadCalTable(int table, int index, out double value)
        {
            var request = new Messages.ReadCalTableMessage
            {
                Table = table,
                StartIndex = index,
                EndIndex = index
            };

            var reply = Proxy.SendMessageWaitForReply(request, standardTimeout);
            if (reply.MessageType == Messages.eMessageType.Error)
            {
                throw new ApplicationException((reply as ErrorMessage)?.Message);
            }
            var response = reply as Messages.ReadCalTableAcknowledgement;
            value = response.Values[0];

            return true;
        }

        /// <summary>
        /// Returns the reply's array as received. Its length is whatever the server sends for the
        /// startIndex to endIndex request.
        /// </summary>
        public bool ReadCalTable(int table, int startIndex, int endIndex, out double[] values)
        {
            var request = new Messages.ReadCalTableMessage
            {
                Table = table,
                StartIndex = startIndex,
                EndIndex = endIndex
            };

            // Use the longer timeout for communication because of the VXG format load times
            var reply = Proxy.SendMessageWaitForReply(request, longTimeout);
            if (reply.MessageType == Messages.eMessageType.Error)
            {
                throw new ApplicationException((reply as ErrorMessage)?.Message);
            }
            var response = reply as Messages.ReadCalTableAcknowledgement;
            values = response.Values;

            return true;
        }

        /// <summary>
        /// Wraps the value in a one-element array with matching start and end indices. It returns
        /// true only if the reply is a WriteCalTableAcknowledgement, so any other non-error reply
        /// yields false.
        /// </summary>
        public bool WriteCalTable(int table, int index, double value)
        {
            var request = new Messages.WriteCalTableMessage
            {
                Table = table,
                StartIndex = index,
                EndIndex = index,
                Values = new double[] { value }
            };

            var reply = Proxy.SendMessageWaitForReply(request, standardTimeout);
            if (reply.MessageType == Messages.eMessageType.Error)
            {
                throw new ApplicationException((reply as ErrorMessage)?.Message);
            }

            return (reply is Messages.WriteCalTableAcknowledgement);
        }

        /// <summary>
        /// The values array is sent as given, with no check here that its length matches endIndex
        /// minus startIndex plus one.
        /// </summary>
        public bool WriteCalTable(int table, int startIndex, int endIndex, double[] values)
        {
            var request = new Messages.WriteCalTableMessage
            {
                Table = table,
                StartIndex = startIndex,
                EndIndex = endIndex,
                Values = values
            };

            // Use the longer timeout for communication because of the VXG format load times
            var reply = Proxy.SendMessageWaitForReply(request, longTimeout);
            if (reply.MessageType == Messages.eMessageType.Error)
            {
                throw new ApplicationException((reply as ErrorMessage)?.Message);
            }

            return (reply is Messages.WriteCalTableAcknowledgement);
        }

        /// <summary>
        /// True whenever the reply is not an Error. Any error text from the acknowledgement comes
        /// back through errStr, so callers must inspect errStr to learn the outcome.
        /// </summary>
        public bool ManageCalTable(int table, CalTableOperation operation, out string errStr)
        {
            var request = new Messages.ManageCalTableMessage
            {
                Table = table,
                Operation = operation,
            };

            // Use the longer timeout for communication because of the VXG format load times
            var reply = Proxy.SendMessageWaitForReply(request, longTimeout);
            if (reply.MessageType == Messages.eMessageType.Error)
            {
                throw new ApplicationException((reply as ErrorMessage)?.Message);
            }

            var response = reply as Messages.ManageCalTableAcknowledgement;
            errStr = response.ErrorString;

            return true;
        }

        #region ISequencing
        /// <summary>
        /// Caching is switched off before the request is sent, so it stays off even if this call
        /// throws. Any reply other than SequenceBeginAcknowledgement throws, carrying the
        /// ErrorMessage text or null.
        /// </summary>
        public void BeginSequenceDefinition(string id, string path, SequenceConversionMode mode)
        {
            SequenceBeginRequest request = new SequenceBeginRequest { Id = id, Path = path, Mode = mode };
            this.CachingEnabled = false; // the sequence should fully reset the digital back end to a known state - so disable the state caching mechanism.
            
            try
            {
                IMessagePayload reply = Proxy.SendMessageWaitForReply(request, standardTimeout);
                if (Messages.eMessageType.SequenceBeginAcknowledgement == reply.MessageType)
                {
                    return;
                }
                throw new CiuFaultException((reply as ErrorMessage)?.Message);
            }
            catch (TimeoutException ex)
            {
                throw new CiuFaultException("A timeout occurred communicating with the CIU.", ex);
            }
        }

        /// <summary>
        /// Reading UseDutIFTddPort sends its own request before the end request, so this method
        /// makes two round trips. Caching is re-enabled even if the end request then fails.
        /// </summary>
        public void EndSequenceDefinitionAndProgram(string id, string path, SequenceTrigger trigger)
        {
            SequenceEndRequest request = new SequenceEndRequest { Id = id, Path = path, Trigger = trigger };
            this.CachingEnabled = !UseDutIFTddPort; // Enable the cache in all but the TDD mode. In TDD mode - the caching will be controlled by single 
                                                    // mode calls to the CIU like SetIfLoopBack and SelectPath

            try
            {
                IMessagePayload reply = Proxy.SendMessageWaitForReply(request, standardTimeout);
                if (Messages.eMessageType.SequenceEndAcknowledgement == reply.MessageType)
                {
                    return;
                }
                throw new CiuFaultException((reply as ErrorMessage)?.Message);
            }
            catch (TimeoutException ex)
            {
                throw new CiuFaultException("A timeout occurred communicating with the CIU.", ex);
            }
        }

        /// <summary>
        /// Succeeds only on a SequenceStartAcknowledgement; any other reply throws.
        /// </summary>
        public void StartSequencer(string id, string path, SequenceConversionMode mode)
        {
            SequenceStartRequest request = new SequenceStartRequest { Id = id, Path = path, Mode = mode };
            try
            {
                IMessagePayload reply = Proxy.SendMessageWaitForReply(request, standardTimeout);
                if (Messages.eMessageType.SequenceStartAcknowledgement == reply.MessageType)
                {
                    return;
                }
                throw new CiuFaultException((reply as ErrorMessage)?.Message);
            }
            catch (TimeoutException ex)
            {
                throw new CiuFaultException("A timeout occurred communicating with the CIU.", ex);
            }
        }

        /// <summary>
        /// Succeeds only on a SequenceStopAcknowledgement; any other reply throws.
        /// </summary>
        public void StopSequencer(string id, string path, SequenceConversionMode mode)
        {
            SequenceStopRequest request = new SequenceStopRequest { Id = id, Path = path, Mode = mode};
            try
            {
                IMessagePayload reply = Proxy.SendMessageWaitForReply(request, standardTimeout);
                if (Messages.eMessageType.SequenceStopAcknowledgement == reply.MessageType)
                {
                    return ;
                }
                throw new CiuFaultException((reply as ErrorMessage)?.Message);
            }
            catch (TimeoutException ex)
            {
                throw new CiuFaultException("A timeout occurred communicating with the CIU.", ex);
            }
        }

        /// <summary>
        /// Returns the flag only when both the message type and the cast match. Every other case
        /// falls through to the CiuFaultException.
        /// </summary>
        public bool IsSequencerRunning(string id, string path, SequenceConversionMode mode)
        {
            SequenceRunningRequest request = new SequenceRunningRequest { Id = id, Path = path, Mode = mode };
            try
            {
                IMessagePayload reply = Proxy.SendMessageWaitForReply(request, standardTimeout);
                if (Messages.eMessageType.SequenceRunningAcknowledgement == reply.MessageType)
                {
                    SequenceRunningAcknowledgement response = reply as SequenceRunningAcknowledgement;
                    if (response != null)
                    {
                        return response.IsSequencerRunning;
                    }
                }
                throw new CiuFaultException((reply as ErrorMessage)?.Message);
            }
            catch (TimeoutException ex)
            {
                throw new CiuFaultException("A timeout occurred communicating with the CIU.", ex);
            }
        }

        /// <summary>
        /// Returns CurrentStep from a SequenceStepAcknowledgement. Any other reply throws, carrying
        /// the ErrorMessage text or null.
        /// </summary>
        public int CurrentSequenceStep(string id, string path, SequenceConversionMode mode)
        {
            SequenceStepRequest request = new SequenceStepRequest { Id = id, Path = path, Mode = mode };
            try
            {
                IMessagePayload reply = Proxy.SendMessageWaitForReply(request, standardTimeout);
                if (Messages.eMessageType.SequenceStepAcknowledgement == reply.MessageType)
                {
                    Messages.SequenceStepAcknowledgement response = reply as Messages.SequenceStepAcknowledgement;
                    if (response != null)
                    {
                        return response.CurrentStep;
                    }
                }
                throw new CiuFaultException((reply as ErrorMessage)?.Message);
            }
            catch (TimeoutException ex)
            {
                throw new CiuFaultException("A timeout occurred communicating with the CIU.", ex);
            }
        }
        #endregion
    }
}
