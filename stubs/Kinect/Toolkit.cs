// Stand-in for the Kinect for Windows Developer Toolkit 1.8 (Microsoft.Kinect.Toolkit and
// Microsoft.Kinect.Toolkit.Controls): no device behind it. The chooser reports one sensor that hears
// nothing; the controls are plain WPF controls holding what XAML and code set on them.
using System;
using System.IO;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Threading;

[assembly: XmlnsDefinition("http://schemas.microsoft.com/kinect/2013", "Microsoft.Kinect.Toolkit.Controls")]

namespace Microsoft.Kinect.Toolkit
{
    public class KinectSensorChooser
    {
        public event EventHandler<KinectChangedEventArgs> KinectChanged;

        /// <summary>
        /// Reports the one stand-in sensor as newly connected, with no sensor before it, once the
        /// caller's dispatcher is free, as a sensor found by the chooser would be.
        /// </summary>
        public void Start()
        {
            Dispatcher.CurrentDispatcher.BeginInvoke(new Action(() =>
                KinectChanged?.Invoke(this, new KinectChangedEventArgs(null, new KinectSensor(Stream.Null)))));
        }
    }

    public class KinectChangedEventArgs : EventArgs
    {
        public KinectChangedEventArgs(KinectSensor oldSensor, KinectSensor newSensor)
        {
            OldSensor = oldSensor;
            NewSensor = newSensor;
        }

        public KinectSensor OldSensor { get; private set; }
        public KinectSensor NewSensor { get; private set; }
    }

    public class KinectSensorChooserUI : Control
    {
        public KinectSensorChooser KinectSensorChooser { get; set; }
    }
}

namespace Microsoft.Kinect.Toolkit.Controls
{
    public class KinectRegion : ContentControl
    {
        public KinectSensor KinectSensor { get; set; }
    }

    public class KinectTileButton : Button
    {
        public object Label { get; set; }
    }
}
