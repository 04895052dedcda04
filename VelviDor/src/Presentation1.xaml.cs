/*
 * Shows one channel of incoming time-of-flight frames as a colored image, with an optional
 * crosshair, the distance at the center, and a color scale bar. frameArrivedHandler queues frames
 * and signals a semaphore. A background thread started in Window_Loaded dequeues each frame,
 * builds its BGR32 pixels and labels off the UI thread, and hands them to the UI through
 * Dispatcher.Invoke. processInputs turns the text boxes, checkboxes and palette combo into fields
 * that the drawer thread reads on every frame. The window position comes from the extras store on
 * load, and control values are saved to application settings on close.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Reflection;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;

using JalveTia;
using NorneRex;

namespace VelviDor
{
    public partial class Presentation1Window : Window, NorneRex.WindowInterface
    {
        private ILorvedorTofApi jalveTia_;
        private Extras extras_;
        private Thread frameDrawerThread_;
        /// <summary>
        /// Shared between the frame event and the drawer thread, and guarded by locking on the
        /// queue itself. The handler keeps at most four frames pending.
        /// </summary>
        private Queue<LorvedorFrame> frames_;
        /// <summary>
        /// Starts at zero, so the drawer waits until the first frame is released.
        /// </summary>
        private Semaphore framesSemaphore_;
        /// <summary>
        /// Packed ARGB value that is passed to drawLine for the crosshair and the scale marker.
        /// </summary>
        private int overlayColor_ = System.Drawing.Color.LightGray.ToArgb();
        /// <summary>
        /// Written by processInputs on the UI thread and read by the drawer thread on every frame,
        /// without a lock. scaleMax_ is 1000 only until processInputs first runs.
        /// </summary>
        private float scaleMin_;
        private float scaleMax_ = 1000f;
        private LorvedorColorPalette colorMode_;
        private int pic0Channel_;
        private bool showCrossHair0_;

        public Presentation1Window(ILorvedorTofApi jalveTia, Extras extras)
        {
            InitializeComponent();
            // ToString(3) keeps three version components, for example "V1.2.3".
            Title = Title + " V" + Assembly.GetExecutingAssembly().GetName().Version.ToString(3);

            jalveTia_ = jalveTia;
            extras_ = extras;
            WindowStyle = WindowStyle.SingleBorderWindow;

            frames_ = new Queue<LorvedorFrame>();
            framesSemaphore_ = new Semaphore(0, int.MaxValue);
            // Subscribes in the constructor, so frames can queue, at most four, before the drawer
            // thread starts in Window_Loaded.
            jalveTia_.frameArrived += frameArrivedHandler;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                // Any exception here skips the remaining placement values and leaves them at their
                // XAML defaults.
                WindowState = (WindowState)extras_.get<int>(Extras.Key.WindowState, 0);
                Left = extras_.get<int>(Extras.Key.WindowLeft, 0);
                Top = extras_.get<int>(Extras.Key.WindowTop, 0);
                Width = extras_.get<int>(Extras.Key.WindowWidth, (int)Width);
                Height = extras_.get<int>(Extras.Key.WindowHeight, (int)Height);
            }
            catch
            {
            }

            comboColorMode.Items.Clear();
            // Fills the combo with palette enum names, so SelectedItem is a string that matches
            // the saved setting and Enum.Parse in processInputs.
            foreach (string name in Enum.GetNames(typeof(LorvedorColorPalette)))
            {
                comboColorMode.Items.Add(name);
            }

            tbPic0Channel.Text = Properties.Settings.Default.tbPic0Channel;
            tbColorMapMin.Text = Properties.Settings.Default.tbColorMapMin;
            tbColorMapMax.Text = Properties.Settings.Default.tbColorMapMax;
            cbShowCrossHair0.IsChecked = Properties.Settings.Default.cbShowCrossHair0;
            comboColorMode.SelectedItem = Properties.Settings.Default.comboColorMode;
            tbTitle.Text = Properties.Settings.Default.tbTitle;
            cbShowChannelName0.IsChecked = Properties.Settings.Default.cbShowChannelName0;

            // Runs once before the change handlers are attached below, so restoring the saved
            // texts above does not call processInputs once per control.
            processInputs();

            comboColorMode.SelectionChanged += combo_SelectionChanged;
            tbColorMapMin.TextChanged += tb_TextChanged;
            tbColorMapMax.TextChanged += tb_TextChanged;
            tbPic0Channel.TextChanged += tb_TextChanged;
            tbTitle.TextChanged += tb_TextChanged;
            cbShowCrossHair0.Checked += cb_Checked;
            cbShowChannelName0.Checked += cb_Checked;
            cbShowCrossHair0.Unchecked += cb_Checked;
            cbShowChannelName0.Unchecked += cb_Checked;

            frameDrawerThread_ = new Thread(frameDrawerRunFunction);
            frameDrawerThread_.Start();
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            // Stops frame delivery first, then aborts the drawer and waits for it. The resulting
            // ThreadAbortException is swallowed in frameDrawerRunFunction.
            jalveTia_.frameArrived -= frameArrivedHandler;
            frameDrawerThread_.Abort();
            frameDrawerThread_.Join();

            Properties.Settings.Default.tbPic0Channel = tbPic0Channel.Text;
            Properties.Settings.Default.tbColorMapMin = tbColorMapMin.Text;
            Properties.Settings.Default.tbColorMapMax = tbColorMapMax.Text;
            Properties.Settings.Default.cbShowCrossHair0 = cbShowCrossHair0.IsChecked.Value;
            // The palette is saved only when an item is selected; otherwise the stored setting
            // stays as it is.
            if (comboColorMode.SelectedItem != null)
            {
                Properties.Settings.Default.comboColorMode = comboColorMode.SelectedItem.ToString();
            }
            Properties.Settings.Default.tbTitle = tbTitle.Text;
            Properties.Settings.Default.cbShowChannelName0 = cbShowChannelName0.IsChecked.Value;
            Properties.Settings.Default.Save();
        }

        /// <summary>
        /// Intentionally empty; this window does not react to the program mode.
        /// </summary>
        public void setProgramMode(ProgramMode programMode)
        {
        }

        public Extras getExtras()
        {
            return extras_;
        }

        /// <summary>
        /// Frames without channels are dropped. While four frames are pending, new frames are also
        /// dropped, so the display never lags more than four frames.
        /// </summary>
        public void frameArrivedHandler(LorvedorFrame frame)
        {
            if (frame.channels != null && frames_.Count < 4)
            {
                lock (frames_)
                {
                    try
                    {
                        frames_.Enqueue(frame);
                    }
                    catch (OutOfMemoryException)
                    {
                        // Returns before Release, so the semaphore is not signalled for a frame
                        // that was never queued.
                        return;
                    }
                }
                // Released after the lock is left, so the woken drawer can take the queue lock at
                // once.
                framesSemaphore_.Release();
            }
        }

        private void frameDrawerRunFunction()
        {
            try
            {
                // Remember what the scale bar was last drawn with, so it is rebuilt only when
                // something changes.
                LorvedorColorPalette? lastColorMode = null;
                ChannelId? lastChannelId = null;
                double? lastDistance = null;
                float? lastScaleMin = null;
                float? lastScaleMax = null;

                while (true)
                {
                    if (frames_.Count == 0)
                    {
                        // Waits at most one second. After a timeout the empty check under the lock
                        // below sends the loop back here.
                        framesSemaphore_.WaitOne(1000);
                    }

                    LorvedorFrame frame;
                    lock (frames_)
                    {
                        // Checked again under the lock because the wait may have timed out.
                        if (frames_.Count == 0)
                        {
                            continue;
                        }
                        frame = frames_.Dequeue();
                    }

                    // Reads the shared field once, so the bounds check and the lookup use the same
                    // index.
                    int channelIndex = pic0Channel_;
                    string scale0 = "";
                    string scale1 = "";
                    string scale2 = "";
                    string currDist = "";
                    double currentDistance = 0;

                    // Frames without the selected channel, or with an empty resolution, are
                    // skipped.
                    if (channelIndex >= frame.channels.Count)
                    {
                        continue;
                    }
                    if (frame.channels[channelIndex].xRes <= 0 || frame.channels[channelIndex].yRes <= 0)
                    {
                        continue;
                    }

                    LorvedorChannel channel = frame.channels[channelIndex];
                    int xResPic = channel.xRes;
                    int yResPic = channel.yRes;
                    // The returned buffer is later written as Bgr32 with a stride of 4 * xResPic.
                    byte[] pic0 = channel.calcColorData(colorMode_, scaleMin_, scaleMax_,
                        LorvedorTofApiHelper.getColorMapping(channel.id, jalveTia_.deviceType, null, null));
                    if (pic0 == null)
                    {
                        continue;
                    }

                    if (showCrossHair0_)
                    {
                        // Draws a hash shape around the center. For a 320x240 channel the center
                        // is (160,120): horizontal lines run at y=123 and y=116 from x=152 to
                        // x=167, and vertical lines run at x=156 and x=163 from y=112 to y=127.
                        int centerX = xResPic / 2;
                        int centerY = yResPic / 2;
                        LorvedorFrame.drawLine(ref pic0, xResPic, yResPic, centerX - 8, centerY + 3, centerX + 7, centerY + 3, overlayColor_);
                        LorvedorFrame.drawLine(ref pic0, xResPic, yResPic, centerX - 8, centerY - 4, centerX + 7, centerY - 4, overlayColor_);
                        LorvedorFrame.drawLine(ref pic0, xResPic, yResPic, centerX - 4, centerY - 8, centerX - 4, centerY + 7, overlayColor_);
                        LorvedorFrame.drawLine(ref pic0, xResPic, yResPic, centerX + 3, centerY - 8, centerX + 3, centerY + 7, overlayColor_);

                        if (channel.id != ChannelId.Color)
                        {
                            try
                            {
                                // The distance is only measured while the crosshair is shown. An
                                // average from fewer than 30 samples becomes 0, which leaves the
                                // distance text empty.
                                LorvedorChannel roi = channel.cutToRoi(8, 8);
                                currentDistance = roi.avg;
                                if (roi.sampleCount < 30)
                                {
                                    currentDistance = 0;
                                }
                            }
                            catch (OutOfMemoryException)
                            {
                            }
                        }
                    }

                    string pic0Name = channel.id.ToString();
                    if (channel.id == ChannelId.Color)
                    {
                        pic0Name = "RGB";
                    }

                    if (channel.id != ChannelId.Color)
                    {
                        // Millimeter channels are labelled in meters. For example, a range of 500
                        // to 1500 gives labels of 0.5, 1.0 and 1.5 m.
                        if (channel.unit == Unit.Millimeter)
                        {
                            scale0 = ExtensionMethods.toString(scaleMin_ / 1000f, Unit.Meter);
                            scale1 = ExtensionMethods.toString((scaleMin_ + scaleMax_) / 2f / 1000f, Unit.Meter);
                            scale2 = ExtensionMethods.toString(scaleMax_ / 1000f, Unit.Meter);
                            if (currentDistance != 0)
                            {
                                currDist = ExtensionMethods.toString(currentDistance / 1000d, Unit.Meter);
                            }
                        }
                        else
                        {
                            scale0 = ExtensionMethods.toString(scaleMin_, channel.unit);
                            scale1 = ExtensionMethods.toString((scaleMin_ + scaleMax_) / 2f, channel.unit);
                            scale2 = ExtensionMethods.toString(scaleMax_, channel.unit);
                            if (currentDistance != 0)
                            {
                                currDist = ExtensionMethods.toString(currentDistance, channel.unit);
                            }
                        }
                    }

                    // Invoke blocks the drawer until the UI thread has written the pixels, so the
                    // next frame never overlaps this update. The bitmap is reused while its size
                    // matches; at 96 DPI its Width and Height equal its pixel size.
                    Dispatcher.Invoke(new Action(() =>
                    {
                        try
                        {
                            WriteableBitmap bitmap = img0.Source as WriteableBitmap;
                            if (bitmap == null || bitmap.Width != xResPic || bitmap.Height != yResPic)
                            {
                                bitmap = new WriteableBitmap(xResPic, yResPic, 96, 96, PixelFormats.Bgr32, null);
                                img0.Source = bitmap;
                            }
                            bitmap.WritePixels(new Int32Rect(0, 0, xResPic, yResPic), pic0, 4 * xResPic, 0);
                            lbPic0.Content = pic0Name;
                            lbScale0.Content = scale0;
                            lbScale1.Content = scale1;
                            lbScale2.Content = scale2;
                            lbCurrentDistance.Content = currDist;
                        }
                        catch (OutOfMemoryException)
                        {
                        }
                    }));

                    // The scale bar and its marker are redrawn only when the channel, palette,
                    // distance or range differs from the last drawn frame.
                    if (lastChannelId == channel.id && lastColorMode == colorMode_ && lastDistance == currentDistance
                        && lastScaleMin == scaleMin_ && lastScaleMax == scaleMax_)
                    {
                        continue;
                    }
                    // Record the state that the scale bar is drawn for.
                    lastChannelId = channel.id;
                    lastColorMode = colorMode_;
                    lastDistance = currentDistance;
                    lastScaleMin = scaleMin_;
                    lastScaleMax = scaleMax_;

                    if (channel.id != ChannelId.Color)
                    {
                        LorvedorChannel scale = LorvedorChannel.createScale(1, 100, channel.id, 1d);
                        int xResScale = scale.xRes;
                        int yResScale = scale.yRes;
                        // Colored with the same palette as the image, so the bar matches the image
                        // colors.
                        byte[] picScale = scale.calcColorData(colorMode_, 0, 2,
                            LorvedorTofApiHelper.getColorMapping(scale.id, jalveTia_.deviceType, null, null));
                        if (picScale == null)
                        {
                            continue;
                        }

                        // The marker is drawn only when the distance lies strictly inside the
                        // range, which also excludes 0 while scaleMin_ is not negative.
                        if (currentDistance > scaleMin_ && currentDistance < scaleMax_)
                        {
                            // Measured up from the bottom. For a 100-row strip with a range of 0
                            // to 1000 and a distance of 250, markerY = 100 - 25 = 75, so rows 72
                            // to 78 are filled.
                            double markerY = yResScale - (currentDistance - scaleMin_) * yResScale / (scaleMax_ - scaleMin_);
                            for (int y = (int)markerY - 3; y <= markerY + 3; y++)
                            {
                                LorvedorFrame.drawLine(ref picScale, xResScale, yResScale, 0, y, xResScale - 1, y, overlayColor_);
                            }
                        }

                        Dispatcher.Invoke(new Action(() =>
                        {
                            try
                            {
                                WriteableBitmap bitmap = imgScale.Source as WriteableBitmap;
                                if (bitmap == null || bitmap.Width != xResScale || bitmap.Height != yResScale)
                                {
                                    bitmap = new WriteableBitmap(xResScale, yResScale, 96, 96, PixelFormats.Bgr32, null);
                                    imgScale.Source = bitmap;
                                }
                                bitmap.WritePixels(new Int32Rect(0, 0, xResScale, yResScale), picScale, 4 * xResScale, 0);
                                gridScale0.Visibility = Visibility.Visible;
                            }
                            catch (OutOfMemoryException)
                            {
                            }
                            // Set outside the try, so the distance label becomes visible even if
                            // the bitmap write failed.
                            lbCurrentDistance.Visibility = Visibility.Visible;
                        }));
                    }
                    else
                    {
                        // The color channel has no scale, so the bar and the distance label are
                        // hidden.
                        Dispatcher.Invoke(new Action(() =>
                        {
                            gridScale0.Visibility = Visibility.Collapsed;
                            lbCurrentDistance.Visibility = Visibility.Collapsed;
                        }));
                    }
                }
            }
            catch (ThreadAbortException)
            {
            }
            catch (Exception ex)
            {
                // Any other exception is shown in a message box and ends the thread, after which
                // no more frames are drawn.
                MessageBox.Show(ex.Message + Environment.NewLine + ex.StackTrace, "Presentation 1 crashed", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // A double click toggles the configuration panel; hiding the panel also removes the
            // window border.
            if (e.ClickCount == 2)
            {
                if (groupConfig1.Visibility == Visibility.Visible)
                {
                    hideConfig();
                }
                else
                {
                    showConfig();
                }
            }
        }

        private void hideConfig()
        {
            groupConfig1.Visibility = Visibility.Hidden;
            WindowStyle = WindowStyle.None;
        }

        private void showConfig()
        {
            groupConfig1.Visibility = Visibility.Visible;
            WindowStyle = WindowStyle.SingleBorderWindow;
        }

        private void tb_TextChanged(object sender, TextChangedEventArgs e)
        {
            processInputs();
        }

        private void cb_Checked(object sender, RoutedEventArgs e)
        {
            processInputs();
        }

        private void combo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            processInputs();
        }

        private void processInputs()
        {
            // Each box stays red until its value parses. Parsing goes in order (channel, min,
            // max), and the first failure skips the rest, which keep their previous values.
            tbPic0Channel.Foreground = Brushes.Red;
            tbColorMapMin.Foreground = Brushes.Red;
            tbColorMapMax.Foreground = Brushes.Red;

            try
            {
                // Reset before parsing, so a failed parse leaves 0. ToUInt16 rejects negative or
                // non-numeric text.
                pic0Channel_ = 0;
                pic0Channel_ = Convert.ToUInt16(tbPic0Channel.Text);
                tbPic0Channel.Foreground = Brushes.Black;

                scaleMin_ = 0;
                // Parsed with the current culture's number format.
                scaleMin_ = Convert.ToSingle(tbColorMapMin.Text);
                tbColorMapMin.Foreground = Brushes.Black;

                scaleMax_ = 1;
                scaleMax_ = Convert.ToSingle(tbColorMapMax.Text);
                // If min is not below max, both fall back to 0 and 1 and max stays red. This keeps
                // the divisor in the marker formula positive.
                if (scaleMin_ < scaleMax_)
                {
                    tbColorMapMax.Foreground = Brushes.Black;
                }
                else
                {
                    scaleMin_ = 0;
                    scaleMax_ = 1;
                }
            }
            catch
            {
            }

            showCrossHair0_ = cbShowCrossHair0.IsChecked.Value;

            string title = tbTitle.Text.Trim();
            lbTitle.Content = title;

            bool showChannelName = cbShowChannelName0.IsChecked.Value;
            lbPic0.Visibility = showChannelName ? Visibility.Visible : Visibility.Collapsed;
            // Row 0 is reserved for the title only when one is set, and the last row is left for
            // the channel name only when it is shown. For example, with both a title and a name
            // the image spans row 1 alone.
            if (title == "")
            {
                Grid.SetRow(img0, 0);
                Grid.SetRowSpan(img0, showChannelName ? 2 : 3);
            }
            else
            {
                Grid.SetRow(img0, 1);
                Grid.SetRowSpan(img0, showChannelName ? 1 : 2);
            }

            if (comboColorMode.SelectedItem != null)
            {
                colorMode_ = (LorvedorColorPalette)Enum.Parse(typeof(LorvedorColorPalette), comboColorMode.SelectedItem.ToString());
                // None is mapped to Default, and the choice is saved at once rather than only on
                // close.
                if (colorMode_ == LorvedorColorPalette.None)
                {
                    colorMode_ = LorvedorColorPalette.Default;
                }
                Properties.Settings.Default.comboColorMode = colorMode_.ToString();
                Properties.Settings.Default.Save();
            }
        }
    }
}
