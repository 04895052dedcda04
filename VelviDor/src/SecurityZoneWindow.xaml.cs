using JalveTia;
using NorneRex;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Color = System.Drawing.Color;
using Image = System.Windows.Controls.Image;
using Pen = System.Drawing.Pen;
using Point = System.Drawing.Point;
using Brush = System.Drawing.Brush;
using Brushes = System.Windows.Media.Brushes;

namespace VelviDor
{
    /// <summary>
    /// Interaction logic for SecurityZoneWindow.xaml
    /// </summary>
    public partial class SecurityZoneWindow : Window, NorneRex.WindowInterface
    {
        /// <summary>
        /// Calibration step the window is in. processMode advances FindCenter, FindRadius,
        /// FindMinXY, FindMaxXY and back to Normal, one step per click, while img_MouseMove updates
        /// only the value that belongs to the current step. Detection keeps running in every mode,
        /// since frameHandler never reads this value.
        /// </summary>
        private enum Mode
        {
            Normal,
            FindCenter,
            FindRadius,
            FindMinXY,
            FindMaxXY,
        }

        private ILorvedorTofApi jalveTia_;
        /// <summary>
        /// Counts queued frames: it starts at zero and is released once per enqueue, so the worker
        /// thread blocks in WaitOne until at least one frame has been queued.
        /// </summary>
        private System.Threading.Semaphore framesSemaphore_;
        /// <summary>
        /// Frames waiting for the worker thread; every Enqueue and Dequeue happens inside
        /// lock(frames_) because the producer and the consumer run on different threads.
        /// </summary>
        private Queue<LorvedorFrame> frames_;
        /// <summary>
        /// Tick differences between consecutive dequeued frames, trimmed to the last
        /// PAINT_INTERVAL_AVERAGE_WINDOW_LEN entries; written by the worker thread and averaged by
        /// the framerate timer, both under lock(drawIntervals_).
        /// </summary>
        private Queue<long> drawIntervals_;
        private System.Threading.Thread frameDrawerThread_;
        /// <summary>
        /// Per-pixel distance thresholds in row-major order, index x + y * 160, 19200 entries. A
        /// pixel inside the rectangle counts as an intruder when its channel 0 reading is above 1
        /// and below this value.
        /// </summary>
        private List<long> distThresholds_;
        /// <summary>
        /// Raw 0/1 intruder mask produced by detectIntruders, same indexing as the threshold map.
        /// </summary>
        private List<byte> intruders_;
        /// <summary>
        /// Intruder mask after the closing done by filterIntruders; detectObjects and fillArea read
        /// only this mask, never the raw one.
        /// </summary>
        private List<byte> intrudersFiltered_;
        /// <summary>
        /// Quadrant flags relative to (centerX_, centerY_), recomputed every frame by
        /// detectSecurityZoneViolations and read by drawOverlays to fill the matching part of the
        /// rectangle.
        /// </summary>
        private bool upperRightSecurityZoneViolation_;
        private bool lowerRightSecurityZoneViolation_;
        private bool lowerLeftSecurityZoneViolation_;
        private bool upperLeftSecurityZoneViolation_;
        /// <summary>
        /// Maps an area label to the integer centroid of that area, holding only areas with more
        /// than objectMinPixelCount_ pixels; the drawing and quadrant code use ContainsKey on it to
        /// skip areas that are too small.
        /// </summary>
        private SortedList<ushort, Point> objects_;
        /// <summary>
        /// Area label per pixel; 0xFFFF marks a pixel that belongs to no area. Labels start at 0
        /// and can never reach 0xFFFF, because each area takes at least one of the 19200 pixels.
        /// </summary>
        private List<ushort> areaIds_;
        /// <summary>
        /// Unit-length pixel edges between a labelled area and a non-intruder neighbour, filled by
        /// fillArea for every area, including areas later rejected as too small.
        /// </summary>
        private List<BoundaryLine> objectBoundaryLines_;
        private Mode mode_;
        /// <summary>
        /// An area becomes an object only when its pixel count is strictly greater than this value.
        /// </summary>
        private int objectMinPixelCount_;
        /// <summary>
        /// Subtracted from the measured distances when bttnMeasureThreshold_Click builds the
        /// threshold map, so a changed value has no effect until the next measurement.
        /// </summary>
        private int thresholdOffset_;
        /// <summary>
        /// Center and radius of the inner zone in sensor pixel coordinates, with y growing
        /// downwards.
        /// </summary>
        private int centerX_;
        private int centerY_;
        private int radius_;
        /// <summary>
        /// Inclusive bounds of the watched rectangle in sensor pixels. Calibration keeps them
        /// within 2..157 and 2..117, which leaves room for the ±2 pixel neighbour offsets in
        /// filterIntruders and getNeighbours.
        /// </summary>
        private int minX_;
        private int maxX_;
        private int minY_;
        private int maxY_;

        /// <summary>
        /// Number of frame intervals averaged for the screen framerate label.
        /// </summary>
        private const int PAINT_INTERVAL_AVERAGE_WINDOW_LEN = 5;
        private const int AVG_WINDOW_SIZE = 25;
        private const int X_RES = 160;
        private const int Y_RES = 120;

        private DispatcherTimer timerFramerate_;
        private DispatcherTimer timerFullscreen_;

        /// <summary>
        /// The Mono set styles the overlay on channel 0 and the other set styles channel 1; a null
        /// pen or brush, or Color.Empty, makes drawOverlays skip that layer.
        /// </summary>
        private Pen penBorderLineMono_;
        private Brush brushSecurityZoneViolationMono_;
        private Color colorIntruderMono_;
        private Pen penObjectMono_;
        private Pen penObjectBoundaryMono_;
        private Pen penBorderLine_;
        private Brush brushSecurityZoneViolation_;
        private Color colorIntruder_;
        private Pen penObject_;
        private Pen penObjectBoundary_;

        /// <summary>
        /// Loads the zone geometry and tuning values from application settings, allocates the
        /// 19200-entry masks, parses the stored threshold map, and then starts frame delivery, the
        /// worker thread and the timers. The lists and the semaphore must exist before the thread
        /// starts and before the handler is subscribed, since both use them right away.
        /// </summary>
        public SecurityZoneWindow(ILorvedorTofApi jalveTia)
        {
            InitializeComponent();

            // Appends the first three parts of the assembly version, major.minor.build, to the
            // window title.
            Title += " V" + System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString(3);

            jalveTia_ = jalveTia;

            objectMinPixelCount_ = Properties.Settings.Default.objectMinPixelCount;
            thresholdOffset_ = Properties.Settings.Default.thresholdOffset;

            centerX_ = Properties.Settings.Default.centerX;
            centerY_ = Properties.Settings.Default.centerY;
            radius_ = Properties.Settings.Default.radius;

            minX_ = Properties.Settings.Default.minX;
            maxX_ = Properties.Settings.Default.maxX;
            minY_ = Properties.Settings.Default.minY;
            maxY_ = Properties.Settings.Default.maxY;

            mode_ = Mode.Normal;

            intruders_ = new List<byte>();
            intrudersFiltered_ = new List<byte>();
            areaIds_ = new List<ushort>();

            // 160 * 120 = 19200 entries, so any index x + y * 160 with x in 0..159 and y in 0..119
            // is valid.
            for (int i = 0; i < 160 * 120; ++i)
            {
                intruders_.Add(0);
                intrudersFiltered_.Add(0);
                areaIds_.Add(0);
            }

            objects_ = new SortedList<ushort, Point>();
            objectBoundaryLines_ = new List<BoundaryLine>();

            penBorderLineMono_ = new Pen(Color.FromArgb(100, 255, 0, 50), 1);
            colorIntruderMono_ = Color.DarkViolet;
            // A null centroid pen means drawOverlays draws no centroid circles on the channel 0
            // image.
            penObjectMono_ = null;
            penObjectBoundaryMono_ = new Pen(Color.White, 1);
            penBorderLine_ = new Pen(Color.FromArgb(40, 255, 0, 50), 1);
            colorIntruder_ = Color.Green;
            penObject_ = null;
            penObjectBoundary_ = new Pen(Color.Red, 1);
            brushSecurityZoneViolation_ = new SolidBrush(Color.FromArgb(75, 255, 128, 128));
            brushSecurityZoneViolationMono_ = new SolidBrush(Color.FromArgb(75, 255, 0, 0));

            tbObjectMinPixleCount.Text = objectMinPixelCount_.ToString();
            tbThresholdOffset.Text = thresholdOffset_.ToString();

            try
            {
                // The setting holds 19200 semicolon-separated integers in row-major order, the
                // same format bttnMeasureThreshold_Click writes. A value that fails to convert
                // leaves a short list, and the count check below then replaces it.
                var distanceParts = Properties.Settings.Default.distThreshold.Split(';');
                distThresholds_ = new List<long>();
                foreach (var s in distanceParts)
                {
                    distThresholds_.Add(Convert.ToInt64(s));
                }
            }
            catch
            { }

            // An all-zero map means no pixel can pass the check reading < threshold with reading >
            // 1, so nothing is detected until a threshold measurement has been done.
            if (distThresholds_.Count != 160 * 120)
            {
                distThresholds_ = new List<long>();
                for (int i = 0; i < 160 * 120; ++i)
                {
                    distThresholds_.Add(0);
                }
                // A red measure button signals that the threshold map needs to be measured again;
                // the calibration handlers and the offset box set it the same way.
                bttnMeasureThreshold.Foreground = Brushes.Red;
                System.Windows.MessageBox.Show("No threshold map found, please perform a 'Measure threshold'", "No data", MessageBoxButton.OK, MessageBoxImage.Warning);
            }

            frames_ = new Queue<LorvedorFrame>();
            // Starts at zero with no practical upper limit, so every Release in
            // frameArrivedHandler can be counted.
            framesSemaphore_ = new System.Threading.Semaphore(0, int.MaxValue);

            jalveTia.frameArrived += frameArrivedHandler;

            // The argument is only an initial capacity; the actual window length is enforced in
            // frameHandler.
            drawIntervals_ = new Queue<long>(PAINT_INTERVAL_AVERAGE_WINDOW_LEN);
            // IsBackground is not set, so the thread keeps running until Window_Closing aborts it.
            frameDrawerThread_ = new System.Threading.Thread(frameHandler);
            frameDrawerThread_.Name = "FrameHandler";
            frameDrawerThread_.Start();

            timerFramerate_ = new DispatcherTimer();
            timerFramerate_.Tick += timerFramerate_Tick;
            // Refreshes the two framerate labels once per second.
            timerFramerate_.Interval = new TimeSpan(0, 0, 1);
            timerFramerate_.Start();

            timerFullscreen_ = new DispatcherTimer();
            timerFullscreen_.Tick += timerFullscreen_Tick;
            // Fires once, two seconds after start, to switch to borderless fullscreen.
            timerFullscreen_.Interval = new TimeSpan(0, 0, 2);
            timerFullscreen_.Start();
        }

        /// <summary>
        /// Runs the fullscreen button logic once and then stops its own timer, so the switch
        /// happens only at startup.
        /// </summary>
        private void timerFullscreen_Tick(object sender, EventArgs e)
        {
            bttnFullscreen_Click(null, null);

            (sender as DispatcherTimer).Stop();
        }

        /// <summary>
        /// Frees the GDI bitmap handles that Bitmap.GetHbitmap creates in frameHandler; they are
        /// not managed by the garbage collector.
        /// </summary>
        [DllImport("gdi32.dll")]
        public static extern bool DeleteObject(IntPtr hObject);

        /// <summary>
        /// Device callback: ignores frames without channels and queues at most about four frames,
        /// dropping the rest, so the worker thread never falls far behind the device. The semaphore
        /// is released only after the frame is actually queued.
        /// </summary>
        public void frameArrivedHandler(LorvedorFrame frame)
        {
            if (frame.channels == null) { return; }

            if (frames_.Count < 4)
            {
                try
                {
                    lock (frames_)
                    {
                        frames_.Enqueue(frame);
                    }
                    framesSemaphore_.Release();
                }
                catch(OutOfMemoryException)
                {
                    return;
                }
            }
        }

        /// <summary>
        /// Worker loop: wait for a frame, record the interval since the previous one, run the
        /// detection steps, render both channels with overlays and hand the results to the UI
        /// thread. It ends on ThreadAbortException when the window closes, or on any other
        /// exception after showing its message, after which the images stop updating.
        /// </summary>
        private void frameHandler()
        {
            try
            {
                long t2 = DateTime.Now.Ticks;
                while (true)
                {
                    System.Threading.Thread.Sleep(1);

                    // Blocks until frameArrivedHandler has released the semaphore at least once.
                    framesSemaphore_.WaitOne();

                    LorvedorFrame frame;

                    lock (frames_)
                    {
                        // Guard for a semaphore count without a matching frame; the loop goes back
                        // to waiting.
                        if (frames_.Count == 0)
                        {
                            continue;
                        }
                        frame = frames_.Dequeue();
                    }

                    // Ticks are 100 ns units; with frames dequeued every 33 ms the stored interval
                    // is about 330,000.
                    var t1 = DateTime.Now.Ticks;
                    lock (drawIntervals_)
                    {
                        drawIntervals_.Enqueue((t1 - t2));
                        if (drawIntervals_.Count > PAINT_INTERVAL_AVERAGE_WINDOW_LEN)
                        {
                            drawIntervals_.Dequeue();
                        }
                    }
                    t2 = t1;

                    // The order matters: filterIntruders reads intruders_, detectObjects reads the
                    // filtered mask and fills the boundary lines, and detectSecurityZoneViolations
                    // reads those lines together with objects_.
                    detectIntruders(frame);
                    filterIntruders();
                    detectObjects();
                    detectSecurityZoneViolations();

                    // Channel 0 is rendered monochrome and gets the Mono overlay style; the same
                    // id-specific color mapping helper is used for both channels.
                    Bitmap bmp0 = frame.channels[0].generateBmp(LorvedorColorPalette.Monochrome, 100, 3500, JalveTia.LorvedorTofApiHelper.getColorMapping(frame.channels[0].id, jalveTia_.deviceType, null, null));
                    var hBmp0 = IntPtr.Zero;
                    if (bmp0 != null)
                    {
                        // drawOverlays returns a new Bitmap, so the overlay copy and the source
                        // bitmap are each disposed separately once the HBITMAP has been taken.
                        using (Bitmap overlay0 = drawOverlays(bmp0, penBorderLineMono_, brushSecurityZoneViolationMono_, colorIntruderMono_, penObjectMono_, penObjectBoundaryMono_))
                        {
                            hBmp0 = overlay0.GetHbitmap();
                        }
                        bmp0.Dispose();
                    }

                    Bitmap bmp1 = frame.channels[1].generateBmp(LorvedorColorPalette.Monochrome, 100, 3500, JalveTia.LorvedorTofApiHelper.getColorMapping(frame.channels[1].id, jalveTia_.deviceType, null, null));
                    var hBmp1 = IntPtr.Zero;
                    if (bmp1 != null)
                    {
                        using (Bitmap overlay1 = drawOverlays(bmp1, penBorderLine_, brushSecurityZoneViolation_, colorIntruder_, penObject_, penObjectBoundary_))
                        {
                            hBmp1 = overlay1.GetHbitmap();
                        }
                        bmp1.Dispose();
                    }

                    // Invoke blocks the worker until the UI thread has built both image sources,
                    // so objects_ is not changed while the UI reads it and the handles are still
                    // valid during the copy.
                    Dispatcher.Invoke(() =>
                    {
                        // The warning label is shown whenever at least one area passed the size
                        // filter, whatever quadrant it is in.
                        if (objects_.Count > 0)
                        {
                            lbSecurityZoneViolation.Visibility = Visibility.Visible;
                        }
                        else
                        {
                            lbSecurityZoneViolation.Visibility = Visibility.Hidden;
                        }

                        if (hBmp0 != IntPtr.Zero)
                        {
                            img0.Source = Imaging.CreateBitmapSourceFromHBitmap(hBmp0, IntPtr.Zero, System.Windows.Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
                        }
                        if (hBmp1 != IntPtr.Zero)
                        {
                            img1.Source = Imaging.CreateBitmapSourceFromHBitmap(hBmp1, IntPtr.Zero, System.Windows.Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
                        }
                    });

                    // Runs only after the synchronous Invoke, when the UI thread no longer needs
                    // the handles.
                    DeleteObject(hBmp0);
                    DeleteObject(hBmp1);
                }
            }
            catch (System.Threading.ThreadAbortException)
            {
                // Shutting down, dont care
            }
            catch (System.Exception ex)
            {
                System.Windows.MessageBox.Show(ex.Message, "Security zone demo crashed", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Clears the whole mask and then marks each pixel of the inclusive rectangle whose channel
        /// 0 reading is above 1 and below its threshold. Example: threshold 1800 and reading 1500
        /// gives 1, reading 0 or 1 gives 0; pixels outside the rectangle always stay 0.
        /// </summary>
        private void detectIntruders(LorvedorFrame frame)
        {
            for (int i = 0; i < 160 * 120; ++i)
            {
                intruders_[i] = 0;
            }

            for (int y = minY_; y <= maxY_; ++y)
            {
                for (int x = minX_; x <= maxX_; ++x)
                {
                    if (frame.channels[0].data[x + y * 160] < distThresholds_[x + y * 160] && frame.channels[0].data[x + y * 160] > 1)
                    {
                        intruders_[x + y * 160] = 1;
                    }
                }
            }
        }

        /// <summary>
        /// Morphological closing with a 13-pixel diamond of radius 2: every intruder pixel first
        /// sets its whole diamond in tmp (dilation), then a pixel survives only if its whole
        /// diamond in tmp is set (erosion). This fills narrow gaps and small holes between nearby
        /// intruder pixels. It keeps a lone pixel, because that pixel's own diamond is fully set,
        /// so small specks are removed later by the size filter in detectObjects.
        /// </summary>
        private void filterIntruders()
        {
            List<byte> tmp = new List<byte>();

            for (int i = 0; i < 160 * 120; ++i)
            {
                tmp.Add(0);
            }

            // The upper bounds are exclusive here, so pixels in column maxX_ and row maxY_ never
            // reach the filtered mask. The ±2 offsets stay inside the array only while the bounds
            // keep at least two pixels from every edge, which calibration enforces.
            for (int y = minY_; y < maxY_; ++y)
            {
                for (int x = minX_; x < maxX_; ++x)
                {
                    if (intruders_[x + y * 160] > 0)
                    {
                        tmp[x + (y - 2) * 160] = 1;
                        tmp[x - 1 + (y - 1) * 160] = 1;
                        tmp[x + (y - 1) * 160] = 1;
                        tmp[x + 1 + (y - 1) * 160] = 1;
                        tmp[x - 2 + y * 160] = 1;
                        tmp[x - 1 + y * 160] = 1;
                        tmp[x + y * 160] = 1;
                        tmp[x + 1 + y * 160] = 1;
                        tmp[x + 2 + y * 160] = 1;
                        tmp[x - 1 + (y + 1) * 160] = 1;
                        tmp[x + (y + 1) * 160] = 1;
                        tmp[x + 1 + (y + 1) * 160] = 1;
                        tmp[x + (y + 2) * 160] = 1;
                    }
                }
            }

            // Cleared over the whole image, so pixels outside the rectangle are always 0; fillArea
            // relies on that to stop at the rectangle edge.
            for (int i = 0; i < 160 * 120; ++i)
            {
                intrudersFiltered_[i] = 0;
            }

            for (int y = minY_; y < maxY_; ++y)
            {
                for (int x = minX_; x < maxX_; ++x)
                {
                    if (
                        tmp[x + (y - 2) * 160] == 1
                        &&
                        tmp[x - 1 + (y - 1) * 160] == 1
                        &&
                        tmp[x + (y - 1) * 160] == 1
                        &&
                        tmp[x + 1 + (y - 1) * 160] == 1
                        &&
                        tmp[x - 2 + y * 160] == 1
                        &&
                        tmp[x - 1 + y * 160] == 1
                        &&
                        tmp[x + y * 160] == 1
                        &&
                        tmp[x + 1 + y * 160] == 1
                        &&
                        tmp[x + 2 + y * 160] == 1
                        &&
                        tmp[x - 1 + (y + 1) * 160] == 1
                        &&
                        tmp[x + (y + 1) * 160] == 1
                        &&
                        tmp[x + 1 + (y + 1) * 160] == 1
                        &&
                        tmp[x + (y + 2) * 160] == 1
                        )
                    {
                        intrudersFiltered_[x + y * 160] = 1;
                    }
                }
            }
        }

        /// <summary>
        /// Labels connected regions of the filtered mask, collects the pixels of each label and
        /// stores the centroid of every region larger than objectMinPixelCount_ under its label.
        /// Example: a region of (10,20), (11,20) and (12,21) gives x = 33/3 = 11 and y = 61/3 = 20
        /// by integer division; with a minimum count of 2 it is kept, with 3 it is dropped.
        /// </summary>
        private void detectObjects()
        {
            for (int i = 0; i < 160 * 120; ++i)
            {
                areaIds_[i] = 0xFFFF;
            }

            // Both collections are rebuilt from scratch every frame; fillArea appends boundary
            // lines for this frame only.
            objects_.Clear();
            objectBoundaryLines_.Clear();
            ushort id = 0;
            int i2;
            for (int y = minY_; y <= maxY_; ++y)
            {
                for (int x = minX_; x <= maxX_; ++x)
                {
                    i2 = x + y * 160;
                    if (intrudersFiltered_[i2] > 0 && areaIds_[i2] == 0xFFFF)
                    {
                        // Labels are handed out sequentially, so id ends as the number of fill
                        // calls and sizes the areas array below.
                        fillArea(x, y, id++);
                    }
                }
            }

            List<Point>[] areas = new List<Point>[id];

            for (ushort i = 0; i < id; ++i)
            {
                areas[i] = new List<Point>();
            }

            for (int y = minY_; y <= maxY_; ++y)
            {
                for (int x = minX_; x <= maxX_; ++x)
                {
                    // Every label below 0xFFFF is smaller than id, so it is always a valid index
                    // into areas.
                    if (areaIds_[x + y * 160] < 0xFFFF)
                    {
                        areas[areaIds_[x + y * 160]].Add(new Point(x, y));
                    }
                }
            }

            for (ushort i = 0; i < id; ++i)
            {
                var area = areas[i];

                if (area.Count > objectMinPixelCount_)
                {
                    int xAvg = 0;
                    int yAvg = 0;
                    foreach (var p in area)
                    {
                        xAvg += p.X;
                        yAvg += p.Y;
                    }
                    // SortedList keys are unique, and each label is added at most once.
                    objects_.Add(i, new Point(xAvg / area.Count, yAvg / area.Count));
                }
            }
        }

        /// <summary>
        /// Sets a quadrant flag for every boundary segment of an accepted object by its start point
        /// relative to the center. Upper means Y &lt; centerY_ because y grows downwards; points on
        /// the center column count as right and points on the center row count as lower.
        /// </summary>
        private void detectSecurityZoneViolations()
        {
            upperRightSecurityZoneViolation_ = false;
            lowerLeftSecurityZoneViolation_ = false;
            lowerRightSecurityZoneViolation_ = false;
            upperLeftSecurityZoneViolation_ = false;
            foreach (var line in objectBoundaryLines_)
            {
                if (objects_.ContainsKey(line.objId))
                {
                    if (line.p.X >= centerX_ && line.p.Y < centerY_)
                    {
                        upperRightSecurityZoneViolation_ = true;
                    }
                    else if (line.p.X >= centerX_ && line.p.Y >= centerY_)
                    {
                        lowerRightSecurityZoneViolation_ = true;
                    }
                    else if (line.p.X < centerX_ && line.p.Y >= centerY_)
                    {
                        lowerLeftSecurityZoneViolation_ = true;
                    }
                    else if (line.p.X < centerX_ && line.p.Y < centerY_)
                    {
                        upperLeftSecurityZoneViolation_ = true;
                    }
                }
            }
        }

        /// <summary>
        /// Four-direction flood fill using one queue per direction: queue0 looks up, queue1 right,
        /// queue2 down, queue3 left. A newly labelled pixel is queued for its own direction and the
        /// two perpendicular ones, never for the way back, since that neighbour is where it came
        /// from. A probe that finds a non-intruder neighbour records the shared pixel edge as a
        /// boundary line instead.
        /// </summary>
        private void fillArea(int x, int y, ushort id)
        {
            var queue0 = new Queue<Tuple<int, int>>();
            var queue1 = new Queue<Tuple<int, int>>();
            var queue2 = new Queue<Tuple<int, int>>();
            var queue3 = new Queue<Tuple<int, int>>();
            queue0.Enqueue(new Tuple<int, int>(x, y));
            queue1.Enqueue(new Tuple<int, int>(x, y));
            queue2.Enqueue(new Tuple<int, int>(x, y));
            queue3.Enqueue(new Tuple<int, int>(x, y));
            int xIterate;
            int yIterate;
            int i;
            while (queue0.Count > 0 || queue1.Count > 0 || queue2.Count > 0 || queue3.Count > 0)
            {
                while (queue0.Count > 0)
                {
                    var t = queue0.Dequeue();
                    xIterate = t.Item1;
                    yIterate = t.Item2 - 1;
                    i = xIterate + yIterate * 160;
                    // Neighbour indices can step one pixel outside the rectangle; those pixels are
                    // 0 in the filtered mask, so the fill stops there and records a boundary.
                    if (intrudersFiltered_[i] > 0)
                    {
                        if (areaIds_[i] == 0xFFFF)
                        {
                            areaIds_[i] = id;
                            queue0.Enqueue(new Tuple<int, int>(xIterate, yIterate));
                            queue1.Enqueue(new Tuple<int, int>(xIterate, yIterate));
                            queue3.Enqueue(new Tuple<int, int>(xIterate, yIterate));
                        }
                    }
                    else
                    {
                        // Boundary line
                        BoundaryLine line = new BoundaryLine();
                        // An edge above the pixel at (x, y) runs horizontally from (x, y); pixel
                        // (x, y) is treated as the square from (x, y) to (x + 1, y + 1).
                        line.p = new Point(t.Item1, t.Item2);
                        line.down = false;
                        line.objId = id;
                        objectBoundaryLines_.Add(line);
                    }
                }

                while (queue1.Count > 0)
                {
                    var t = queue1.Dequeue();
                    xIterate = t.Item1 + 1;
                    yIterate = t.Item2;
                    i = xIterate + yIterate * 160;
                    if (intrudersFiltered_[i] > 0)
                    {
                        if (areaIds_[i] == 0xFFFF)
                        {
                            areaIds_[i] = id;
                            queue2.Enqueue(new Tuple<int, int>(xIterate, yIterate));
                            queue0.Enqueue(new Tuple<int, int>(xIterate, yIterate));
                            queue1.Enqueue(new Tuple<int, int>(xIterate, yIterate));
                        }
                    }
                    else
                    {
                        // Boundary line
                        BoundaryLine line = new BoundaryLine();
                        // An edge to the right of the pixel is vertical, down = true, starting at
                        // (x + 1, y).
                        line.p = new Point(t.Item1 + 1, t.Item2);
                        line.down = true;
                        line.objId = id;
                        objectBoundaryLines_.Add(line);
                    }
                }

                while (queue2.Count > 0)
                {
                    var t = queue2.Dequeue();
                    xIterate = t.Item1;
                    yIterate = t.Item2 + 1;
                    i = xIterate + yIterate * 160;
                    if (intrudersFiltered_[i] > 0)
                    {
                        if (areaIds_[i] == 0xFFFF)
                        {
                            areaIds_[i] = id;
                            queue2.Enqueue(new Tuple<int, int>(xIterate, yIterate));
                            queue3.Enqueue(new Tuple<int, int>(xIterate, yIterate));
                            queue1.Enqueue(new Tuple<int, int>(xIterate, yIterate));
                        }
                    }
                    else
                    {
                        // Boundary line
                        BoundaryLine line = new BoundaryLine();
                        // An edge below the pixel is horizontal, starting at (x, y + 1).
                        line.p = new Point(t.Item1, t.Item2 + 1);
                        line.down = false;
                        line.objId = id;
                        objectBoundaryLines_.Add(line);
                    }
                }

                while (queue3.Count > 0)
                {
                    var t = queue3.Dequeue();
                    xIterate = t.Item1 - 1;
                    yIterate = t.Item2;
                    i = xIterate + yIterate * 160;
                    if (intrudersFiltered_[i] > 0)
                    {
                        if (areaIds_[i] == 0xFFFF)
                        {
                            areaIds_[i] = id;
                            queue0.Enqueue(new Tuple<int, int>(xIterate, yIterate));
                            queue2.Enqueue(new Tuple<int, int>(xIterate, yIterate));
                            queue3.Enqueue(new Tuple<int, int>(xIterate, yIterate));
                        }
                    }
                    else
                    {
                        // Boundary line
                        BoundaryLine line = new BoundaryLine();
                        // An edge to the left of the pixel is vertical, starting at (x, y).
                        line.p = new Point(t.Item1, t.Item2);
                        line.down = true;
                        line.objId = id;
                        objectBoundaryLines_.Add(line);
                    }
                }
            }
        }

        /// <summary>
        /// Draws onto a copy of bmp: the crosshair, circle and rectangle, then the quadrant fills,
        /// the pixels of regions too small to be objects, the outline segments of accepted objects
        /// and centroid circles. Both axes are scaled by Width / 160, so a 640-wide image maps
        /// centerX_ 80 to 320 and radius 30 to 120. The caller owns and disposes the returned
        /// bitmap.
        /// </summary>
        private Bitmap drawOverlays(Bitmap bmp, Pen penBorderLine, Brush brushSecurityZoneViolation, Color colorIntruder, Pen penObject, Pen penObjectBoundary)
        {
            bmp = new Bitmap(bmp);
            // Integer math multiplies before dividing, so with a 160-wide bitmap every value stays
            // unchanged.
            int rSecurity = radius_ * bmp.Width / 160;
            int cx = centerX_ * bmp.Width / 160;
            int cy = centerY_ * bmp.Width / 160;
            int minx = minX_ * bmp.Width / 160;
            int miny = minY_ * bmp.Width / 160;
            int maxx = maxX_ * bmp.Width / 160;
            int maxy = maxY_ * bmp.Width / 160;

            Graphics graphics = Graphics.FromImage(bmp);
            if (penBorderLine != null)
            {
                // Crosshair arms are one fifth of the radius long on each side of the center.
                graphics.DrawLine(penBorderLine, cx - rSecurity / 5, cy, cx + rSecurity / 5, cy);
                graphics.DrawLine(penBorderLine, cx, cy - rSecurity / 5, cx, cy + rSecurity / 5);
                graphics.DrawEllipse(penBorderLine, new Rectangle(cx - rSecurity, cy - rSecurity, rSecurity * 2, rSecurity * 2));
                graphics.DrawRectangle(penBorderLine, minx, miny, maxx - minx, maxy - miny);
            }

            if (brushSecurityZoneViolation != null)
            {
                if (upperRightSecurityZoneViolation_)
                {
                    // Each quadrant fill runs from the center to the matching rectangle corner, so
                    // the fills cover the rectangle and not the whole image.
                    graphics.FillRectangle(brushSecurityZoneViolation, cx, miny, maxx - cx, cy - miny);
                }
                if (lowerRightSecurityZoneViolation_)
                {
                    graphics.FillRectangle(brushSecurityZoneViolation, cx, cy, maxx - cx, maxy - cy);
                }
                if (lowerLeftSecurityZoneViolation_)
                {
                    graphics.FillRectangle(brushSecurityZoneViolation, minx, cy, cx - minx, maxy - cy);
                }
                if (upperLeftSecurityZoneViolation_)
                {
                    graphics.FillRectangle(brushSecurityZoneViolation, minx, miny, cx - minx, cy - miny);
                }
            }

            if (colorIntruder != Color.Empty)
            {
                for (int y = minY_; y <= maxY_; ++y)
                {
                    for (int x = minX_; x <= maxX_; ++x)
                    {
                        // Marks only labelled regions that failed the size filter, and sets only
                        // the top-left bitmap pixel of each scaled sensor pixel.
                        if (areaIds_[x + y * 160] < 0xFFFF && objects_.ContainsKey(areaIds_[x + y * 160]) == false)
                        {
                            int x2 = x * bmp.Width / 160;
                            int y2 = y * bmp.Width / 160;
                            bmp.SetPixel(x2, y2, colorIntruder);
                        }
                    }
                }
            }

            if (penObjectBoundary != null)
            {
                foreach (var line in objectBoundaryLines_)
                {
                    if (objects_.ContainsKey(line.objId))
                    {
                        var x = line.p.X * bmp.Width / 160;
                        var y = line.p.Y * bmp.Width / 160;
                        // One sensor pixel edge in bitmap units; vertical segments go down from
                        // the point and horizontal ones go right.
                        var len = bmp.Width / 160;
                        if (line.down)
                        {
                            graphics.DrawLine(penObjectBoundary, new Point(x, y), new Point(x, y + len));
                        }
                        else
                        {
                            graphics.DrawLine(penObjectBoundary, new Point(x, y), new Point(x + len, y));
                        }
                    }
                }
            }

            if (penObject != null)
            {
                // Centroid circles have a radius of Width / 50 bitmap pixels, for example 12 on a
                // 640-wide image.
                var r = bmp.Width / 50;
                foreach (var p in objects_)
                {
                    var x = p.Value.X * bmp.Width / 160;
                    var y = p.Value.Y * bmp.Width / 160;
                    graphics.DrawEllipse(penObject, new Rectangle(x - r, y - r, r * 2, r * 2));
                }
            }

            graphics.DrawImageUnscaled(bmp, 0, 0);

            graphics.Dispose();

            return bmp;
        }

        /// <summary>
        /// Gives each image half the window width minus 15 and a height in the sensor's 160:120
        /// ratio, centred vertically; for example ActualWidth 1030 gives 500 by 375. A borderless
        /// window is maximized, kept on top and has its configuration group hidden; any other style
        /// restores it.
        /// </summary>
        private void Grid_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            img0.Width = this.ActualWidth / 2 - 15;
            img0.Height = img0.Width * 120 / 160;
            img0.Margin = new Thickness(5, (this.ActualHeight - img0.Height) / 2, 0, 0);
            img1.Width = img0.Width;
            img1.Height = img0.Height;
            img1.Margin = new Thickness(0, (this.ActualHeight - img0.Height) / 2, 5, 0);
            lbSecurityZoneViolation.Margin = new Thickness(0, (this.ActualHeight - img0.Height) / 2, 5, 0);

            if (WindowStyle == WindowStyle.None)
            {
                WindowState = WindowState.Maximized;
                Topmost = true;
                groupConfigurations.Visibility = Visibility.Hidden;
            }
            else
            {
                WindowState = WindowState.Normal;
                Topmost = false;
                groupConfigurations.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// Unsubscribes before aborting, so no more frames are queued for a thread that is about to
        /// stop; frameHandler catches the resulting ThreadAbortException.
        /// </summary>
        private void Window_Closing(object sender, CancelEventArgs e)
        {
            jalveTia_.frameArrived -= frameArrivedHandler;
            frameDrawerThread_.Abort();
        }

        /// <summary>
        /// Starting calibration widens the rectangle to the largest allowed area and zeroes the
        /// threshold map, so nothing is detected while the zone is being set up. Cancelling only
        /// returns to Normal: the widened rectangle, the zeroed map and any steps already saved by
        /// processMode stay as they are.
        /// </summary>
        private void bttnCalibrate_Click(object sender, RoutedEventArgs e)
        {
            if (mode_ == Mode.Normal)
            {
                mode_ = Mode.FindCenter;
                minX_ = 2;
                maxX_ = 157;
                minY_ = 2;
                maxY_ = 117;

                for (int i = 0; i < 160 * 120; ++i)
                {
                    distThresholds_[i] = 0;
                }

                System.Windows.MessageBox.Show("Click on the center of the table", "Calibration of the security zone area", MessageBoxButton.OK, MessageBoxImage.Information);
                bttnCalibrate.Content = "Cancel calibration";
            }
            else
            {
                mode_ = Mode.Normal;
                bttnCalibrate.Content = "Calibrate zone";
            }
        }

        /// <summary>
        /// Mouse click handler: stores the value img_MouseMove last set for the current step in the
        /// settings, reports it and moves to the next step. In Normal mode a click does nothing.
        /// After the last step the threshold map is still zero until the threshold measurement
        /// runs.
        /// </summary>
        private void processMode(Object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (mode_ == Mode.FindCenter)
            {
                Properties.Settings.Default.centerX = centerX_;
                Properties.Settings.Default.centerY = centerY_;
                Properties.Settings.Default.Save();

                var msg = "";
                msg += "The new center is at (" + centerX_ + ", " + centerY_ + ")" + Environment.NewLine;
                msg += Environment.NewLine;
                msg += "Now please adjust the radius separating the inner and outer security zone";
                System.Windows.MessageBox.Show(msg, "Result 1/4", MessageBoxButton.OK, MessageBoxImage.Information);
                mode_ = Mode.FindRadius;
            }
            else if (mode_ == Mode.FindRadius)
            {
                Properties.Settings.Default.radius = radius_;
                Properties.Settings.Default.Save();
                var msg = "";
                msg += "The new radius is " + radius_ + Environment.NewLine;
                msg += Environment.NewLine;
                msg += "Now please select the outer boundary upper left corner";
                System.Windows.MessageBox.Show(msg, "Result 2/4", MessageBoxButton.OK, MessageBoxImage.Information);
                mode_ = Mode.FindMinXY;
            }
            else if (mode_ == Mode.FindMinXY)
            {
                Properties.Settings.Default.minX = minX_;
                Properties.Settings.Default.minY = minY_;
                Properties.Settings.Default.Save();
                var msg = "";
                msg += "The new outer boundary upper left cornder is (" + minX_ + ", " + minY_ + ")" + Environment.NewLine;
                msg += Environment.NewLine;
                msg += "Now please select the outer boundary lower right corner";
                System.Windows.MessageBox.Show(msg, "Result 3/4", MessageBoxButton.OK, MessageBoxImage.Information);
                mode_ = Mode.FindMaxXY;
            }
            else if (mode_ == Mode.FindMaxXY)
            {
                Properties.Settings.Default.maxX = maxX_;
                Properties.Settings.Default.maxY = maxY_;
                Properties.Settings.Default.Save();
                var msg = "";
                msg += "The new outer boundary lower right cornder is (" + maxX_ + ", " + maxY_ + ")" + Environment.NewLine;
                msg += Environment.NewLine;
                msg += "Now please stay clear so the device can capture the new threshold for the security zone";
                System.Windows.MessageBox.Show(msg, "Result 4/4", MessageBoxButton.OK, MessageBoxImage.Information);
                mode_ = Mode.Normal;
                bttnCalibrate.Content = "Calibrate zone";
            }
        }

        /// <summary>
        /// Returns the (2 * radius + 1)² readings around (x, y) in row-major order, truncated to
        /// int, for example 25 values for radius 2. The caller must keep x ± radius and y ± radius
        /// inside the image; the calibrated bounds of 2..157 and 2..117 do this for radius 2.
        /// </summary>
        private int[] getNeighbours(double[] data, int x, int y, int radius, int xRes)
        {
            List<int> n = new List<int>();
            for (int iY = y - radius; iY <= y + radius; ++iY)
            {
                for (int iX = x - radius; iX <= x + radius; ++iX)
                {
                    n.Add((int)data[iX + iY * xRes]);
                }
            }
            return n.ToArray();
        }

        /// <summary>
        /// Median of a copy of the input, so the caller's array stays unsorted. An even count
        /// averages the two middle values with integer division, so {1, 2, 3, 4} gives (3 + 2) / 2
        /// = 2; null or empty input gives 0.
        /// </summary>
        private int getMedian(int[] sourceNumbers)
        {
            if (sourceNumbers == null || sourceNumbers.Length == 0) { return 0; }
            //make sure the list is sorted, but use a new array
            int[] sortedPNumbers = (int[])sourceNumbers.Clone();
            sourceNumbers.CopyTo(sortedPNumbers, 0);
            Array.Sort(sortedPNumbers);
            //get the median
            int size = sortedPNumbers.Length;
            int mid = size / 2;
            if (size % 2 == 0)
            {
                return (sortedPNumbers[mid] + sortedPNumbers[mid - 1]) / 2;
            }
            else
            {
                return sortedPNumbers[mid];
            }
        }

        /// <summary>
        /// Converts the pointer position on either image to sensor pixels and updates the value for
        /// the current calibration step; clicks in processMode then store it. Both axes are scaled
        /// by the image width, which matches the height because the image keeps a 160:120 ratio: on
        /// a 500-wide image, (250, 187.5) maps to (80, 60).
        /// </summary>
        private void img_MouseMove(object sender, System.Windows.Input.MouseEventArgs e)
        {
            if (mode_ == Mode.FindCenter)
            {
                bttnMeasureThreshold.Foreground = Brushes.Red;
                var img = (sender as Image);
                var p = e.GetPosition(img);
                int xNew = (int)(p.X / img.Width * 160);
                int yNew = (int)(p.Y / img.Width * 160);
                // The center stays at least 10 pixels from every sensor edge.
                if (xNew < 10) { xNew = 10; }
                if (xNew > 149) { xNew = 149; }
                centerX_ = xNew;
                if (yNew < 10) { yNew = 10; }
                if (yNew > 109) { yNew = 109; }
                centerY_ = yNew;
            }
            else if (mode_ == Mode.FindRadius)
            {
                bttnMeasureThreshold.Foreground = Brushes.Red;
                var img = (sender as Image);
                var p = e.GetPosition(img);
                int xNew = (int)(p.X / img.Width * 160);
                int yNew = (int)(p.Y / img.Width * 160);
                // The radius is the truncated distance from the center, clamped to 1..rMax, where
                // rMax keeps the circle at least 5 pixels from every sensor edge. Example: center
                // (80, 60) gives rMax = min(75, 55, 75, 55) = 55.
                int rNew = (int)Math.Sqrt(Math.Pow(xNew - centerX_, 2) + Math.Pow(yNew - centerY_, 2));
                int rMax = Math.Min(155 - centerX_, 115 - centerY_);
                rMax = Math.Min(rMax, centerX_ - 5);
                rMax = Math.Min(rMax, centerY_ - 5);
                if (rNew < 1) { radius_ = 1; } else if (rNew > rMax) { radius_ = rMax; } else { radius_ = rNew; }
            }
            else if (mode_ == Mode.FindMinXY)
            {
                bttnMeasureThreshold.Foreground = Brushes.Red;
                var img = (sender as Image);
                var p = e.GetPosition(img);
                int xNew = (int)(p.X / img.Width * 160);
                int yNew = (int)(p.Y / img.Width * 160);
                // The upper-left corner is kept at least 2 and at least one pixel left of and
                // above the circle. Because the radius is limited to center - 5, that fallback is
                // never below 4.
                if (xNew < 2) { minX_ = 2; } else if (xNew >= centerX_ - radius_) { minX_ = centerX_ - radius_ - 1; } else { minX_ = xNew; }
                if (yNew < 2) { minY_ = 2; } else if (yNew >= centerY_ - radius_) { minY_ = centerY_ - radius_ - 1; } else { minY_ = yNew; }
            }
            else if (mode_ == Mode.FindMaxXY)
            {
                bttnMeasureThreshold.Foreground = Brushes.Red;
                var img = (sender as Image);
                var p = e.GetPosition(img);
                int xNew = (int)(p.X / img.Width * 160);
                int yNew = (int)(p.Y / img.Width * 160);
                // The lower-right corner is kept at least one pixel right of and below the circle
                // and no more than 157 and 117, so the rectangle always contains the circle.
                if (xNew <= centerX_ + radius_) { maxX_ = centerX_ + radius_ + 1; } else if (xNew > 157) { maxX_ = 157; } else { maxX_ = xNew; }
                if (yNew <= centerY_ + radius_) { maxY_ = centerY_ + radius_ + 1; } else if (yNew > 117) { maxY_ = 117; } else { maxY_ = yNew; }
            }
        }

        /// <summary>
        /// Shows the screen rate as 10,000,000 ticks per second divided by the mean interval, for
        /// example a mean of 333,333 ticks gives 30.00, and the device rate as reported by the API.
        /// </summary>
        private void timerFramerate_Tick(object sender, EventArgs e)
        {
            double drawIntervalMean = 0;
            lock (drawIntervals_)
            {
                if (drawIntervals_.Count > 0)
                {
                    drawIntervalMean = drawIntervals_.Average();
                }
            }

            if (drawIntervalMean > 0)
            {
                lbFramerateScreen.Content = "fps screen: " + (10000000 / drawIntervalMean).ToString("F2");
            }
            else
            {
                lbFramerateScreen.Content = "fps screen: 0";
            }

            lbFramerateStream.Content = "fps device: " + jalveTia_.producedFrameRate.ToString("F2");
        }

        /// <summary>
        /// Rebuilds the threshold map from 25 frames read while the DISTANCE_METRIC register value
        /// is scaled by 0.666; the value is multiplied by 1.5 afterwards. Pixels inside the circle
        /// all get the offset-reduced distance at the center, other pixels inside the rectangle get
        /// their own offset-reduced mean of 5×5 medians, and pixels outside get long.MaxValue. Any
        /// register read or write failure aborts the measurement and leaves calibration mode.
        /// </summary>
        private void bttnMeasureThreshold_Click(object sender, RoutedEventArgs e)
        {
            LorvedorRegister reg;
            if (jalveTia_.readRegister(LorvedorRegisterName.DISTANCE_METRIC, out reg) != Status.Ok)
            {
                System.Windows.MessageBox.Show("Communication failure", "Failed", MessageBoxButton.OK, MessageBoxImage.Error);
                mode_ = Mode.Normal;
                bttnCalibrate.Content = "Calibrate zone";
                return;
            }
            reg.value *= 0.666;
            if (jalveTia_.writeRegister(reg) != Status.Ok)
            {
                System.Windows.MessageBox.Show("Communication failure", "Failed", MessageBoxButton.OK, MessageBoxImage.Error);
                mode_ = Mode.Normal;
                bttnCalibrate.Content = "Calibrate zone";
                return;
            }

            // Waits one second after the register write before sampling.
            System.Threading.Thread.Sleep(1000);

            long tableDistance= 0;
            for (int y = 0; y < 120; ++y)
            {
                for (int x = 0; x < 160; ++x)
                {
                    // Pixels inside the rectangle start at 0 because they accumulate sums below;
                    // outside pixels get long.MaxValue and are never accumulated.
                    if (x >= minX_ && x <= maxX_ && y >= minY_ && y <= maxY_)
                    {
                        distThresholds_[x + y * 160] = 0;
                    }
                    else
                    {
                        distThresholds_[x + y * 160] = long.MaxValue;
                    }
                }
            }

            uint measureSamples = 25;

            for (uint i1 = 0; i1 < measureSamples; ++i1)
            {
                var frame = jalveTia_.getCurrentFrame();
                if (frame != null && frame.channels.Count > 0)
                {
                    // Sums the center pixel and its four direct neighbours, five readings per
                    // sample.
                    tableDistance += (long)frame.channels[0].data[centerX_ + centerY_ * 160];
                    tableDistance += (long)frame.channels[0].data[centerX_ - 1 + centerY_ * 160];
                    tableDistance += (long)frame.channels[0].data[centerX_ + 1 + centerY_ * 160];
                    tableDistance += (long)frame.channels[0].data[centerX_ + (centerY_ - 1) * 160];
                    tableDistance += (long)frame.channels[0].data[centerX_ + (centerY_ + 1) * 160];
                    var data = frame.channels[0].data.ToArray();
                    for (int y = minY_; y <= maxY_; ++y)
                    {
                        for (int x = minX_; x <= maxX_; ++x)
                        {
                            // A 5×5 median per pixel dampens single noisy readings before summing.
                            var neighbours = getNeighbours(data, x, y, 2, 160);
                            var d = getMedian(neighbours);
                            distThresholds_[x + y * 160] += d;
                        }
                    }
                }
            }

            reg.value *= 1.5;
            if (jalveTia_.writeRegister(reg) != Status.Ok)
            {
                System.Windows.MessageBox.Show("Communication failure", "Failed", MessageBoxButton.OK, MessageBoxImage.Error);
                mode_ = Mode.Normal;
                bttnCalibrate.Content = "Calibrate zone";
                return;
            }

            // Five readings per sample over 25 samples: if all readings are 1200 the sum is
            // 150,000, divided by 5 and 25 that gives 1200, and an offset of 50 leaves 1150.
            tableDistance = tableDistance / 5 / measureSamples - this.thresholdOffset_;

            long averageFloorDistance = 0;

            int averageFloorDistancePixelCount = 0;
            for (int y = minY_; y <= maxY_; ++y)
            {
                for (int x = minX_; x <= maxX_; ++x)
                {
                    // for the radius of interest use the table midsignal threshold
                    if (Math.Sqrt(Math.Pow(x - centerX_, 2) + Math.Pow(y - centerY_, 2)) < radius_)
                    {
                         distThresholds_[x + y * 160] = tableDistance;
                    }
                    else
                    {
                        // Turns each pixel's sum of medians into a mean and subtracts the offset;
                        // only these pixels outside the circle go into the average shown in the
                        // message.
                        distThresholds_[x + y * 160] = distThresholds_[x + y * 160] / measureSamples - this.thresholdOffset_;
                        averageFloorDistance += distThresholds_[x + y * 160];
                        averageFloorDistancePixelCount += 1;
                    }
                    
                }
            }

            averageFloorDistance = averageFloorDistance / averageFloorDistancePixelCount;

            // Stored as 19200 values joined by semicolons in row-major order, which the
            // constructor parses back.
            var threshHolds = "";
            foreach (var d in distThresholds_)
            {
                threshHolds += d + ";";
            }
            threshHolds = threshHolds.Remove(threshHolds.Length - 1, 1);

            Properties.Settings.Default.distThreshold = threshHolds;
            Properties.Settings.Default.Save();

            var msg = "";
            msg += "The new table distance is " + tableDistance + Environment.NewLine;
            msg += "The new average floor distance is " + averageFloorDistance + Environment.NewLine;

            System.Windows.MessageBox.Show(msg, "Finished", MessageBoxButton.OK, MessageBoxImage.Information);
            bttnMeasureThreshold.Foreground = Brushes.Black;
        }

        /// <summary>
        /// Only switches to borderless; Grid_SizeChanged maximizes the window and hides the
        /// configuration when the next resize event follows.
        /// </summary>
        private void bttnFullscreen_Click(object sender, RoutedEventArgs e)
        {
            WindowStyle = WindowStyle.None;
        }

        /// <summary>
        /// Parses the box text and, when it differs from the current value, stores it and saves the
        /// settings. Text that fails to convert, including an empty box or a value out of int
        /// range, turns the box red and keeps the previous count.
        /// </summary>
        private void tbObjectMinPixleCount_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            try
            {
                var tmp = Convert.ToInt32(tbObjectMinPixleCount.Text);
                if (tmp != objectMinPixelCount_)
                {
                    objectMinPixelCount_ = tmp;
                    Properties.Settings.Default.objectMinPixelCount = objectMinPixelCount_;
                    Properties.Settings.Default.Save();
                    tbObjectMinPixleCount.Foreground = Brushes.Black;
                }
            }
            catch
            {
                tbObjectMinPixleCount.Foreground = Brushes.Red;
            }
        }

        /// <summary>
        /// Same parse-and-save logic as the pixel count box. A new offset also turns the measure
        /// button red, because the offset is applied only when the threshold map is measured.
        /// </summary>
        private void tbThresholdOffset_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            try
            {
                var tmp = Convert.ToInt32(tbThresholdOffset.Text);
                if (tmp != thresholdOffset_)
                {
                    thresholdOffset_ = tmp;
                    Properties.Settings.Default.thresholdOffset = thresholdOffset_;
                    Properties.Settings.Default.Save();
                    bttnMeasureThreshold.Foreground = Brushes.Red;
                    tbThresholdOffset.Foreground = Brushes.Black;
                }
            }
            catch
            {
                tbThresholdOffset.Foreground = Brushes.Red;
            }
        }

        /// <summary>
        /// A double-click leaves borderless mode; Grid_SizeChanged restores the normal window and
        /// the configuration group when a resize follows.
        /// </summary>
        private void exitFullscreen_Clicked(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (e.ClickCount == 2)
            {
                WindowStyle = WindowStyle.ToolWindow;
            }
        }

        public void setProgramMode(ProgramMode programMode)
        {

        }

        public Extras getExtras()
        {
            return new Extras();
        }
    }
}
