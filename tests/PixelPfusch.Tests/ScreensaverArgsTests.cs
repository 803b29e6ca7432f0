/*
 * Checks how screensaver command lines map to a mode and a window handle.
 */
using PixelPfusch.App.Screensaver;

namespace PixelPfusch.Tests;

public class ScreensaverArgsTests
{
    [Theory]
    [InlineData(ScreensaverMode.Show, 0, "/s")]
    [InlineData(ScreensaverMode.Show, 0, "/S")]
    [InlineData(ScreensaverMode.Preview, 1234, "/p:1234")]
    [InlineData(ScreensaverMode.Preview, 1234, "/p", "1234")]
    [InlineData(ScreensaverMode.Preview, 1234, "-P:1234")]
    [InlineData(ScreensaverMode.Configure, 0, "/c")]
    [InlineData(ScreensaverMode.Configure, 55, "/c:55")]
    [InlineData(ScreensaverMode.Show, 0, "--screensaver")]
    [InlineData(ScreensaverMode.Preview, 77, "--screensaver-preview", "77")]
    [InlineData(ScreensaverMode.Preview, 0, "--screensaver-preview")]
    [InlineData(ScreensaverMode.Show, 0, "--events", "log.txt", "/s")]
    [InlineData(ScreensaverMode.Configure, 0)]
    public void Parse_ReadsModeAndWindow(ScreensaverMode mode, long window, params string[] args) =>
        Assert.Equal(new ScreensaverArgs(mode, (nint)window), ScreensaverArgs.Parse(args));
}
