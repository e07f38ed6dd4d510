/*
 * Grabs a screen-coordinate region of the window whose handle is passed, writes it to the output
 * path, then prints its size.
 */
using OpenCvSharp;
using ScumAssist.WindowCapture;

// 参数：窗口句柄（十进制） 客户区左 上 宽 高（屏幕坐标） 输出图片路径
using var capture = new WgcCapture(nint.Parse(args[0]));
using var image = capture.Capture(int.Parse(args[1]), int.Parse(args[2]), int.Parse(args[3]), int.Parse(args[4]), 1000);
Cv2.ImWrite(args[5], image);
Console.WriteLine($"{image.Width}x{image.Height} LastFrameTimestamp={capture.LastFrameTimestamp}");
