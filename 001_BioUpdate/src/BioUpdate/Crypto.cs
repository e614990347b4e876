using System;
using System.Text;
using Org.BouncyCastle.Asn1.Sec;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Agreement;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Macs;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Utilities;

namespace BioUpdate
{
    /// <summary>
    /// Key exchange of the MODBUS authentication (IncubadoraTexas.ModbusAuth): P-256 ECDH, a
    /// session key that is the SHA-256 of the shared X, and requests tagged with a truncated
    /// HMAC-SHA256.
    /// </summary>
    public static class Crypto
    {
        /// <summary>
        /// New P-256 key pair. Returns the 70-byte frame to send: 0x01, the uncompressed public
        /// point (65 bytes), the CRC-16/MODBUS of those 66 bytes (low byte first), "\n\r".
        /// miRespuestaBase64 is the ASCII of the Base64 of the public point.
        /// </summary>
        public static byte[] GetNewSessionBytes(out ECPrivateKeyParameters privateKey, out byte[] miRespuestaBase64)
        {
            ECKeyPairGenerator generador = new ECKeyPairGenerator();
            generador.Init(new ECKeyGenerationParameters(SecObjectIdentifiers.SecP256r1, new SecureRandom()));
            AsymmetricCipherKeyPair par = generador.GenerateKeyPair();
            privateKey = (ECPrivateKeyParameters)par.Private;
            byte[] punto = ((ECPublicKeyParameters)par.Public).Q.GetEncoded(false);

            miRespuestaBase64 = Encoding.ASCII.GetBytes(Convert.ToBase64String(punto));

            byte[] frame = new byte[1 + punto.Length + 2 + 2];
            frame[0] = 0x01;
            Array.Copy(punto, 0, frame, 1, punto.Length);
            ushort crc = Crc16Modbus(frame, 1 + punto.Length);
            frame[1 + punto.Length] = (byte)(crc & 0xFF);
            frame[2 + punto.Length] = (byte)(crc >> 8);
            frame[3 + punto.Length] = (byte)'\n';
            frame[4 + punto.Length] = (byte)'\r';
            return frame;
        }

        /// <summary>
        /// ECDH of our private key with the peer's uncompressed point; the session key is the
        /// SHA-256 of the shared point's X (32 bytes, big-endian). A point not on the curve throws.
        /// </summary>
        public static byte[] CalculateSessionKey(ECPrivateKeyParameters privateKey, byte[] peerPoint)
        {
            ECPublicKeyParameters clavePar = new ECPublicKeyParameters(privateKey.Parameters.Curve.DecodePoint(peerPoint), privateKey.Parameters);
            ECDHBasicAgreement acuerdo = new ECDHBasicAgreement();
            acuerdo.Init(privateKey);
            BigInteger x = acuerdo.CalculateAgreement(clavePar);
            byte[] xBytes = BigIntegers.AsUnsignedByteArray(acuerdo.GetFieldSize(), x);

            Sha256Digest sha = new Sha256Digest();
            sha.BlockUpdate(xBytes, 0, xBytes.Length);
            byte[] sessionKey = new byte[sha.GetDigestSize()];
            sha.DoFinal(sessionKey, 0);
            return sessionKey;
        }

        /// <summary>
        /// The request followed by the first 8 bytes of HMAC-SHA256(sessionKey, miRespuestaBase64
        /// followed by the request).
        /// </summary>
        public static byte[] securedMODBUS(byte[] sessionKey, byte[] request, byte[] miRespuestaBase64)
        {
            HMac hmac = new HMac(new Sha256Digest());
            hmac.Init(new KeyParameter(sessionKey));
            hmac.BlockUpdate(miRespuestaBase64, 0, miRespuestaBase64.Length);
            hmac.BlockUpdate(request, 0, request.Length);
            byte[] tag = new byte[hmac.GetMacSize()];
            hmac.DoFinal(tag, 0);

            byte[] secured = new byte[request.Length + 8];
            Array.Copy(request, 0, secured, 0, request.Length);
            Array.Copy(tag, 0, secured, request.Length, 8);
            return secured;
        }

        /// <summary>
        /// Two upper-case hex digits a byte: { 0x0A, 0xFF } gives "0AFF".
        /// </summary>
        public static string ByteToHex(byte[] bytes)
        {
            StringBuilder sb = new StringBuilder(bytes.Length * 2);
            foreach (byte b in bytes)
            {
                sb.Append(b.ToString("X2"));
            }
            return sb.ToString();
        }

        /// <summary>
        /// CRC-16/MODBUS (polynomial 0xA001 reflected, initial 0xFFFF) of the first count bytes.
        /// </summary>
        private static ushort Crc16Modbus(byte[] data, int count)
        {
            ushort crc = 0xFFFF;
            for (int i = 0; i < count; i++)
            {
                crc ^= data[i];
                for (int bit = 0; bit < 8; bit++)
                {
                    if ((crc & 1) != 0)
                    {
                        crc = (ushort)((crc >> 1) ^ 0xA001);
                    }
                    else
                    {
                        crc = (ushort)(crc >> 1);
                    }
                }
            }
            return crc;
        }
    }
}
