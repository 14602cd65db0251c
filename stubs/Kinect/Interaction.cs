// Stand-in for the Kinect for Windows Developer Toolkit 1.8 interaction stream
// (Microsoft.Kinect.Toolkit.Interaction): no device behind it. Hand pointers come from the
// skeletons' hand joints alone; it senses no press.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Microsoft.Kinect.Toolkit.Interaction
{
    public enum InteractionHandType { None, Left, Right }

    public class InteractionInfo
    {
    }

    public interface IInteractionClient
    {
        InteractionInfo GetInteractionInfoAtLocation(int skeletonTrackingId, InteractionHandType handType, double x, double y);
    }

    public class InteractionHandPointer
    {
        public bool IsTracked { get; set; }
        public bool IsPrimaryForUser { get; set; }
        public bool IsInteractive { get; set; }
        public double X { get; set; }
        public double Y { get; set; }
        public double PressExtent { get; set; }
    }

    public class UserInfo
    {
        public UserInfo()
        {
            HandPointers = new InteractionHandPointer[0];
        }

        public IList<InteractionHandPointer> HandPointers { get; set; }
    }

    public sealed class InteractionFrame : IDisposable
    {
        public const int UserInfoArrayLength = 6;

        private readonly UserInfo[] users;

        public InteractionFrame(UserInfo[] users, long timestamp)
        {
            this.users = users;
            Timestamp = timestamp;
        }

        public long Timestamp { get; private set; }

        /// <summary>
        /// Fills every slot: those past the frame's users get a user with no hand pointers.
        /// </summary>
        public void CopyInteractionDataTo(UserInfo[] destination)
        {
            for (int i = 0; i < destination.Length; i++)
            {
                destination[i] = i < users.Length ? users[i] : new UserInfo();
            }
        }

        public void Dispose()
        {
        }
    }

    public class InteractionFrameReadyEventArgs : FrameReadyEventArgs<InteractionFrame>
    {
        public InteractionFrameReadyEventArgs(InteractionFrame frame) : base(frame) { }

        public InteractionFrame OpenInteractionFrame() { return frame; }
    }

    public class InteractionStream
    {
        public InteractionStream(KinectSensor sensor, IInteractionClient client)
        {
        }

        public event EventHandler<InteractionFrameReadyEventArgs> InteractionFrameReady;

        /// <summary>
        /// The stand-in reads hands from the skeletons alone, so depth adds nothing.
        /// </summary>
        public void ProcessDepth(DepthImagePixel[] depthData, long timestamp)
        {
        }

        /// <summary>
        /// Raises a frame with a user per tracked skeleton, whose right hand is the primary one.
        /// </summary>
        public void ProcessSkeleton(Skeleton[] skeletons, Vector4 accelerometerReading, long timestamp)
        {
            UserInfo[] users = skeletons
                .Where(skeleton => skeleton.TrackingState == SkeletonTrackingState.Tracked)
                .Select(skeleton => new UserInfo { HandPointers = new[] { HandPointer(skeleton, JointType.HandRight, true), HandPointer(skeleton, JointType.HandLeft, false) } })
                .ToArray();
            InteractionFrameReady?.Invoke(this, new InteractionFrameReadyEventArgs(new InteractionFrame(users, timestamp)));
        }

        /// <summary>
        /// X grows to the right and Y downwards, in metres from the shoulder centre.
        /// </summary>
        private static InteractionHandPointer HandPointer(Skeleton skeleton, JointType hand, bool primary)
        {
            SkeletonPoint handPosition = skeleton.Joints[hand].Position;
            SkeletonPoint shoulderCentre = skeleton.Joints[JointType.ShoulderCenter].Position;
            return new InteractionHandPointer
            {
                IsTracked = true,
                IsPrimaryForUser = primary,
                IsInteractive = true,
                X = handPosition.X - shoulderCentre.X,
                Y = shoulderCentre.Y - handPosition.Y,
                PressExtent = 0
            };
        }
    }
}
