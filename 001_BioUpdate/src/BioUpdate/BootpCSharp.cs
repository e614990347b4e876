using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using BioUpdate.Utils;

namespace BioUpdate
{
    /// <summary>
    /// Network firmware update of the FRT incubators (IncubadoraFRT.UpdateFirmSub): starts the
    /// boot loader over the terminal port, then wakes the loader with the magic packet, answers
    /// its BOOTP request (RFC 951) and serves the firmware file by TFTP (RFC 1350).
    /// </summary>
    public class BootpCSharp
    {
        // Bounded waits: a silent device ends StartBOOTPUpdate after BOOTP_WAIT_MS, one that
        // stops at any later step after at most RRQ_WAIT_MS or ACK_WAIT_MS * DATA_TRIES more.
        private const int BOOTP_WAIT_MS = 10000;
        private const int RRQ_WAIT_MS = 5000;
        private const int ACK_WAIT_MS = 1000;
        private const int DATA_TRIES = 5;
        private const int TELNET_WAIT_MS = 5000;
        private const int TFTP_BLOCK = 512;

        /// <summary>
        /// Sends "FIRMWARE DOWNLOAD\r" to ip:23. 0 when the reply holds "FIRMWARE UPDATE STARTED",
        /// 79 for "IB IN PROGRESS", 80 for "PRO IN PROGRESS", BOOTLOADER_STARTING_ERROR otherwise,
        /// on silence (5 s) or on any exception.
        /// </summary>
        public int StartBootL(string ip)
        {
            string resp = "";
            try
            {
                using (Socket soquete = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp))
                {
                    IAsyncResult conexion = soquete.BeginConnect(IPAddress.Parse(ip), 23, null, null);
                    if (!conexion.AsyncWaitHandle.WaitOne(TELNET_WAIT_MS))
                    {
                        throw new TimeoutException("sin conexión al puerto 23");
                    }
                    soquete.EndConnect(conexion);
                    soquete.Send(Encoding.ASCII.GetBytes("FIRMWARE DOWNLOAD\r"));

                    byte[] buffer = new byte[256];
                    DateTime limite = DateTime.Now.AddMilliseconds(TELNET_WAIT_MS);
                    bool cerrado = false;
                    while (true)
                    {
                        if (resp.Contains("FIRMWARE UPDATE STARTED"))
                        {
                            return 0;
                        }
                        if (resp.Contains("IB IN PROGRESS"))
                        {
                            return (int)GlobalError.LCD_IB_PROGRESS;
                        }
                        if (resp.Contains("PRO IN PROGRESS"))
                        {
                            return (int)GlobalError.LCD_PRO_PROGRESS;
                        }
                        if (cerrado || DateTime.Now >= limite)
                        {
                            break;
                        }
                        if (soquete.Poll(100000, SelectMode.SelectRead))
                        {
                            int n = soquete.Receive(buffer);
                            cerrado = n == 0;
                            resp += Encoding.ASCII.GetString(buffer, 0, n);
                        }
                    }
                }
                Program.Logger("StartBootL " + ip + ": respuesta inesperada: " + resp);
            }
            catch (Exception ex)
            {
                Program.Logger("StartBootL " + ip + ": " + ex.Message);
            }
            return (int)GlobalError.BOOTLOADER_STARTING_ERROR;
        }

        /// <summary>
        /// Magic packet to remoteIp, BOOTP reply to the request of this MAC, then the file by TFTP.
        /// Every socket is bound to localIp. 0 when the last block is acknowledged. The BOOTP reply
        /// names the file by its name only (Path.GetFileName); the TFTP server sends this file
        /// whatever name the read request asks for.
        /// </summary>
        public uint StartBOOTPUpdate(byte[] mac, string localIp, string remoteIp, string fileName)
        {
            byte[] archivo;
            try
            {
                archivo = File.ReadAllBytes(fileName);
            }
            catch (Exception ex)
            {
                Program.Logger("BOOTP: no se puede leer " + fileName + ": " + ex.Message);
                return (uint)GlobalError.LCD_FILE_ERROR; // LCD_FILE_ERROR: the file cannot be read
            }

            IPAddress local = IPAddress.Parse(localIp);
            IPAddress remoto = IPAddress.Parse(remoteIp);
            Socket bootp = null;
            Socket tftp = null;
            Socket datos = null;
            try
            {
                bootp = UdpEn(local, Constants.BOOTP_SERVER_PORT);
                tftp = UdpEn(local, Constants.TFTP_PORT);

                // 1. Magic packet: MPACKET_HEADER_LEN marker bytes, then the MAC MPACKET_MAC_REP
                // times. It goes from a socket of its own, so an ICMP "port unreachable" for it
                // reaches none of the sockets read below.
                byte[] magic = new byte[Constants.MPACKET_LEN];
                for (int i = 0; i < Constants.MPACKET_HEADER_LEN; i++)
                {
                    magic[i] = Constants.MPACKET_MARKER;
                }
                for (int r = 0; r < Constants.MPACKET_MAC_REP; r++)
                {
                    Array.Copy(mac, 0, magic, Constants.MPACKET_HEADER_LEN + r * Constants.MPACKET_MAC_LEN, Constants.MPACKET_MAC_LEN);
                }
                using (Socket wake = UdpEn(local, 0))
                {
                    wake.SendTo(magic, new IPEndPoint(remoto, Constants.MPACKET_PORT));
                }
                Program.Logger("BOOTP: magic packet enviado a " + remoteIp + ", esperando BOOTP request");

                // 2. The BOOTP request of this MAC (chaddr at offset 28), answered with op, yiaddr
                // (16), siaddr (20) and file (108, 128 bytes) set; xid, flags and chaddr stay.
                EndPoint origen;
                byte[] pedido;
                DateTime limite = DateTime.Now.AddMilliseconds(BOOTP_WAIT_MS);
                do
                {
                    pedido = Recibir(bootp, limite, out origen);
                    if (pedido == null)
                    {
                        Program.Logger("BOOTP: ningún BOOTP request de la MAC " + Crypto.ByteToHex(mac));
                        return (uint)GlobalError.LCD_BOOTP_ERROR; // LCD_BOOTP_ERROR: no BOOTP request in time
                    }
                } while (pedido.Length < 236 || pedido[0] != Constants.BOOTP_REQUEST || !MismaMac(pedido, mac));

                byte[] respuesta = new byte[300];
                Array.Copy(pedido, respuesta, 236);
                respuesta[0] = Constants.BOOTP_REPLY;
                Array.Copy(remoto.GetAddressBytes(), 0, respuesta, 16, 4);
                Array.Copy(local.GetAddressBytes(), 0, respuesta, 20, 4);
                Array.Clear(respuesta, 108, 128);
                byte[] nombre = Encoding.ASCII.GetBytes(Path.GetFileName(fileName));
                Array.Copy(nombre, 0, respuesta, 108, Math.Min(nombre.Length, 127));
                bootp.SendTo(respuesta, new IPEndPoint(remoto, Constants.BOOTP_CLIENT_PORT));
                Program.Logger("BOOTP: reply a " + remoteIp + " con archivo " + Path.GetFileName(fileName));

                // 3. The read request; the transfer then goes from a new port (the server's TID).
                byte[] rrq;
                limite = DateTime.Now.AddMilliseconds(RRQ_WAIT_MS);
                do
                {
                    rrq = Recibir(tftp, limite, out origen);
                    if (rrq == null)
                    {
                        Program.Logger("TFTP: ningún read request de " + remoteIp);
                        return (uint)GlobalError.LCD_TIMEOUT; // LCD_TIMEOUT: BOOTP answered, no TFTP read request in time
                    }
                } while (rrq.Length < 4 || rrq[0] != 0 || rrq[1] != Constants.TFTP_RRQ);
                int fin = Array.IndexOf(rrq, (byte)0, 2);
                string pedidoNombre = Encoding.ASCII.GetString(rrq, 2, (fin < 0 ? rrq.Length : fin) - 2);
                Program.Logger("TFTP: " + origen + " pide " + pedidoNombre + ", se envía " + fileName + " (" + archivo.Length + " bytes)");

                EndPoint cliente = origen;
                datos = UdpEn(local, 0);
                // A file of 1300 bytes goes as 512 + 512 + 276; one of 1024 ends with an empty block.
                int bloques = archivo.Length / TFTP_BLOCK + 1;
                for (int b = 1; b <= bloques; b++)
                {
                    int desde = (b - 1) * TFTP_BLOCK;
                    int largo = Math.Min(TFTP_BLOCK, archivo.Length - desde);
                    byte[] paquete = new byte[4 + largo];
                    paquete[1] = Constants.TFTP_DATA;
                    paquete[2] = (byte)(b >> 8);
                    paquete[3] = (byte)b;
                    Array.Copy(archivo, desde, paquete, 4, largo);

                    bool ack = false;
                    for (int intento = 0; intento < DATA_TRIES && !ack; intento++)
                    {
                        datos.SendTo(paquete, cliente);
                        limite = DateTime.Now.AddMilliseconds(ACK_WAIT_MS);
                        byte[] r;
                        while (!ack && (r = Recibir(datos, limite, out origen)) != null)
                        {
                            if (!origen.Equals(cliente) || r.Length < 4 || r[0] != 0)
                            {
                                continue;
                            }
                            if (r[1] == Constants.TFTP_ERROR)
                            {
                                Program.Logger("TFTP: el equipo abortó en el bloque " + b + ": " + Encoding.ASCII.GetString(r, 4, r.Length - 4).TrimEnd('\0'));
                                return (uint)GlobalError.LCD_UPGRADE_ERROR; // LCD_UPGRADE_ERROR: the device sent a TFTP ERROR
                            }
                            // The ACK of an earlier block (a late duplicate) is ignored.
                            ack = r[1] == Constants.TFTP_ACK && r[2] == paquete[2] && r[3] == paquete[3];
                        }
                    }
                    if (!ack)
                    {
                        Program.Logger("TFTP: sin ACK del bloque " + b + " de " + bloques);
                        return (uint)GlobalError.LCD_FIRM_TIMEOUT; // LCD_FIRM_TIMEOUT: the device stops acknowledging
                    }
                }
                Program.Logger("TFTP: " + bloques + " bloques enviados y confirmados");
                return 0;
            }
            catch (Exception ex)
            {
                Program.Logger("BOOTP/TFTP: " + ex.Message);
                return (uint)GlobalError.LCD_UPDTR_ERROR; // LCD_UPDTR_ERROR: a socket failed (e.g. port 67 or 69 cannot be bound)
            }
            finally
            {
                if (bootp != null)
                {
                    bootp.Close();
                }
                if (tftp != null)
                {
                    tftp.Close();
                }
                if (datos != null)
                {
                    datos.Close();
                }
            }
        }

        private static Socket UdpEn(IPAddress local, int puerto)
        {
            Socket s = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            try
            {
                s.Bind(new IPEndPoint(local, puerto));
            }
            catch
            {
                s.Close();
                throw;
            }
            return s;
        }

        private static bool MismaMac(byte[] pedido, byte[] mac)
        {
            for (int i = 0; i < mac.Length; i++)
            {
                if (pedido[28 + i] != mac[i])
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Next datagram on s before limite, or null. An ICMP "port unreachable" that Windows
        /// reports on a later receive (ConnectionReset) is skipped.
        /// </summary>
        private static byte[] Recibir(Socket s, DateTime limite, out EndPoint origen)
        {
            byte[] buffer = new byte[1500];
            origen = null;
            while (true)
            {
                double restante = (limite - DateTime.Now).TotalMilliseconds;
                if (restante <= 0 || !s.Poll((int)(restante * 1000), SelectMode.SelectRead))
                {
                    return null;
                }
                try
                {
                    EndPoint desde = new IPEndPoint(IPAddress.Any, 0);
                    int n = s.ReceiveFrom(buffer, ref desde);
                    origen = desde;
                    byte[] datagrama = new byte[n];
                    Array.Copy(buffer, datagrama, n);
                    return datagrama;
                }
                catch (SocketException ex) when (ex.SocketErrorCode == SocketError.ConnectionReset)
                {
                }
            }
        }
    }
}
