/*
 * Reads GoPro metadata from an MP4 file as soon as the object is built. CheckVideoFile walks the
 * top-level boxes, each with a big-endian size and a four-character type, and loads only "moov"
 * into memory. ParseAtom then descends recursively through selected container types to reach GPMF
 * payloads, which GpsMetadataParser decodes. The VFOV, MINF and STAB entries fill GoProVFOV,
 * DeviceName and Stabilization. Any exception is logged and swallowed, so fields keep their
 * defaults or whatever was set before the failure.
 */
using System;
using System.Buffers.Binary;
using System.IO;
using System.Linq;
using System.Text;

using NLog;
using Sydenor.Utils.GpsData;
using Sydenor.Utils.GpsData.FourCC;
using SydenorLib.Logging;

namespace Sydenor.Utils
{
    public class MP4MetadataReader
    {
        private static readonly ILogger Log = SydenorLogger.GetLogger();

        public string FilePath { get; private set; }

        /// <summary>
        /// Stays Unknown when no VFOV entry is found.
        /// </summary>
        public LabelVFOV.GoProVFOV GoProVFOV { get; private set; } = LabelVFOV.GoProVFOV.Unknown;

        public string Stabilization;
        
        public string DeviceName;

        public MP4MetadataReader(string filePath)
        {
            FilePath = filePath;
            CheckVideoFile();
        }

        private void CheckVideoFile()
        {
            try
            {
                using (var fs = new FileStream(FilePath, FileMode.Open, FileAccess.Read))
                {
                    while (fs.Position < fs.Length)
                    {
                        var currAtomStart = fs.Position;
                        byte[] sizeBytes = new byte[4];
                        fs.Read(sizeBytes, 0, 4);
                        // The size field is big-endian. Reversing the bytes gives the value
                        // BitConverter expects on a little-endian machine.
                        long atomSize = BitConverter.ToUInt32(sizeBytes.Reverse().ToArray(), 0);

                        byte[] typeBytes = new byte[4];
                        fs.Read(typeBytes, 0, 4);
                        string atomType = Encoding.ASCII.GetString(typeBytes);

                        // A size of 1 means a 64-bit size follows the type field.
                        if (atomSize == 1)
                        {
                            byte[] extSizeBytes = new byte[8];
                            fs.Read(extSizeBytes, 0, 8);
                            atomSize = BinaryPrimitives.ReadInt64BigEndian(extSizeBytes);
                        }

                        // Sizes below 8, including 0, are treated as a bare 8-byte header, so the
                        // position always moves forward.
                        atomSize = Math.Max(atomSize, 8);
                        long nextAtomPosition = currAtomStart + atomSize;

                        if (atomType == "moov")
                        {
                            // The length is capped at the bytes left in the file, so a truncated
                            // file still reads what it contains.
                            byte[] content = new byte[Math.Max(0, Math.Min(atomSize - 8, fs.Length - fs.Position))];
                            fs.Read(content, 0, content.Length);

                            if (atomSize - 8 > 0)
                            {
                                ParseAtom(content, atomType);
                            }
                        }
                        else
                        {
                            if (atomSize - 8 > 0)
                            {
                                fs.Seek(atomSize - 8, SeekOrigin.Current);
                            }
                        }

                        // Realigns to the computed start of the next box. For example, after a
                        // 16-byte extended header, seeking atomSize-8 lands 8 bytes too far, and
                        // this seek moves back.
                        if (fs.Position != nextAtomPosition)
                        {
                            fs.Seek(nextAtomPosition, SeekOrigin.Begin);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error("Error reading MP4 metadata: " + ex.Message);
            }
        }

        private void ParseAtom(byte[] data, string parentAtomType)
        {
            long offset = 0;
            // Stops once 8 bytes or fewer remain, which is too few for another header plus
            // content.
            while (offset < data.Length - 8)
            {
                long atomSize = BitConverter.ToUInt32(new byte[] {
                        data[offset], data[offset + 1], data[offset + 2], data[offset + 3]
                    }.Reverse().ToArray(), 0);
                string atomType = Encoding.ASCII.GetString(new byte[]{data[offset + 4], data[offset + 5],
                    data[offset + 6], data[offset + 7]});

                if (atomSize == 1)
                {
                    atomSize = BinaryPrimitives.ReadInt64BigEndian(
                        data.Skip(8).Take(8).ToArray());
                }
                
                atomSize = Math.Max(atomSize, 8);

                // A child larger than what is left of its parent throws. The catch in
                // CheckVideoFile ends the whole parse, and values already found are kept.
                if (atomSize > data.Length - offset)
                {
                    throw new InvalidDataException("Atom '" + atomType + "' size exceeds its parent atom");
                }

                // Only these box types are descended into or decoded; every other box is skipped
                // by its size.
                if (atomType == "GPMF" || atomType == "meta" || atomType == "udta" ||
                    atomType == "trak" || atomType == "mdia")
                {
                    // The copy leaves out the 8-byte header.
                    byte[] content = new byte[atomSize - 8];
                    for (int i = 0; i < content.Length; i++)
                    {
                        content[i] = data[offset + i + 8];
                    }

                    if (atomType == "GPMF")
                    {
                        var gpsHandler = new GpsMetadataParser();
                        var parsedData = gpsHandler.ParseMetadata(content);
                        
                        // For each key, the first decoded entry wins.
                        var vfovData = parsedData.FirstOrDefault(x => x.FourCCString == "VFOV");
                        if (vfovData != null) {
                            GoProVFOV = (LabelVFOV.GoProVFOV)vfovData.Data;
                        }
                        
                        var mfData = parsedData.FirstOrDefault(x => x.FourCCString == "MINF");
                        if (mfData?.RawData != null) {
                            // Trailing NUL padding is removed from the device name.
                            DeviceName = Encoding.UTF8.GetString(mfData.RawData).TrimEnd('\0');
                        }
                        
                        var stabilizationData = parsedData.FirstOrDefault(x => x.FourCCString == "STAB")?.Data;
                        // STAB data is used only when it is a string.
                        if (stabilizationData is string str) {
                            Stabilization = str; 
                        }
                    }
                    else
                    {
                        ParseAtom(content, atomType);
                    }
                }
                
                // Moves to the next sibling. Since the size is at least 8, the loop always
                // advances.
                offset += atomSize;
            }
        }
    }
}
