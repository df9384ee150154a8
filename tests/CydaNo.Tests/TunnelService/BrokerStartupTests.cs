/*
 * Covers two broker startup pieces: the rule that picks service mode from the command line, and
 * the journals that append tab-separated diagnostic rows to a file. The journal test writes
 * through both journal types to one path in a temporary directory, then checks the rows. It also
 * checks that a journal pointed into a missing directory creates no file.
 */
using CydaNo.Infrastructure.Vpn;
using CydaNo.TunnelService;
using CydaNo.TunnelService.Startup;

namespace CydaNo.Tests.TunnelService;

public sealed class BrokerStartupTests
{
    [Fact]
    public void OnlyAnEmptyCommandLineSelectsServiceMode()
    {
        Assert.True(BrokerServiceCommandLine.IsServiceMode([]));
        Assert.False(BrokerServiceCommandLine.IsServiceMode(["--ping"]));
        Assert.False(BrokerServiceCommandLine.IsServiceMode(["/service", "CydaNo.conf"]));
        Assert.False(BrokerServiceCommandLine.IsServiceMode(["--diagnose-startup"]));
    }

    [Fact]
    public void JournalsAppendTabSeparatedRowsAndDropThemWithoutADirectory()
    {
        var directory = Directory.CreateTempSubdirectory();
        try
        {
            var path = Path.Combine(directory.FullName, "broker.journal");
            new BrokerStartupJournal(path).Write(BrokerStartupMarker.PipeListening);
            new BrokerIpcJournal(path).Write(TunnelIpcMarker.RequestReceived, 13, typeof(InvalidDataException));

            // Column 0 is a timestamp and column 1 is not checked. The rest hold the marker, the
            // result code and the exception type name, or "none" when no type was given.
            var rows = File.ReadAllLines(path).Select(line => line.Split('\t')).ToArray();
            Assert.Equal(2, rows.Length);
            Assert.True(DateTimeOffset.TryParse(rows[0][0], out _));
            Assert.Equal(["PipeListening", "0", "none"], rows[0][2..]);
            Assert.Equal(["RequestReceived", "13", "InvalidDataException"], rows[1][2..]);

            var missing = Path.Combine(directory.FullName, "absent", "broker.journal");
            new BrokerStartupJournal(missing).Write(BrokerStartupMarker.ProcessEntry);
            Assert.False(File.Exists(missing));
        }
        finally
        {
            directory.Delete(recursive: true);
        }
    }
}
