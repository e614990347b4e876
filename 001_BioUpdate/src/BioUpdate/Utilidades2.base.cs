/*
 * Holds shared protocol constants, device data structs, the incubator device interface and error
 * codes, plus a helper that checks an incubator's clocks against internet NTP time.
 * Get_Atomic_Time_Ticks asks the NTP servers one by one for the current time. Log_Atomic_Timestamp
 * parses an incubator tick-count response and appends one semicolon-separated row to a per-device
 * .dat file in an AtomicCheck folder beside the executable. Process_Atomic_Clock_Differences then
 * reads that file and averages how far the incubator and RTC intervals drift from the NTP
 * intervals, so it needs at least two logged rows first.
 */
using Ionic.Zip;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.ServiceProcess;
using System.Windows.Forms;
using BioUpdate.Utils;
using BioUpdate.Properties;
using BioUpdate.Enums;

internal static class Constants
{
	public const int BOOTP_REQUEST = 1;

	public const int BOOTP_REPLY = 2;

	public const int TFTP_RRQ = 1;

	public const int TFTP_WRQ = 2;

	public const int TFTP_DATA = 3;

	public const int TFTP_ACK = 4;

	public const int TFTP_ERROR = 5;

	public const int BOOTP_SERVER_PORT = 67;

	public const int BOOTP_CLIENT_PORT = 68;

	public const int TFTP_PORT = 69;

	/// <summary>
	/// MPACKET_LEN of 30 equals the 6-byte header plus MPACKET_MAC_REP (4) copies of a 6-byte MAC.
	/// </summary>
	public const int MPACKET_PORT = 9;

	public const int MPACKET_HEADER_LEN = 6;

	public const int MPACKET_MAC_REP = 4;

	public const int MPACKET_MAC_LEN = 6;

	public const int MPACKET_LEN = 30;

	public const int MPACKET_MARKER = 170;
}

namespace BioUpdate
{
	/// <summary>
	/// Mirrors the four-field layout of a Windows GUID; Data4 is a managed array, so the struct
	/// itself does not fix its length.
	/// </summary>
	public struct _GUID
	{
		public uint Data1;

		public ushort Data2;

		public ushort Data3;

		public byte[] Data4;
	}

	public struct tLMDFUParams
	{
		public ushort usFlashBlockSize;

		public ushort usNumFlashBlocks;

		public uint ulFlashTop;

		public uint ulAppStartAddr;
	}

	/// <summary>
	/// UpdateFirm takes the BackgroundWorker and its DoWork arguments so a firmware update can run
	/// on a worker thread.
	/// </summary>
	internal interface IncubadoraBase
	{
		bool Connect();

		bool DownloadFirm(string fileName);

		int UpdateFirm(BackgroundWorker worker, DoWorkEventArgs e);

		string GetNewFirmVer();

		int ClockSync();

		bool TerminalSend(ref byte[] buffer, uint N);

		int TerminalRead(byte[] buffer, uint N);

		int SendCommand(string command);

		int CheckComand(byte[] received_byte, string expected_response, string msj);

		int ConfigMode(string lote, string serie, string newMAC = "");

		string Calib(string temp);

		string LedCalib();

		string IntTest();

		string BiTest();

		string PpTest();

		string PprodBlock();

		string GetStatus();

		int ModbusAuth();

		byte[] SendByteCommand(byte[] bytesToSend);

		string DeleteTickets();

		string Get_Tick_Count_Command();

		AtomicErrors Do_Atomic_Check();

		bool Set_RTC_Error();
	}

	internal enum TwofishManagedTransformMode
	{
		Encrypt,
		Decrypt
	}
}

namespace BioUpdate.Utils
{
	public class AtomicClockUtils
	{
		/// <summary>
		/// Directory of the running executable; every log file is read from and written to its
		/// AtomicCheck subfolder.
		/// </summary>
		private static string path = Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName);

		/// <summary>
		/// Tried in array order by Get_Atomic_Time_Ticks until one answers.
		/// </summary>
		public static string[] NTPAlternatives = new string[5] { "ptbtime1.ptb.de", "ptbtime2.ptb.de", "ptbtime3.ptb.de", "timex.cs.columbia.edu", "time-b.nist.gov" };

		public static void Log_Atomic_Timestamp(string incubatorResponse, long internetAtomicTicks, TimeSpan incubatorRoundTripTime, TimeSpan atomicRoundTripTime)
		{
			var modelLotSerialFromTickCountCommandResponse = Get_Model_Lot_Serial_From_Tick_Count_Command_Response(incubatorResponse);
			// Row columns are: 0 local now, 1 incubator ms since power-on, 2 NTP time in ms, 3 RTC
			// ticks, 4 estimated power-on date, 5 incubator round trip ms, 6 NTP round trip ms.
			var fullPath = path + "\\" + "AtomicCheck";

			if (!Directory.Exists(fullPath))
				Directory.CreateDirectory(fullPath);

			var logFile = fullPath + "\\" + modelLotSerialFromTickCountCommandResponse + ".dat";
			var lines = new List<string>(); 
			var ticksSincePowered = Get_Tick_Count_Since_Powered_From_Tick_Count_Command_Response(incubatorResponse);
			var rtcTicks = Get_RTC_Ticks_From_Tick_Count_Command_Response(incubatorResponse);
			// Power-on moment is estimated as now minus the incubator's count, read as
			// milliseconds; a count of 1500 puts it 1.5 s ago.
			var poweredDateEstimated = DateTime.Now.AddMilliseconds(-ticksSincePowered);
			var line = DateTime.Now.ToString() + ";";
			
			line += ticksSincePowered.ToString() + ";";
			// Converts 100 ns DateTime ticks to milliseconds so column 2 matches the millisecond
			// units of column 1.
			line += (internetAtomicTicks / TimeSpan.TicksPerMillisecond).ToString() + ";";
			line += rtcTicks.ToString() + ";";
			line +=  poweredDateEstimated.ToString() + ";";
			
			line += incubatorRoundTripTime.TotalMilliseconds.ToString() + ";";
			line += atomicRoundTripTime.TotalMilliseconds.ToString();

			lines.Add(line);
			// Runs before the append so that a log from an earlier power cycle is dropped and the
			// new row starts a fresh file.
			Check_If_Powered_Dates_Match_In_Log_File(logFile, poweredDateEstimated);
			File.AppendAllLines(logFile, lines);
		}

		/// <summary>
		/// Deletes the log if any non-'#' row's power-on date differs from the new estimate by more
		/// than 10 seconds, which indicates the device was restarted since that row.
		/// </summary>
		private static void Check_If_Powered_Dates_Match_In_Log_File(string fileName, DateTime newPoweredDate)
		{
			if (!File.Exists(fileName)) return;

			foreach (var line in File.ReadAllLines(fileName).Where(x => !x.StartsWith("#")))
			{
				if(Math.Abs((DateTime.Parse(line.Split(';')[4]) - newPoweredDate).TotalSeconds) > 10)
				{
					File.Delete(fileName);
				}
			}
		}

		public static List<long> Process_Atomic_Clock_Differences(string incubatorResponse)
		{
			var result = new List<long>();
			var modelLotSerialFromTickCountCommandResponse = Get_Model_Lot_Serial_From_Tick_Count_Command_Response(incubatorResponse);
			var logFile = path + "\\" + "AtomicCheck" + "\\" + modelLotSerialFromTickCountCommandResponse + ".dat";
			var lines = File.ReadAllLines(logFile).Where(x => !x.StartsWith("#"));

			// Differences need at least two rows; with fewer, an empty list is returned instead of
			// averages.
			if(lines.Count() < 2)
			{
				Program.Logger("No se puede calcular diferencia de atómicos. Tiene que haber más lecturas");
				return result;
			}

			long lastAtomicTicks = 0;
			long lastSinceTicks = 0;
			long lastRTCTicks = 0;

			List<long> atomicDifferences = new List<long>();
            List<long> RTCDifferences = new List<long>();
            DateTime lastDate = DateTime.Now;

			foreach (var line in lines)
			{
				var dateTime = DateTime.Parse(line.Split(';')[0]);
				var incubatorTicksSinceArrival = long.Parse(line.Split(';')[1]);
				var atomicTicks = long.Parse(line.Split(';')[2]);
				var rtcTicks = long.Parse(line.Split(';')[3]);

				// A zero lastAtomicTicks marks the first row, which only seeds the previous
				// values.
				if (lastAtomicTicks != 0)
				{
					var differenceNTP = atomicTicks - lastAtomicTicks;
					Program.Logger("Cantidad de ms entre mediciones NTP " + differenceNTP.ToString() + "ms");

					var differenceIncubator = incubatorTicksSinceArrival - lastSinceTicks;
					Program.Logger("Cantidad de ms entre mediciones Incubadora " + differenceIncubator.ToString() + "ms");

					var differenceRTC = rtcTicks - lastRTCTicks;
					Program.Logger("Cantidad de ms entre mediciones RTC " + differenceRTC.ToString() + "ms");

					var difMs = (dateTime - lastDate);

                    // Example: NTP readings 1000 and 61000 ms give 60000, incubator readings 500
                    // and 60480 give 59980, so the drift recorded is 20 ms.
                    var differenceBetweenNTPandIncubator = Math.Abs(differenceNTP - differenceIncubator);
                    atomicDifferences.Add(differenceBetweenNTPandIncubator);
					Program.Logger("En un intervalo de " + difMs.TotalMilliseconds + "ms entre mediciones, existe una diferencia entre los valores medidos entre la incubadora vs NTP de " + differenceBetweenNTPandIncubator.ToString() + "ms");

					var differenceBetweenNTPandRTC = Math.Abs(differenceNTP - differenceRTC);
					RTCDifferences.Add(differenceBetweenNTPandRTC);
					Program.Logger("En un intervalo de " + difMs.TotalMilliseconds + "ms entre mediciones, existe una diferencia entre los valores medidos entre el RTC vs NTP de " + differenceBetweenNTPandRTC.ToString() + "ms");
				}

				lastSinceTicks = incubatorTicksSinceArrival;
				lastAtomicTicks = atomicTicks;
				lastRTCTicks = rtcTicks;
				lastDate = dateTime;
			}

			Program.Logger("El promedio de las " + atomicDifferences.Count.ToString() + " diferencias de NTP vs IncuTicks es de " + atomicDifferences.Average().ToString());
			Program.Logger("El promedio de las " + RTCDifferences.Count.ToString() + " diferencias de NTP vs RTC es de " + RTCDifferences.Average().ToString());

			// Result holds two values: index 0 is the mean incubator-vs-NTP drift and index 1 the
			// mean RTC-vs-NTP drift, both truncated to whole ms.
			result.Add((long)atomicDifferences.Average());
			result.Add((long)RTCDifferences.Average());
			return result;
		}

		/// <summary>
		/// Returns the DateTime ticks of the first server that answers; each failure is logged and
		/// the next server is tried, and 0 comes back when all fail.
		/// </summary>
		public static long Get_Atomic_Time_Ticks()
		{
			long atomicTicks;

			foreach(var ntpAlternative in NTPAlternatives)
            {
				try
				{
					var dateTime = GetNetworkTime(ntpAlternative);
					atomicTicks = dateTime.Ticks;
				}
				catch (Exception e)
                {
					Program.Logger("ERROR!" + e.Message);
					continue;
                }

				return atomicTicks;
			}

			return 0;
		}

		public static DateTime GetNetworkTime(string ntpServer = "time.windows.com")
		{
			byte[] ntpData = new byte[48];
			// First NTP header byte: leap indicator 0, version 3, client mode; the other 47 bytes
			// stay zero.
			ntpData[0] = 0x1B;

			var addresses = Dns.GetHostEntry(ntpServer).AddressList;
			// Only the first DNS address is used, on the NTP port 123.
			var ipEndPoint = new IPEndPoint(addresses[0], 123);

			ulong intPart, fractPart;

			using (var socket = new Socket(ipEndPoint.AddressFamily, SocketType.Dgram, ProtocolType.Udp))
			{
				socket.Connect(ipEndPoint);
				// Receive waits at most 3 seconds; a timeout throws, which lets
				// Get_Atomic_Time_Ticks move on to the next server.
				socket.ReceiveTimeout = 3000;
				socket.Send(ntpData);
				socket.Receive(ntpData);
				socket.Close();
			}

			// Byte 40 starts the server's transmit timestamp: 32-bit big-endian seconds since 1900
			// followed by a 32-bit fraction.
			const byte serverReplyTime = 40;

			intPart = BitConverter.ToUInt32(ntpData, serverReplyTime);
			fractPart = BitConverter.ToUInt32(ntpData, serverReplyTime + 4);

			intPart = SwapEndianness(intPart);
			fractPart = SwapEndianness(fractPart);

			// The fraction counts 1/2^32 of a second, so 0x80000000 adds 500 ms.
			var milliseconds = (intPart * 1000ul) + ((fractPart * 1000ul) / 0x100000000L);

			var networkDateTime = (new DateTime(1900, 1, 1, 0, 0, 0, DateTimeKind.Utc)).AddMilliseconds((long)milliseconds);

			// The NTP time is computed in UTC, then converted to local time so it matches the
			// DateTime.Now values in the log.
			return networkDateTime.ToLocalTime();
		}

		/// <summary>
		/// Reverses the byte order of the low 32 bits, e.g. 0x11223344 becomes 0x44332211, turning
		/// network order into the little-endian order BitConverter read.
		/// </summary>
		static uint SwapEndianness(ulong dw)
		{
			return (uint)(((dw & 0x000000ff) << 24) +
						 ((dw & 0x0000ff00) << 8) +
						 ((dw & 0x00ff0000) >> 8) +
						 ((dw & 0xff000000) >> 24));
		}

		/// <summary>
		/// Takes the first line of the third '-' segment; for "hdr\r\nAAA-BBB-1500\r\n-2000\r\n"
		/// this yields 1500.
		/// </summary>
		public static long Get_Tick_Count_Since_Powered_From_Tick_Count_Command_Response(string incubatorTickCountCommandResponse)
		{
			return long.Parse(incubatorTickCountCommandResponse.Split('-')[2].Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries).First());
		}

		/// <summary>
		/// Takes the first line of the fourth '-' segment; the same example yields 2000.
		/// </summary>
		public static long Get_RTC_Ticks_From_Tick_Count_Command_Response(string incubatorTickCountCommandResponse)
		{
			return long.Parse(incubatorTickCountCommandResponse.Split('-')[3].Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries).First());
		}

		public static string Get_Model_Lot_Serial_From_Tick_Count_Command_Response(string incubatorTickCountCommandResponse)
		{
			// Joins the last line of the first '-' segment with the second segment; the example
			// above gives "AAA-BBB", which names the log file.
			return incubatorTickCountCommandResponse.Split('-').First().Split(new[] { '\r', '\n' }).Last() + "-" + incubatorTickCountCommandResponse.Split('-')[1];
		}
	}

	/// <summary>
	/// Negative values are DFU codes; DFU_OK and OK share 0, so casting 0 gives either name.
	/// </summary>
	public enum GlobalError
	{
		DFU_ERR_VERIFY_FAIL = -14,
		DFU_ERR_CANT_VERIFY = -13,
		DFU_ERR_DNLOAD_FAIL = -12,
		DFU_ERR_STALL = -11,
		DFU_ERR_TIMEOUT = -10,
		DFU_ERR_DISCONNECTED = -9,
		DFU_ERR_INVALID_SIZE = -8,
		DFU_ERR_INVALID_ADDR = -7,
		DFU_ERR_INVALID_FORMAT = -6,
		DFU_ERR_UNSUPPORTED = -5,
		DFU_ERR_UNKNOWN = -4,
		DFU_ERR_NOT_FOUND = -3,
		DFU_ERR_MEMORY = -2,
		DFU_ERR_HANDLE = -1,
		DFU_OK = 0,
		OK = 0,
		CONFIG_ERROR = 1,
		DOWNLOAD_ERROR = 2,
		CONFIG_SUCCESS_ERROR = 3,
		CONFIG_MAC_ALREADY_ASSIGNED = 4,
		CONFIG_MAC_ASSIGN_ERROR = 5,
		CONFIG_LOTE_ASSIGN_ERROR = 6,
		CONFIG_SERIAL_ASSIGN_ERROR = 7,
		CLOCK_SYNC_SUCCESS = 8,
		INCUBATOR_NOT_FOUND_ERROR = 10,
		INCUBATOR_NOT_RESPONSE = 11,
		BOOTLOADER_STARTING_ERROR = 20,
		FIRMWARE_FILE_FORMAT_ERROR = 30,
		FIRMWARE_LINE_HEADER_ERROR = 31,
		FIRMWARE_FLASH_ADDRESS_ERROR = 32,
		FIRMWARE_FLASH_DATA_TYPE_ERROR = 33,
		FIRMWARE_FLASH_DATA_ERROR = 34,
		FIRMWARE_SEGMENT_ERROR = 35,
		FIRMWARE_CRC_ERROR = 36,
		FIRMWARE_CRC_MISMATCH = 37,
		ESP32_UPDATE_ERROR = 45,
		ESP32_CUSTOM_FIRM_OK = 47,
		FLASH_MEMORY_ERASE_ERROR = 50,
		FLASH_MEMORY_WRITE_ERROR = 51,
		FLASH_MEMORY_VERIFICATION_ERROR = 52,
		FLASH_MEMORY_VERIFICATION_FAIL = 53,
		CLOCK_SYNCHRONIZATION_FAIL = 60,
		CLOCK_SETTING_FAIL = 61,
		LCD_BOOTP_ERROR = 70,
		LCD_INCOMPATIBLE_V = 71,
		LCD_TIMEOUT = 72,
		LCD_MOUNT_ERROR = 73,
		LCD_COMAND_ERROR = 74,
		LCD_UPDTR_ERROR = 75,
		LCD_FILE_ERROR = 76,
		LCD_UPGRADE_ERROR = 77,
		LCD_FIRMWARE_ERROR = 78,
		LCD_IB_PROGRESS = 79,
		LCD_PRO_PROGRESS = 80,
		LCD_NOT_INFORMATION = 81,
		LCD_FIRM_TIMEOUT = 82,
		INCUBATOR_NOT_SUPPORTED = 85,
		PARAMETER_ERROR = 90,
		DLL_ERROR = 96,
		PORT_FINDING_ERROR = 97,
		PORT_CLOSING_ERROR = 98,
		REBOOT_ERROR = 99,
		UNEXPECTED_EXIT = 100,
		AUTH_ERROR = 101
	}
}

namespace BioUpdate.Enums
{
	/// <summary>
	/// Result codes returned by Do_Atomic_Check in the incubator interface.
	/// </summary>
	public enum AtomicErrors
	{
		OK,
		GET_ATOMIC_TICKS_ERROR,
		GET_INCUBATOR_TICKS_ERROR,
		PROCESS_TIME_DIFFERENCES_ERROR,
		SET_INCUTICKS_ERROR,
        SET_RTCTICKS_ERROR,
        INCUBATOR_TICKS_DIFFERENCE_ERROR,
        ICUBATOR_RTC_DIFFERENCE_ERROR
    }

	public enum Oem
	{
		Evnoria,
		Solletro,
		Asp,
		Minenia,
		Solmemex,
		Bellebex
	}

    public class AtomicErrorsClass
	{

	}
}
