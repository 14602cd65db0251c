// Replacement for the Kinect SDK sample's swipe recognizer
// (Microsoft.Samples.Kinect.SwipeGestureRecognizer), written from IxneTix's calls alone. It follows
// each tracked skeleton's hands across skeleton frames and reports sideways swipes.
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Kinect;

namespace Microsoft.Samples.Kinect.SwipeGestureRecognizer
{
    public class SwipeEventArgs : EventArgs
    {
        public SwipeEventArgs(Skeleton skeleton)
        {
            Skeleton = skeleton;
        }

        public Skeleton Skeleton { get; private set; }
    }

    public class Recognizer
    {
        /// <summary>
        /// Metres a hand must travel sideways for a swipe.
        /// </summary>
        private const float SwipeLength = 0.3f;

        /// <summary>
        /// Metres a hand may rise or fall during a swipe.
        /// </summary>
        private const float HeightTolerance = 0.1f;

        /// <summary>
        /// Milliseconds of sensor time a swipe may take.
        /// </summary>
        private const long SwipeDuration = 1000;

        private static readonly JointType[] Hands = { JointType.HandRight, JointType.HandLeft };

        /// <summary>
        /// Recent positions of each hand, with their frame timestamps, by skeleton tracking id.
        /// </summary>
        private readonly Dictionary<int, Dictionary<JointType, List<KeyValuePair<long, SkeletonPoint>>>> paths =
            new Dictionary<int, Dictionary<JointType, List<KeyValuePair<long, SkeletonPoint>>>>();

        public event EventHandler<SwipeEventArgs> SwipeRightDetected;
        public event EventHandler<SwipeEventArgs> SwipeLeftDetected;

        public void Recognize(object sender, SkeletonFrame frame, Skeleton[] skeletons)
        {
            Skeleton[] tracked = skeletons.Where(skeleton => skeleton.TrackingState == SkeletonTrackingState.Tracked).ToArray();
            foreach (int gone in paths.Keys.Except(tracked.Select(skeleton => skeleton.TrackingId)).ToList())
            {
                paths.Remove(gone);
            }

            foreach (Skeleton skeleton in tracked)
            {
                Dictionary<JointType, List<KeyValuePair<long, SkeletonPoint>>> hands;
                if (!paths.TryGetValue(skeleton.TrackingId, out hands))
                {
                    hands = Hands.ToDictionary(hand => hand, hand => new List<KeyValuePair<long, SkeletonPoint>>());
                    paths[skeleton.TrackingId] = hands;
                }

                foreach (JointType hand in Hands)
                {
                    float swipe = Follow(hands[hand], frame.Timestamp, skeleton.Joints[hand].Position);
                    if (swipe == 0)
                        continue;

                    // Once a swipe: both hands start over, so one movement is reported once.
                    foreach (List<KeyValuePair<long, SkeletonPoint>> path in hands.Values)
                    {
                        path.Clear();
                    }
                    (swipe > 0 ? SwipeRightDetected : SwipeLeftDetected)?.Invoke(this, new SwipeEventArgs(skeleton));
                    break;
                }
            }
        }

        /// <summary>
        /// Adds the hand's position to its path, keeping only the part that is recent and at the same
        /// height, and returns the sideways distance once it reaches a swipe's length, else 0.
        /// </summary>
        private static float Follow(List<KeyValuePair<long, SkeletonPoint>> path, long timestamp, SkeletonPoint position)
        {
            path.RemoveAll(point => timestamp - point.Key > SwipeDuration);
            int lastAway = path.FindLastIndex(point => Math.Abs(point.Value.Y - position.Y) > HeightTolerance);
            path.RemoveRange(0, lastAway + 1);
            path.Add(new KeyValuePair<long, SkeletonPoint>(timestamp, position));

            float distance = position.X - path[0].Value.X;
            return Math.Abs(distance) >= SwipeLength ? distance : 0;
        }
    }
}
