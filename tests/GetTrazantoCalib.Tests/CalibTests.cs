using System;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using Xunit;

namespace GetTrazantoCalib.Tests
{
    public class CalibTests
    {
        // bionovaPath de Program: CommonApplicationData\bionova\ (/usr/share/bionova/ con MONO_IOMAP=all)
        static readonly string bionova = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "bionova");

        static string RunMain(string devices)
        {
            File.WriteAllText(Environment.GetEnvironmentVariable("BIONOVA_PNP_DEVICES"), devices);
            var output = new StringWriter();
            var console = Console.Out;
            Console.SetOut(output);
            try
            {
                typeof(Get_Trazanto_Calib.Program).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { new string[0] });
            }
            finally
            {
                Console.SetOut(console);
            }
            return output.ToString();
        }

        [Fact]
        public void Main_DescargaSoloLosArchivosDeLosTrazantosConectados()
        {
            string dir = Path.Combine(Path.GetTempPath(), "calib-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(dir, "srv"));
            Directory.CreateDirectory(bionova);
            File.WriteAllText(Path.Combine(dir, "srv", "S1_calibration_file.txt"), "S1 nueva");
            string s1 = Path.Combine(bionova, "S1_calibration_file.txt");
            File.WriteAllText(s1, "S1 vieja");
            Environment.SetEnvironmentVariable("BIONOVA_PNP_DEVICES", Path.Combine(dir, "devices.txt"));

            int port = new Uri(ConfigurationManager.AppSettings["incubatorsPath"]).Port;
            var server = Process.Start(new ProcessStartInfo("python3", "-m http.server " + port + " --bind 127.0.0.1 --directory " + Path.Combine(dir, "srv"))
            {
                UseShellExecute = false,
                RedirectStandardError = true,
                RedirectStandardOutput = true
            });
            try
            {
                for (int i = 0; ; i++)
                {
                    try
                    {
                        new TcpClient("127.0.0.1", port).Close();
                        break;
                    }
                    catch (SocketException) when (i < 50)
                    {
                        Thread.Sleep(100);
                    }
                }

                string output = RunMain("USB\\VID_07B3&PID_1439\\S1\nUSB\\VID_07B3&PID_1439\\S2\nUSB\\VID_1234&PID_1439\\X9\n");
                Assert.Equal("S1 nueva", File.ReadAllText(s1));
                Assert.StartsWith("Capaz el archivo no existe: ", output);
                Assert.Single(output.Trim().Split('\n'));

                Assert.Equal("", RunMain(""));
            }
            finally
            {
                server.Kill();
                server.WaitForExit();
                File.Delete(s1);
                Directory.Delete(dir, true);
            }
            string log = server.StandardError.ReadToEnd();
            Assert.Contains("GET /S1_calibration_file.txt", log);
            Assert.Contains("GET /S2_calibration_file.txt", log);
            Assert.Equal(2, log.Split(new[] { "GET /" }, StringSplitOptions.None).Length - 1);
        }
    }
}
