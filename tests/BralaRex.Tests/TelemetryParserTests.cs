/*
 * Writes an .ibt file through IbtFile from a fixed session YAML and 25 generated records, then
 * parses it with TelemetryParser. The tests check the session metadata, the setup, the samples
 * kept, the completed laps with sector times, the start and end times, a player missing from the
 * driver list and a missing file. Each instance works in its own temporary folder, deleted in
 * Dispose.
 */
using System.Security.Cryptography;
using BralaRex.Services;

namespace BralaRex.Tests;

public class TelemetryParserTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("bralarex-").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    /// <summary>
    /// The column order here must match the value order in each row from Records. Types follow
    /// IbtFile: 5 double, 2 int, 4 float.
    /// </summary>
    internal static readonly (string, int)[] Vars =
    {
        ("SessionTime", 5), ("Lap", 2), ("LapDistPct", 4), ("LapLastLapTime", 4),
        ("PlayerCarMyIncidentCount", 2), ("Speed", 4), ("FuelLevel", 4), ("TrackWetness", 2)
    };

    /// <summary>
    /// driverCarIdx picks the player among Drivers: 1 matches the second entry, and 7 matches none.
    /// CurrentSessionNum 1 selects the "Lone Qualify" session.
    /// </summary>
    internal static string Yaml(int driverCarIdx = 1) => $"""
        ---
        WeekendInfo:
         TrackDisplayName: Spa-Francorchamps
         TrackConfigName: Grand Prix
         TrackID: 163
         TrackLength: 6.93 km
         TrackCountry: Belgium
         TrackWindVel: 5.00 m/s
         SessionID: 81930707
         SubSessionID: 7001
         WeekendOptions:
          Date: 2024-05-12
          TimeOfDay: 1:00 pm
        SessionInfo:
         CurrentSessionNum: 1
         Sessions:
         - SessionNum: 0
           SessionType: Practice
         - SessionNum: 1
           SessionType: Lone Qualify
         - SessionNum: 2
           SessionType: Race
        SplitTimeInfo:
         Sectors:
         - SectorNum: 0
           SectorStartPct: 0.000000
         - SectorNum: 1
           SectorStartPct: 0.500000
        DriverInfo:
         DriverCarIdx: {driverCarIdx}
         Drivers:
         - CarIdx: 0
           UserName: Other Driver
           UserID: 11
           CarScreenName: Mazda MX-5
           CarClassShortName: MX5
           CarID: 67
         - CarIdx: 1
           UserName: Test Driver
           UserID: 4242
           CarScreenName: Porsche 911 GT3 R
           CarClassShortName: GT3
           CarID: 169
        CarSetup:
         UpdateCount: 1
         Chassis:
          LeftFront:
           RideHeight: 52.0 mm
          RightFront:
           RideHeight: 54.0 mm
        ...

        """;

    /// <summary>
    /// Two samples before lap 1, laps 1 and 2 of 10 s (one sample a second), then three samples of
    /// lap 3. Lap 1 is reported as 10.0 s and lap 2 as 9.9 s; two incidents happen on lap 2.
    /// </summary>
    internal static IEnumerable<object[]> Records()
    {
        // t counts whole seconds over all records: 0 and 1 before lap 1, 2 to 11 on lap 1, 12 to
        // 21 on lap 2, and 22 to 24 on lap 3.
        double t = 0;
        for (int i = 0; i < 2; i++)
            yield return new object[] { t++, 0, 0.9 + i * 0.05, 0f, 0, 40f, 50f, 1 };
        for (int lap = 1; lap <= 3; lap++)
        {
            for (int i = 0; i < (lap <= 2 ? 10 : 3); i++)
            {
                // LapLastLapTime carries the previous lap's time, so lap 2 rows report lap 1's
                // 10.0 s and lap 3 rows report lap 2's 9.9 s.
                float lastLap = lap == 1 ? 0f : lap == 2 ? 10.0f : 9.9f;
                // The incident count is cumulative: it is 0 until the middle of lap 2 (i = 5),
                // then 2, so only lap 2 gets incidents.
                int incidents = lap > 2 || (lap == 2 && i >= 5) ? 2 : 0;
                // LapDistPct runs 0.0 to 0.9 in steps of 0.1, crossing the 0.5 sector start at i =
                // 5. Fuel is 50 minus the lap number.
                yield return new object[] { t++, lap, i / 10f, lastLap, incidents, 50f, 50f - lap, 1 };
            }
        }
    }

    private string WriteFile(string yaml)
    {
        var path = Path.Combine(_dir, "session.ibt");
        IbtFile.Write(path, yaml, Vars, Records());
        return path;
    }

    [Fact]
    public async Task ParsesSessionSamplesAndCompletedLaps()
    {
        var path = WriteFile(Yaml());
        var progress = new Recorder<ParseProgress>();

        var data = await new TelemetryParser().ParseIbtFileAsync(path, progress);

        Assert.Equal(Convert.ToHexStringLower(MD5.HashData(File.ReadAllBytes(path))), data.IbtFileHash);
        Assert.Equal("Spa-Francorchamps", data.TrackName);
        Assert.Equal("Grand Prix", data.TrackConfig);
        Assert.Equal(163, data.IracingTrackId);
        Assert.Equal("Porsche 911 GT3 R", data.CarName);
        Assert.Equal("GT3", data.CarClass);
        Assert.Equal(169, data.IracingCarId);
        Assert.Equal("Test Driver", data.IracingDriverName);
        Assert.Equal(4242, data.IracingDriverId);
        Assert.Equal("qualify", data.SessionType);
        Assert.Equal("81930707", data.SessionIdentifier);
        // 5.00 m/s times 3.6 gives 18 km/h.
        Assert.Equal(18.0, data.WindSpeedKmh);
        // SessionInfo holds the LeftFront ride height as the number 52.0, while SetupData keeps
        // the raw "54.0 mm" text.
        Assert.Equal(52.0, data.SessionInfo["RideHeightLF"]);
        var chassis = (Dictionary<string, object>)data.SetupData["Chassis"];
        Assert.Equal("54.0 mm", ((Dictionary<string, object>)chassis["RightFront"])["RideHeight"]);
        Assert.Equal(new[] { 0.0, 0.5 }, data.SectorSplitPoints.Select(s => s.SectorStartPct));

        // 25 records minus the two with Lap 0 leaves 23 samples.
        Assert.Equal(23, data.Samples.Count);
        Assert.All(data.Samples, s => Assert.True(s.LapNumber > 0));
        // The first kept sample has Speed 50 m/s, which is 180 km/h.
        Assert.Equal(180.0, data.Samples[0].Speed!.Value, 3);
        Assert.Equal(0, data.Samples[0].TrackWetness);

        // Lap 3 never completes, so only laps 1 and 2 are listed.
        Assert.Equal(new[] { 1, 2 }, data.Laps.Select(l => l.LapNumber));
        var (lap1, lap2) = (data.Laps[0], data.Laps[1]);
        // Sector 1 runs from i = 0 to i = 5, 5 s at one sample a second. Sector 2 is the rest of
        // the reported time: 10000 − 5000 on lap 1 and 9900 − 5000 on lap 2.
        Assert.Equal(10000, lap1.LapTime!.Value, 1);
        Assert.Equal(5000, lap1.Sector1Time!.Value, 1);
        Assert.Equal(5000, lap1.Sector2Time!.Value, 1);
        Assert.Equal(0, lap1.IncidentCount);
        Assert.True(lap1.Valid);
        // Fuel at the start of lap 1 is 50 − 1 = 49.
        Assert.Equal(49.0, lap1.FuelStart);
        Assert.Equal(9900, lap2.LapTime!.Value, 1);
        Assert.Equal(4900, lap2.Sector2Time!.Value, 1);
        Assert.Equal(2, lap2.IncidentCount);
        Assert.False(lap2.Valid);

        // The seconds are the session time of the first kept sample (2 s) and of the last record
        // (24 s), added to the base time the test expects from WeekendOptions.
        Assert.Equal(new DateTime(2024, 5, 12, 12, 0, 2), data.StartedAt);
        Assert.Equal(new DateTime(2024, 5, 12, 12, 0, 24), data.EndedAt);
        Assert.Equal(100, progress.Reports.Last().Percent);
    }

    [Fact]
    public async Task PlayerMissingFromDriversBecomesUnknownDriver()
    {
        // No entry in Drivers has CarIdx 7.
        var data = await new TelemetryParser().ParseIbtFileAsync(WriteFile(Yaml(driverCarIdx: 7)));

        Assert.Equal("Unknown Driver", data.IracingDriverName);
        Assert.Equal(0, data.IracingDriverId);
    }

    [Fact]
    public async Task MissingFileThrowsFileNotFound()
    {
        await Assert.ThrowsAsync<FileNotFoundException>(
            () => new TelemetryParser().ParseIbtFileAsync(Path.Combine(_dir, "missing.ibt")));
    }
}
