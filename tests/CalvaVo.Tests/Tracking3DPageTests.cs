/*
 * Checks that the 3D tracking page is embedded in the main assembly under the name the control
 * asks for. It also checks that the page declares each JavaScript function listed, by searching
 * the page text for "function name(".
 */
using Xunit;

namespace CalvaVo.Tests;

public class Tracking3DPageTests
{
    [Fact]
    public void PageIsEmbeddedWhereTheControlLooksAndDefinesWhatItCalls()
    {
        // Tracking3DControl turns https://calvavo/index.html into this name.
        using var stream = typeof(Mediator).Assembly.GetManifestResourceStream("CalvaVo/WebView/Tracking3DView/index.html".Replace("/", "."));
        // Resource names use dots in place of path separators, so the slashes become
        // CalvaVo.WebView.Tracking3DView.index.html.
        Assert.NotNull(stream);
        string page = new StreamReader(stream).ReadToEnd();

        foreach (string function in new[] { "reset", "removeAllActorsWrapper", "removeAllCamerasWrapper", "createVideoCameraWrapper",
            "deleteVideoCameraWrapper", "updateVideoCameraTransformWrapper", "updateVideoCameraWrapper", "createActorWrapper",
            "removeActorWrapper", "updateActorWrapper", "receiveByteArray", "updateSkeleton", "toggleTrackingWrapper",
            "toggleAvatarWrapper", "toggleSkeletonWrapper", "draw_line", "draw_lines", "clear_debug_lines", "updateTrackingFps" })
            Assert.Contains($"function {function}(", page);
    }
}
