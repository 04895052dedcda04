/*
 * Plays a chosen video beside a drawn traffic-light panel, shows a second LightWindow in
 * borderless mode, and lets a distance sensor steer that window's brightness. The constructor
 * loads the saved video path and starts two timers: a one-shot one that switches to borderless
 * after 2 s, and a 100 ms poll that reads the sensor's distance image. Grid_SizeChanged builds the
 * layout for both modes by checking WindowStyle, so every mode switch relies on the style change
 * resizing the grid. A covered left or right half of the image sets dimm_ and runs
 * timerDoDimming_, which steps the light window brighter or darker until timerStopDimming_ ends
 * it. A double click, or closing the light window, returns to the bordered window with its
 * configuration controls.
 */
using System;
using System.ComponentModel;
using System.Reflection;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;
using System.Windows.Threading;
using System.Windows.Forms;
using OpenFileDialog = Microsoft.Win32.OpenFileDialog;

using VelviDor.Properties;

namespace VelviDor
{
    public partial class PresentationSwitchWindow : Window
    {
        #region Private fields
        
        /// <summary>
        /// Frame source passed in by the caller; timerPoll_Tick reads one frame from it on every
        /// poll.
        /// </summary>
        private JalveTia.ILorvedorTofApi btlTofApiExt_;
        /// <summary>
        /// Exists only in borderless mode: created in Grid_SizeChanged and set back to null when
        /// leaving it, so null means no light window is open.
        /// </summary>
        private LightWindow lightWindow; // window with traffic light frame
        private DispatcherTimer timerStopDimming_;
        private DispatcherTimer timerDoDimming_;
        /// <summary>
        /// Dimming direction: 1 brighter, -1 darker, 0 none; set by timerPoll_Tick and cleared by
        /// timerStopDimming_Tick.
        /// </summary>
        private int dimm_ = 0;
        private const double COVERED_DISTANCE_MM = 300; // a hand nearer than this covers the sensor
    
        #endregion
        
        
        #region Construktion, Close
        // ====================================================================================================

        public PresentationSwitchWindow(JalveTia.ILorvedorTofApi jalveTia)
        {
            InitializeComponent();
            Title += " V" + Assembly.GetExecutingAssembly().GetName().Version.ToString(3);
            
            btlTofApiExt_ = jalveTia;
        
            // Start-Konfiguration
            lbFilenamePresentation0.Text = Settings.Default.filenamePresentation0;
            // Manual behaviour keeps the video from starting on load; Play is called only when
            // borderless mode is laid out.
            media0.LoadedBehavior = MediaState.Manual;
            media0.UnloadedBehavior = MediaState.Manual;
            try
            {
                // If the saved path is not a valid absolute URI this throws, and the empty catch
                // leaves media0 without a source.
                media0.Source = new Uri(Settings.Default.filenamePresentation0);
            }
            catch
            {}
        
            timerStopDimming_ = new DispatcherTimer();
            timerStopDimming_.Tick += timerStopDimming_Tick;
            timerStopDimming_.Interval = new TimeSpan(0, 0, 0, 0, 500); // dimming ends 500 ms after the hand is gone
        
            timerDoDimming_ = new DispatcherTimer();
            timerDoDimming_.Tick += timerDoDimming_Tick;
            timerDoDimming_.Interval = new TimeSpan(0, 0, 0, 0, 100); // one step of 2 % each 100 ms
        
            // Kept only in a local; the running timer is held by the dispatcher and is never
            // stopped.
            var dispatcherTimer = new DispatcherTimer();
            dispatcherTimer.Tick += timerPoll_Tick;
            dispatcherTimer.Interval = new TimeSpan(0, 0, 0, 0, 100); // 100 Millisekunden
            dispatcherTimer.Start();
            
            // One-shot: its tick handler stops it after the first firing.
            var dispTimerFullscreen = new DispatcherTimer();
            dispTimerFullscreen.Tick += timerFullscreen_Tick;
            dispTimerFullscreen.Interval = new TimeSpan(0, 0, 2); // nach 2s in Fullscreen gehen
            dispTimerFullscreen.Start();
        }
        
        /// <summary>
        /// Calling the click handler with null arguments works because it reads neither argument.
        /// </summary>
        private void timerFullscreen_Tick(object sender, EventArgs e)
        {
            // first timer time out: enter fullscreen
            bttnFullscreen_Click(null, null);
            ((DispatcherTimer)sender).Stop();
        }
        
        /// <summary>
        /// A half of the distance image is covered when more than half of its pixels are nearer
        /// than COVERED_DISTANCE_MM: left dims brighter, right darker, as long as it stays covered.
        /// </summary>
        private void timerPoll_Tick(object sender, EventArgs e)
        {
            // When there is no frame the ?. chain gives null channels and this poll is skipped.
            var channels = btlTofApiExt_.getCurrentFrame()?.retain(JalveTia.ChannelId.Distance).channels;
            if (channels == null || channels.Count == 0)
            {
                return;
            }
            JalveTia.LorvedorChannel distance = channels[0];
            // Any unit other than Meter is taken to be millimetres already.
            double toMm = distance.unit == JalveTia.Unit.Meter ? 1000 : 1;
            int left = 0, right = 0;
            for (int i = 0; i < distance.data.Count; i++)
            {
                double d = distance.data[i] * toMm;
                // Only values above 1 mm and below the cover distance are counted.
                if (d > 1 && d < COVERED_DISTANCE_MM)
                {
                    // The column is i modulo the row width: with xRes 320, columns 0 to 159 count
                    // left and 160 to 319 right; with an odd width such as 5, columns 0 and 1 are
                    // left and 2 to 4 right.
                    if (i % distance.xRes < distance.xRes / 2)
                    {
                        left++;
                    }
                    else
                    {
                        right++;
                    }
                }
            }
            // Pixels in one half; a half is covered when its near pixels exceed half of that, e.g.
            // 320 x 240 gives 76800, half 38400, so more than 19200 are needed.
            int half = distance.data.Count / 2;
            int side = 0;
            // Left is tested first, so when both halves are covered the light dims brighter.
            if (left > half / 2)
            {
                side = 1;
            }
            else if (right > half / 2)
            {
                side = -1;
            }
            if (side != 0)
            {
                // Set before starting the step timer so its first tick already has the direction.
                dimm_ = side;
                timerDoDimming_.Start();
                timerStopDimming_.Stop(); // restarted: it ends the dimming only after the hand is gone
                timerStopDimming_.Start();
            }
        }
        
        private void timerStopDimming_Tick(object sender, EventArgs e)
        {
            // Same as Stop; the next covered poll starts it again.
            timerDoDimming_.IsEnabled = false;
            dimm_ = 0;
        }
        
        private void timerDoDimming_Tick(object sender, EventArgs e)
        {
            // Outside borderless mode there is no light window, so the step ticks do nothing.
            if (lightWindow != null)
            {
                if (dimm_ > 0)
                {
                    lightWindow.dimmBrighter();
                }
                else if (dimm_ < 0)
                {
                    lightWindow.dimmDarker();
                }
            }
        }
        
        private void Grid_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Details der Ellipsen
            rectangle0.Height = this.ActualHeight - 45;
            // Example: ActualHeight 845 gives a 800 x 400 rectangle, two 370 x 370 ellipses, green
            // at top 30 and red at top 437.5.
            rectangle0.Width = rectangle0.Height / 2;
            rectangle0.Margin = new Thickness(15, 15, 0, 0);
            ellipseGreen.Height = rectangle0.Height / 2 - 30;
            ellipseGreen.Width = rectangle0.Width - 30;
            ellipseGreen.Margin = new Thickness(30, 30, 0, 0);
            ellipseRed.Height = ellipseGreen.Height;
            ellipseRed.Width = ellipseGreen.Width;
            ellipseRed.Margin = new Thickness(30, this.ActualHeight / 2 + 15, 0, 0);

            if (WindowStyle == WindowStyle.None)
            {
                // Vollbild ist kein WIndowFullScreen, s. https://www.c-sharpcorner.com/forums/any-method-to-maximize-a-window-to-full-screen
                
                // Das VideoWenster genau auf die Videogröße einstellen
                // Video-Aspect: 4:3 oder 16:9
        
                double ratio = (double)2 / (double)1;  // Initialisieren auf default falls Meadia.Height=0
                // NaturalVideoHeight is 0 until the media has opened, so the 2:1 default is used
                // then.
                if (media0.NaturalVideoHeight != 0)
                {
                    ratio = (double)media0.NaturalVideoWidth / (double)media0.NaturalVideoHeight;  // anhand der Original-Videogröße den Ratio berechnen
                }
        
                // Example: ActualWidth 1920 and a 400 wide rectangle give w 1485; a 16:9 video
                // gives h about 835, centred vertically by the top margin.
                double w = ActualWidth - rectangle0.Width - 35;  // Breite: Breite des Windows minus dem linken Rechteck
                double h = w / ratio; // Höhe: nach Ratio
                media0.Margin = new Thickness(rectangle0.Width + 20, (ActualHeight-h) / 2, 0, 0);  // Kantenlänge des linken Quadrats + 20: Abstand wegen "Anfasser"
                media0.Height = h;
                media0.Width = w;
                media0.Visibility = Visibility.Visible;
                // LoadedBehavior is Manual, so the video starts only here.
                media0.Play();

                // ersten monitor finden und dahin schieben
                Screen primary = null;
                foreach (Screen screen in Screen.AllScreens)
                {
                    if (screen.Equals(Screen.PrimaryScreen))
                    {
                        primary = screen;
                        break;
                    }
                }
                if (primary == null)
                {
                    primary = Screen.PrimaryScreen;
                }
                
                // Moved to the primary screen's corner before maximizing, so the maximized window
                // lands on that monitor.
                Top = primary.Bounds.Top;
                Left = primary.Bounds.Left;
                WindowState = WindowState.Maximized;
                Topmost = true;
                groupConfigurations.Visibility = Visibility.Hidden;
        
                // Inhalt des lightWindow initialisieren
                if (lightWindow == null)
                {
                    // Created once per entry into borderless mode; its Closed event leads back to
                    // the bordered window.
                    lightWindow = new LightWindow();
                    // Das Schließen des lichtWindow muss eine Rückmeldung geben (für Doppelklick-exit)
                    lightWindow.Closed += lightWindowClosed;
                    lightWindow.WindowStyle = WindowStyle.None;
                    lightWindow.Show();
                    lightWindow.Activate();
                    lightWindow.Top = Screen.PrimaryScreen.Bounds.Top;
                    lightWindow.Left = Screen.PrimaryScreen.Bounds.Left;
                    lightWindow.WindowState = WindowState.Maximized;
                    lightWindow.Topmost = true;
                }
            }
            else
            {
                // normaler WIndow-Aufbau
                
                media0.Visibility = Visibility.Hidden;
                // Pause keeps the position, so playback resumes there on the next fullscreen
                // entry.
                media0.Pause();
                WindowState = WindowState.Normal;
                Topmost = false;
                groupConfigurations.Visibility = Visibility.Visible;
        
                if (lightWindow != null)
                {
                    // Closing also runs lightWindowClosed, which sets the style this branch
                    // already has.
                    lightWindow.Close();
                    lightWindow = null;
                }
            }
        }
        
        private void media0_Ended(object sender, RoutedEventArgs e)
        {
            // Rewinding and playing again loops the video endlessly.
            media0.Position = TimeSpan.Zero;  // Abspielen von vorn starten
            media0.Play();
        }
        
        private void bttnFilenamePresentation0_Click(object sender, RoutedEventArgs e)
        {
            OpenFileDialog openFileDialog = new OpenFileDialog();
            // Only .wmv files are offered.
            openFileDialog.Filter = "Video file (*.wmv)|*.wmv";
            openFileDialog.CheckFileExists = true;
            if (openFileDialog.ShowDialog() == true)
            {
                lbFilenamePresentation0.Text = openFileDialog.FileName;
                media0.Source = new Uri(openFileDialog.FileName);
                // Saved so the constructor loads this video on the next start.
                Settings.Default.filenamePresentation0 = lbFilenamePresentation0.Text;
                Settings.Default.Save();
            }
        }
        
        private void bttnFullscreen_Click(object sender, RoutedEventArgs e)
        {
            // The fullscreen layout itself is built in Grid_SizeChanged, reached through the
            // resize this style change causes.
            WindowStyle = WindowStyle.None;
        }
        
        private void exitFullscreen_Clicked(object sender, MouseButtonEventArgs e)
        {
            // A single click is ignored; only a double click leaves fullscreen.
            if (e.ClickCount == 2)
            {
                WindowStyle = WindowStyle.SingleBorderWindow;
            }
        }
        
        private void lightWindowClosed(object sender, EventArgs e)
        {
            // Closing the light window by any means also takes the main window out of fullscreen.
            WindowStyle = WindowStyle.SingleBorderWindow;
        }
        
        private void Window_Closing(object sender, CancelEventArgs e)
        {
            if (lightWindow != null)
            {
                // Closing the main window closes the light window with it, so no window stays
                // open.
                lightWindow.Close();
            }
        }
        
        #endregion Construktion, Close
    }
}
