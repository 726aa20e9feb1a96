/*
 * Checks that the assembly holding GameDetector embeds all three patch resources, failing on any
 * name whose manifest stream comes back null.
 */
using MivaVik.Services;
using Xunit;

namespace MivaVik.Tests;

public class PatchResourceTests
{
    // The names MainWindow.Install reads, one for each patch file
    [Fact]
    public void ProgramAssembly_HoldsEveryPatchResource()
    {
        var assembly = typeof(GameDetector).Assembly;
        foreach (var name in new[] { "patch.utoc", "patch.ucas", "patch.pak" })
        {
            using var stream = assembly.GetManifestResourceStream(name);
            Assert.NotNull(stream);
        }
    }
}
