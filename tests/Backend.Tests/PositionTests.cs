/*
 * Tests of Position. They cover conversions of a coordinate between decimal degrees, radians,
 * degree-minute-second strings and UTM, and the numbered errors for unknown datum, grid, zone,
 * hemisphere, format and unit codes. A fix parsed from the sample GGA sentence is also checked in
 * UTM.
 */
using System;
using GpsToolsNETcf;
using Xunit;

namespace Backend.Tests
{
    public class PositionTests
    {
        [Fact]
        public void APositionConvertsBetweenDegreesRadiansStringsAndUtm()
        {
            using (Position p = new Position())
            {
                p.Latitude = -33.85678;
                p.Longitude = 151.215;
                p.SetAltitude(1000, 1);

                Int16 degrees, minutes;
                double seconds;
                string hemisphere;
                // 33.85678 degrees is 33 degrees plus 0.85678 × 60 = 51.4068 minutes, and 0.4068 ×
                // 60 = 24.408 seconds. The minus sign becomes S.
                p.LatitudeDMS(out degrees, out minutes, out seconds, out hemisphere);
                Assert.Equal("33 51 24.408 S", string.Format("{0} {1} {2:0.000} {3}", degrees, minutes, seconds, hemisphere));
                Assert.Equal(-33.85678 * Math.PI / 180, p.LatitudeRads, 12);
                Assert.Equal(151.215 * Math.PI / 180, p.LongitudeRads, 12);
                // Format 0 is signed degrees with six decimals, 1 is degrees and minutes, and 2 is
                // degrees, minutes and seconds. The longitude's 0.215 degrees is 12 minutes 54
                // seconds.
                Assert.Equal(new[] { "-33.856780", "33 51.4068 S", "33 51 24.41 S", "151 12 54.00 E" },
                    new[] { p.LatitudeString(0), p.LatitudeString(1), p.LatitudeString(2), p.LongitudeString(2) });
                // SetAltitude unit 1 is feet, so 1000 feet read in unit 0 is 304.8 metres.
                Assert.Equal(304.8, p.Altitude(0), 9);
                Assert.Equal(1000, p.Altitude(1), 9);

                // reference values from the Krueger series, worked out apart from the stand-in
                Assert.Equal("56", p.Zone);
                Assert.Equal(334872.78, p.Easting, 1);
                Assert.Equal(6252290.49, p.Northing, 1);

                // Moving the northing 1000 m north keeps the easting and raises the latitude by
                // about 0.009 degrees.
                p.Northing = 6253290.49;
                Assert.Equal(334872.78, p.Easting, 1);
                Assert.Equal(6253290.49, p.Northing, 1);
                Assert.True(p.Latitude > -33.85678 + 0.008);
                // Zone 55's central meridian is 6 degrees west of zone 56's, so keeping easting
                // and northing moves the longitude 6 degrees west.
                p.Zone = "55";
                Assert.Equal("55", p.Zone);
                Assert.Equal(334872.78, p.Easting, 1);
                Assert.Equal(151.215 - 6, p.Longitude, 1);

                p.LatitudeRads = Math.PI / 4;
                // 11 degrees 31 minutes west is -(11 + 31/60) = -11.516666667.
                p.SetLongitudeDMS(11, 31, 0, "W");
                Assert.Equal(45, p.Latitude, 12);
                Assert.Equal(-11.516666667, p.Longitude, 9);

                // rounded as printed, 60 seconds and minutes carry over
                p.Latitude = 10.9999999;
                Assert.Equal(new[] { "11 00.0000 N", "11 00 00.00 N" }, new[] { p.LatitudeString(1), p.LatitudeString(2) });
            }
        }

        [Fact]
        public void AFixReportsItsPositionInUtm()
        {
            using (NmeaParser parser = new NmeaParser())
            {
                parser.GpsDatum = 0;
                parser.Parse(NmeaParserTests.Gga);
                using (GpsFix fix = parser.GetGpsFix(0, 0))
                using (Position p = fix.Position)
                {
                    Assert.Equal(0, p.Datum);
                    Assert.Equal(0, p.Grid);
                    // Longitude 11.5167 E lies between 6 and 12 degrees east, which is zone 32.
                    Assert.Equal("32", p.Zone);
                    Assert.Equal(687299.58, p.Easting, 0);
                    Assert.Equal(5332401.25, p.Northing, 0);
                }
            }
        }

        [Fact]
        public void UnknownCodesAreRefused()
        {
            using (NmeaParser parser = new NmeaParser())
            using (Position p = new Position())
            {
                // A refused code leaves earlier values as they were, so altitude and latitude
                // still read 0 afterwards.
                Assert.StartsWith("[21] datum 1", Assert.Throws<Exception>(() => parser.GpsDatum = 1).Message);
                Assert.StartsWith("[21] datum 7", Assert.Throws<Exception>(() => p.Datum = 7).Message);
                Assert.StartsWith("[22] grid 1", Assert.Throws<Exception>(() => p.Grid = 1).Message);
                Assert.StartsWith("[20] UTM zone 61", Assert.Throws<Exception>(() => p.Zone = "61").Message);
                Assert.StartsWith("[23] hemisphere", Assert.Throws<Exception>(() => p.SetLatitudeDMS(1, 2, 3, "E")).Message);
                Assert.StartsWith("[24] string format 3", Assert.Throws<Exception>(() => p.LongitudeString(3)).Message);
                Assert.StartsWith("[25] altitude unit 2", Assert.Throws<Exception>(() => p.SetAltitude(5, 2)).Message);
                Assert.Equal(0, p.Altitude(0));
                Assert.Equal(0, p.Latitude);
            }
        }
    }
}
