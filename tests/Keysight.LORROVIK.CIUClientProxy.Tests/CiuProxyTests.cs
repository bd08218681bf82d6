/*
 * Drives CiuProxy end to end against an in-process CiuService on loopback. The constructor builds
 * a fresh service and proxy for every test, and xUnit disposes both afterwards, so no service
 * state carries from one test to the next. The assertions check what the proxy makes of the
 * service's replies: converted numbers, cached results, and errors raised as CiuFaultException or
 * ApplicationException carrying the service's text. They also check state the service keeps:
 * clients, latches, cal tables, DDS channels and the sequencer. One test writes a cable-offset
 * file into a folder shared on disk.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using Keysight.LORROVIK.CiuServer;
using Keysight.LORROVIK.mmWave.Calibration;
using Keysight.LORROVIK.mmWave.ClientProxy;
using Keysight.LORROVIK.mmWave.Status;
using Xunit;

namespace Keysight.LORROVIK.CIUClientProxy.Tests
{
    /// <summary>
    /// Each test drives its own stand-in service, on a free loopback port, through an initialized proxy
    /// </summary>
    public class CiuProxyTests : IDisposable
    {
        /// <summary>
        /// The proxy reads IFCableOffsets.xml from this folder, as the cable-offset test shows.
        /// That test needs write access here and deletes whatever file is already present.
        /// </summary>
        public static readonly string Folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Keysight", "S9100A");

        /// <summary>
        /// Port 0 lets the system pick a free port. Passing false makes the service answer as an
        /// S9100A rather than an E7770.
        /// </summary>
        readonly CiuService mService = new CiuService(0, false);
        readonly CiuProxy mProxy = new CiuProxy();

        public CiuProxyTests()
        {
            // Start must come before Open: before the listener binds, Port reads 0.
            mService.Start();
            mProxy.Open("127.0.0.1", mService.Port);
            // During its first second the service answers a ping with Initializing, yet the first
            // test expects Running straight after this constructor.
            mProxy.Initialize();
        }

        public void Dispose()
        {
            // The proxy is closed first. Stop only stops the listener, and the serving thread for
            // this connection ends when the proxy's stream closes.
            mProxy.Dispose();
            mService.Stop();
        }

        [Fact]
        public void ConnectShutdownAndInitializeAgain()
        {
            Assert.Equal(ServerStatus.Running, mProxy.Status);
            Assert.Equal("The CIU Service is running", mProxy.InformationalMessage);
            // Shutdown followed by Initialize on the same object must bring the proxy back to
            // Running.
            mProxy.Shutdown();
            mProxy.Initialize();
            Assert.Equal(ServerStatus.Running, mProxy.Status);
        }

        [Fact]
        public void RegisterAndHardwareConfig()
        {
            // The service's exception text travels back in an ErrorMessage, and the proxy raises
            // it as CiuFaultException.
            Assert.Equal("Client tester is not registered", Assert.Throws<CiuFaultException>(() => mProxy.GetPortConfiguration("tester")).Message);
            mProxy.RegisterClient("tester", 1);
            List<Hashtable> ports = mProxy.GetPortConfiguration("tester");
            Assert.Equal(2, ports.Count);
            // The service sends every port value as a string. The proxy returns MinFreq, MaxFreq
            // and AmplitudeMax as doubles, so "10" arrives as 10.0.
            Assert.Equal(new object[] { "B", 37e9, 43.5e9, 10.0 }, new[] { ports[1]["Name"], ports[1]["MinFreq"], ports[1]["MaxFreq"], ports[1]["AmplitudeMax"] });
            mProxy.SetMaximumInputPower(5);
            mProxy.SetAttModOffset("tester", "B", 3);
            // The service sends a 3-column header and a flat list of 12 strings. 12 / 3 gives 4
            // bands, and each Number is parsed to an int.
            mProxy.ConversionBandDefinitions("tester", out List<string> header, out List<BandDefinition> bands);
            Assert.Equal(new[] { "Band", "Path", "Number" }, header);
            Assert.Equal(4, bands.Count);
            Assert.Equal(("n260", "B", 260), (bands[3].Name, bands[3].Path, bands[3].Number));
        }

        [Fact]
        public void UpConversionAndItsPath()
        {
            IFrequencyConversionInfo info = mProxy.ConfigureUpConversion("tester", "A", 28e9, -10, 0);
            // Path A has sign -1, so LO = 28e9 - 6e9 = 22e9 with no inversion.
            Assert.Equal((6e9, 22e9, -10.0, false), (info.IfFrequency, info.LoFrequency, info.Level, info.SpectrumInverted));
            ((IUpConverter)mProxy).SelectPath("tester", "B");
            info = mProxy.ConfigureUpConversion("tester", "B", 40e9, -5, 0);
            // Path B has sign +1, so LO = 40e9 + 6e9 = 46e9 and the spectrum is inverted.
            Assert.Equal((46e9, true), (info.LoFrequency, info.SpectrumInverted));
        }

        [Fact]
        public void DownConversionIsCachedUntilItsPathOrAnUpConversionChanges()
        {
            Func<IFrequencyConversionInfo> down = () => mProxy.ConfigureDownConversion("tester", "B", 40e9, -10, 8, false);
            IFrequencyConversionInfo info = down();
            Assert.Equal((6e9, 46e9, -10.0, true), (info.IfFrequency, info.LoFrequency, info.Level, info.SpectrumInverted));
            // Repeating identical arguments returns the same object: the proxy caches the result
            // instead of asking again.
            Assert.Same(info, down());
            ((IDownConverter)mProxy).SelectPath("tester", "B");
            IFrequencyConversionInfo afterSelect = down();
            // Selecting the path, even the same one, discards the cached down-conversion.
            Assert.NotSame(info, afterSelect);
            mProxy.ConfigureUpConversion("tester", "B", 40e9, -10, 0);
            Assert.NotSame(afterSelect, down());
        }

        [Fact]
        public void ConversionOnAnUnknownPathOrOutOfRangeCarriesTheServiceMessage()
        {
            Assert.Equal("Unknown path C", Assert.Throws<CiuFaultException>(() => mProxy.ConfigureUpConversion("tester", "C", 28e9, 0, 0)).Message);
            // 40e9 lies outside A's range of 24.25 to 29.5 GHz, and the service formats it as
            // 40000000000.
            Assert.Equal("Frequency 40000000000 Hz is out of the range of path A", Assert.Throws<CiuFaultException>(() => mProxy.ConfigureDownConversion("tester", "A", 40e9, 0, 0, false)).Message);
        }

        [Fact]
        public void AuxiliaryMultiplexer()
        {
            IAuxiliaryPathMultiplexer multiplexer = mProxy;
            multiplexer.SelectPath("tester", "A", "AUX2");
            // The service answers an unknown selector with Success false, not an error reply. The
            // proxy turns that into a fault whose message starts with " Path selection failed: ",
            // including the leading space.
            Assert.Equal(" Path selection failed: Unknown path selector AUX9", Assert.Throws<CiuFaultException>(() => multiplexer.SelectPath("tester", "A", "AUX9")).Message);
        }

        [Fact]
        public void CableOffsetsFromTheFileAndPortOffsetsFromTheService()
        {
            string file = Path.Combine(Folder, "IFCableOffsets.xml");
            Directory.CreateDirectory(Folder);
            // Removing the file first tests the no-file case, which must give false rather than
            // throw.
            File.Delete(file);
            Assert.False(mProxy.TryGetCableOffset("tester", "A", out IFCableOffset offset));
            File.WriteAllText(file, "<ArrayOfIFCableOffset>"
                + "<IFCableOffset><Id>tester</Id><Path>A</Path><Frequency><double>6000000000</double></Frequency><Offsets><double>1.5</double></Offsets></IFCableOffset>"
                + "<IFCableOffset><Id>tester</Id><Path>B</Path><Frequency><double>6000000000</double></Frequency><Offsets><double>2.5</double></Offsets></IFCableOffset>"
                + "</ArrayOfIFCableOffset>");
            try
            {
                Assert.True(mProxy.TryGetCableOffset("tester", "B", out offset));
                Assert.Equal(new[] { 2.5 }, offset.Offsets);
                // A known path under an id absent from the file also gives false.
                Assert.False(mProxy.TryGetCableOffset("other", "A", out offset));
            }
            finally
            {
                // The finally block ensures a failed assertion does not leave the file behind for
                // later runs.
                File.Delete(file);
            }

            Assert.True(mProxy.TryGetPortOffset("tester", "A", out PortOffset port));
            // The service spaces 5 points evenly over A's range, so index 4 is 24.25e9 + 4 ×
            // 1.3125e9 = 29.5e9. The offset there is 0.4 dB/GHz × 5.25 GHz = 2.1, compared to 9
            // decimals because of floating-point rounding.
            Assert.Equal(new[] { 24.25e9, 29.5e9 }, new[] { port.Frequency[0], port.Frequency[4] });
            Assert.Equal(2.1, port.Offsets[4], 9);
            // B has no flatness, but the out value still holds an empty Offsets rather than null.
            Assert.False(mProxy.TryGetPortOffset("tester", "B", out port));
            Assert.Empty(port.Offsets);
        }

        [Fact]
        public void DetectorsFollowTheLastUpConversionAndIfLoopback()
        {
            // The service keeps a level per path only after an up-conversion on that path.
            Assert.Equal("No up-conversion on path A", Assert.Throws<CiuFaultException>(() => mProxy.MeasureTxPowerDetector("tester", "A")).Message);
            mProxy.ConfigureUpConversion("tester", "A", 28e9, -20, 0);
            // The service derives voltage as 10^(level / 20), so -20 gives 0.1. Calibrated power
            // echoes the level.
            Assert.Equal(0.1, mProxy.TxPathDetectorTargetVoltage("tester", "A", 28e9), 9);
            Assert.Equal(-20, mProxy.TxPathDetectorCalibratedPower("tester", "A", 28e9));
            Assert.Equal(0.1, mProxy.MeasureTxPowerDetector("tester", "A"), 9);
            mProxy.SetIfLoopback("tester", "A", true);
        }

        [Fact]
        public void SystemStatusAndCharacteristics()
        {
            ISystemStatus status = mProxy.SystemStatus();
            // The concrete status type follows the model, S9100A here because the service was
            // built with false.
            Assert.IsType<S9100ASystemStatus>(status);
            Assert.True(status.Healthy);
            Assert.Empty(status.Faults);
            Assert.Equal("S9100A", mProxy.Characteristics["Model"]);
        }

        [Fact]
        public void DiagnosticProperties()
        {
            // The service holds these as the strings "True" and "False", and the proxy exposes
            // them as bools.
            Assert.True(mProxy.UseTemperatureCompensation);
            mProxy.UseTemperatureCompensation = false;
            Assert.False(mProxy.UseTemperatureCompensation);
            Assert.False(mProxy.UseDutIFTddPort);
        }

        [Fact]
        public void ReferenceLocksOnlyOnInternalAndClocksResynchronize()
        {
            Assert.True(mProxy.Locked);
            // The service reports lock only for the internal source. The external source also
            // makes SystemStatus unhealthy with one fault.
            mProxy.Source = ReferenceSource.External;
            Assert.False(mProxy.Locked);
            ISystemStatus status = mProxy.SystemStatus();
            Assert.False(status.Healthy);
            Assert.Equal(new[] { "The reference is not locked" }, status.Faults);
            mProxy.Source = ReferenceSource.Internal;
            Assert.True(mProxy.Locked);
            mProxy.ResynchronizeClocks();
        }

        [Fact]
        public void Latches()
        {
            mProxy.GetLatchNames(out string[] names);
            Assert.Equal(new[] { "LoAttenuator", "IfSwitch", "TxEnable" }, names);
            mProxy.WriteLatch("IfSwitch", 5);
            mProxy.ReadLatch("IfSwitch", out ulong value);
            Assert.Equal(5UL, value);
            mProxy.WriteLatchLock("IfSwitch", true);
            mProxy.ReadLatchLock("IfSwitch", out bool locked);
            Assert.True(locked);
            // Latch failures come back as ApplicationException, unlike the CiuFaultException of
            // the conversion calls.
            Assert.Equal("Unknown latch Nope", Assert.Throws<ApplicationException>(() => mProxy.ReadLatch("Nope", out value)).Message);
        }

        [Fact]
        public void AnalogTestPoints()
        {
            Assert.True(mProxy.GetAnalogTestPoints(out string[] names));
            Assert.Equal(new[] { "+3V3", "+5V", "-5V" }, names);
            Assert.True(mProxy.MeasureAnalogTestPoint("+3V3", out double value));
            Assert.Equal(3.3, value);
        }

        [Fact]
        public void CalTablesWriteReadSaveAndLoad()
        {
            // Loading with nothing saved still returns true; the failure shows only in the error
            // text.
            Assert.True(mProxy.ManageCalTable(1, CalTableOperation.Load, out string error));
            Assert.Equal("No saved copy of cal table 1 to load", error);
            Assert.True(mProxy.WriteCalTable(1, 3, 0.25));
            Assert.True(mProxy.WriteCalTable(1, 4, 6, new[] { 1.0, 2.0, 3.0 }));
            mProxy.ManageCalTable(1, CalTableOperation.Save, out error);
            Assert.Empty(error);
            // This value of 9 is overwritten again by the Load below.
            mProxy.WriteCalTable(1, 3, 9);
            Assert.True(mProxy.ReadCalTable(1, 3, out double value));
            Assert.Equal(9, value);
            mProxy.ManageCalTable(1, CalTableOperation.Load, out error);
            Assert.True(mProxy.ReadCalTable(1, 2, 6, out double[] values));
            // Indices 2 to 6 inclusive give 5 values: 2 was never written, 3 is back to the saved
            // 0.25, and 4 to 6 hold 1, 2, 3.
            Assert.Equal(new[] { 0, 0.25, 1, 2, 3 }, values);
        }

        [Fact]
        public void DdsSetsOnlyWhatItIsGivenWithinItsLimits()
        {
            // Each setter changes only its own field, so Dds1 keeps its unset, disabled output.
            mProxy.Enable(DdsChannel.Dds2, true);
            mProxy.Frequency(DdsChannel.Dds2, 250e6);
            mProxy.Amplitude(DdsChannel.Dds2, 0.8);
            Assert.Equal((true, 250e6, 0.8), (mProxy.IsEnabled(DdsChannel.Dds2), mProxy.Frequency(DdsChannel.Dds2), mProxy.Amplitude(DdsChannel.Dds2)));
            Assert.False(mProxy.IsEnabled(DdsChannel.Dds1));
            mProxy.FrequencyLimits(DdsChannel.Dds2, out double min, out double max);
            Assert.Equal((1e6, 1e9), (min, max));
            mProxy.AmplitudeLimits(DdsChannel.Dds2, out min, out max);
            Assert.Equal((0.0, 1.0), (min, max));
            // 2e9 is above the 1e9 maximum. DDS failures arrive as ApplicationException.
            Assert.Equal("DDS Frequency 2000000000 is out of its limits 1000000 to 1000000000", Assert.Throws<ApplicationException>(() => mProxy.Frequency(DdsChannel.Dds2, 2e9)).Message);
        }

        [Fact]
        public void SequencingProgramsEachConversionAsAStep()
        {
            Assert.Equal("No sequence is programmed", Assert.Throws<CiuFaultException>(() => mProxy.StartSequencer("tester", "A", SequenceConversionMode.Downlink)).Message);
            mProxy.BeginSequenceDefinition("tester", "A", SequenceConversionMode.Downlink);
            mProxy.ConfigureDownConversion("tester", "A", 28e9, -10, 8, false);
            // Both identical calls must reach the service even though the proxy caches repeats.
            // Only two defined steps make the steps cycle 0, 1, 0.
            mProxy.ConfigureDownConversion("tester", "A", 28e9, -10, 8, false);
            mProxy.EndSequenceDefinitionAndProgram("tester", "A", SequenceTrigger.Immediate);
            mProxy.StartSequencer("tester", "A", SequenceConversionMode.Downlink);
            Assert.True(mProxy.IsSequencerRunning("tester", "A", SequenceConversionMode.Downlink));
            Func<int> step = () => mProxy.CurrentSequenceStep("tester", "A", SequenceConversionMode.Downlink);
            // Each read returns the current step and, while running, advances it modulo the 2
            // programmed steps.
            Assert.Equal(new[] { 0, 1, 0 }, new[] { step(), step(), step() });
            mProxy.StopSequencer("tester", "A", SequenceConversionMode.Downlink);
            Assert.False(mProxy.IsSequencerRunning("tester", "A", SequenceConversionMode.Downlink));
        }
    }
}
