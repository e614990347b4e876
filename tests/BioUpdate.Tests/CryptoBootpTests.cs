using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using BioUpdate.Utils;
using Org.BouncyCastle.Crypto.Parameters;
using Xunit;

namespace BioUpdate.Tests
{
    /// <summary>
    /// Crypto (the MODBUS key exchange) and BootpCSharp (the FRT network update), the latter
    /// answered on loopback by a minimal BOOTP and TFTP client at 127.0.0.5.
    /// </summary>
    public class CryptoBootpTests
    {
        /// <summary>
        /// A fixed 8-byte request frame, used as the message that securedMODBUS signs.
        /// </summary>
        private static readonly byte[] Pedido = { 0x01, 0x06, 0x00, 0x1D, 0x00, 0xAD, 0xD8, 0x71 };
        /// <summary>
        /// The device MAC, which must appear four times after six 0xAA bytes in the wake packet and
        /// again in the BOOTP chaddr field.
        /// </summary>
        private static readonly byte[] Mac = { 0x00, 0x1A, 0x2B, 0x3C, 0x4D, 0x5E };

        [Fact]
        public void DosParesP256LleganALaMismaClaveDeSesion()
        {
            ECPrivateKeyParameters privA, privB;
            byte[] base64A, base64B;
            byte[] frameA = Crypto.GetNewSessionBytes(out privA, out base64A);
            byte[] frameB = Crypto.GetNewSessionBytes(out privB, out base64B);

            // Byte 0 is 0x01 and bytes 1..65 hold the uncompressed P-256 point, whose leading 0x04
            // is the second asserted byte. The frame ends with \n\r at 68 and 69, and base64A must
            // be the Base64 of that point.
            Assert.Equal(70, frameA.Length);
            Assert.Equal(new byte[] { 0x01, 0x04 }, frameA.Take(2).ToArray());
            Assert.Equal(new byte[] { (byte)'\n', (byte)'\r' }, frameA.Skip(68).ToArray());
            Assert.Equal(Convert.ToBase64String(frameA, 1, 65), Encoding.ASCII.GetString(base64A));

            // Each side takes the other's point from bytes 1..65 of its frame, as ModbusAuth does.
            byte[] claveA = Crypto.CalculateSessionKey(privA, frameB.Skip(1).Take(65).ToArray());
            byte[] claveB = Crypto.CalculateSessionKey(privB, frameA.Skip(1).Take(65).ToArray());
            // Both sides must reach the same 32-byte key, each combining its own private key with
            // the other side's point.
            Assert.Equal(32, claveA.Length);
            Assert.Equal(claveA, claveB);
        }

        [Fact]
        public void SecuredModbusFirmaConLaClaveDeSesion()
        {
            byte[] clave1 = Enumerable.Repeat((byte)1, 32).ToArray();
            byte[] clave2 = Enumerable.Repeat((byte)2, 32).ToArray();
            byte[] base64 = Encoding.ASCII.GetBytes("BJ5wrmJh3nRH");

            byte[] seguro1 = Crypto.securedMODBUS(clave1, Pedido, base64);
            byte[] seguro2 = Crypto.securedMODBUS(clave2, Pedido, base64);

            // The output must be the 8 request bytes followed by the first 8 bytes of an
            // HMAC-SHA256, keyed with the session key, over base64 followed by the request: 16
            // bytes in all.
            Assert.Equal(Pedido, seguro1.Take(8).ToArray());
            byte[] hmac = new HMACSHA256(clave1).ComputeHash(base64.Concat(Pedido).ToArray());
            Assert.Equal(hmac.Take(8).ToArray(), seguro1.Skip(8).ToArray());
            // Different keys must give different tags, which shows the tag depends on the session
            // key.
            Assert.NotEqual(seguro1.Skip(8).ToArray(), seguro2.Skip(8).ToArray());
        }

        [Fact]
        public async Task BootpYTftpEntreganElArchivoIntacto()
        {
            string archivo = Path.Combine(Soporte.CarpetaNueva(), "decry.dat");
            // 1300 bytes give TFTP blocks of 512, 512 and 276, so the transfer ends on a short
            // block and has a block 2 that can be dropped once.
            byte[] contenido = new byte[1300];
            new Random(7).NextBytes(contenido);
            File.WriteAllBytes(archivo, contenido);
            IPAddress equipo = IPAddress.Parse("127.0.0.5");

            using (UdpClient wake = Udp(equipo, Constants.MPACKET_PORT))
            using (UdpClient bootp = Udp(equipo, Constants.BOOTP_CLIENT_PORT))
            using (UdpClient tftp = Udp(equipo, 0))
            {
                Task<byte[]> dispositivo = Task.Run(() =>
                {
                    IPEndPoint de = null;
                    byte[] magic = wake.Receive(ref de);
                    Assert.Equal(Enumerable.Repeat((byte)0xAA, 6).Concat(Mac).Concat(Mac).Concat(Mac).Concat(Mac).ToArray(), magic);

                    // A 300-byte BOOTREQUEST: op 1, htype 1 (Ethernet), hlen 6, a transaction id
                    // byte of 0x5A, and the MAC at chaddr offset 28, sent to the server port on
                    // loopback.
                    byte[] request = new byte[300];
                    request[0] = 1; // BOOTREQUEST
                    request[1] = 1;
                    request[2] = 6;
                    request[4] = 0x5A; // xid
                    Mac.CopyTo(request, 28);
                    bootp.Send(request, request.Length, new IPEndPoint(IPAddress.Loopback, Constants.BOOTP_SERVER_PORT));
                    byte[] reply = bootp.Receive(ref de);
                    Assert.Equal(new byte[] { 2, 1, 6, 0, 0x5A }, reply.Take(5).ToArray());
                    Assert.Equal(equipo.GetAddressBytes(), reply.Skip(16).Take(4).ToArray());
                    Assert.Equal(IPAddress.Loopback.GetAddressBytes(), reply.Skip(20).Take(4).ToArray());
                    Assert.Equal(Mac, reply.Skip(28).Take(6).ToArray());
                    string nombre = Encoding.ASCII.GetString(reply, 108, 128).TrimEnd('\0');
                    Assert.Equal("decry.dat", nombre);

                    // A TFTP read request: opcode 1, then the file name and the mode "octet", each
                    // terminated by a NUL.
                    byte[] rrq = new byte[] { 0, 1 }.Concat(Encoding.ASCII.GetBytes(nombre + "\0octet\0")).ToArray();
                    tftp.Send(rrq, rrq.Length, new IPEndPoint(IPAddress.Loopback, Constants.TFTP_PORT));
                    MemoryStream recibido = new MemoryStream();
                    int esperado = 1;
                    bool perdido = false;
                    byte[] data;
                    do
                    {
                        data = tftp.Receive(ref de);
                        Assert.Equal(3, data[1]);
                        if (esperado == 2 && !perdido)
                        {
                            // The first block 2 goes unacknowledged: it must come again.
                            perdido = true;
                            continue;
                        }
                        // Only the expected block is written, so a resent block is acknowledged
                        // again but stored once; each ACK (opcode 4) echoes the two block-number
                        // bytes it received.
                        if (data[3] == esperado)
                        {
                            recibido.Write(data, 4, data.Length - 4);
                            esperado++;
                        }
                        tftp.Send(new byte[] { 0, 4, data[2], data[3] }, 4, de);
                    } while (data.Length == 516);
                    return recibido.ToArray();
                });

                // StartBOOTPUpdate runs on the test thread while the task plays the device; 0
                // means success.
                uint resultado = new BootpCSharp().StartBOOTPUpdate(Mac, "127.0.0.1", equipo.ToString(), archivo);
                byte[] entregado = await dispositivo;
                Assert.Equal(0u, resultado);
                Assert.Equal(contenido, entregado);
            }
        }

        [Fact]
        public void UnEquipoQueNoPideTerminaConErrorBootp()
        {
            string archivo = Path.Combine(Soporte.CarpetaNueva(), "decry.dat");
            File.WriteAllBytes(archivo, new byte[100]);
            uint resultado = new BootpCSharp().StartBOOTPUpdate(Mac, "127.0.0.1", "127.0.0.5", archivo);
            Assert.Equal((uint)GlobalError.LCD_BOOTP_ERROR, resultado);
        }

        [Fact]
        public void UnArchivoIlegibleTerminaConErrorDeArchivo()
        {
            string archivo = Path.Combine(Soporte.CarpetaNueva(), "no-existe.dat");
            // A path with no file behind it must give LCD_FILE_ERROR, not a network error.
            uint resultado = new BootpCSharp().StartBOOTPUpdate(Mac, "127.0.0.1", "127.0.0.5", archivo);
            Assert.Equal((uint)GlobalError.LCD_FILE_ERROR, resultado);
        }

        private static UdpClient Udp(IPAddress direccion, int puerto)
        {
            UdpClient cliente = new UdpClient(new IPEndPoint(direccion, puerto));
            // With a 5 s receive timeout, a device step that gets nothing throws inside the task,
            // and the await rethrows that error instead of the test hanging.
            cliente.Client.ReceiveTimeout = 5000;
            return cliente;
        }
    }
}
