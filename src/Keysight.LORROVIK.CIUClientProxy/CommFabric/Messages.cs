/*
 * Defines the payloads sent as messages. Each request and reply is a plain class with settable
 * properties and reports an eMessageType that tells the receiver which class it is. By default
 * MessagePayload derives that type from the runtime class name, so a class name must match an
 * eMessageType member; a few replies whose names differ override the property. Abstract bases hold
 * shared fields: Id and Path for path-scoped calls, a conversion mode for sequencer calls, and
 * Name for latch, test point and diagnostic property calls.
 */
using System;
using System.Collections.Generic;
using Keysight.LORROVIK.mmWave.ClientProxy;

namespace Keysight.LORROVIK.CommFabric.Messages
{
    public interface IMessagePayload
    {
        eMessageType MessageType { get; }
    }

    /// <summary>
    /// Used by the Direction fields of SelectPath and the detector messages; Multiplexer sits
    /// beside the two conversion directions.
    /// </summary>
    public enum eDirection
    {
        Uplink,
        Downlink,
        Multiplexer
    }

    /// <summary>
    /// Uses the same four names as ServerStatus in the Status namespace but in a different order:
    /// Initializing is 0 here and 3 there. A numeric cast between the two therefore lands on a
    /// different state, while conversion by name matches.
    /// </summary>
    public enum eServerStatus
    {
        Initializing,
        Running,
        Faulted,
        Shutdown
    }

    /// <summary>
    /// One member for each message class, named as the class, but for the replies that report another
    /// </summary>
    public enum eMessageType
    {
        /// <summary>
        /// Reported by the empty Acknowledgement class and also by PingAcknowledgement, which
        /// overrides its type to this member.
        /// </summary>
        Acknowledgement,
        /// <summary>
        /// Has no class of this name; ErrorMessage reports it through an override.
        /// </summary>
        Error,
        UpConversion,
        DownConversion,
        /// <summary>
        /// One reply type for both UpConversion and DownConversion requests.
        /// </summary>
        ConversionInformation,
        SelectPath,
        SelectPathAcknowledgement,
        GetPortFlatness,
        PortFlatness,
        Ping,
        DdsConfigurationRequest,
        DdsConfigurationAcknowledgement,
        DdsLimitsRequest,
        DdsLimitsAcknowledgement,
        RegisterClient,
        GetPortConfiguration,
        PortConfiguration,
        SetMaximumInputPower,
        SetAttModOffset,
        /// <summary>
        /// Reported both by the SystemStatus request and by SystemStatusAcknowledgement, so the
        /// type alone does not show whether a request or a reply arrived.
        /// </summary>
        SystemStatus,
        /// <summary>
        /// No request class has this name; only the matching status acknowledgement reports it,
        /// through an override.
        /// </summary>
        SystemStatusE7770,
        CharacteristicsRequestMessage,
        CharacteristicsAcknowledgementMessage,
        DetectorTargetVoltage,
        DetectorCalibratedPower,
        MeasureDetector,
        DetectorVoltagePower,
        SetIfLoopback,
        GetDiagnosticProperty,
        GetDiagnosticPropertyAcknowledgement,
        SetDiagnosticProperty,
        ResynchronizeClocksRequest,
        BandDefinitionRequest,
        BandDefinitionAcknowledgement,
        ReferenceLocked,
        ReferenceLockedAcknowledgement,
        SetReferenceSource,
        GetLatchNames,
        GetLatchNamesResponse,
        WriteLatchLock,
        WriteLatch,
        ReadLatch,
        ReadLatchAcknowledgement,
        ReadLatchLock,
        ReadLatchLockAcknowledgement,
        GetAnalogTestPoints,
        GetAnalogTestPointsAcknowledgement,
        MeasureAnalogTestPoint,
        MeasureAnalogTestPointAcknowledgement,
        ReadCalTableMessage,
        ReadCalTableAcknowledgement,
        WriteCalTableMessage,
        WriteCalTableAcknowledgement,
        ManageCalTableMessage,
        ManageCalTableAcknowledgement,
        SequenceBeginRequest,
        SequenceBeginAcknowledgement,
        SequenceEndRequest,
        SequenceEndAcknowledgement,
        SequenceStartRequest,
        SequenceStartAcknowledgement,
        SequenceStopRequest,
        SequenceStopAcknowledgement,
        SequenceRunningRequest,
        SequenceRunningAcknowledgement,
        SequenceStepRequest,
        SequenceStepAcknowledgement
    }

    public abstract class MessagePayload : IMessagePayload
    {
        /// <summary>
        /// Enum.Parse matches case-sensitively and throws ArgumentException when no member matches.
        /// For example, PingAcknowledgement without its override would parse "PingAcknowledgement"
        /// and throw. The name is parsed again on every read.
        /// </summary>
        public virtual eMessageType MessageType => Enum.Parse<eMessageType>(GetType().Name);
    }

    /// <summary>
    /// Base for requests that target one path of one client, the same id and path pair the
    /// interface calls take.
    /// </summary>
    public abstract class PathMessage : MessagePayload
    {
        public string Id { get; set; }
        public string Path { get; set; }
    }

    /// <summary>
    /// SequenceEndRequest derives from PathMessage instead, so it carries no Mode.
    /// </summary>
    public abstract class SequenceMessage : PathMessage
    {
        public SequenceConversionMode Mode { get; set; }
    }

    /// <summary>
    /// Base for requests that address a latch, analog test point or diagnostic property by name
    /// alone, with no Id.
    /// </summary>
    public abstract class NameMessage : MessagePayload
    {
        public string Name { get; set; }
    }

    #region Requests

    public class UpConversion : PathMessage
    {
        public double Frequency { get; set; }
        public double Level { get; set; }
        public double Rms { get; set; }
    }

    public class DownConversion : PathMessage
    {
        public double Frequency { get; set; }
        public double Level { get; set; }
        public double Papr { get; set; }
        public bool Terminate { get; set; }

        /// <summary>
        /// Compares field by field with no tolerance: strings by ordinal equality and doubles with
        /// ==, so a NaN field never compares equal, even to itself. other must be non-null.
        /// </summary>
        public bool AreEqual(DownConversion other)
        {
            return Id == other.Id && Path == other.Path && Frequency == other.Frequency && Level == other.Level && Papr == other.Papr && Terminate == other.Terminate;
        }
    }

    public class SelectPath : PathMessage
    {
        /// <summary>
        /// Only the three-argument SelectPath of IAuxiliaryPathMultiplexer has a matching path
        /// selector argument.
        /// </summary>
        public string PathSelector { get; set; }
        public eDirection Direction { get; set; }
    }

    public class GetPortFlatness : PathMessage
    {
    }

    public class SetAttModOffset : PathMessage
    {
        public int Offset { get; set; }
    }

    public class SetIfLoopback : PathMessage
    {
        public bool Loopback { get; set; }
    }

    public class MeasureDetector : PathMessage
    {
        public eDirection Direction { get; set; }
    }

    public class DetectorTargetVoltage : PathMessage
    {
        public eDirection Direction { get; set; }
        public double Frequency { get; set; }
    }

    public class DetectorCalibratedPower : PathMessage
    {
        public eDirection Direction { get; set; }
        public double Frequency { get; set; }
    }

    public class Ping : MessagePayload
    {
        public string Id { get; set; }
    }

    public class RegisterClient : MessagePayload
    {
        public string Id { get; set; }
        public int Heads { get; set; }
    }

    public class GetPortConfiguration : MessagePayload
    {
        public string Id { get; set; }
    }

    public class BandDefinitionRequest : MessagePayload
    {
        public string Id { get; set; }
    }

    public class ReferenceLocked : MessagePayload
    {
        public string Id { get; set; }
    }

    public class SetReferenceSource : MessagePayload
    {
        public string Id { get; set; }
        public ReferenceSource Source { get; set; }
    }

    public class GetLatchNames : MessagePayload
    {
        public string Id { get; set; }
    }

    public class SetMaximumInputPower : MessagePayload
    {
        public double Level { get; set; }
    }

    public class SystemStatus : MessagePayload
    {
    }

    public class CharacteristicsRequestMessage : MessagePayload
    {
    }

    public class ResynchronizeClocksRequest : MessagePayload
    {
    }

    public class GetAnalogTestPoints : MessagePayload
    {
    }

    public class DdsConfigurationRequest : MessagePayload
    {
        public bool Query { get; set; }
        /// <summary>
        /// An int, not DdsChannel, so Dds1 is sent as 0 and Dds2 as 1.
        /// </summary>
        public int DdsChannel { get; set; }
        /// <summary>
        /// "True" or "False"; an empty string leaves the output as it is, as NaN leaves a number
        /// </summary>
        public string OutputEnabled { get; set; }
        public double Amplitude { get; set; }
        public double Frequency { get; set; }
    }

    public class DdsLimitsRequest : MessagePayload
    {
        public int DdsChannel { get; set; }
        public string Property { get; set; }
    }

    public class GetDiagnosticProperty : NameMessage
    {
    }

    public class SetDiagnosticProperty : NameMessage
    {
        public string Value { get; set; }
    }

    public class WriteLatchLock : NameMessage
    {
        public bool State { get; set; }
    }

    public class WriteLatch : NameMessage
    {
        public ulong Value { get; set; }
    }

    public class ReadLatch : NameMessage
    {
    }

    public class ReadLatchLock : NameMessage
    {
    }

    public class MeasureAnalogTestPoint : NameMessage
    {
    }

    /// <summary>
    /// The calibration-table messages carry no Id, unlike the path-scoped requests.
    /// </summary>
    public class ReadCalTableMessage : MessagePayload
    {
        public int Table { get; set; }
        public int StartIndex { get; set; }
        public int EndIndex { get; set; }
    }

    public class WriteCalTableMessage : MessagePayload
    {
        public int Table { get; set; }
        public int StartIndex { get; set; }
        public int EndIndex { get; set; }
        public double[] Values { get; set; }
    }

    public class ManageCalTableMessage : MessagePayload
    {
        public int Table { get; set; }
        public CalTableOperation Operation { get; set; }
    }

    public class SequenceBeginRequest : SequenceMessage
    {
    }

    /// <summary>
    /// Carries a Trigger in place of a Mode, matching EndSequenceDefinitionAndProgram.
    /// </summary>
    public class SequenceEndRequest : PathMessage
    {
        public SequenceTrigger Trigger { get; set; }
    }

    public class SequenceStartRequest : SequenceMessage
    {
    }

    public class SequenceStopRequest : SequenceMessage
    {
    }

    public class SequenceRunningRequest : SequenceMessage
    {
    }

    public class SequenceStepRequest : SequenceMessage
    {
    }

    #endregion

    #region Replies

    public class Acknowledgement : MessagePayload
    {
    }

    /// <summary>
    /// The override is needed because "ErrorMessage" is not an eMessageType member, so the default
    /// would throw.
    /// </summary>
    public class ErrorMessage : MessagePayload
    {
        public override eMessageType MessageType => eMessageType.Error;
        public string Message { get; set; }
    }

    /// <summary>
    /// Shares the Acknowledgement type with the empty Acknowledgement class, but also carries the
    /// server's status and a message.
    /// </summary>
    public class PingAcknowledgement : MessagePayload
    {
        public override eMessageType MessageType => eMessageType.Acknowledgement;
        public eServerStatus ServerStatus { get; set; }
        public string InformationalMessage { get; set; }
    }

    /// <summary>
    /// Has the same four fields as FrequencyConversionInfo, the result type of the conversion
    /// interfaces.
    /// </summary>
    public class ConversionInformation : MessagePayload
    {
        public double IfFrequency { get; set; }
        public double Level { get; set; }
        public double LoFrequency { get; set; }
        public bool SpectrumInverted { get; set; }
    }

    /// <summary>
    /// HasFlatness plays the role of the bool returned by TryGetPortOffset, and the two arrays
    /// match PortOffset's.
    /// </summary>
    public class PortFlatness : MessagePayload
    {
        public bool HasFlatness { get; set; }
        public double[] Frequency { get; set; }
        public double[] Offsets { get; set; }
    }

    public class SelectPathAcknowledgement : MessagePayload
    {
        public bool Success { get; set; }
        public string ErrorMessage { get; set; }
    }

    /// <summary>
    /// OutputEnabled is a bool here, while the request sends it as a string.
    /// </summary>
    public class DdsConfigurationAcknowledgement : MessagePayload
    {
        public bool OutputEnabled { get; set; }
        public double Amplitude { get; set; }
        public double Frequency { get; set; }
    }

    public class DdsLimitsAcknowledgement : MessagePayload
    {
        public double Minimum { get; set; }
        public double Maximum { get; set; }
    }

    public class PortConfiguration : MessagePayload
    {
        /// <summary>
        /// Each port is a string-to-string dictionary; IHardwareConfig exposes the same list as
        /// Hashtables.
        /// </summary>
        public List<Dictionary<string, string>> Ports { get; set; }
    }

    public class SystemStatusAcknowledgement : MessagePayload
    {
        /// <summary>
        /// The override is needed because the class name is not an eMessageType member; it reports
        /// the same type as its request.
        /// </summary>
        public override eMessageType MessageType => eMessageType.SystemStatus;
        /// <summary>
        /// The status as JSON
        /// </summary>
        public string Status { get; set; }
    }

    public class SystemStatusE7770Acknowledgement : MessagePayload
    {
        public override eMessageType MessageType => eMessageType.SystemStatusE7770;
        /// <summary>
        /// The status as JSON
        /// </summary>
        public string Status { get; set; }
    }

    public class CharacteristicsAcknowledgementMessage : MessagePayload
    {
        public Dictionary<string, string> Characteristics { get; set; }
    }

    public class DetectorVoltagePower : MessagePayload
    {
        public double Voltage { get; set; }
        public double Power { get; set; }
    }

    public class GetDiagnosticPropertyAcknowledgement : MessagePayload
    {
        public string Value { get; set; }
    }

    public class BandDefinitionAcknowledgement : MessagePayload
    {
        /// <summary>
        /// With a 3-entry Header, a 9-entry Values array holds three bands: entries 0–2, 3–5 and
        /// 6–8.
        /// </summary>
        public string[] Header { get; set; }
        /// <summary>
        /// A row of Header.Length values a band
        /// </summary>
        public string[] Values { get; set; }
    }

    public class ReferenceLockedAcknowledgement : MessagePayload
    {
        public bool Locked { get; set; }
    }

    public class GetLatchNamesResponse : MessagePayload
    {
        public string[] Names { get; set; }
    }

    public class ReadLatchAcknowledgement : MessagePayload
    {
        public ulong Value { get; set; }
    }

    public class ReadLatchLockAcknowledgement : MessagePayload
    {
        public bool State { get; set; }
    }

    public class GetAnalogTestPointsAcknowledgement : MessagePayload
    {
        public string[] Names { get; set; }
    }

    public class MeasureAnalogTestPointAcknowledgement : MessagePayload
    {
        public double Value { get; set; }
    }

    public class ReadCalTableAcknowledgement : MessagePayload
    {
        public double[] Values { get; set; }
    }

    public class WriteCalTableAcknowledgement : MessagePayload
    {
    }

    public class ManageCalTableAcknowledgement : MessagePayload
    {
        /// <summary>
        /// Returned to the caller through the errStr out parameter of ManageCalTable.
        /// </summary>
        public string ErrorString { get; set; }
    }

    /// <summary>
    /// The empty sequencing replies carry nothing but their message type.
    /// </summary>
    public class SequenceBeginAcknowledgement : MessagePayload
    {
    }

    public class SequenceEndAcknowledgement : MessagePayload
    {
    }

    public class SequenceStartAcknowledgement : MessagePayload
    {
    }

    public class SequenceStopAcknowledgement : MessagePayload
    {
    }

    public class SequenceRunningAcknowledgement : MessagePayload
    {
        public bool IsSequencerRunning { get; set; }
    }

    public class SequenceStepAcknowledgement : MessagePayload
    {
        public int CurrentStep { get; set; }
    }

    #endregion
}
