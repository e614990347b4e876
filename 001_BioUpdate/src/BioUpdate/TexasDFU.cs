using BioUpdate.Utils;
using System;
using System.Runtime.InteropServices;
using System.Security.Policy;
using System.IO.Ports;

namespace BioUpdate
{
    /// <summary>
    /// Passed by reference to the native DFU library. With default sequential layout the field
    /// order and types are the layout, so fields must not be reordered or retyped.
    /// </summary>
    public struct tLMDFUDeviceInfo
    {
        /**
         * @brief USB Vendor ID for this device.
         *
         * This field indicates the Vendor ID that the device reports to the host PC via USB.
         */
        public UInt16 usVID;

        /**
         * @brief USB Product ID for this device.
         *
         * This field indicates the Product ID that the device reports to the host PC via USB.
         */
        public UInt16 usPID;

        /**
         * @brief Device version number.
         *
         * This field indicates the device version number that the device reports to the host PC via USB.
         */
        public UInt16 usDevice;

        /**
         * @brief Detach timeout value.
         *
         * This field indicates the detach timeout value in milliseconds that the device reports to the host PC via USB.
         */
        public UInt16 usDetachTimeOut;

        /**
         * @brief Maximum transfer size in bytes supported by the device.
         *
         * This field indicates the maximum data transfer size in bytes supported by the device.
         */
        public UInt16 usTransferSize;

        /**
         * @brief DFU configuration attributes.
         *
         * This field indicates the DFU attributes returned by the device in its DFU function descriptor.
         */
        public byte ucDFUAttributes;

        /**
         * @brief Manufacturer string index.
         *
         * This field indicates the index into the string table descriptor of the string returned by
         * the device as its manufacturer name.
         */
        public byte ucManufacturerString;

        /**
         * @brief Product string index.
         *
         * This field indicates the index into the string table descriptor of the string returned by
         * the device as its product name.
         */
        public byte ucProductString;

        /**
         * @brief Serial number string index.
         *
         * This field indicates the index into the string table descriptor of the string returned by
         * the device as its device serial number.
         */
        public byte ucSerialString;

        /**
         * @brief DFU function interface string index.
         *
         * This field indicates the index into the string table descriptor of the string returned by
         * the device as its DFU function interface description.
         */
        public byte ucDFUInterfaceString;

        /**
         * @brief Stellaris extensions support flag.
         *
         * This field indicates whether LMDFULib believes that the device supports Stellaris extensions
         * or not.  A true value indicates support for Stellaris extensions while a false value
         * indicates no detected support.
         */
        public bool bSupportsStellarisExtensions;

        /**
         * @brief DFU mode flag.
         *
         * This field indicates whether the device is currently in DFU mode or not.
         */
        public bool bDFUMode;

        /**
         * @brief Device type identifier.
         *
         * This field contains the device type identifier reported by the device when queried in
         * DFU mode.  If the device is not in DFU mode, this field will be set to zero.
         */
        public UInt32 ulPartNumber;

        /**
         * @brief DFU firmware version number.
         *
         * This field contains the DFU firmware version number reported by the device when queried in
         * DFU mode.
         */
        public byte cRevisionMajor;

        /**
         * @brief DFU firmware minor version number.
         *
         * This field contains the DFU firmware minor version number reported by the device when queried in
         * DFU mode.
         */
        public byte cRevisionMinor;

        /**
         * @brief Device part number.
         *
         * This field contains a human readable string describing the part number of the device when
         * queried in DFU mode.
         */
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 10)]
        public byte[] pcPartNumber;// [10];

        /// <summary>
        /// A default-constructed value leaves pcPartNumber null; this allocates the 10-byte buffer.
        /// </summary>
        public void Initialize()
        {
            pcPartNumber = new byte[10];
        }
    }


    /// <summary>
    /// Wraps the native DFU library and a serial port for one device. The DFU handle stays
    /// IntPtr.Zero until an open call fills it.
    /// </summary>
    public class TexasDFU
    {
        public SerialPort _serialPort;

        public int iDevIndex;
        public tLMDFUDeviceInfo psDevInfo;
        public IntPtr lmdfuHandle;
        public tLMDFUParams pDFU;
        private uint g_ulAddress;
        private uint g_ulLength;

        /// <summary>
        /// All three constructors use the same line settings: 9600 baud, 8 data bits, no parity,
        /// one stop bit, lines ending in "\r", and a 100 ms read timeout so a silent device makes a
        /// read throw TimeoutException quickly. This one leaves the port name at the SerialPort
        /// default.
        /// </summary>
        public TexasDFU()
        {
            this.iDevIndex = 0;
            this.psDevInfo = new tLMDFUDeviceInfo();
            this.lmdfuHandle = IntPtr.Zero;
            this.pDFU = new tLMDFUParams();
            this._serialPort = new SerialPort();
            this._serialPort.BaudRate = 9600;
            this._serialPort.DataBits = 8;
            this._serialPort.Parity = Parity.None;
            this._serialPort.StopBits = StopBits.One;
            this._serialPort.NewLine = "\r";
            this._serialPort.ReadTimeout = 100;
        }

        /// <summary>
        /// Same settings; only the device index differs.
        /// </summary>
        public TexasDFU(int devIndex)
        {
            this.iDevIndex = devIndex;
            this.psDevInfo = new tLMDFUDeviceInfo();
            this.lmdfuHandle = IntPtr.Zero;
            this.pDFU = new tLMDFUParams();
            this._serialPort = new SerialPort();
            this._serialPort.BaudRate = 9600;
            this._serialPort.DataBits = 8;
            this._serialPort.Parity = Parity.None;
            this._serialPort.StopBits = StopBits.One;
            this._serialPort.NewLine = "\r";
            this._serialPort.ReadTimeout = 100;
        }
        /// <summary>
        /// Same settings on the named port.
        /// </summary>
        public TexasDFU(string portname)
        {
            this.iDevIndex = 0;
            this.psDevInfo = new tLMDFUDeviceInfo();
            this.lmdfuHandle = IntPtr.Zero;
            this.pDFU = new tLMDFUParams();
            this._serialPort = new SerialPort(portname);
            this._serialPort.BaudRate = 9600;
            this._serialPort.DataBits = 8;
            this._serialPort.Parity = Parity.None;
            this._serialPort.StopBits = StopBits.One;
            this._serialPort.NewLine = "\r";
            this._serialPort.ReadTimeout = 100;
        }



        /// <summary>
        /// Every import returns an int status; the callers here treat 0 as success.
        /// </summary>
        [DllImport("terradfu.dll", CallingConvention = CallingConvention.StdCall)]
        static extern int LMDFUInit();
        [DllImport("terradfu.dll", CallingConvention = CallingConvention.StdCall)]
        static extern int LMDFUDeviceOpen(int iDeviceIndex, ref tLMDFUDeviceInfo psDevInfo, ref IntPtr phHandle);
        [DllImport("terradfu.dll", CallingConvention = CallingConvention.StdCall)]
        static extern int LMDFUDeviceOpenCustomized(int iDeviceIndex, ref tLMDFUDeviceInfo psDevInfo, ref IntPtr phHandle, ushort dfu_vid, ushort dfu_pid, ref Guid dfu_guid);
        [DllImport("terradfu.dll", CallingConvention = CallingConvention.StdCall)]
        static extern int LMDFUDeviceClose(IntPtr hHandle, bool bReset);
        [DllImport("terradfu.dll", CallingConvention = CallingConvention.StdCall)]
        static extern int LMDFUParamsGet(IntPtr phHandle, ref tLMDFUParams psParams);
        [DllImport("terradfu.dll", CallingConvention = CallingConvention.StdCall)]
        static extern int LMDFUModeSwitch(IntPtr phHandle);
        [DllImport("terradfu.dll", CallingConvention = CallingConvention.StdCall)]
        static extern int LMDFUErase(IntPtr phHandle, uint ulStartAddr, uint ulEraseLen, bool bVerify, int hwndNotify);
        [DllImport("terradfu.dll", CallingConvention = CallingConvention.StdCall)]
        static extern int LMDFUIsValidImage(IntPtr phHandle, ref Byte[] pcDFUImage, UInt32 ulImageLen, bool pbTivaFormat);
        [DllImport("terradfu.dll", CallingConvention = CallingConvention.StdCall)]
        static extern int LMDFUDownloadBin(IntPtr phHandle, Byte[] pcBinaryImage, UInt32 ulImageLen, UInt32 ulStartAddr, bool bVerify, int hwndNotify);

        /// <summary>
        /// Erases from the application start address to the top of flash, with verify on. For
        /// ulAppStartAddr 0x1000 and ulFlashTop 0x40000 the length is 0x3F000. ulFlashTop must not
        /// be below ulAppStartAddr, or the unsigned subtraction wraps.
        /// </summary>
        public GlobalError ClearFlash(IntPtr hHandle, ref tLMDFUParams psDFU)
        {
            this.g_ulAddress = psDFU.ulAppStartAddr;
            this.g_ulLength = psDFU.ulFlashTop - psDFU.ulAppStartAddr;
            if (LMDFUErase(hHandle, g_ulAddress, g_ulLength, true, 0) != 0)
            {
                return GlobalError.FLASH_MEMORY_ERASE_ERROR;
            }
            return GlobalError.OK;
        }
        /// <summary>
        /// Writes the whole file at the application start address without native verification. The
        /// file is read fully into memory, so its length must fit in an int; a missing file throws
        /// from the FileStream constructor.
        /// </summary>
        public GlobalError DownloadImage(IntPtr hHandle, ref tLMDFUParams psDFU, ref string nombre)
        {
            GlobalError status;
            this.g_ulAddress = psDFU.ulAppStartAddr;
            System.IO.FileStream fs = new System.IO.FileStream(nombre, System.IO.FileMode.Open, System.IO.FileAccess.Read);
            try
            {
                System.IO.BinaryReader br = new System.IO.BinaryReader(fs);

                uint ulImageLen = (uint)new System.IO.FileInfo(nombre).Length;
                Byte[] arrayNames = br.ReadBytes((int)ulImageLen);
                this.g_ulLength = (uint)ulImageLen;
                // The native result is cast straight to GlobalError, so the DFU_ERR_* members must
                // hold the library's numeric codes.
                status = (GlobalError)LMDFUDownloadBin(hHandle, arrayNames, this.g_ulLength, this.g_ulAddress, false, 0);
            }
            finally
            {
                //Liberar el archivo de memoria
                fs.Dispose();
                fs.Close();
            }
            // Only the two verify codes keep a distinct meaning; any other non-OK code is reported
            // as a write error.
            if (status == GlobalError.DFU_ERR_VERIFY_FAIL)
            {
                return GlobalError.FLASH_MEMORY_VERIFICATION_FAIL;
            }
            else if (status == GlobalError.DFU_ERR_CANT_VERIFY)
            {
                return GlobalError.FLASH_MEMORY_VERIFICATION_ERROR;
            }
            else if (status != GlobalError.OK)
            {
                return GlobalError.FLASH_MEMORY_WRITE_ERROR;
            }
            return GlobalError.OK;
        }


        /// <summary>
        /// Public pass-throughs to the private imports, with the same arguments and return codes.
        /// </summary>
        public int __LMDFUInit()
        {
            return LMDFUInit();
        }
        public int __LMDFUModeSwitch(IntPtr phHandle)
        {
            return LMDFUModeSwitch(phHandle);
        }
        public int __LMDFUErase(IntPtr phHandle, uint ulStartAddr, uint ulEraseLen, bool bVerify, int hwndNotify)
        {
            return LMDFUErase(phHandle, ulStartAddr, ulEraseLen, bVerify, hwndNotify);
        }
        public int __LMDFUDeviceOpen(int iDeviceIndex, ref tLMDFUDeviceInfo psDevInfo, ref IntPtr phHandle)
        {
            return LMDFUDeviceOpen(iDeviceIndex, ref psDevInfo, ref phHandle);
        }
        public int __LMDFUDeviceOpenCustomized(int iDeviceIndex, ref tLMDFUDeviceInfo psDevInfo, ref IntPtr phHandle, ushort dfu_vid, ushort dfu_pid, String dfu_guid)
        {
            // The text must be a valid GUID string; otherwise the Guid constructor throws before
            // the native call.
            Guid eGuid = new Guid(dfu_guid);
            return LMDFUDeviceOpenCustomized(iDeviceIndex, ref psDevInfo, ref phHandle, dfu_vid, dfu_pid, ref eGuid);
        }
        public int __LMDFUDeviceClose(IntPtr hHandle, bool bReset)
        {
            return LMDFUDeviceClose(hHandle, bReset);
        }
        public int __LMDFUParamsGet(IntPtr phHandle, ref tLMDFUParams psParams)
        {
            return LMDFUParamsGet(phHandle, ref psParams);
        }
        public int __LMDFUDownloadBin(IntPtr phHandle, Byte[] pcBinaryImage, uint ulImageLen, uint ulStartAddr, bool bVerify, int hwndNotify)
        {
            return LMDFUDownloadBin(phHandle, pcBinaryImage, ulImageLen, ulStartAddr, bVerify, hwndNotify);
        }
        public int __LMDFUIsValidImage(IntPtr phHandle, ref Byte[] pcDFUImage, UInt32 ulImageLen, bool pbTivaFormat)
        {
            return LMDFUIsValidImage(phHandle, ref pcDFUImage, ulImageLen, pbTivaFormat);
        }
    }

}
