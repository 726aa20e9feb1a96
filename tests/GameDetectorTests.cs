/*
 * Checks GameDetector with xunit: ValidatePaksDir must reject an empty or absent folder and accept
 * one holding the utoc file, and Detect must report not found.
 */
using System.IO;
using MivaVik.Services;
using Xunit;

namespace MivaVik.Tests;

public class GameDetectorTests
{
    [Fact]
    public void ValidatePaksDir_AcceptsOnlyAFolderHoldingTheGameUtoc()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        try
        {
            Assert.False(GameDetector.ValidatePaksDir(dir));
            Assert.False(GameDetector.ValidatePaksDir(Path.Combine(dir, "missing")));

            File.WriteAllBytes(Path.Combine(dir, "GraveLayer-Windows.utoc"), []);
            Assert.True(GameDetector.ValidatePaksDir(dir));
        }
        finally
        {
            // The recursive delete also removes the written utoc file, and the finally block runs
            // it even when an assertion throws.
            Directory.Delete(dir, true);
        }
    }

    [Fact]
    public void Detect_WithoutTheGame_ReportsNotFound()
    {
        Assert.Equal((null, null, "nenalezeno"), GameDetector.Detect());
    }
}
