// Stand-in for the Kinect for Windows SDK 1.8 (Microsoft.Kinect): no device behind it. It holds only
// the members IxneTix and the other stand-ins use; the sensor has no camera, so it raises no frames.
using System;
using System.IO;
using System.Linq;

namespace Microsoft.Kinect
{
    public enum DepthRange { Default, Near }

    public enum ColorImageFormat { RgbResolution640x480Fps30 }

    public enum DepthImageFormat { Resolution640x480Fps30 }

    public enum SkeletonTrackingMode { Default, Seated }

    public enum SkeletonTrackingState { NotTracked, PositionOnly, Tracked }

    /// <summary>
    /// Only three joints, numbered 0 to 2, where the SDK's JointType has twenty with other numbers;
    /// JointCollection sizes its array by this count.
    /// </summary>
    public enum JointType { ShoulderCenter, HandLeft, HandRight }

    public struct SkeletonPoint
    {
        public float X { get; set; }
        public float Y { get; set; }
        public float Z { get; set; }
    }

    public struct DepthImagePoint
    {
        public int X { get; set; }
        public int Y { get; set; }
        public int Depth { get; set; }
    }

    public struct DepthImagePixel
    {
        public short Depth { get; set; }
        public short PlayerIndex { get; set; }
    }

    public struct Vector4
    {
        public float X { get; set; }
        public float Y { get; set; }
        public float Z { get; set; }
        public float W { get; set; }
    }

    public struct Joint
    {
        public SkeletonPoint Position { get; set; }
    }

    public class JointCollection
    {
        private readonly Joint[] joints = new Joint[Enum.GetValues(typeof(JointType)).Length];

        public Joint this[JointType type]
        {
            get { return joints[(int)type]; }
            set { joints[(int)type] = value; }
        }
    }

    public class Skeleton
    {
        public Skeleton()
        {
            Joints = new JointCollection();
        }

        public SkeletonTrackingState TrackingState { get; set; }
        public int TrackingId { get; set; }
        public SkeletonPoint Position { get; set; }
        public JointCollection Joints { get; private set; }
    }

    public class KinectSensor
    {
        /// <summary>
        /// The stream is what the sensor's microphone delivers; AudioSource.Start hands it on.
        /// </summary>
        public KinectSensor(Stream microphone)
        {
            // The SDK gives KinectSensor no public constructor and hands out sensors through
            // KinectSensor.KinectSensors; here each new sensor builds its own streams around the
            // microphone stream it is given.
            DepthStream = new DepthImageStream();
            ColorStream = new ColorImageStream();
            SkeletonStream = new SkeletonStream();
            AudioSource = new KinectAudioSource(microphone);
            CoordinateMapper = new CoordinateMapper();
        }

        public DepthImageStream DepthStream { get; private set; }
        public ColorImageStream ColorStream { get; private set; }
        public SkeletonStream SkeletonStream { get; private set; }
        public KinectAudioSource AudioSource { get; private set; }
        public CoordinateMapper CoordinateMapper { get; private set; }

#pragma warning disable 67 // no camera: the frame events are never raised
        public event EventHandler<DepthImageFrameReadyEventArgs> DepthFrameReady;
        public event EventHandler<ColorImageFrameReadyEventArgs> ColorFrameReady;
        public event EventHandler<SkeletonFrameReadyEventArgs> SkeletonFrameReady;
#pragma warning restore 67

        /// <summary>
        /// A sensor standing level and still: gravity alone, straight down.
        /// </summary>
        public Vector4 AccelerometerGetCurrentReading()
        {
            // The same (0, -1, 0, 0) on every call, where the SDK reads the device's
            // accelerometer.
            return new Vector4 { Y = -1 };
        }
    }

    public class ImageStream<TFormat>
    {
        public bool IsEnabled { get; private set; }
        public TFormat Format { get; private set; }

        public void Enable(TFormat format)
        {
            Format = format;
            IsEnabled = true;
        }

        public void Disable()
        {
            IsEnabled = false;
        }
    }

    public class DepthImageStream : ImageStream<DepthImageFormat>
    {
        public DepthRange Range { get; set; }
    }

    public class ColorImageStream : ImageStream<ColorImageFormat>
    {
    }

    public class SkeletonStream
    {
        public bool IsEnabled { get; private set; }
        public bool EnableTrackingInNearRange { get; set; }
        public SkeletonTrackingMode TrackingMode { get; set; }
        public bool AppChoosesSkeletons { get; set; }
        public int ChosenSkeletonId { get; private set; }

        public void Enable()
        {
            IsEnabled = true;
        }

        public void Disable()
        {
            IsEnabled = false;
        }

        public void ChooseSkeletons(int trackingId)
        {
            ChosenSkeletonId = trackingId;
        }
    }

    public class KinectAudioSource
    {
        private readonly Stream microphone;

        public KinectAudioSource(Stream microphone)
        {
            this.microphone = microphone;
        }

#pragma warning disable 67 // no microphone array: the angle never changes
        public event EventHandler<SoundSourceAngleChangedEventArgs> SoundSourceAngleChanged;
#pragma warning restore 67

        public Stream Start()
        {
            // Hands back the constructor's stream as it is, with no capture started, where the
            // SDK's Start begins recording from the microphone array and returns that audio.
            return microphone;
        }
    }

    public class SoundSourceAngleChangedEventArgs : EventArgs
    {
        public SoundSourceAngleChangedEventArgs(double angle)
        {
            Angle = angle;
        }

        public double Angle { get; private set; }
    }

    public class CoordinateMapper
    {
        /// <summary>
        /// Nominal focal length of the depth camera at 640x480, in pixels.
        /// </summary>
        private const double FocalLength = 571.4;

        /// <summary>
        /// A pinhole projection onto the 640x480 depth image, the optical axis at its centre.
        /// </summary>
        public DepthImagePoint MapSkeletonPointToDepthPoint(SkeletonPoint point, DepthImageFormat format)
        {
            // The format argument is ignored, and fixed constants stand in for the device
            // calibration the SDK uses: X 0.5, Y 0, Z 2 gives (463, 240) at depth 2000.
            return new DepthImagePoint
            {
                X = (int)Math.Round(320 + point.X * FocalLength / point.Z),
                Y = (int)Math.Round(240 - point.Y * FocalLength / point.Z),
                Depth = (int)Math.Round(point.Z * 1000)
            };
        }
    }

    public class ImageFrame<TPixel> : IDisposable
    {
        protected readonly TPixel[] pixelData;

        public ImageFrame(int width, int height, TPixel[] pixelData)
        {
            Width = width;
            Height = height;
            this.pixelData = pixelData;
        }

        public int Width { get; private set; }
        public int Height { get; private set; }
        public int PixelDataLength { get { return pixelData.Length; } }

        public void CopyPixelDataTo(TPixel[] destination)
        {
            pixelData.CopyTo(destination, 0);
        }

        /// <summary>
        /// Releases nothing, where disposing an SDK frame gives its buffer back to the sensor.
        /// </summary>
        public void Dispose()
        {
        }
    }

    public sealed class DepthImageFrame : ImageFrame<short>
    {
        /// <summary>
        /// Each value packs the depth in millimetres above the low three bits, the player index.
        /// </summary>
        public DepthImageFrame(int width, int height, short[] pixelData, long timestamp) : base(width, height, pixelData)
        {
            Timestamp = timestamp;
        }

        public long Timestamp { get; private set; }

        public DepthImagePixel[] GetRawPixelData()
        {
            return pixelData.Select(value => new DepthImagePixel { Depth = (short)(value >> 3), PlayerIndex = (short)(value & 0x07) }).ToArray();
        }
    }

    public sealed class ColorImageFrame : ImageFrame<byte>
    {
        public ColorImageFrame(int width, int height, int bytesPerPixel, byte[] pixelData) : base(width, height, pixelData)
        {
            BytesPerPixel = bytesPerPixel;
        }

        public int BytesPerPixel { get; private set; }
    }

    public sealed class SkeletonFrame : IDisposable
    {
        private readonly Skeleton[] skeletons;

        public SkeletonFrame(Skeleton[] skeletons, long timestamp)
        {
            this.skeletons = skeletons;
            Timestamp = timestamp;
        }

        public long Timestamp { get; private set; }
        public int SkeletonArrayLength { get { return skeletons.Length; } }

        public void CopySkeletonDataTo(Skeleton[] destination)
        {
            skeletons.CopyTo(destination, 0);
        }

        public void Dispose()
        {
        }
    }

    /// <summary>
    /// A frame-ready event hands on the one frame it was raised with.
    /// </summary>
    public class FrameReadyEventArgs<TFrame> : EventArgs
    {
        protected readonly TFrame frame;

        public FrameReadyEventArgs(TFrame frame)
        {
            this.frame = frame;
        }
    }

    public class DepthImageFrameReadyEventArgs : FrameReadyEventArgs<DepthImageFrame>
    {
        public DepthImageFrameReadyEventArgs(DepthImageFrame frame) : base(frame) { }

        public DepthImageFrame OpenDepthImageFrame() { return frame; }
    }

    public class ColorImageFrameReadyEventArgs : FrameReadyEventArgs<ColorImageFrame>
    {
        public ColorImageFrameReadyEventArgs(ColorImageFrame frame) : base(frame) { }

        public ColorImageFrame OpenColorImageFrame() { return frame; }
    }

    public class SkeletonFrameReadyEventArgs : FrameReadyEventArgs<SkeletonFrame>
    {
        public SkeletonFrameReadyEventArgs(SkeletonFrame frame) : base(frame) { }

        public SkeletonFrame OpenSkeletonFrame() { return frame; }
    }
}
