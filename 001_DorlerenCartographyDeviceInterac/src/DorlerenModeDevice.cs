/*
 * Drives a map device over a native USB library by exchanging packets made of a 12-byte header
 * followed by up to 4084 data bytes. Each query method builds a request packet, sends only the
 * header plus its declared data length, and sleeps so the device can answer. It then polls
 * USB_get_info and reads replies into a pinned 4096-byte buffer until it finds the expected packet
 * id or no more data is waiting. The constructor opens the session and fills the protocol list,
 * product details, unit ID and region-to-part-number map, and later members consult that state, so
 * the protocol list decides whether unlock codes and free space are queried. Map and firmware
 * writes both go through TransferRegion, which resets the session, erases a region and streams the
 * data in offset-prefixed chunks sized by the device's reported maximum.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using Dorleren.Cartography.DeviceInteraction.Classes;

namespace Dorleren.Cartography.DeviceInteraction
{
    /// <summary>
    /// Implements the DorlerenDevice overrides on top of the packet exchange; an instance holds an
    /// open USB session from construction until Dispose.
    /// </summary>
    public class DorlerenModeDevice : DorlerenDevice, IDisposable
    {
        #region 3rd party dll Imports
        /// <summary>
        /// Starts a session with the device at the given path; each reset in this class pairs
        /// USB_pwdn with this call using m_DevicePath.
        /// </summary>
        [DllImport("usb_lib.dll", CharSet = CharSet.Auto)]
        private static extern byte USB_pwrp([MarshalAs(UnmanagedType.LPStr)] string aDevicePath);
        /// <summary>
        /// Ends the session; used both inside resets and by Dispose.
        /// </summary>
        [DllImport("usb_lib.dll", CharSet = CharSet.Auto)]
        private static extern void USB_pwdn();

        /// <summary>
        /// Sends aSize bytes starting at aPacket; SendPacket passes a pinned buffer holding the
        /// serialized packet.
        /// </summary>
        [DllImport("usb_lib.dll", CharSet = CharSet.Auto)]
        private static extern byte USB_send_data(IntPtr aPacket, UInt64 aSize);

        /// <summary>
        /// Reports through isData whether a reply packet is waiting and through aSize its length;
        /// every reply loop below stops as soon as isData comes back zero.
        /// </summary>
        [DllImport("usb_lib.dll", CharSet = CharSet.Auto)]
        private static extern void USB_get_info(ref byte isData, ref UInt32 aSize);

        /// <summary>
        /// Copies the waiting packet into buf; callers always pass a buffer of IOP_USB_MAX_BUF_SIZE
        /// bytes.
        /// </summary>
        [DllImport("usb_lib.dll", CharSet = CharSet.Auto)]
        private static extern unsafe void USB_get_data(byte* buf);

        /// <summary>
        /// Gives the largest chunk the device accepts per write; TransferRegion uses it as the data
        /// size per packet and re-reads it after every reset.
        /// </summary>
        [DllImport("usb_lib.dll", CharSet = CharSet.Auto)]
        private static extern UInt32 USB_get_max_sz();
        #endregion 3rd party dll Imports

        #region Constants
        /// <summary>
        /// Equals Marshal.SizeOf(Packet_t), 12 header bytes plus 4084 data bytes, so a receive
        /// buffer of this length always deserializes into a full packet.
        /// </summary>
        private const int IOP_USB_MAX_BUF_SIZE = 4096;
        /// <summary>
        /// Region that GetTransferRate writes its sample file into.
        /// </summary>
        private const int TEMP_REGION = 21;
        #endregion Constants

        #region Properites
        /// <summary>
        /// Kept so every reset can reopen the same device.
        /// </summary>
        private string m_DevicePath { get; set; }
        private uint m_MaxPacketSize { get; set; }
        #endregion Properites

        #region Fields
        private List<string> m_Descriptions = new List<string>();
        /// <summary>
        /// Filled once by the constructor with entries such as "A905"; membership tests on it
        /// decide which features are queried or allowed.
        /// </summary>
        private List<string> m_Protocols = new List<string>();
        /// <summary>
        /// Zero means not fetched yet, so FreeSpace asks the device again on every read while the
        /// value stays zero.
        /// </summary>
        private long m_FreeSpace = 0;
        /// <summary>
        /// Cached region size used by CalculateAvailableSpace; zero means not computed, so a device
        /// reporting zero is asked again on the next call.
        /// </summary>
        private long m_FreeSpaceSansProm = 0;
        private ushort m_ProductID;
        /// <summary>
        /// Maps region number to part number; only regions 49 and 77 are looked up, and a region
        /// without a reported part number is left out.
        /// </summary>
        private Dictionary<int, string> m_RegionsToPartNums;
        #endregion Fields

        #region Structs
        /// <summary>
        /// With sequential marshaling the byte, byte and three Int16 fields fill the first 8 bytes,
        /// mDataSize sits at offset 8 and mData starts at offset 12, giving 4096 bytes in total.
        /// </summary>
        private struct Packet_t
        {
            /// <summary>
            /// Packet type
            /// </summary>
            public byte mPacketType;

            /// <summary>
            /// Reserved
            /// </summary>
            public byte mReserved1;

            /// <summary>
            /// Reserved
            /// </summary>
            public Int16 mReserved2;

            /// <summary>
            /// Packet ID
            /// </summary>
            public Int16 mPacketId;

            /// <summary>
            /// Reserved
            /// </summary>
            public Int16 mReserved3;

            /// <summary>
            /// Size of the packet. Indicates the total size of the data
            /// </summary>
            public UInt32 mDataSize;

            /// <summary>
            /// Data contained in the packet. This is the core data that is being sent.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4084)]
            public byte[] mData; //We need to byte array of size 4084 as its defined in the Dorleren Spec for DorlerenMode devices

            /// <summary>
            /// size is the count of meaningful bytes in mData, not the buffer length; mData is
            /// always allocated at the full 4084 bytes so serialization yields a fixed-size image.
            /// </summary>
            public Packet_t(byte PT, byte r1, Int16 r2, Int16 id, Int16 r3, UInt32 size)
            {
                mPacketType = PT;
                mReserved1 = r1;
                mReserved2 = r2;
                mReserved3 = r3;
                mPacketId = id;
                mDataSize = size;
                mData = new byte[4084];
            }
        }
        #endregion Structs

        #region Constructors
        /// <summary>
        /// Dorleren Mode Device constructor
        /// </summary>
        /// <param name="devicePath"></param>
        public DorlerenModeDevice(string devicePath)
        {
            m_DevicePath = devicePath;

            // The session must be open before any request; each query below talks to the device
            // synchronously and waits at least a second.
            USB_pwrp(m_DevicePath);
            
            int softVer = 0;
            int productID = 0;
            Console.WriteLine("Creating new GMD");
            // Runs first because the protocol list it fills decides below whether unlock codes are
            // requested.
            GetProtocolsDescriptionsVersionProductID(m_Protocols, m_Descriptions, ref softVer, ref productID);
            m_ProductID = Convert.ToUInt16(productID);
            m_FirmwareVersion = Convert.ToUInt32(softVer);
            // Pads the product ID to at least four digits; product ID 123 gives "006-B0123-00".
            m_PartNumber = "006-B" + string.Format("{0:0###}", productID) + "-00";
            m_UnitID = GetUnitID();
            m_RegionsToPartNums = GetRegionsToPartNums();
            m_SupportedDataTypes = new List<XmlDeviceDataType>();
            if (m_Protocols.Contains("A905"))
            {
                m_UnlockCodes = GetUnlockCodes();
            }
            if (m_Descriptions.Count > 0)
            {
                // Only the first description the device reports is kept as the default.
                m_Description = m_Descriptions[0]; //Default to the first description besause we don't have a way to know 
            }
            // Read last because only TransferRegion uses m_MaxPacketSize; the queries above send
            // fixed payloads of at most two bytes.
            m_MaxPacketSize = USB_get_max_sz();
        }
        #endregion Constructors

        #region Region Methods
        /// <summary>
        /// Requests the region table with an id-10 packet carrying the little-endian value 151 and
        /// scans the first reply with id 247 for a record whose first byte equals aRegion. It
        /// returns that record's part number, or null when nothing matches, the reply declares
        /// fewer than 30 bytes, or no such reply arrives.
        /// </summary>
        private unsafe string GetRegionPartNumber(int aRegion)
        {
            var outPacket = new Packet_t(20, 0, 0, 10, 0, 2);
            outPacket.mData[0] = 151;
            outPacket.mData[1] = 0;
            SendPacket(outPacket);
            // The sleep gives the device time to queue its reply; if nothing is waiting when
            // USB_get_info is first polled, the loop never runs and the method returns null.
            Thread.Sleep(1000);

            UInt32 i = 0, readUInt32;
            var myRegionPartNumber = String.Empty;
            string readSerialNumber = String.Empty;
            string productName = String.Empty;
            
            byte readme = 0;
            UInt32 aSize = 0;
            USB_get_info(ref readme, ref aSize);

            byte[] payload = new byte[IOP_USB_MAX_BUF_SIZE];

            while (Convert.ToBoolean(readme)) //readme is currently set to the global variable isData
            {
                // Pins payload only for the native copy; each loop pass overwrites the same buffer
                // with the next waiting packet.
                fixed (byte* p = payload)
                    USB_get_data(p);
                var chkPacket = (Packet_t)RawDeserializeEx(payload, typeof(Packet_t));
                if (247 == chkPacket.mPacketId)
                {
                    if (chkPacket.mDataSize < 30)//not enough data has been sent
                        break;
                    else
                    {
                        // Clamps to the buffer length so a declared size above 4084 cannot index
                        // past mData.
                        uint dataSize = Math.Min(chkPacket.mDataSize, (uint)chkPacket.mData.Length);
                        // Each record takes at least 34 bytes: byte 0 is the region, bytes 8 to 19
                        // a 12-character name, bytes 21 to 32 the 12-character part number, and
                        // from byte 34 a zero-terminated description.
                        for (i = 0; i + 34 <= dataSize; )
                        {
                            string region = string.Empty;
                            string partNumber = string.Empty;
                            string productDescription = string.Empty;

                            readUInt32 = chkPacket.mData[i];
                            ushort indefUnt16 = Convert.ToUInt16(chkPacket.mData[i + 1]);
                            ushort indef2UInt16 = Convert.ToUInt16(chkPacket.mData[i + 2]);
                            ushort sizeUInt16 = Convert.ToUInt16(chkPacket.mData[i + 3]);
                            uint indefUInt32 = Convert.ToUInt32(chkPacket.mData[i + 4]);
                            uint unlocksUInt32 = Convert.ToUInt32(chkPacket.mData[i + 5]);
                            uint dateUInt32 = Convert.ToUInt32(chkPacket.mData[i + 6]);
                            uint time = chkPacket.mData[i + 7];

                            //Unit Region Name
                            for (uint j = i + 8; j < (i + 8 + 12); j++)
                            {
                                region += char.ConvertFromUtf32(chkPacket.mData[j]);
                            }

                            //Region Part Number
                            for (uint k = i + 8 + 13; k < (i + 8 + 13 + 12); k++)
                            {
                                // Exactly 12 bytes are taken, so any padding bytes stay in the
                                // part number string.
                                partNumber += char.ConvertFromUtf32(chkPacket.mData[k]);
                            }

                            //Product Description
                            for (uint l = i + 8 + 13 + 13; l < dataSize && char.ConvertFromUtf32(chkPacket.mData[l]) != "\0"; l++)
                            {
                                productDescription += char.ConvertFromUtf32(chkPacket.mData[l]);
                            }
                            productDescription.Trim('\0');

                            // The next record starts after the fixed 34 bytes, the description and
                            // its terminator; a record with a 5-character description advances i
                            // by 40.
                            i += Convert.ToUInt32(34 + productDescription.Length + 1);

                            if (readUInt32 == aRegion || (aRegion == 0 && productName.Equals(productDescription)))
                            {
                                myRegionPartNumber = partNumber;
                                if (aRegion == 0)
                                {
                                    //default
                                    aRegion = Convert.ToInt32(readUInt32);
                                }
                                return myRegionPartNumber;                                
                            }
                        }
                        // Only the first reply with id 247 is examined; without a match the method
                        // leaves the loop and returns null.
                        break;
                    }
                }
                USB_get_info(ref readme, ref aSize);
            }

            return null;
        }
        #endregion Region Methods

        #region Serialization Methods
        /// <summary>
        /// Takes a byte[] and creates an obj of the given type from it
        /// </summary>
        /// <param name="rawdatas"></param>
        /// <param name="anytype"></param>
        /// <returns></returns>
        private static object RawDeserializeEx(byte[] rawdatas, Type anytype)
        {
            int rawsize = Marshal.SizeOf(anytype);
            // Returns null when the buffer is shorter than the struct; every caller here passes a
            // 4096-byte buffer, which matches Packet_t's size.
            if (rawsize > rawdatas.Length)
                return null;
            // Pinning keeps the array from moving while PtrToStructure reads through its raw
            // address; the handle is released right after the copy.
            GCHandle handle = GCHandle.Alloc(rawdatas, GCHandleType.Pinned);
            IntPtr buffer = handle.AddrOfPinnedObject();
            object retobj = Marshal.PtrToStructure(buffer, anytype);
            handle.Free();
            return retobj;
        }

        /// <summary>
        /// Serializes a Packet_t object -> byte array to send to the device
        /// </summary>
        /// <param name="anything"></param>
        /// <returns></returns>
        private static byte[] RawSerializeEx(object anything)
        {
            // Always produces Marshal.SizeOf bytes, 4096 for Packet_t, whatever mDataSize says.
            int rawsize = Marshal.SizeOf(anything);
            byte[] rawdata = new byte[rawsize];
            GCHandle handle = GCHandle.Alloc(rawdata, GCHandleType.Pinned);
            IntPtr buffer = handle.AddrOfPinnedObject();
            Marshal.StructureToPtr(anything, buffer, false);
            handle.Free();
            return rawdata;
        }
        #endregion Serialization Methods

        #region IOP Methods
        private static void SendPacket(Packet_t aPacket)
        {
            byte[] rawdatas = RawSerializeEx(aPacket);

            GCHandle dataHandle = GCHandle.Alloc(rawdatas, GCHandleType.Pinned);
            IntPtr buffer = dataHandle.AddrOfPinnedObject();
            // Transmits only the 12-byte header and the declared data, so a request with mDataSize
            // 2 sends 14 bytes and the rest of mData stays unsent.
            USB_send_data(buffer, (Convert.ToUInt64(12 + aPacket.mDataSize)));
            dataHandle.Free();
        }

        private unsafe UInt32 GetUnitID()
        {
            // Serializes GetUnitID calls, including the background call started by
            // IsDeviceConnected.
            lock (this)
            {
                var outPacket = new Packet_t(20, 0, 0, 10, 0, 2);
                // Requests with the little-endian value 14 in an id-10 packet, the same request
                // shape GetRegionPartNumber and GetUnlockCodes use with other values.
                outPacket.mData[0] = 14;
                outPacket.mData[1] = 0;
                SendPacket(outPacket);
                Thread.Sleep(1000);
                UInt32 unitID = 0;

                byte isData = 0;
                UInt32 aSize = 0;
                USB_get_info(ref isData, ref aSize);
                byte[] payload = new byte[IOP_USB_MAX_BUF_SIZE];

                while (Convert.ToBoolean(isData))
                {
                    fixed (byte* p = payload)
                        USB_get_data(p);

                    var chkPacket = (Packet_t)RawDeserializeEx(payload, typeof(Packet_t));

                    // Waits for a reply with id 38 and reads a 4-byte little-endian value; bytes
                    // 01 02 03 04 give 0x04030201. A short reply or no reply leaves 0.
                    if (chkPacket.mPacketId == 38)
                    {
                        if (chkPacket.mDataSize < 4) //not enough data has been sent
                            break;

                        //LSB first
                        unitID = chkPacket.mData[3];
                        for (int i = 2; i >= 0; i--)
                        {
                            unitID = unitID * 256 + chkPacket.mData[i];
                        }
                        break;
                    }
                    USB_get_info(ref isData, ref aSize);
                }

                return unitID;
            }
        }

        private unsafe void GetProtocolsDescriptionsVersionProductID(List<string> aProtocols, List<string> aDescriptions, ref int aSoftwareVersion, ref int aProductID)
        {
            // Sends an empty request with id 254 and then handles every waiting reply, so protocol
            // packets (id 253) and product packets (id 255) may arrive in either order.
            var outPacket = new Packet_t(20, 0, 0, 254, 0, 0);
            SendPacket(outPacket);
            Thread.Sleep(1000);

            byte isData = 0;
            UInt32 aSize = 0;
            USB_get_info(ref isData, ref aSize);

            byte[] payload = new byte[IOP_USB_MAX_BUF_SIZE];

            while (Convert.ToBoolean(isData))
            {
                fixed (byte* p = payload)
                    USB_get_data(p);
                var chkPacket = (Packet_t)RawDeserializeEx(payload, typeof(Packet_t));

                uint dataSize = Math.Min(chkPacket.mDataSize, (uint)chkPacket.mData.Length);

                if (chkPacket.mPacketId == 253 && chkPacket.mDataSize > 0)
                {
                    var tmp = String.Empty;
                    // Each protocol is three bytes, a letter and a 16-bit little-endian number
                    // printed with at least three digits; bytes 65, 137, 3 become "A905". Leftover
                    // bytes that don't fill a triple are ignored.
                    for (uint i = 0; i + 2 < dataSize; i += 3)
                    {
                        tmp = char.ConvertFromUtf32(chkPacket.mData[i]);
                        tmp += string.Format("{0:0##}", (chkPacket.mData[i + 1] + (chkPacket.mData[i + 2] * 256)));
                        aProtocols.Add(tmp);
                    }
                }
                if (chkPacket.mPacketId == 255 && chkPacket.mDataSize >= 2)
                {   
                    // Product ID comes from bytes 0 and 1 and the software version from bytes 2
                    // and 3, both little-endian, each read only when the declared size covers it.
                    aProductID = chkPacket.mData[1] * 256 + chkPacket.mData[0];
                    if (chkPacket.mDataSize >= 4)
                    {
                        aSoftwareVersion = chkPacket.mData[3] * 256 + chkPacket.mData[2];
                        if (chkPacket.mDataSize >= 5)
                        {
                            // From byte 4 on the data holds zero-terminated descriptions back to
                            // back; each pass takes the bytes up to the next zero or the end of
                            // the data and resumes after the terminator.
                            uint i = 4;
                            uint j = 4;
                            while (i < dataSize)
                            {
                                j = i + 1;
                                for (; j < dataSize; j++)
                                {
                                    if (chkPacket.mData[j] == 0)
                                        break;
                                }
                                string desc = string.Empty;
                                for (uint k = i; k < j; k++)
                                {
                                    desc += char.ConvertFromUtf32(chkPacket.mData[k]);
                                }
                                aDescriptions.Add(desc);
                                i = j + 1;
                            }
                        }
                    }
                }
                USB_get_info(ref isData, ref aSize);
            }
        }

        private unsafe bool IsUnlockCodeCompatible(string aUnlockCode)
        {
            int i = 0;
            // Sends the code as zero-terminated bytes in an id-108 packet and returns true only
            // when a reply with id 109 carries the little-endian value 1; any other value or no
            // reply gives false.
            var outPacket = new Packet_t(20, 0, 0, 108, 0, Convert.ToUInt32(aUnlockCode.Length + 1));

            for (i = 0; i < aUnlockCode.Length; i++)
            {
                // Convert.ToByte throws OverflowException for characters above 255, and a code of
                // 4084 or more characters overruns mData.
                outPacket.mData[i] = Convert.ToByte(aUnlockCode[i]);
            }
            outPacket.mData[i] = 0;

            SendPacket(outPacket);
            Thread.Sleep(1000);

            int outState = 0;

            byte isData = 0;
            UInt32 aSize = 0;
            USB_get_info(ref isData, ref aSize);
            byte[] payload = new byte[IOP_USB_MAX_BUF_SIZE];

            while (Convert.ToBoolean(isData))
            {
                fixed (byte* p = payload)
                    USB_get_data(p);
                var chkPacket = (Packet_t)RawDeserializeEx(payload, typeof(Packet_t));

                if (chkPacket.mPacketId == 109 && chkPacket.mDataSize >= 2)
                {
                    outState = chkPacket.mData[1] * 256 + chkPacket.mData[0];
                    if (outState == 1)
                    {
                        return true;
                    }
                }

                USB_get_info(ref isData, ref aSize);
            }
            return false;
        }

        private ErrorCodes TransferRegion(BinaryReader aBinaryReader, UInt16 aRegion, UInt32 aRegionSize, ProgressDelegate aPD)
        {
            UInt32 i = 0;
            // Writes aRegionSize bytes from the reader into a device region and leaves the reader
            // just past them, which lets UpdateSystemSoftware continue with its next record.
            UInt32 totalSize = aRegionSize;
            try
            {
                //reset the GMD
                USB_pwdn();
                // A reset is a power-down and power-up followed by an empty packet of type 0 with
                // id 16 and a second of settling; the maximum packet size is then read again.
                USB_pwrp(m_DevicePath);
                var outPacket = new Packet_t(0, 0, 0, 16, 0, 0);
                SendPacket(outPacket);
                Thread.Sleep(1000);

                m_MaxPacketSize = USB_get_max_sz();
                //Erase the region
                Packet_t eraseRegionPacket = new Packet_t(20, 0, 0, 75, 0, 2);
                eraseRegionPacket.mData[0] = Convert.ToByte(aRegion);
                eraseRegionPacket.mData[1] = 0;
                SendPacket(eraseRegionPacket);

                // Gives the erase three seconds before any data is sent.
                Thread.Sleep(3000);

                //GMD is annoying ...
                if (aRegion == 12)
                {
                    // Region 12 gets a second reset after the erase, and it receives no progress
                    // updates in the loop below.
                    USB_pwdn();
                    USB_pwrp(m_DevicePath);
                    SendPacket(outPacket);
                    Thread.Sleep(1000);
                    m_MaxPacketSize = USB_get_max_sz();
                }
                byte[] seekPos;
                // The declared size is the chunk's size plus 4: the first 4 data bytes carry the
                // byte offset and the chunk follows.
                var reqTransfer = new Packet_t(20, 0, 0, 36, 0, m_MaxPacketSize + 4);
                // With m_MaxPacketSize 2048 and 5000 bytes, three packets carry 2048, 2048 and 904
                // bytes at offsets 0, 2048 and 4096. A region size of 0 still sends one packet
                // holding only the 4-byte offset.
                do
                {
                    uint numBytes;
                    if (aRegionSize >= m_MaxPacketSize)
                    {
                        numBytes = m_MaxPacketSize;
                    }
                    else
                    {
                        numBytes = aRegionSize;//last little bit of code
                    }

                    // i counts chunks and every chunk before the last is full, so i times the
                    // maximum equals the bytes already sent; BitConverter uses the machine's byte
                    // order.
                    seekPos = BitConverter.GetBytes(i * m_MaxPacketSize);
                    reqTransfer.mDataSize = numBytes + 4;
                    var payload = aBinaryReader.ReadBytes((int)numBytes);

                    //copy the seek position into the zero position
                    for (int j = 0; j < 4; j++)
                    {
                        reqTransfer.mData[j] = seekPos[j];
                    }
                    //copy the payload within the block into the seek position
                    for (uint k = 0; k < numBytes; k++)
                    {
                        // mData holds 4084 bytes, so a reported maximum above 4080 makes this copy
                        // throw IndexOutOfRangeException.
                        reqTransfer.mData[k + 4] = payload[k];
                    }
                    SendPacket(reqTransfer);

                    //Advance the counters
                    aRegionSize -= (UInt32)numBytes;
                    i++;

                    if (aRegion != 12 && aPD != null)
                    {
                        // send progress update
                        aPD((totalSize - aRegionSize), totalSize);
                    }
                } while (aRegionSize > 0);

                //Tell the device to apply the new files.
                Packet_t transferCompletePacket = new Packet_t(20, 0, 0, 45, 0, 2);
                // The id-45 packet names the same region as the erase, closing the write sequence.
                transferCompletePacket.mData[0] = Convert.ToByte(aRegion);
                transferCompletePacket.mData[1] = 0;
                SendPacket(transferCompletePacket);

                return ErrorCodes.SUCCESS;
            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// Get the size of a map region.
        /// </summary>
        /// <param name="aRegion">The map region.</param>
        private unsafe Int64 GetRegionSize(Byte aRegion)
        {
            Int64 size = 0;

            // The id-980 request carries the region byte; the reply with id 981 holds a 64-bit
            // little-endian value in bytes 0 to 7 and echoes the region in byte 8. Bytes 00 00 10
            // 00 00 00 00 00 give 1,048,576, while a mismatched echo, a short reply or no reply
            // gives 0.
            var pkt = new Packet_t(20, 0, 0, 980, 0, 1);
            pkt.mData[0] = aRegion;
            SendPacket(pkt);
            Thread.Sleep(1000);

            byte isData = 0;
            UInt32 aSize = 0;
            USB_get_info(ref isData, ref aSize);
            byte[] payload = new byte[IOP_USB_MAX_BUF_SIZE];

            while (Convert.ToBoolean(isData))
            {
                fixed (byte* p = payload)
                    USB_get_data(p);
                var chkPacket = (Packet_t)RawDeserializeEx(payload, typeof(Packet_t));

                if (chkPacket.mPacketId == 981)
                {
                    if (chkPacket.mDataSize < 9) //not enough data has been sent
                        break;

                    //LSB first
                    size = chkPacket.mData[7];

                    for (int i = 6; i >= 0; i--)
                    {
                        size = size * 256 + chkPacket.mData[i];
                    }
                    if (aRegion == chkPacket.mData[8])
                        break;
                    else
                    {
                        size = 0;
                        break;
                    }
                }
                USB_get_info(ref isData, ref aSize);
            }
            return size;
        }
        #endregion IOP Methods

        #region Protocol Methods
        private unsafe List<string> GetUnlockCodes()
        {
            var nOutStringArry = new List<string>();

            // Requests with the little-endian value 112, then collects a 25-character code from
            // each reply with id 560 declaring at least 25 bytes, dropping duplicates, until a
            // reply with id 12 arrives or no more data is waiting.
            var outPacket = new Packet_t(20, 0, 0, 10, 0, 2);
            outPacket.mData[0] = 112;
            outPacket.mData[1] = 0;
            SendPacket(outPacket);
            Thread.Sleep(1000);

            byte isData = 0;
            UInt32 aSize = 0;
            USB_get_info(ref isData, ref aSize);
            byte[] payload = new byte[IOP_USB_MAX_BUF_SIZE];

            while (Convert.ToBoolean(isData))
            {
                fixed (byte* p = payload)
                    USB_get_data(p);
                var chkPacket = (Packet_t)RawDeserializeEx(payload, typeof(Packet_t));

                if (chkPacket.mPacketId == 27)
                {
                    if (chkPacket.mDataSize >= 2)
                    {
                        int c1 = chkPacket.mData[1];
                        int c2 = chkPacket.mData[0];
                    }
                }
                else if (chkPacket.mPacketId == 560)
                {
                    if (chkPacket.mDataSize >= 25)
                    {
                        var unlockCode = String.Empty;
                        for (int i = 0; i < 25; i++)
                        {
                            unlockCode += char.ConvertFromUtf32(chkPacket.mData[i]);
                        }
                        if (!nOutStringArry.Contains(unlockCode))
                            nOutStringArry.Add(unlockCode);
                    }
                }
                else if (chkPacket.mPacketId == 12)
                {
                    break;
                }

                USB_get_info(ref isData, ref aSize);
            }

            return nOutStringArry;
        }
        #endregion Protocol Methods

        #region DorlerenDevice Virtual
        public override bool SupportsUnicode
        {
            get { return false; }
        }

        public override long FreeSpace
        {
            get
            {
                // Only devices listing protocol "A908" are asked, for the size of region 49; other
                // devices always report 0.
                if (m_FreeSpace == 0 && m_Protocols.Contains("A908"))
                    m_FreeSpace = GetRegionSize((Byte)49);
                return m_FreeSpace;
            }
        }

        public override bool IsDeviceConnected
        {
            get
            {
                Console.WriteLine("Checking GMD connectivity...");

                // The device counts as connected only if a full unit-ID round trip, which itself
                // sleeps one second before polling, completes within 3 seconds.
                var thisAction = new Action(CheckDeviceConnectivity);
                ManualResetEvent evt = new ManualResetEvent(false);
                AsyncCallback cb = delegate(IAsyncResult res) { evt.Set(); };

                IAsyncResult itfAsync = thisAction.BeginInvoke(cb, null);

                // report not connected if the test connection does not complete in 3s...
                if (evt.WaitOne(TimeSpan.FromSeconds(3)))
                {
                    // EndInvoke rethrows any exception raised by GetUnitID, so a failed query
                    // surfaces here and true is not returned.
                    thisAction.EndInvoke(itfAsync);
                    Console.WriteLine("GMD is connected");
                    return true;
                }
                else
                {
                    // On timeout the background query keeps running and holds the lock in
                    // GetUnitID until it finishes.
                    Console.WriteLine("GMD is not connected");
                    return false;
                }
            }
        }

        public override List<string> MapPartNumbers
        {
            get
            {
                if (m_RegionsToPartNums == null)
                {
                    m_RegionsToPartNums = GetRegionsToPartNums();
                }

                // Returns a new list so callers cannot change the cached map.
                return new List<string>(m_RegionsToPartNums.Values);
            }
        }

        public override Dictionary<string, List<FileInfo>> PartNumbersToFiles
        {
            get
            {
                if (m_PartNumbersToFiles == null)
                {
                    // Built once: each part number becomes a key with a null file list, and a part
                    // number reported by two regions collapses into one key.
                    m_PartNumbersToFiles = new Dictionary<string, List<FileInfo>>();
                    var partNumbers = MapPartNumbers;
                    foreach (var partNumber in partNumbers)
                    {
                        if (!m_PartNumbersToFiles.Keys.Contains(partNumber))
                            m_PartNumbersToFiles.Add(partNumber, null);
                    }
                }

                return m_PartNumbersToFiles;
            }
        }

        public override List<string> UnlockCodes
        {
            get
            {
                // Unlock codes are fetched lazily, and only for devices listing protocol "A905".
                if (m_UnlockCodes == null && m_Protocols.Contains("A905"))
                {
                    m_UnlockCodes = GetUnlockCodes();
                }

                return m_UnlockCodes;
            }
        }

        public override void StopFirmwareUpdate()
        {
        }

        public override void StopMapUpdate()
        {
        }

        public override InstallConfigurationInfo GetInstallConfiguration(UpdateComponents comp)
        {
            // CalculateAvailableSpace sets m_ExpectedFreeSpace from the region of the map being
            // replaced; the install is internal-only when the total size of files to update is
            // strictly smaller, otherwise CannotInstall is returned along with the available
            // amount.
            InstallConfigurationInfo icInfo = new InstallConfigurationInfo();

            var partNumbers = new List<string>();

            //Include map part number to be removed in calculations
            partNumbers.Add(comp.MapPartNumberToReplace);

            if (comp.AdditionsPartNumbersToRemove != null)
            {
                //Include additions part numbers to be removed in calculations
                partNumbers.AddRange(comp.AdditionsPartNumbersToRemove);
            }

            //Calculate available space for that include the removal of the part numbers and file names
            CalculateAvailableSpace(partNumbers, comp.FilenamesToRemove, comp.UpdateArea);

            if (comp.FilesToUpdate.Sum(x => x.Size) < m_ExpectedFreeSpace)
            {
                icInfo.InstallConfiguration = InstallConfiguration.InternalOnly;
            }
            else
            {
                icInfo.AvailableSpaceInternal = m_ExpectedFreeSpace;
                icInfo.InstallConfiguration = InstallConfiguration.CannotInstall;
            }

            return icInfo;
        }

        public override double GetTransferRate(FileInfo file)
        {
            double transferRate = 0;
            DateTime timeBeforeExecution = DateTime.Now;

            try
            {
                // Files that are empty or at least UInt32.MaxValue bytes skip the transfer, but
                // the timing, division and deletion below still run.
                if (file.Length > 0 && file.Length < UInt32.MaxValue)
                {
                    using (BinaryReader binaryReader = new BinaryReader(File.Open(file.FullName, FileMode.Open)))
                    {
                        try
                        {
                            //use the binary reader to write to 21 then erase
                            if (TransferRegion(binaryReader, Convert.ToUInt16(TEMP_REGION), Convert.ToUInt32(file.Length), null) == ErrorCodes.SUCCESS)
                            {
                                USB_pwdn();
                                Thread.Sleep(1000);
                                USB_pwrp(m_DevicePath);

                            }
                        }
                        catch (Exception)
                        {
                            //ignore
                        }
                        finally
                        {
                            USB_pwdn();
                            Thread.Sleep(1000);
                            // Resets whether or not the transfer succeeded; a failed transfer is
                            // swallowed and does not stop the measurement.
                            USB_pwrp(m_DevicePath);
                        }
                    }
                }

                TimeSpan duration = DateTime.Now - timeBeforeExecution;
                // The integer division by 1024 runs first: 2,097,152 bytes over 8 seconds gives
                // 2048 / 8 = 256, and a file under 1024 bytes gives 0.
                transferRate = (file.Length / (1024) / duration.TotalSeconds);

                // The sample file is deleted after measuring.
                File.Delete(file.FullName);
            }
            catch (Exception ex)
            {
                throw ex;
            }

            return transferRate;
        }

        /// <summary>
        /// Will take through update sequence.
        /// </summary>
        /// <param name="updateComponents">List of files that need to be updated on the device.</param>
        /// <param name="progressDelegate"></param>
        /// <param name="loggingDelegate"></param>
        public override void UpdateFilesOnDevice(UpdateComponents updateComponents, ProgressDelegate progressDelegate, LoggingDelegate loggingDelegate)
        {
            if (updateComponents.FilesToUpdate.Count != 1)
            {
                throw new Exception("Only one file (the map image) can be updated on a Dorleren Mode device.");
            }

            var image = (updateComponents.FilesToUpdate.FirstOrDefault());
            
            if (!image.File.Exists)
            {
                throw new FileNotFoundException("Error: File does not Exist " + image.FileLocation);
            }

            //Unit ID is assigned a 1 in the getInfo method for devices that do not have a registered Unit Id yet.
            if (UnitID != 1)
            {
                // Devices with a unit ID other than 1 must list both "A905" and "A902" before the
                // unlock code is checked.
                if (!m_Protocols.Contains("A905") || !m_Protocols.Contains("A902"))
                {
                    throw new Exception("Error: Device does not support unlock codes. A905 & A902");
                }
                //Can't verify older devices than the ones that support the protocols above.
                if (!IsUnlockCodeCompatible(image.UnlockCode))
                {
                    throw new Exception(string.Format("Unlock code {0} is not compatible with device", image.UnlockCode));
                }

                int i = 0;
                // After the check passes, the code is sent again as a zero-terminated string in an
                // id-560 packet, with the same character limits as IsUnlockCodeCompatible.
                var inPacket = new Packet_t(20, 0, 0, 560, 0, Convert.ToUInt32(image.UnlockCode.Length + 1));
                for (i = 0; i < image.UnlockCode.Length; i++)
                {
                    inPacket.mData[i] = Convert.ToByte(image.UnlockCode[i]);
                }
                inPacket.mData[i] = 0;

                SendPacket(inPacket);
                Thread.Sleep(1000);
            }
            //BEGIN
            if (image.File.Length > 0 && image.File.Length < UInt32.MaxValue)
            {
                // Images that are empty or at least UInt32.MaxValue bytes are skipped without an
                // error.
                using (BinaryReader binaryReader = new BinaryReader(File.Open(image.FileLocation, FileMode.Open)))
                {
                    // SingleOrDefault yields 0 when no region has the part number to replace and
                    // throws InvalidOperationException when both regions report that part number.
                    ushort region = Convert.ToUInt16(m_RegionsToPartNums.Keys.SingleOrDefault(x => m_RegionsToPartNums[x].Equals(updateComponents.MapPartNumberToReplace)));
                    if (region == 0)
                    {
                        region = 49;//set to default value
                    }
                    
                    

                    // The session is reset after a successful transfer.
                    if (TransferRegion(binaryReader, region, Convert.ToUInt32(image.File.Length), progressDelegate) == ErrorCodes.SUCCESS)
                    {
                        USB_pwdn();
                        USB_pwrp(m_DevicePath);
                    }
                }
            }
            //END
        }

        public override void UpdateSystemSoftware(ProgressDelegate download, ProgressDelegate install, string filePath = null)
        {
            // The base call runs first; this method then opens LocalFirmwareFile and rejects it
            // unless both wrapper checks pass.
            base.UpdateSystemSoftware(download, install, null);
            uint recordlen = 0;
            //PHASE 2
            using (BinaryReader binaryReader = new BinaryReader(File.Open(LocalFirmwareFile, FileMode.Open)))
            {
                //Check to see if it has a valid firmware wrapper
                if (!Utilities.FirmwareFileHasWrapper(binaryReader))
                {
                    throw new CannotUpdateFirmwareException("Invalid firmware file.");
                }

                //Check to see if it's valid firmware
                if (!Utilities.IsWrappedFirmwareFileValid(binaryReader))
                {
                    throw new CannotUpdateFirmwareException("Invalid firmware file.");
                }

                // The file is a sequence of records, each a 4-byte length and a 1-byte type; for
                // non-'R' records the length covers the bytes after the type byte.
                while (binaryReader.BaseStream.Position < binaryReader.BaseStream.Length)
                {
                    // Reports overall progress by stream position before each record, while
                    // TransferRegion reports bytes within the region through the same delegate.
                    install(binaryReader.BaseStream.Position, binaryReader.BaseStream.Length);

                    recordlen = binaryReader.ReadUInt32();
                    var recordtype = (char)binaryReader.ReadByte();

                    if (recordtype != 'R')
                    {
                        // Not a record we care about. Ignore it.
                        binaryReader.BaseStream.Position += recordlen;
                    }
                    else
                    {
                        // GMD firmware record
                        ushort aregion = binaryReader.ReadUInt16();
                        // An 'R' record holds a 16-bit region, a 32-bit delay in milliseconds and
                        // a 32-bit data size, followed by that many bytes that TransferRegion
                        // reads straight from this reader, so the stream ends up at the next
                        // record.
                        int adelay = binaryReader.ReadInt32();
                        uint asize = binaryReader.ReadUInt32();
                        if (TransferRegion(binaryReader, aregion, asize, install) != ErrorCodes.SUCCESS)
                        {
                            throw new CannotUpdateFirmwareException("Transfer region failed.");
                        }
                        else if (adelay != 0)
                        {
                            // Waits the record's delay after a successful region write; a delay of
                            // 500 sleeps half a second.
                            Thread.Sleep(adelay);
                        }
                    }
                }
            }

            // A final reset after every record is written.
            USB_pwdn();
            USB_pwrp(m_DevicePath);
        }

        protected override void CalculateAvailableSpace(List<string> partNumbers, List<string> fileNames, string updateArea = null)
        {
            // The first nonzero size is cached, so later calls ignore their part numbers. The size
            // comes from the first listed part number that maps to a region, falling back to
            // FreeSpace.
            if (m_FreeSpaceSansProm == 0)
            {
                foreach(string partNumber in partNumbers)
                {
                    if (m_RegionsToPartNums != null && m_RegionsToPartNums.Values.Contains(partNumber))
                    {
                        ushort region = Convert.ToUInt16(m_RegionsToPartNums.Keys.SingleOrDefault(x => m_RegionsToPartNums[x].Equals(partNumber)));
                        m_FreeSpaceSansProm = GetRegionSize((Byte)region);
                        break;
                    } 
                }

                if (m_FreeSpaceSansProm == 0)
                {
                    m_FreeSpaceSansProm = FreeSpace;
                }
            }

            // Integer division by 1024: a size of 10,485,760 becomes 10,240.
            m_ExpectedFreeSpace = m_FreeSpaceSansProm / 1024;
        }
        #endregion DorlerenDevice Virtual

        #region Public Methods
        /// <summary>
        /// Checks to see if device is powered on.
        /// </summary>
        public bool IsDeviceOn()
        {
            // The protocol list is filled only from the device's reply in the constructor, so an
            // empty list means the device did not answer then.
            return m_Protocols.Count != 0;
        }
        #endregion Public Methods

        #region Private Methods

        private void CheckDeviceConnectivity()
        {
            // The unit ID is discarded; IsDeviceConnected only needs to know whether this call
            // completes.
            GetUnitID();
        }

        /// <summary>
        /// Gets all of the map part numbers from each map region on the device
        /// </summary>
        /// <returns>a list of part numbers for each region</returns>
        private Dictionary<int, string> GetRegionsToPartNums() {
            var regionsToPartNums = new Dictionary<int, string>();

            // Regions 49 and 77 are each queried with their own request and one-second wait, and a
            // null or empty answer leaves the region out of the map.
            var mainRegionPartNum = GetRegionPartNumber(49);
            if (!string.IsNullOrEmpty(mainRegionPartNum)) {
                regionsToPartNums.Add(49, mainRegionPartNum);
            }

            var secondaryRegionPartNum = GetRegionPartNumber(77);
            if (!string.IsNullOrEmpty(secondaryRegionPartNum)) {
                regionsToPartNums.Add(77, secondaryRegionPartNum);
            }

            return regionsToPartNums;
        }
        #endregion

        #region IDisposable Members
        public void Dispose()
        {
            // Ends the USB session opened by the constructor.
            USB_pwdn();
            Console.WriteLine(Description + " disposed!");
        }
        #endregion
    }
}
