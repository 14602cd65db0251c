/*
 * Runs a Kinect screen for three players. Once the window loads, it picks a sensor, connects a
 * socket to the server named in the app settings, and wires handlers for depth, colour, skeleton,
 * sound angle and interaction. Each skeleton frame places tracked bodies over the depth image. It
 * gives each body one of three roles by which third of the image it stands in, reports arrivals
 * and departures, and makes active the role standing clearly nearest the sensor. Role state lives
 * in the shared GameStatus singleton, which the speech recognizer also reads, and results leave as
 * text messages through the SocketManager singleton.
 */
using System;
using System.Linq;
using System.Windows.Media;
using Microsoft.Kinect;
using Microsoft.Kinect.Toolkit;
using Microsoft.Kinect.Toolkit.Interaction;
using System.Windows;
using System.IO;
using System.Windows.Media.Imaging;
using Microsoft.Samples.Kinect.SwipeGestureRecognizer;
using System.Windows.Controls;
using System.Windows.Shapes;

namespace IxneTix
{
    public partial class MainWindow : Window
    {

        private KinectSensorChooser sensorChooser;
        private KinectSensor sensor;
        private InteractionStream interaction;

        private UserInfo[] interactionData;

        private SocketManager socketWriter;

        private SpeechRecognizer speechRecognizer;

        private Recognizer activeRecognizer;

        private Image cursorImage;
        
        /// <summary>
        /// Metres by which the active role must stand closer than each other role. For example, 1.5
        /// m beats 1.8 m, but it does not beat 1.6 m.
        /// </summary>
        private double ACTIVE_OFFSET_Z = 0.2;

        /// <summary>
        /// Reused buffer that is replaced only when a frame's skeleton count differs. It starts
        /// empty, so the first frame allocates it.
        /// </summary>
        private Skeleton[] skeletons = new Skeleton[0];

        /// <summary>
        /// One marker per skeleton slot, indexed like skeletons, so slot i uses ellipse i+1.
        /// </summary>
        private Ellipse[] circles = new Ellipse[6];


        /// <summary>
        /// Tracking id seen in each role's third of the image during the current frame, or -1 for
        /// nobody.
        /// </summary>
        private int anestLastId = -1;
        private int surgeonLastId = -1;
        private int nurseLastId = -1;

        private double audioAngle = 0;

        private Image ColorImageElement;

        private GameStatus gameStatus;

        /// <summary>
        /// getTime value of the last active-role change. A new automatic choice is held back until
        /// ACTIVE_CHARACTER_TIME_INTERVAL has passed since then.
        /// </summary>
        private long lastActiveCharacterChange = 0;
        private const long ACTIVE_CHARACTER_TIME_INTERVAL = 2 * 1000;//2 secondi
        private static readonly DateTime JanFirst1970 = new DateTime(1970,1,1);

        /// <summary>
        /// Interaction-frame timestamp of the last hand-position check. It keeps messages spaced
        /// more than 50 ms apart.
        /// </summary>
        private long previousMsgTimestamp = 0;

        public MainWindow()
        {
            InitializeComponent();
            // Sensor and socket setup wait for Loaded, when the named XAML elements are available.
            Loaded += OnLoaded;
            ColorImageElement = new Image();
            this.gameStatus = GameStatus.Instance;
            
        }


        private void OnLoaded(object sender, RoutedEventArgs routedEventArgs){
            sensorChooser = new KinectSensorChooser();
            sensorChooser.KinectChanged += SensorChooserOnKinectChanged;
            this.sensorChooserUi.KinectSensorChooser = sensorChooser;
            sensorChooser.Start();
            circles[0] = ellipse1;
            circles[1] = ellipse2;
            circles[2] = ellipse3;
            circles[3] = ellipse4;
            circles[4] = ellipse5;
            circles[5] = ellipse6;

            
            // The host comes from the ServerAddress setting, and the port is fixed at 9999.
            SocketManager.Instance.Connect(System.Configuration.ConfigurationManager.AppSettings["ServerAddress"],9999);
            
            this.socketWriter = SocketManager.Instance;

            // Created once; its swipe handlers read gameStatus.activeCharacter at the moment of
            // each swipe.
            this.activeRecognizer = this.CreateRecognizer();

        }

        
        private void SensorChooserOnKinectChanged(object sender, KinectChangedEventArgs args){
            bool error = false;
            if (args.OldSensor != null){
                try{
                    // The old sensor is set back to default range and far tracking before its
                    // streams are disabled.
                    args.OldSensor.DepthStream.Range = DepthRange.Default;
                    args.OldSensor.SkeletonStream.EnableTrackingInNearRange = false;
                    args.OldSensor.ColorStream.Disable();
                    args.OldSensor.DepthStream.Disable();
                    args.OldSensor.SkeletonStream.Disable();
                }catch (InvalidOperationException){
                    // An unplugged old sensor throws here; that does not stop the new one.
                }
            }

            if (args.NewSensor != null){
                try{
                    args.NewSensor.ColorStream.Enable(ColorImageFormat.RgbResolution640x480Fps30);
                    args.NewSensor.DepthStream.Enable(DepthImageFormat.Resolution640x480Fps30);
                    args.NewSensor.SkeletonStream.Enable();
                   
                    try{
                        // Near range and seated tracking are tried in their own block. If the
                        // sensor refuses them, default range is restored and the streams enabled
                        // above stay on.
                        args.NewSensor.DepthStream.Range = DepthRange.Near;
                        args.NewSensor.SkeletonStream.EnableTrackingInNearRange = true;
                        args.NewSensor.SkeletonStream.TrackingMode = SkeletonTrackingMode.Seated;
                    }catch (InvalidOperationException){
                        args.NewSensor.DepthStream.Range = DepthRange.Default;
                        args.NewSensor.SkeletonStream.EnableTrackingInNearRange = false;
                    }

                    
                }catch (InvalidOperationException){ error = true; }
                
            }

            // Handlers are attached only when a new sensor is present and enabling it did not throw.
            if (!error && args.NewSensor != null)
            {
                // sensor stays null until a sensor has been enabled without error, so
                // OnSkeletonFrameReady returns early until then.
                sensor = args.NewSensor;

                sensor.DepthFrameReady += Sensor_DepthFrameReady;
                sensor.ColorFrameReady += Sensor_ColorFrameReady;
                sensor.AudioSource.Start();
                sensor.AudioSource.SoundSourceAngleChanged += AudioSourceSoundSourceAngleChanged;
                // With AppChoosesSkeletons set, full tracking goes to the skeletons passed to
                // ChooseSkeletons, which checkActivePlayer and the label clicks call.
                sensor.SkeletonStream.AppChoosesSkeletons = true;
                sensor.SkeletonFrameReady += OnSkeletonFrameReady;
                this.speechRecognizer = new SpeechRecognizer(sensor);
                // The interaction stream gets depth from Sensor_DepthFrameReady and skeletons from
                // OnSkeletonFrameReady.
                interaction = new InteractionStream(sensor, new InteractionClient());
                interaction.InteractionFrameReady += interaction_InteractionFrameReady;
                this.kinectRegion.KinectSensor = sensor;

            }
        }


        private void Sensor_DepthFrameReady(object sender, DepthImageFrameReadyEventArgs e)
        {
            using (var depthFrame = e.OpenDepthImageFrame())
            {
                if (depthFrame != null)
                {
                    // Copy the pixel data from the image to a temporary array
                    // Shift to get depth information
                    var rawDepthData = new short[depthFrame.PixelDataLength];
                    depthFrame.CopyPixelDataTo(rawDepthData);
                    int bytesPerPixel = 2;
                    int stride = depthFrame.Width * bytesPerPixel;
                    int player_index;
                    var data = new byte[depthFrame.Height * stride];

                        // i walks the 16-bit source pixels and j the matching two bytes of the
                        // Gray16 output. Both bytes set to 255 give full white.
                        for (int i = 0, j = 0; i < rawDepthData.Length; i++, j = j + bytesPerPixel)
                        {
                            // The low three bits hold the player index; zero means no player at
                            // that pixel, which is painted black; a player's pixels are white.
                            player_index = rawDepthData[i] & 0x07;
                            if (player_index == 0)
                            {
                                data[j] = 0;
                                data[j + 1] = 0;
                            }
                            else
                            {
                                data[j] = 255;
                                data[j + 1] = 255;
                            }
                        }
                        DepthImage.Source = BitmapSource.Create(depthFrame.Width, depthFrame.Height, 96, 96, PixelFormats.Gray16, null, data, stride);
                     
                    // The interaction stream gets the frame's raw pixel data, not the black and
                    // white mask built above.
                    interaction.ProcessDepth(depthFrame.GetRawPixelData(), depthFrame.Timestamp);
                }
            }
            // Runs on every depth event, even when the frame could not be opened.
            this.updateCommandLabels();
        }


        private void Sensor_ColorFrameReady(object sender, ColorImageFrameReadyEventArgs e)
        {
            using (ColorImageFrame colorFrame = e.OpenColorImageFrame())
            {
                if (colorFrame != null)
                {
                    try
                    {
                        // Copy the pixel data from the image to a temporary array
                        var rawColorData = new byte[colorFrame.PixelDataLength];
                        colorFrame.CopyPixelDataTo(rawColorData);

                        // Write the pixel data into our bitmap
                        this.ColorImageElement.Source = BitmapSource.Create(colorFrame.Width,
                                                                             colorFrame.Height,
                                                                             96,
                                                                             96,
                                                                             PixelFormats.Bgr32,
                                                                             null,
                                                                             rawColorData,
                                                                             colorFrame.Width * colorFrame.BytesPerPixel);
                    }
                    catch (System.InvalidOperationException) {
                        
                    }


                }
            }
        }


        private void OnSkeletonFrameReady(object sender, SkeletonFrameReadyEventArgs e){
            if (null == this.sensor)
            {
                return;
            }

            using (SkeletonFrame frame = e.OpenSkeletonFrame())
            {
                if (frame != null)
                {

                    // The array is reallocated only when the count changes.
                    if (this.skeletons.Length != frame.SkeletonArrayLength)
                    {
                        this.skeletons = new Skeleton[frame.SkeletonArrayLength];
                    }

                    frame.CopySkeletonDataTo(this.skeletons);


                    // All three ids and role labels are cleared each frame so a player who left is
                    // reported off by updateCharactersState below and the label is no longer bold.
                    anestLastId = surgeonLastId = nurseLastId = -1;
                    labelAnes.FontWeight = labelChir.FontWeight = labelInf.FontWeight = System.Windows.FontWeights.Normal;

                    for (var i = 0; i < skeletons.Length; i++)
                        {


                            if (skeletons[i].TrackingState != SkeletonTrackingState.NotTracked){
                                circles[i].Visibility = System.Windows.Visibility.Visible;

                                // The position is mapped to 640x480 depth-image pixels. Adding
                                // DepthImage's canvas offset puts the circle over the body when
                                // the image is drawn at that size.
                                var scaling = ScalePosition(skeletons[i].Position);

                                Canvas.SetLeft(circles[i], Canvas.GetLeft(DepthImage) + scaling.X);
                                Canvas.SetTop(circles[i], Canvas.GetTop(DepthImage) + scaling.Y);

                                if (skeletons[i].TrackingState == SkeletonTrackingState.PositionOnly){
                                    circles[i].Fill = System.Windows.Media.Brushes.Yellow;
                                    
                                }
                                else if (skeletons[i].TrackingState == SkeletonTrackingState.Tracked) circles[i].Fill = System.Windows.Media.Brushes.Green;


                                // The role is picked from X alone. A later skeleton in the same
                                // third overwrites an earlier one's id and Z.
                                checkCharacter(scaling, skeletons[i].Position.Z, skeletons[i].TrackingId);
                            }
                            else circles[i].Visibility = System.Windows.Visibility.Hidden;

                        }

                    // Every copied skeleton goes to the swipe recognizer; its handlers keep only
                    // the active role's swipes.
                    this.activeRecognizer.Recognize(sender, frame, this.skeletons);


                    // Must run after the loop, so each id reflects this frame only.
                    updateCharactersState(ref gameStatus.anestState, anestLastId);
                    updateCharactersState(ref gameStatus.surgeonState, surgeonLastId);
                    updateCharactersState(ref gameStatus.nurseState, nurseLastId);

                    // Runs after updateCharactersState, which has set each absent role's Z to
                    // Double.MaxValue so that role cannot win.
                    checkActivePlayer();

                    if (this.interaction != null){


                        // The interaction stream needs the accelerometer reading and the frame
                        // timestamp along with the skeletons.
                        this.interaction.ProcessSkeleton(skeletons, this.sensor.AccelerometerGetCurrentReading(), frame.Timestamp);
                    }

                }

                
            }
        }

        /// <summary>
        /// The X thresholds split the 640-pixel depth image into thirds. For example, X=100 is the
        /// anesthetist, X=300 the surgeon and X=500 the nurse.
        /// </summary>
        private void checkCharacter(Point position,double Z, int skeletonId){
            
            if (position.X < 213){
                anestLastId = skeletonId;
                gameStatus.anestState.Z = Z;
                 labelAnes.FontWeight = System.Windows.FontWeights.Bold;
            }
                
            else if (position.X < 426){
                surgeonLastId = skeletonId;
                gameStatus.surgeonState.Z = Z;
                labelChir.FontWeight = System.Windows.FontWeights.Bold;
            }
            else{
                nurseLastId = skeletonId;
                gameStatus.nurseState.Z = Z;
                 labelInf.FontWeight = System.Windows.FontWeights.Bold;
            }
            
        }

        /// <summary>
        /// Sends a message only when presence changes, so a player who stays produces one "on"
        /// message. The message has the form avatarState@{"player" : "name", "state" : "on"}.
        /// </summary>
        private void updateCharactersState(ref GameStatus.CharacterState character, int currentSkeletonId)
        {

            if (currentSkeletonId == -1)
            {
                if (character.isPresent)
                {
                    socketWriter.WriteOnSocket("avatarState@{\"player\" : \"" + character.name + "\", \"state\" : \"off\"}");
                }

                character.isPresent = false;
                character.skeletonId = -1;
                // Double.MaxValue keeps an absent role out of the nearest-player comparison in
                // checkActivePlayer.
                character.Z = Double.MaxValue;
            }
            else
            {
                if (!character.isPresent)
                {
                    socketWriter.WriteOnSocket("avatarState@{\"player\" : \"" + character.name + "\", \"state\" : \"on\"}");
                }

                character.isPresent = true;
                character.skeletonId = currentSkeletonId;
            }

            

        }

        /// <summary>
        /// A role wins only if its Z is more than ACTIVE_OFFSET_Z below both others. With
        /// anesthetist 1.5, surgeon 1.8 and nurse absent, the anesthetist wins, because MaxValue
        /// minus 0.2 rounds back to MaxValue. If all three are absent, or no role leads by the
        /// offset, the candidate stays NO_CHARACHTER and the marker is hidden.
        /// </summary>
        private void checkActivePlayer()
        {
            GameStatus.CharacterState activeCharacter = new GameStatus.CharacterState() { name = GameStatus.NO_CHARACHTER };

            if (gameStatus.anestState.Z < (gameStatus.surgeonState.Z - ACTIVE_OFFSET_Z) && gameStatus.anestState.Z < (gameStatus.nurseState.Z - ACTIVE_OFFSET_Z))
            {
                activeCharacter = gameStatus.anestState;
                sensor.SkeletonStream.ChooseSkeletons(gameStatus.anestState.skeletonId);
                activePlayerMarker.Visibility = System.Windows.Visibility.Visible;
                // The offsets 140, 355 and 580 put the marker over the left, middle and right
                // thirds of the depth image.
                Canvas.SetLeft(activePlayerMarker, Canvas.GetLeft(DepthImage) + 140);
            }
            else if (gameStatus.surgeonState.Z < (gameStatus.anestState.Z - ACTIVE_OFFSET_Z) && gameStatus.surgeonState.Z < (gameStatus.nurseState.Z - ACTIVE_OFFSET_Z))
            {
                activeCharacter = gameStatus.surgeonState;
                sensor.SkeletonStream.ChooseSkeletons(gameStatus.surgeonState.skeletonId);
                activePlayerMarker.Visibility = System.Windows.Visibility.Visible;
                Canvas.SetLeft(activePlayerMarker, Canvas.GetLeft(DepthImage) + 355);
            }
            else if (gameStatus.nurseState.Z < (gameStatus.surgeonState.Z - ACTIVE_OFFSET_Z) && gameStatus.nurseState.Z < (gameStatus.anestState.Z - ACTIVE_OFFSET_Z))
            {
                activeCharacter = gameStatus.nurseState;
                sensor.SkeletonStream.ChooseSkeletons(gameStatus.nurseState.skeletonId);
                activePlayerMarker.Visibility = System.Windows.Visibility.Visible;
                Canvas.SetLeft(activePlayerMarker, Canvas.GetLeft(DepthImage) + 580);
            }
            else
            {
                activePlayerMarker.Visibility = System.Windows.Visibility.Hidden;
            }

            // The change is published only when the candidate differs and more than 2000 ms have
            // passed. For example, after a change at 10000 ms, a new candidate at 11500 is ignored
            // and one at 12001 is sent. ChooseSkeletons and the marker above still follow the
            // candidate every frame.
            if ((activeCharacter.name != gameStatus.activeCharacter.name) && (lastActiveCharacterChange + ACTIVE_CHARACTER_TIME_INTERVAL < getTime()))
            {
                gameStatus.activeCharacter = activeCharacter;
                socketWriter.WriteOnSocket("activeAvatar@" + gameStatus.activeCharacter.name);
                lastActiveCharacterChange = getTime();
            }
            
            
        }

        private Point ScalePosition(SkeletonPoint skeletonPoint)
        {
            DepthImagePoint point = sensor.CoordinateMapper.MapSkeletonPointToDepthPoint(skeletonPoint, DepthImageFormat.Resolution640x480Fps30);

            return new System.Windows.Point(point.X, point.Y);
        }


        /// <summary>
        /// For example, a sensor angle of 20 becomes -20 and goes to the nurse, while an angle of 5
        /// becomes -5 and goes to the surgeon.
        /// </summary>
        private void AudioSourceSoundSourceAngleChanged(object sender, SoundSourceAngleChangedEventArgs e)
        {
            // The angle is negated so negative values point to the image's right side, which is
            // where the nurse rectangle is; below -12 degrees is credited to the nurse and lights
            // the right rectangle, and above 12 to the anesthetist on the left.
            audioAngle = -e.Angle;
            this.audioAngleLabel.Text = audioAngle.ToString();
            if (audioAngle < -12)
            {
                this.rectangleLeft.Opacity = 0.1;
                this.rectangleCenter.Opacity = 0.1;
                this.rectangleRight.Opacity = 0.5;
                gameStatus.talkingPlayer = GameStatus.NURSE_NAME;
            }
            else if (audioAngle < 12)
            {
                this.rectangleLeft.Opacity = 0.1;
                this.rectangleCenter.Opacity = 0.5;
                this.rectangleRight.Opacity = 0.1;
                gameStatus.talkingPlayer = GameStatus.SURGEON_NAME;
            }
            else
            {
                this.rectangleLeft.Opacity = 0.5;
                this.rectangleCenter.Opacity = 0.1;
                this.rectangleRight.Opacity = 0.1;
                gameStatus.talkingPlayer = GameStatus.ANESTH_NAME;
            }
        }

        private Recognizer CreateRecognizer()
        {
            var recognizer = new Recognizer();

            recognizer.SwipeRightDetected += (s, e) =>
            {
                // Only swipes by the skeleton of the current active role are forwarded.
                if (e.Skeleton.TrackingId == gameStatus.activeCharacter.skeletonId)
                {
                    SocketManager.Instance.WriteOnSocket("swipe@in");
                }
            };

            recognizer.SwipeLeftDetected += (s, e) =>
            {
                if (e.Skeleton.TrackingId == gameStatus.activeCharacter.skeletonId)
                {
                    SocketManager.Instance.WriteOnSocket("swipe@out");
                }
            };

            

            return recognizer;
        }

        private void interaction_InteractionFrameReady(object sender, InteractionFrameReadyEventArgs e)
        {
            using (InteractionFrame frame = e.OpenInteractionFrame()) //dispose as soon as possible
            {
                if (frame != null)
                {
                    // The buffer is allocated on the first frame and again only if the stream's
                    // user count changes.
                    if (this.interactionData == null || this.interactionData.Length != InteractionFrame.UserInfoArrayLength)
                    {
                        this.interactionData = new UserInfo[InteractionFrame.UserInfoArrayLength];
                    }

                    frame.CopyInteractionDataTo(this.interactionData);

                    foreach (var userInfo in this.interactionData)
                    {
                        foreach (var handPointer in userInfo.HandPointers)
                        {

                            if ((handPointer.IsTracked) && (handPointer.IsPrimaryForUser) && (handPointer.IsInteractive))
                            {
                                // Frames 50 ms or less after the last check are skipped. The
                                // timestamp is updated even when the press test below sends
                                // nothing.
                                if (frame.Timestamp - previousMsgTimestamp > 50)
                                {
                                    if (handPointer.PressExtent < 0.1)
                                        SocketManager.Instance.WriteOnSocket("handposition@" + (handPointer.X).ToString("0.0000", System.Globalization.CultureInfo.InvariantCulture) + "," + (1 - handPointer.Y).ToString("0.0000", System.Globalization.CultureInfo.InvariantCulture) + ",0");
                                    previousMsgTimestamp = frame.Timestamp;
                                }
                            }

                        }
                    }
                }
            }

            
        }


        /// <summary>
        /// Returns an empty InteractionInfo for every point, so no location is reported as a press
        /// or grip target.
        /// </summary>
        public class InteractionClient : IInteractionClient
        {
            public InteractionInfo GetInteractionInfoAtLocation(
                int skeletonTrackingId, InteractionHandType handType, double x, double y)
            {
                return new InteractionInfo();
            }
        }


        public void updateCommandLabels()
        {
            this.labelCommandID.Content = this.gameStatus.expectedCommandID;
            this.labelCommandPlayer.Content = this.gameStatus.expectedCharacterName;
            this.labelCommandType.Content = this.gameStatus.commandType;
            this.labelCommandAnswer.Content = String.Join(",", this.gameStatus.expectedCommand);


        }


        /// <summary>
        /// Milliseconds since 1970-01-01 UTC, rounded to the nearest millisecond by adding 0.5
        /// before the cast truncates.
        /// </summary>
        public static long getTime()
        {
            return (long)(((DateTime.Now.ToUniversalTime() - JanFirst1970)).TotalMilliseconds + 0.5);
        }

        private void pushButton_Click(object sender, RoutedEventArgs e)
        {

        }

        private void button1_Click(object sender, RoutedEventArgs e)
        {
            // Reports a correct answer with empty text.
            gameStatus.notifyAnswer(true, "");
        }

        /// <summary>
        /// Manual selection skips the distance test and the interval. Setting
        /// lastActiveCharacterChange stops checkActivePlayer from replacing this choice for the
        /// next 2000 ms. The marker position here is absolute, not offset by DepthImage.
        /// </summary>
        private void labelAnes_Click(object sender, RoutedEventArgs e)
        {
            sensor.SkeletonStream.ChooseSkeletons(gameStatus.anestState.skeletonId);
            activePlayerMarker.Visibility = System.Windows.Visibility.Visible;
            Canvas.SetLeft(activePlayerMarker, 140);
            gameStatus.activeCharacter = gameStatus.anestState;
            socketWriter.WriteOnSocket("activeAvatar@" + gameStatus.activeCharacter.name);
            lastActiveCharacterChange = getTime();
        }

        private void labelChir_Click(object sender, RoutedEventArgs e)
        {
            sensor.SkeletonStream.ChooseSkeletons(gameStatus.surgeonState.skeletonId);
            activePlayerMarker.Visibility = System.Windows.Visibility.Visible;
            Canvas.SetLeft(activePlayerMarker, 355);
            gameStatus.activeCharacter = gameStatus.surgeonState;
            socketWriter.WriteOnSocket("activeAvatar@" + gameStatus.activeCharacter.name);
            lastActiveCharacterChange = getTime();
        }

        private void labelInf_Click(object sender, RoutedEventArgs e)
        {
            sensor.SkeletonStream.ChooseSkeletons(gameStatus.nurseState.skeletonId);
            activePlayerMarker.Visibility = System.Windows.Visibility.Visible;
            Canvas.SetLeft(activePlayerMarker, 580);
            gameStatus.activeCharacter = gameStatus.nurseState;
            socketWriter.WriteOnSocket("activeAvatar@" + gameStatus.activeCharacter.name);
            lastActiveCharacterChange = getTime();
        }

        private void KinectTileButton_Click(object sender, RoutedEventArgs e)
        {
            // Sends the fixed message "push@push" to the server.
            SocketManager.Instance.WriteOnSocket("push@push");
        }

    }


}
