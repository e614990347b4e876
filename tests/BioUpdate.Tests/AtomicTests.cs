/*
 * Runs AtomicClockUtils and IncubadoraTexas.Do_Atomic_Check against real local processes: chronyd
 * as the NTP server and incubator.py reached through a COM17 file link. The tests check the
 * per-incubator log files and the AtomicErrors codes returned. Two tests overwrite the static
 * NTPAlternatives, which all tests share. One test edits /etc/hosts, so the run needs write access
 * there, and the file is restored in finally.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using BioUpdate.Enums;
using BioUpdate.Utils;
using Xunit;

namespace BioUpdate.Tests
{
    /// <summary>
    /// The atomic clock check: the incubator's counters against NTP time from chronyd on
    /// 127.0.0.1:123 (stubs/ntp/chrony.conf), logged per incubator under AtomicCheck in the folder
    /// of the process's executable (mono's under Mono).
    /// </summary>
    public class AtomicTests
    {
        /// <summary>
        /// Builds the .dat log path that Log_Atomic_Timestamp writes for an incubator name; since
        /// it derives from the running executable, under Mono it points beside the mono binary.
        /// </summary>
        private static string Log(string incubadora)
        {
            return Path.Combine(Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName), "AtomicCheck", incubadora + ".dat");
        }

        [Fact]
        public void LogAtomicTimestampStartsANewLogWhenTheIncubatorWasRestarted()
        {
            string log = Log("TEST_L9-0009");
            try
            {
                // encendida hace una hora; después, reiniciada hace un segundo
                AtomicClockUtils.Log_Atomic_Timestamp("TEST_L9-0009-3600000-5000\r\n", DateTime.Now.Ticks, TimeSpan.Zero, TimeSpan.Zero);
                // The second reading carries a tick count of 1000, below the first reading's
                // 3600000, and the assertions expect the log to restart with a single line whose
                // second ';' field is 1000.
                AtomicClockUtils.Log_Atomic_Timestamp("TEST_L9-0009-1000-6000\r\n", DateTime.Now.Ticks, TimeSpan.Zero, TimeSpan.Zero);
                string[] lineas = File.ReadAllLines(log);
                Assert.Single(lineas);
                Assert.Equal("1000", lineas[0].Split(';')[1]);
            }
            finally
            {
                // Deleted in finally so that each run starts with no log file for this incubator
                // name.
                File.Delete(log);
            }
        }

        [Fact]
        public void GetAtomicTimeTicksAsksAServerWhoseNameGivesIPv6()
        {
            // un nombre que resuelve primero a ::1, donde chronyd también escucha
            string hosts = File.ReadAllText("/etc/hosts");
            // Appending a name that resolves to ::1 makes the lookup of NTPAlternatives reach
            // chronyd over IPv6; the original text is written back in finally.
            File.WriteAllText("/etc/hosts", hosts + "\n::1 ntp6.bioupdate.test\n");
            AtomicClockUtils.NTPAlternatives = new[] { "ntp6.bioupdate.test" };
            try
            {
                using (Soporte.Iniciar("chronyd", "-d -x -f \"" + Path.Combine(Soporte.Raiz, "stubs", "ntp", "chrony.conf") + "\""))
                {
                    long ticks = 0;
                    // Polls up to 50 times, 100 ms apart (about 5 s), because chronyd needs time
                    // to start serving; a result of 0 counts as no answer yet.
                    for (int i = 0; i < 50 && (ticks = AtomicClockUtils.Get_Atomic_Time_Ticks()) == 0; i++)
                    {
                        Thread.Sleep(100);
                    }
                    Assert.InRange(ticks, DateTime.Now.AddMinutes(-1).Ticks, DateTime.Now.AddMinutes(1).Ticks);
                }
            }
            finally
            {
                File.WriteAllText("/etc/hosts", hosts);
            }
        }

        [Fact]
        public void DoAtomicCheckComparesTheIncubatorWithNtp()
        {
            string log = Log("MINIBIO_L001-0077");
            string estado = Soporte.CarpetaNueva();
            AtomicClockUtils.NTPAlternatives = new[] { "127.0.0.1" };
            // COM17 is used as a file path here: the incubator process creates it as a link, and
            // the loop below waits up to 100 × 100 ms (about 10 s) for it to appear.
            IncubadoraTexas incubadora = new IncubadoraTexas("MiniBio", "COM17");
            File.Delete("COM17"); // el enlace que dejó un stand-in matado
            using (Soporte.Iniciar("python3", "\"" + Path.Combine(Soporte.Raiz, "stubs", "texas", "incubator.py") + "\" MiniBio --port COM17 --serial 0077 --state \"" + estado + "\""))
            {
                for (int i = 0; i < 100 && !File.Exists("COM17"); i++)
                {
                    Thread.Sleep(100);
                }
                try
                {
                    // With no NTP server running yet, the check must fail on the NTP side with
                    // GET_ATOMIC_TICKS_ERROR, not on the incubator side.
                    Assert.Equal(AtomicErrors.GET_ATOMIC_TICKS_ERROR, incubadora.Do_Atomic_Check());

                    using (Soporte.Iniciar("chronyd", "-d -x -f \"" + Path.Combine(Soporte.Raiz, "stubs", "ntp", "chrony.conf") + "\""))
                    {
                        for (int i = 0; i < 100 && AtomicClockUtils.Get_Atomic_Time_Ticks() == 0; i++)
                        {
                            Thread.Sleep(100);
                        }
                        // With both sides running, the assertions expect the first check to return
                        // PROCESS_TIME_DIFFERENCES_ERROR and log one line, and the second to
                        // return OK and log a second line.
                        Assert.Equal(AtomicErrors.PROCESS_TIME_DIFFERENCES_ERROR, incubadora.Do_Atomic_Check());
                        Assert.Single(File.ReadAllLines(log));
                        Assert.Equal(AtomicErrors.OK, incubadora.Do_Atomic_Check());
                        Assert.Equal(2, File.ReadAllLines(log).Length);
                    }
                }
                finally
                {
                    File.Delete(log);
                }
            }
        }
    }
}
