// Stand-in for the CIU service that runs on the instrument and drives its converters: it keeps what it is told
// in memory and answers each request of CiuProxy from that, over the same wire (one line of JSON a message).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Keysight.LORROVIK.CommFabric.Messages;
using Keysight.LORROVIK.CommFabric.Transport;
using Keysight.LORROVIK.mmWave.ClientProxy;
using Newtonsoft.Json;

namespace Keysight.LORROVIK.CiuServer
{
    public class CiuService
    {
        const double IfFrequency = 6e9;
        const int CalTableLength = 16;

        static readonly JsonSerializerSettings mSerializerSettings = new JsonSerializerSettings { TypeNameHandling = TypeNameHandling.Objects, SerializationBinder = new MessageBinder() };
        /// <summary>
        /// Minimum and maximum RF frequency of each path, and the sign of the IF in its LO
        /// </summary>
        static readonly Dictionary<string, double[]> mPaths = new Dictionary<string, double[]> { { "A", new[] { 24.25e9, 29.5e9, -1 } }, { "B", new[] { 37e9, 43.5e9, 1 } } };
        static readonly Dictionary<string, double> mTestPoints = new Dictionary<string, double> { { "+3V3", 3.3 }, { "+5V", 5 }, { "-5V", -5 } };
        static readonly Dictionary<string, double[]> mDdsLimits = new Dictionary<string, double[]> { { "Frequency", new[] { 1e6, 1e9 } }, { "Amplitude", new[] { 0.0, 1.0 } } };

        readonly object mLock = new object();
        readonly TcpListener mListener;
        readonly bool mE7770;
        DateTime mStarted;
        readonly HashSet<string> mClients = new HashSet<string>();
        /// <summary>
        /// The last up-conversion level of each path, what its detector sees
        /// </summary>
        readonly Dictionary<string, double> mLevels = new Dictionary<string, double>();
        readonly Dictionary<string, string> mProperties = new Dictionary<string, string> { { "UseTemperatureCompensation", "True" }, { "UseDutIFTddPort", "False" } };
        ReferenceSource mSource = ReferenceSource.Internal;
        readonly Dictionary<string, ulong> mLatches = new Dictionary<string, ulong> { { "LoAttenuator", 0 }, { "IfSwitch", 0 }, { "TxEnable", 0 } };
        readonly Dictionary<string, bool> mLatchLocks;
        readonly double[][] mCalTables = new double[4][];
        readonly double[][] mSavedCalTables = new double[4][];
        readonly DdsConfigurationAcknowledgement[] mDds = { new DdsConfigurationAcknowledgement { Frequency = 100e6, Amplitude = 0.5 }, new DdsConfigurationAcknowledgement { Frequency = 100e6, Amplitude = 0.5 } };
        string mSequencePath;
        int mDefinedSteps;
        int mProgrammedSteps;
        bool mSequencerRunning;
        int mSequenceStep;

        public CiuService(int port, bool e7770)
        {
            mListener = new TcpListener(IPAddress.Loopback, port);
            mE7770 = e7770;
            mLatchLocks = mLatches.Keys.ToDictionary(name => name, name => false);
            for (int table = 0; table < mCalTables.Length; ++table)
            {
                mCalTables[table] = new double[CalTableLength];
            }
        }

        public int Port => ((IPEndPoint)mListener.LocalEndpoint).Port;

        public static void Main(string[] args)
        {
            int port = args.Select(arg => int.TryParse(arg, out int value) ? value : 0).FirstOrDefault(value => value != 0, 5701);
            CiuService service = new CiuService(port, args.Contains("--e7770"));
            service.Start();
            Console.WriteLine($"CIU stand-in service listening on 127.0.0.1:{service.Port}");
            Thread.Sleep(Timeout.Infinite);
        }

        public void Start()
        {
            mStarted = DateTime.Now;
            mListener.Start();
            new Thread(Listen) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            mListener.Stop();
        }

        void Listen()
        {
            try
            {
                while (true)
                {
                    TcpClient client = mListener.AcceptTcpClient();
                    new Thread(() => Serve(client)) { IsBackground = true }.Start();
                }
            }
            catch (Exception ex) when (ex is SocketException || ex is ObjectDisposedException || ex is InvalidOperationException)
            {
            }
        }

        void Serve(TcpClient client)
        {
            using (client)
            {
                StreamReader reader = new StreamReader(client.GetStream());
                StreamWriter writer = new StreamWriter(client.GetStream()) { AutoFlush = true };
                try
                {
                    string line;
                    while ((line = reader.ReadLine()) != null)
                    {
                        IMessagePayload reply;
                        try
                        {
                            lock (mLock)
                            {
                                reply = Handle(JsonConvert.DeserializeObject<IMessagePayload>(line, mSerializerSettings));
                            }
                        }
                        catch (Exception ex)
                        {
                            reply = new ErrorMessage { Message = ex.Message };
                        }
                        writer.WriteLine(JsonConvert.SerializeObject(reply, mSerializerSettings));
                    }
                }
                catch (IOException)
                {
                }
            }
        }

        IMessagePayload Handle(IMessagePayload request)
        {
            switch (request)
            {
                case Ping _:
                    bool initializing = DateTime.Now - mStarted < TimeSpan.FromSeconds(1);
                    return new PingAcknowledgement
                    {
                        ServerStatus = initializing ? eServerStatus.Initializing : eServerStatus.Running,
                        InformationalMessage = initializing ? "The CIU Service is initializing" : "The CIU Service is running"
                    };
                case UpConversion up:
                    ConversionInformation upInfo = Convert(up.Path, up.Frequency, up.Level);
                    mLevels[up.Path] = up.Level;
                    return upInfo;
                case DownConversion down:
                    return Convert(down.Path, down.Frequency, down.Level);
                case SelectPath select when select.Direction == eDirection.Multiplexer:
                    bool known = select.PathSelector == "AUX1" || select.PathSelector == "AUX2";
                    return new SelectPathAcknowledgement { Success = known, ErrorMessage = known ? null : $"Unknown path selector {select.PathSelector}" };
                case SelectPath _:
                case SetAttModOffset _:
                case SetIfLoopback _:
                    Find(mPaths, ((PathMessage)request).Path, "path");
                    return new Acknowledgement();
                case GetPortFlatness flatness:
                    double[] range = Find(mPaths, flatness.Path, "path");
                    if (flatness.Path != "A")
                    {
                        return new PortFlatness { HasFlatness = false };
                    }
                    double[] frequencies = Enumerable.Range(0, 5).Select(index => range[0] + index * (range[1] - range[0]) / 4).ToArray();
                    return new PortFlatness { HasFlatness = true, Frequency = frequencies, Offsets = frequencies.Select(frequency => 0.4 * (frequency - range[0]) / 1e9).ToArray() };
                case DetectorTargetVoltage _:
                case DetectorCalibratedPower _:
                case MeasureDetector _:
                    string path = ((PathMessage)request).Path;
                    Find(mPaths, path, "path");
                    if (!mLevels.TryGetValue(path, out double level))
                    {
                        throw new InvalidOperationException($"No up-conversion on path {path}");
                    }
                    return new DetectorVoltagePower { Power = level, Voltage = Math.Pow(10, level / 20) };
                case RegisterClient register:
                    mClients.Add(register.Id);
                    return new Acknowledgement();
                case GetPortConfiguration configuration:
                    if (!mClients.Contains(configuration.Id))
                    {
                        throw new InvalidOperationException($"Client {configuration.Id} is not registered");
                    }
                    return new PortConfiguration
                    {
                        Ports = mPaths.Select(port => new Dictionary<string, string> { { "Name", port.Key }, { "MinFreq", port.Value[0].ToString() }, { "MaxFreq", port.Value[1].ToString() }, { "AmplitudeMax", "10" } }).ToList()
                    };
                case SetMaximumInputPower _:
                case ResynchronizeClocksRequest _:
                    return new Acknowledgement();
                case BandDefinitionRequest _:
                    return new BandDefinitionAcknowledgement
                    {
                        Header = new[] { "Band", "Path", "Number" },
                        Values = new[] { "n257", "A", "257", "n258", "A", "258", "n261", "A", "261", "n260", "B", "260" }
                    };
                case SystemStatus _:
                    bool locked = mSource == ReferenceSource.Internal;
                    string status = JsonConvert.SerializeObject(new { Healthy = locked, Faults = locked ? new string[0] : new[] { "The reference is not locked" } });
                    return mE7770 ? new SystemStatusE7770Acknowledgement { Status = status } : new SystemStatusAcknowledgement { Status = status };
                case CharacteristicsRequestMessage _:
                    return new CharacteristicsAcknowledgementMessage
                    {
                        Characteristics = new Dictionary<string, string> { { "Model", mE7770 ? "E7770" : "S9100A" }, { "Paths", string.Join(",", mPaths.Keys) } }
                    };
                case GetDiagnosticProperty get:
                    return new GetDiagnosticPropertyAcknowledgement { Value = Find(mProperties, get.Name, "diagnostic property") };
                case SetDiagnosticProperty set:
                    Find(mProperties, set.Name, "diagnostic property");
                    mProperties[set.Name] = set.Value;
                    return new Acknowledgement();
                case ReferenceLocked _:
                    return new ReferenceLockedAcknowledgement { Locked = mSource == ReferenceSource.Internal };
                case SetReferenceSource source:
                    mSource = source.Source;
                    return new Acknowledgement();
                case GetLatchNames _:
                    return new GetLatchNamesResponse { Names = mLatches.Keys.ToArray() };
                case WriteLatchLock writeLock:
                    Find(mLatchLocks, writeLock.Name, "latch");
                    mLatchLocks[writeLock.Name] = writeLock.State;
                    return new Acknowledgement();
                case WriteLatch write:
                    if (Find(mLatchLocks, write.Name, "latch"))
                    {
                        throw new InvalidOperationException($"Latch {write.Name} is locked");
                    }
                    mLatches[write.Name] = write.Value;
                    return new Acknowledgement();
                case ReadLatch read:
                    return new ReadLatchAcknowledgement { Value = Find(mLatches, read.Name, "latch") };
                case ReadLatchLock readLock:
                    return new ReadLatchLockAcknowledgement { State = Find(mLatchLocks, readLock.Name, "latch") };
                case GetAnalogTestPoints _:
                    return new GetAnalogTestPointsAcknowledgement { Names = mTestPoints.Keys.ToArray() };
                case MeasureAnalogTestPoint measure:
                    return new MeasureAnalogTestPointAcknowledgement { Value = Find(mTestPoints, measure.Name, "analog test point") };
                case ReadCalTableMessage read:
                    return new ReadCalTableAcknowledgement { Values = CalTable(read.Table, read.StartIndex, read.EndIndex)[read.StartIndex..(read.EndIndex + 1)] };
                case WriteCalTableMessage write:
                    Array.Copy(write.Values, 0, CalTable(write.Table, write.StartIndex, write.EndIndex), write.StartIndex, write.EndIndex - write.StartIndex + 1);
                    return new WriteCalTableAcknowledgement();
                case ManageCalTableMessage manage:
                    double[] table = CalTable(manage.Table, 0, CalTableLength - 1);
                    if (manage.Operation == CalTableOperation.Save)
                    {
                        mSavedCalTables[manage.Table] = (double[])table.Clone();
                    }
                    else if (mSavedCalTables[manage.Table] == null)
                    {
                        return new ManageCalTableAcknowledgement { ErrorString = $"No saved copy of cal table {manage.Table} to load" };
                    }
                    else
                    {
                        mSavedCalTables[manage.Table].CopyTo(table, 0);
                    }
                    return new ManageCalTableAcknowledgement { ErrorString = string.Empty };
                case DdsConfigurationRequest dds:
                    DdsConfigurationAcknowledgement channel = mDds[dds.DdsChannel];
                    if (!dds.Query)
                    {
                        channel.Frequency = double.IsNaN(dds.Frequency) ? channel.Frequency : Limit(dds.Frequency, "Frequency");
                        channel.Amplitude = double.IsNaN(dds.Amplitude) ? channel.Amplitude : Limit(dds.Amplitude, "Amplitude");
                        channel.OutputEnabled = dds.OutputEnabled == string.Empty ? channel.OutputEnabled : bool.Parse(dds.OutputEnabled);
                    }
                    return channel;
                case DdsLimitsRequest limits:
                    double[] limit = Find(mDdsLimits, limits.Property, "DDS property");
                    return new DdsLimitsAcknowledgement { Minimum = limit[0], Maximum = limit[1] };
                case SequenceBeginRequest begin:
                    Find(mPaths, begin.Path, "path");
                    mSequencePath = begin.Path;
                    mDefinedSteps = 0;
                    return new SequenceBeginAcknowledgement();
                case SequenceEndRequest end:
                    if (end.Path != mSequencePath)
                    {
                        throw new InvalidOperationException($"No sequence definition begun on path {end.Path}");
                    }
                    mProgrammedSteps = mDefinedSteps;
                    mSequencePath = null;
                    return new SequenceEndAcknowledgement();
                case SequenceStartRequest _:
                    if (mProgrammedSteps == 0)
                    {
                        throw new InvalidOperationException("No sequence is programmed");
                    }
                    mSequencerRunning = true;
                    mSequenceStep = 0;
                    return new SequenceStartAcknowledgement();
                case SequenceStopRequest _:
                    mSequencerRunning = false;
                    return new SequenceStopAcknowledgement();
                case SequenceRunningRequest _:
                    return new SequenceRunningAcknowledgement { IsSequencerRunning = mSequencerRunning };
                case SequenceStepRequest _:
                    SequenceStepAcknowledgement step = new SequenceStepAcknowledgement { CurrentStep = mSequenceStep };
                    if (mSequencerRunning)
                    {
                        mSequenceStep = (mSequenceStep + 1) % mProgrammedSteps;
                    }
                    return step;
                default:
                    throw new InvalidOperationException($"{request.MessageType} is not served");
            }
        }

        ConversionInformation Convert(string path, double frequency, double level)
        {
            double[] range = Find(mPaths, path, "path");
            if (frequency < range[0] || frequency > range[1])
            {
                throw new InvalidOperationException($"Frequency {frequency} Hz is out of the range of path {path}");
            }
            if (path == mSequencePath)
            {
                ++mDefinedSteps;
            }
            return new ConversionInformation { IfFrequency = IfFrequency, Level = level, LoFrequency = frequency + range[2] * IfFrequency, SpectrumInverted = range[2] > 0 };
        }

        double[] CalTable(int table, int startIndex, int endIndex)
        {
            if (table < 0 || table >= mCalTables.Length || startIndex < 0 || endIndex < startIndex || endIndex >= CalTableLength)
            {
                throw new InvalidOperationException($"Cal table {table} has no values {startIndex} to {endIndex}");
            }
            return mCalTables[table];
        }

        static double Limit(double value, string property)
        {
            double[] limit = mDdsLimits[property];
            if (value < limit[0] || value > limit[1])
            {
                throw new InvalidOperationException($"DDS {property} {value} is out of its limits {limit[0]} to {limit[1]}");
            }
            return value;
        }

        static T Find<T>(Dictionary<string, T> items, string name, string what)
        {
            if (name == null || !items.TryGetValue(name, out T value))
            {
                throw new InvalidOperationException($"Unknown {what} {name}");
            }
            return value;
        }
    }
}
