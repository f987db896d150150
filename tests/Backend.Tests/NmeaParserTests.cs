/*
 * Tests of the NMEA parser, driven by Parse with fixed sample sentences. Each sentence raises
 * Generic, and a sentence that completes a kind of data also raises that data's event. Polling
 * methods return the latest data whether events are on or off, and return null when none has come.
 * Errors surface as Exception messages that begin with a bracketed number, and every wrapper
 * object throws ObjectDisposedException once disposed. The port and position tests reuse these
 * sample constants.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading.Tasks;
using GpsToolsNETcf;
using Xunit;

namespace Backend.Tests
{
    public class NmeaParserTests
    {
        /// <summary>
        /// In each sample, the two hex digits after * are the checksum. Gsv1 and Gsv2 are parts 1
        /// and 2 of one cycle reporting 8 satellites.
        /// </summary>
        internal const string Gga = "$GPGGA,123519,4807.038,N,01131.000,E,1,08,0.9,545.4,M,46.9,M,,*47";
        internal const string Gsa = "$GPGSA,A,3,04,05,,09,12,,,24,,,,,2.5,1.3,2.1*39";
        internal const string Gsv1 = "$GPGSV,2,1,08,01,40,083,46,02,17,308,41,12,07,344,39,14,22,228,45*75";
        internal const string Gsv2 = "$GPGSV,2,2,08,15,30,050,47,19,12,180,40,22,55,270,44,24,05,100,38*7A";
        internal const string Rmc = "$GPRMC,123519,A,4807.038,N,01131.000,E,022.4,084.4,230394,003.1,W*6A";
        internal const string Vtg = "$GPVTG,054.7,T,034.4,M,005.5,N,010.2,K*48";

        [Fact]
        public void ParseRaisesAnEventForEachSentenceAndTheDataItCompletes()
        {
            List<string> seen = new List<string>();
            using (NmeaParser parser = new NmeaParser())
            {
                // Generic gives the sentence name without the $, its field count and its first
                // field; the GGA sample, for example, has 14 fields.
                parser.Generic += s => seen.Add(s.Command + "/" + s.FieldCount + "/" + s.Fields(0) + "/" + s.Sentence);
                // 4807.038 is 48 degrees and 7.038 minutes, which is 48.1173 degrees. Altitude(0)
                // is in metres, 545.4. GGA carries no date, so a fix from GGA alone has year 0001
                // in its UTC.
                parser.OnGpsFix += fix =>
                {
                    using (Position position = fix.Position)
                    {
                        seen.Add(string.Format("fix {0} {1:0.0000} {2:0.0000} {3} {4:yyyy-MM-dd HH:mm:ss}", fix.FixType,
                            position.Latitude, position.Longitude, position.Altitude(0), fix.UTC));
                    }
                };
                // The satellites event fires only after the second GSV part. Item takes an Int16
                // index from 0, so Count - 1 picks the eighth entry, satellite 24.
                parser.OnSatellites += sats =>
                {
                    using (Satellite last = sats.Item((Int16)(sats.Count - 1)))
                    {
                        seen.Add(string.Format("sats {0} {1} {2} {3} {4}", sats.Count, last.ID, last.Elevation, last.Azimuth, last.SNR));
                    }
                };
                // Speed(0) is in knots and Speed(1) in km/h, so RMC's 22.4 knots × 1.852 gives
                // 41.48. RMC's magnetic variation of 3.1 W reads as -3.1.
                parser.OnMovement += m => seen.Add(string.Format("move {0} {1:0.00} {2} {3}", m.Speed(0), m.Speed(1), m.Heading, m.MagneticVariation));
                parser.OnQuality += q => seen.Add(string.Format("quality {0} {1} {2}", q.PDOP, q.HDOP, q.VDOP));

                foreach (string sentence in new[] { Gga, Gsa, Gsv1, Gsv2, Rmc, Vtg })
                {
                    parser.Parse(sentence);
                }
            }

            // RMC supplies the date 230394 for its fix. VTG's speed is converted from its 5.5
            // knots (10.19) rather than taken from its own K field, and VTG keeps RMC's variation.
            Assert.Equal(new[]
            {
                "GPGGA/14/123519/" + Gga,
                "fix 1 48.1173 11.5167 545.4 0001-01-01 12:35:19",
                "GPGSA/17/A/" + Gsa,
                "quality 2.5 1.3 2.1",
                "GPGSV/19/2/" + Gsv1,
                "GPGSV/19/2/" + Gsv2,
                "sats 8 24 5 100 38",
                "GPRMC/11/123519/" + Rmc,
                "fix 1 48.1173 11.5167 545.4 1994-03-23 12:35:19",
                "move 22.4 41.48 84.4 -3.1",
                "GPVTG/8/054.7/" + Vtg,
                "move 5.5 10.19 54.7 -3.1",
            }, seen);

            // a long run whose objects are all kept undisposed: the events go on
            List<object> kept = new List<object>();
            // Each GGA raises Generic and a fix event, so 10000 sentences give 20000 kept objects.
            using (NmeaParser parser = new NmeaParser())
            {
                parser.Generic += s => kept.Add(s);
                parser.OnGpsFix += fix => kept.Add(fix);
                for (int i = 0; i < 10000; i++)
                {
                    parser.Parse(Gga);
                }
                Assert.Equal(20000, kept.Count);
                Assert.NotNull(parser.GetGpsFix(0, 0));
            }
        }

        [Fact]
        public void ABadSentenceEndsInTheWrappersExceptionAndRaisesNothing()
        {
            using (NmeaParser parser = new NmeaParser())
            {
                int events = 0;
                parser.Generic += s => events++;
                // A wrong or missing checksum is error 2, and a sentence without its $ is error 1.
                // None of these raise Generic, and the valid sentence after them still does.
                Assert.StartsWith("[2] checksum", Assert.Throws<Exception>(() => parser.Parse(Gga.Replace("*47", "*48"))).Message);
                Assert.StartsWith("[2] checksum", Assert.Throws<Exception>(() => parser.Parse(Gga.Replace("*47", ""))).Message);
                Assert.StartsWith("[1] not an NMEA sentence", Assert.Throws<Exception>(() => parser.Parse(Gga.Substring(1))).Message);
                Assert.Equal(0, events);
                parser.Parse(Gga);
                Assert.Equal(1, events);
            }
        }

        [Fact]
        public void PollingReturnsTheLatestDataWithOrWithoutEventsAndNullWhenNoneComes()
        {
            using (NmeaParser parser = new NmeaParser())
            {
                int events = 0;
                parser.Generic += s => events++;
                // With NoEvents set, parsing updates only the data that the Get methods return.
                parser.NoEvents = true;
                // a negative timeout answers at once, in any millisecond of a second
                Stopwatch watch = Stopwatch.StartNew();
                // Wait(5000) fails the test if any of these calls blocks instead of returning null
                // at once.
                Assert.True(Task.Run(() =>
                {
                    while (watch.ElapsedMilliseconds < 1100)
                    {
                        Assert.Null(parser.GetGpsFix(-1, 1));
                        Assert.Null(parser.GetQuality(-999));
                    }
                }).Wait(5000));
                // A 50 ms timeout with nothing yet parsed still yields null.
                Assert.Null(parser.GetGpsFix(50, 0));
                Assert.Null(parser.GetSatellites(0));
                Assert.Null(parser.GetMovement(0));
                Assert.Null(parser.GetQuality(0));

                foreach (string sentence in new[] { Gga, Gsa, Gsv1, Vtg })
                {
                    parser.Parse(sentence);
                }
                Assert.Equal(0, events);
                // After Gsv1 alone, the satellites stay unavailable until Gsv2 arrives.
                Assert.Null(parser.GetSatellites(0));   // the GSV cycle is not complete
                Assert.Null(parser.GetGpsFix(0, 2));    // no DGPS fix
                // Heading 54.7 comes from VTG and HDOP 1.3 from GSA, each the latest sentence of
                // its kind.
                using (GpsFix fix = parser.GetGpsFix(0, 1))
                using (Movement movement = parser.GetMovement(0))
                using (Quality quality = parser.GetQuality(0))
                {
                    Assert.Equal(1, fix.FixType);
                    Assert.Equal(54.7, movement.Heading);
                    Assert.Equal(1.3, quality.HDOP);
                }

                parser.NoEvents = false;
                // With events back on, Gsv2 completes the cycle and Generic fires once, for Gsv2
                // only.
                parser.Parse(Gsv2);
                Assert.Equal(1, events);
                using (Satellites satellites = parser.GetSatellites(0))
                {
                    Assert.Equal(8, satellites.Count);
                    // Index 8 is past the last entry, which is 7, and returns null rather than
                    // throwing.
                    Assert.Null(satellites.Item(8));
                }
            }
        }

        [Fact]
        public void UnknownCodesAndIndexesAreRefused()
        {
            using (NmeaParser parser = new NmeaParser())
            {
                // Fields is indexed from 0, so FieldCount is one past the end and throws. Speed
                // has no unit code 4 and fails with error 30.
                parser.Generic += s => Assert.Throws<Exception>(() => s.Fields(s.FieldCount));
                parser.OnMovement += m => Assert.StartsWith("[30]", Assert.Throws<Exception>(() => m.Speed(4)).Message);
                parser.Parse(Vtg);
            }
        }

        [Fact]
        public void TheLicenceKeyIsRefused()
        {
            using (License license = new License())
            {
                // Any key is refused with error 40.
                Assert.StartsWith("[40] licence key refused", Assert.Throws<Exception>(() => license.LicenseKey = "ANY-KEY").Message);
            }
        }

        [Fact]
        public void EveryObjectThrowsOnceDisposed()
        {
            // One object of every wrapper type is obtained, all are disposed with the parser last,
            // and then each is touched once.
            NmeaParser parser = new NmeaParser();
            parser.Parse(Gga);
            parser.Parse(Gsa);
            parser.Parse(Rmc);
            parser.Parse(Gsv1);
            parser.Parse(Gsv2);
            GpsFix fix = parser.GetGpsFix(0, 0);
            Position position = fix.Position;
            Satellites satellites = parser.GetSatellites(0);
            Satellite satellite = satellites.Item(0);
            Movement movement = parser.GetMovement(0);
            Quality quality = parser.GetQuality(0);
            ComStatus status = parser.GetComStatus();
            License license = new License();
            IDisposable[] all = { fix, position, satellites, satellite, movement, quality, status, license, parser };
            foreach (IDisposable o in all)
            {
                o.Dispose();
            }

            Assert.Throws<ObjectDisposedException>(() => fix.FixType);
            Assert.Throws<ObjectDisposedException>(() => position.Latitude);
            Assert.Throws<ObjectDisposedException>(() => satellites.Count);
            Assert.Throws<ObjectDisposedException>(() => satellite.ID);
            Assert.Throws<ObjectDisposedException>(() => movement.Heading);
            Assert.Throws<ObjectDisposedException>(() => quality.PDOP);
            Assert.Throws<ObjectDisposedException>(() => status.ValidNmea);
            Assert.Throws<ObjectDisposedException>(() => license.LicenseKey = "x");
            Assert.Throws<ObjectDisposedException>(() => parser.Parse(Gga));
        }
    }
}
