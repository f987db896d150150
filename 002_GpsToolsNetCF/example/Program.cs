/*
 * Reads a file of NMEA sentences line by line, hands each line to the parser and prints what the
 * parser reports through its events: every sentence through Generic, plus fix, satellite, movement
 * and quality data. The handlers are attached before the first Parse call, so the output follows
 * the order in which the parser raises events for each line. Position and Satellite objects taken
 * inside the handlers are disposed right after printing. A line on which Parse throws is printed
 * with the exception message, and reading goes on with the next line.
 */
using System;
using System.IO;
using GpsToolsNETcf;

namespace NmeaDump
{
    /// <summary>
    /// Feeds the NMEA lines of a file to NmeaParser.Parse and prints what each event brings.
    /// </summary>
    internal static class Program
    {
        private static int Main(string[] args)
        {
            if (args.Length != 1)
            {
                Console.Error.WriteLine("usage: NmeaDump <file of NMEA sentences>");
                return 2;
            }
            using (NmeaParser parser = new NmeaParser())
            {
                parser.Generic += s => Console.WriteLine("{0}: {1} fields", s.Command, s.FieldCount);
                parser.OnGpsFix += fix =>
                {
                    using (Position position = fix.Position)
                    {
                        Console.WriteLine("  fix {0} at {1} {2}, {3} m, {4:HH:mm:ss.fff} UTC", fix.FixType,
                            position.LatitudeString(1), position.LongitudeString(1), position.Altitude(0), fix.UTC);
                    }
                };
                parser.OnSatellites += satellites =>
                {
                    // Satellites are fetched by an Int16 index from 0 up to Count - 1, and each
                    // one is disposed after its line is printed.
                    for (Int16 i = 0; i < satellites.Count; i++)
                    {
                        using (Satellite satellite = satellites.Item(i))
                        {
                            Console.WriteLine("  satellite {0}: elevation {1}, azimuth {2}, SNR {3}",
                                satellite.ID, satellite.Elevation, satellite.Azimuth, satellite.SNR);
                        }
                    }
                };
                parser.OnMovement += movement => Console.WriteLine("  {0} knots ({1:0.0} km/h), heading {2}, variation {3}",
                    movement.Speed(0), movement.Speed(1), movement.Heading, movement.MagneticVariation);
                parser.OnQuality += quality => Console.WriteLine("  PDOP {0}, HDOP {1}, VDOP {2}",
                    quality.PDOP, quality.HDOP, quality.VDOP);

                // The whole file is read at once, and blank lines are passed to Parse like any
                // other.
                foreach (string line in File.ReadAllLines(args[0]))
                {
                    try
                    {
                        parser.Parse(line);
                    }
                    catch (Exception e)
                    {
                        Console.WriteLine("{0}: {1}", line, e.Message);
                    }
                }
            }
            return 0;
        }
    }
}
