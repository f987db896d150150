/*
 * Tests of the parser's serial port mode, where COM port n is mapped to a device path through the
 * GPSLIBCE_COMn environment variable. One test maps COM7 to a named pipe and reads back what the
 * parser writes, checking the fix event and the status events. The other test checks the numbered
 * errors raised when a port has no device or cannot be opened.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using GpsToolsNETcf;
using Xunit;

namespace Backend.Tests
{
    public class ComPortTests
    {
        [Fact]
        public void AReceiverOnAPortFeedsTheParserAndReportsItsStatus()
        {
            // The pipe gets a unique temporary name so runs do not share it, and the finally block
            // removes it.
            string fifo = Path.Combine(Path.GetTempPath(), "gps-com7-" + Guid.NewGuid().ToString("N"));
            Process.Start("mkfifo", fifo).WaitForExit();
            Environment.SetEnvironmentVariable("GPSLIBCE_COM7", fifo);
            try
            {
                using (NmeaParser parser = new NmeaParser())
                using (AutoResetEvent fixCame = new AutoResetEvent(false))
                {
                    string statuses = "";
                    // Each status event appends valid/port/baud. The GGA with a bad checksum
                    // reports False, and the good sentence after it reports True.
                    parser.OnComStatus += s => statuses += string.Format("{0}/{1}/{2} ", s.ValidNmea, s.ComPort, s.BaudRate);
                    parser.OnGpsFix += f => fixCame.Set();
                    parser.ComPort = 7;
                    parser.BaudRate = 9600;
                    // ComPort and BaudRate are set before the port is enabled, and both values
                    // appear in every status string.
                    parser.PortEnabled = true;

                    // the FIFO is a loopback: what is written comes back to the reader
                    parser.WriteData("$GPGGA,garbage*00\r\n" + NmeaParserTests.Gga + "\r\n");
                    // Waits up to five seconds for the fix that the good GGA sentence produces.
                    Assert.True(fixCame.WaitOne(5000));
                    using (ComStatus status = parser.GetComStatus())
                    {
                        Assert.True(status.ValidNmea);
                    }
                    Assert.Equal("False/7/9600 True/7/9600 ", statuses);

                    parser.PortEnabled = false;
                    // Once the port is disabled, writing fails with error 12.
                    Assert.StartsWith("[12] the port is not open", Assert.Throws<Exception>(() => parser.WriteData(NmeaParserTests.Gga)).Message);
                }
            }
            finally
            {
                File.Delete(fifo);
            }
        }

        [Fact]
        public void APortThatCannotOpenIsAnError()
        {
            using (NmeaParser parser = new NmeaParser())
            {
                parser.ComPort = 8;
                Environment.SetEnvironmentVariable("GPSLIBCE_COM8", null);
                // With the variable unset, the port has no device (error 10). With a path that
                // does not exist, opening fails (error 11), and the status afterwards shows no
                // valid NMEA.
                Assert.StartsWith("[10] COM8 has no device", Assert.Throws<Exception>(() => parser.PortEnabled = true).Message);
                Environment.SetEnvironmentVariable("GPSLIBCE_COM8", "/nonexistent/gps");
                Assert.StartsWith("[11] cannot open COM8", Assert.Throws<Exception>(() => parser.PortEnabled = true).Message);
                using (ComStatus status = parser.GetComStatus())
                {
                    Assert.False(status.ValidNmea);
                }
            }
        }
    }
}
