/*
 * Checks that ClientCrop maps a screen-coordinate client rectangle to an offset inside a frame,
 * and throws for empty or out-of-frame input.
 */
using GameVisionAssist.Services;
using OpenCvSharp;

namespace GameVisionAssist.Tests;

public class WindowCaptureGeometryTests
{
    [Fact]
    public void ClientCrop_ReturnsOffsetInsideFrame_UpToRightAndBottomEdges()
    {
        // Frame at (100, 50), 800x600: offset is (8, 31), and 8+792=800, 31+569=600 touch the
        // right and bottom edges exactly.
        var crop = WindowCaptureGeometry.ClientCrop(108, 81, 792, 569, 100, 50, 800, 600);
        Assert.Equal(new Rect(8, 31, 792, 569), crop);
    }

    [Theory]
    [InlineData(108, 81, 0, 569)]   // 宽为零
    [InlineData(108, 81, 792, 0)]   // 高为零
    [InlineData(99, 81, 10, 10)]    // 在帧左侧之外
    [InlineData(108, 49, 10, 10)]   // 在帧上方之外
    [InlineData(108, 81, 793, 569)] // 越过帧右边
    [InlineData(108, 81, 792, 570)] // 越过帧下边
    public void ClientCrop_RefusesEmptyOrOutsideClient(int left, int top, int width, int height) =>
        Assert.Throws<InvalidOperationException>(() => WindowCaptureGeometry.ClientCrop(left, top, width, height, 100, 50, 800, 600));
}
