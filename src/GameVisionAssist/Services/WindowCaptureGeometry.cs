/*
 * Converts a client rectangle in screen coordinates into a crop rectangle inside a captured window
 * frame, throwing rather than clamping when it does not fit exactly.
 */
using OpenCvSharp;

namespace GameVisionAssist.Services;

/// <summary>
/// 将屏幕客户区换算到窗口捕获帧的客户区。发生缩放或偏移不一致时必须拒绝，
/// 不能把同尺寸客户区捕获当作当前游戏画面。
/// </summary>
public static class WindowCaptureGeometry
{
    public static Rect ClientCrop(
        int clientLeft, int clientTop, int clientWidth, int clientHeight,
        int outerLeft, int outerTop, int frameWidth, int frameHeight)
    {
        // Subtracting in long avoids int overflow; client (110,130) with outer (100,100) gives
        // crop origin (10,30).
        var x = (long)clientLeft - outerLeft;
        var y = (long)clientTop - outerTop;
        if (clientWidth <= 0 || clientHeight <= 0 || x < 0 || y < 0 ||
            x + clientWidth > frameWidth || y + clientHeight > frameHeight)
            throw new InvalidOperationException("窗口捕获客户区坐标与帧尺寸不一致，拒绝缩放或复用旧图");
        return new Rect((int)x, (int)y, clientWidth, clientHeight);
    }
}
