/*
 * Declares the client-side contract for a remote device reached by host name and port: an
 * exception type, the value types that conversion and band calls return, option enums, and one
 * interface per area of function. The areas are device lifecycle, up and down conversion,
 * auxiliary path selection, hardware configuration, internal calibration, diagnostics, reference
 * clock, DDS and sequencing. Many calls take an id and a path, the same pair that PathMessage
 * carries. Nothing here is implemented, so call order and behaviour are left to the implementers.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Keysight.LORROVIK.mmWave.Calibration;
using Keysight.LORROVIK.mmWave.Status;

namespace Keysight.LORROVIK.mmWave.ClientProxy
{
    /// <summary>
    /// Passes its message, and optionally an inner exception, straight to Exception and adds no
    /// members of its own.
    /// </summary>
    public class CiuFaultException : Exception
    {
        public CiuFaultException(string message) : base(message)
        {
        }

        public CiuFaultException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }

    public interface IFrequencyConversionInfo
    {
        double IfFrequency { get; }
        double Level { get; }
        double LoFrequency { get; }
        bool SpectrumInverted { get; }
    }

    /// <summary>
    /// A settable implementation, so a result can be filled in one field at a time and then handed
    /// out through the read-only interface.
    /// </summary>
    public class FrequencyConversionInfo : IFrequencyConversionInfo
    {
        public double IfFrequency { get; set; }
        public double Level { get; set; }
        public double LoFrequency { get; set; }
        public bool SpectrumInverted { get; set; }
    }

    /// <summary>
    /// Immutable once built: the constructor sets all three values and the properties have getters
    /// only.
    /// </summary>
    public class BandDefinition
    {
        public BandDefinition(string name, string path, int number)
        {
            Name = name;
            Path = path;
            Number = number;
        }

        public string Name { get; }
        public string Path { get; }
        public int Number { get; }
    }

    /// <summary>
    /// Member order fixes the underlying values, Internal 0 and External 1, which matters wherever
    /// the value is stored or sent as a number.
    /// </summary>
    public enum ReferenceSource
    {
        Internal,
        External
    }

    /// <summary>
    /// Dds1 is 0 and Dds2 is 1; DdsConfigurationRequest and DdsLimitsRequest carry the channel as a
    /// plain int rather than as this enum.
    /// </summary>
    public enum DdsChannel
    {
        Dds1,
        Dds2
    }

    public enum CalTableOperation
    {
        Save,
        Load
    }

    public enum SequenceConversionMode
    {
        Uplink,
        Downlink
    }

    public enum SequenceTrigger
    {
        Immediate,
        External
    }

    public interface ICiuDevice
    {
        void Open();
        /// <summary>
        /// The port defaults to 5701 when only a host name is given; the parameterless overload
        /// takes no endpoint at all.
        /// </summary>
        void Open(string hostName, int port = 5701);
        void Initialize();
        void Shutdown();
        ServerStatus Status { get; }
        string InformationalMessage { get; }
        void RegisterClient(string id, int heads);
        ISystemStatus SystemStatus();
        /// <summary>
        /// Has the same string-to-string shape as the Characteristics field of
        /// CharacteristicsAcknowledgementMessage.
        /// </summary>
        Dictionary<string, string> Characteristics { get; }
    }

    public interface IUpConverter
    {
        /// <summary>
        /// Returns the four values that ConversionInformation carries. The up direction takes an
        /// rms value, while the down direction takes papr and a terminate flag.
        /// </summary>
        IFrequencyConversionInfo ConfigureUpConversion(string id, string path, double frequency, double level, double rms);
        /// <summary>
        /// IDownConverter declares the same signature, so a class that implements both interfaces
        /// meets both with one method unless it implements them explicitly.
        /// </summary>
        void SelectPath(string id, string path);
    }

    public interface IDownConverter
    {
        IFrequencyConversionInfo ConfigureDownConversion(string id, string path, double frequency, double level, double papr, bool terminate);
        void SelectPath(string id, string path);
    }

    public interface IAuxiliaryPathMultiplexer
    {
        /// <summary>
        /// The extra pathSelector matches the PathSelector field of the SelectPath message.
        /// </summary>
        void SelectPath(string id, string path, string pathSelector);
    }

    public interface IHardwareConfig
    {
        /// <summary>
        /// Ports come back as Hashtables here, whereas the PortConfiguration message carries them
        /// as string dictionaries.
        /// </summary>
        List<Hashtable> GetPortConfiguration(string id);
        /// <summary>
        /// Results come back only through the two out lists, which C# requires every implementation
        /// to assign before it returns.
        /// </summary>
        void ConversionBandDefinitions(string id, out List<string> values, out List<BandDefinition> bands);
        void SetMaximumInputPower(double level);
        void SetAttModOffset(string id, string path, int offset);
        void UpdateFpga(int index, string file);
        void UpdateFw(int index, string file);
    }

    public interface IInternalCalibration
    {
        double TxPathDetectorTargetVoltage(string id, string path, double frequency);
        double RxPathDetectorTargetVoltage(string id, string path, double frequency);
        double TxPathDetectorCalibratedPower(string id, string path, double frequency);
        double RxPathDetectorCalibratedPower(string id, string path, double frequency);
        double MeasureTxPowerDetector(string id, string path);
        void SetIfLoopback(string id, string path, bool value);
        /// <summary>
        /// Follows the Try pattern: false means no offsets are available, and portOffsets then has
        /// only the assigned default.
        /// </summary>
        bool TryGetPortOffset(string id, string path, out PortOffset portOffsets);
        bool UseTemperatureCompensation { get; set; }
    }

    public interface IRrhDiagnostics
    {
        void GetLatchNames(out string[] names);
        void WriteLatchLock(string name, bool state);
        void WriteLatch(string name, ulong value);
        void ReadLatch(string name, out ulong value);
        void ReadLatchLock(string name, out bool state);
        bool GetAnalogTestPoints(out string[] names);
        bool MeasureAnalogTestPoint(string name, out double value);
        /// <summary>
        /// Two overloads read one cell by index or a span between startIndex and endIndex;
        /// WriteCalTable pairs with them in the same way.
        /// </summary>
        bool ReadCalTable(int table, int index, out double value);
        bool ReadCalTable(int table, int startIndex, int endIndex, out double[] values);
        bool WriteCalTable(int table, int index, double value);
        bool WriteCalTable(int table, int startIndex, int endIndex, double[] values);
        bool ManageCalTable(int table, CalTableOperation operation, out string errStr);
        bool UseDutIFTddPort { get; }
    }

    public interface IReference
    {
        bool Locked { get; }
        /// <summary>
        /// Set-only property: the source can be changed through this interface but not read back.
        /// </summary>
        ReferenceSource Source { set; }
        void ResynchronizeClocks();
    }

    public interface IDdsConfig
    {
        /// <summary>
        /// Each DDS quantity has a getter overload and a setter overload keyed by channel, and a
        /// limits call that returns min and max through out parameters.
        /// </summary>
        bool IsEnabled(DdsChannel channel);
        void Enable(DdsChannel channel, bool value);
        double Frequency(DdsChannel channel);
        void Frequency(DdsChannel channel, double frequency);
        void FrequencyLimits(DdsChannel channel, out double min, out double max);
        double Amplitude(DdsChannel channel);
        void Amplitude(DdsChannel channel, double amplitude);
        void AmplitudeLimits(DdsChannel channel, out double min, out double max);
    }

    public interface ISequencing
    {
        /// <summary>
        /// Begin takes a conversion mode but End takes a trigger and no mode, just as
        /// SequenceBeginRequest and SequenceEndRequest do.
        /// </summary>
        void BeginSequenceDefinition(string id, string path, SequenceConversionMode mode);
        void EndSequenceDefinitionAndProgram(string id, string path, SequenceTrigger trigger);
        void StartSequencer(string id, string path, SequenceConversionMode mode);
        void StopSequencer(string id, string path, SequenceConversionMode mode);
        bool IsSequencerRunning(string id, string path, SequenceConversionMode mode);
        int CurrentSequenceStep(string id, string path, SequenceConversionMode mode);
    }
}
