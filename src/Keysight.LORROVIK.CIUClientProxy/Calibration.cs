/*
 * Holds cable and port offset data as frequency and offset arrays, and looks up one cable's
 * offsets by id and path in an XML file under the machine's common application data folder. The
 * lookup goes through a single shared collection that keeps no state between calls.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;

namespace Keysight.LORROVIK.mmWave.Calibration
{
    public interface ICalibrationCollection
    {
        bool TryGetCableOffset(string id, string path, out IFCableOffset cableOffsets);
    }

    public class IFCableOffset
    {
        public string Id { get; set; }
        public string Path { get; set; }
        public double[] Frequency { get; set; }
        public double[] Offsets { get; set; }
    }

    public class PortOffset
    {
        /// <summary>
        /// Stores the caller's two arrays by reference, with no copy and no check of their lengths.
        /// </summary>
        public PortOffset(double[] frequency, double[] offsets)
        {
            Frequency = frequency;
            Offsets = offsets;
        }

        public double[] Frequency { get; }
        public double[] Offsets { get; }
    }

    public class CalibrationCollection : ICalibrationCollection
    {
        /// <summary>
        /// The class has no fields, so every call through this shared instance reads the file
        /// again.
        /// </summary>
        public static CalibrationCollection Instance { get; } = new CalibrationCollection();

        /// <summary>
        /// Reads IFCableOffsets.xml, beside ConnectionSettings.xml, on each call
        /// </summary>
        public bool TryGetCableOffset(string id, string path, out IFCableOffset cableOffsets)
        {
            cableOffsets = null;
            // The file name is fixed under CommonApplicationData; if the file is absent the method
            // returns false with cableOffsets null rather than throwing.
            string file = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Keysight", "S9100A", "IFCableOffsets.xml");
            if (!File.Exists(file))
                return false;
            using (FileStream fs = File.OpenRead(file))
            {
                // The whole file must deserialize as a list of IFCableOffset; malformed XML makes
                // XmlSerializer throw, and that exception propagates out of this Try method.
                List<IFCableOffset> offsets = new XmlSerializer(typeof(List<IFCableOffset>)).Deserialize(fs) as List<IFCableOffset>;
                // Find returns the first entry whose Id and Path both match by ordinal string
                // equality, so later duplicates are never seen; no match leaves cableOffsets null
                // and gives false.
                cableOffsets = offsets.Find(offset => offset.Id == id && offset.Path == path);
            }
            return cableOffsets != null;
        }
    }
}
