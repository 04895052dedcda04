using System;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using JalveTia;

namespace NorneRex
{
    /// <summary>
    /// Shows one channel of the api's frames and hosts register rows below it. Extras: ChannelId
    /// (the channel to show; without it the frame's first channel), ColorMode (palette),
    /// ColorMapMin and ColorMapMax (colour range; without them each frame's own min and max),
    /// VisualizerPosX, VisualizerPosY, VisualizerWidth, VisualizerHeight. The same Extras give the
    /// first register row its RegisterName, RegisterAutoGetInterval and RegisterHex.
    /// </summary>
    public partial class LorvedorTofVisualizerWindow : Window, WindowInterface
    {
        ILorvedorTofApi lorvedorTofApi_;
        Extras extras_;
        ProgramMode programMode_;
        ChannelId channelId_;
        LorvedorColorPalette colorPalette_;
        int drawing_;

        public LorvedorTofVisualizerWindow(ILorvedorTofApi lorvedorTofApi, Extras extras)
        {
            InitializeComponent();

            lorvedorTofApi_ = lorvedorTofApi;
            extras_ = extras;
            channelId_ = extras.get(Extras.Key.ChannelId, ChannelId.Unknown);
            colorPalette_ = extras.get(Extras.Key.ColorMode, LorvedorColorPalette.Default);

            Left = extras.get(Extras.Key.VisualizerPosX, Left);
            Top = extras.get(Extras.Key.VisualizerPosY, Top);
            Width = extras.get(Extras.Key.VisualizerWidth, Width);
            Height = extras.get(Extras.Key.VisualizerHeight, Height);

            addControl(null, extras);
            // Removed again in Window_Closing.
            lorvedorTofApi_.frameArrived += frameArrivedHandler;
        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            lorvedorTofApi_.frameArrived -= frameArrivedHandler;
            foreach (LorvedorTofRegisterAccess control in stackRegisters.Children)
            {
                control.UserControl_Closing();
            }
        }

        public void setProgramMode(ProgramMode programMode)
        {
            programMode_ = programMode;
            foreach (LorvedorTofRegisterAccess control in stackRegisters.Children)
            {
                control.setProgramMode(programMode);
            }
        }

        public Extras getExtras()
        {
            return extras_;
        }

        /// <summary>
        /// Adds a register row below afterThis, or at the end when afterThis is null.
        /// </summary>
        public void addControl(LorvedorTofRegisterAccess afterThis, Extras extras)
        {
            var control = new LorvedorTofRegisterAccess(lorvedorTofApi_, extras);
            control.setProgramMode(programMode_);
            int index = afterThis == null ? stackRegisters.Children.Count : stackRegisters.Children.IndexOf(afterThis) + 1;
            stackRegisters.Children.Insert(index, control);
        }

        /// <summary>
        /// The last row stays, so there is always a row whose add button can bring more.
        /// </summary>
        public void removeControl(LorvedorTofRegisterAccess control)
        {
            if (stackRegisters.Children.Count > 1)
            {
                control.UserControl_Closing();
                stackRegisters.Children.Remove(control);
            }
        }

        /// <summary>
        /// Runs on the api's thread. The colours are computed here; a frame that arrives while the
        /// previous one is still being drawn is dropped.
        /// </summary>
        private void frameArrivedHandler(LorvedorFrame frame)
        {
            if (frame.channels == null || Interlocked.Exchange(ref drawing_, 1) == 1)
            {
                return;
            }

            LorvedorChannel channel = frame.channels.FirstOrDefault(c => channelId_ == ChannelId.Unknown || c.id == channelId_);
            byte[] pixels = null;
            if (channel != null && channel.xRes > 0 && channel.yRes > 0)
            {
                double min = extras_.get(Extras.Key.ColorMapMin, channel.min);
                double max = extras_.get(Extras.Key.ColorMapMax, channel.max);
                pixels = channel.calcColorData(colorPalette_, min, max,
                    LorvedorTofApiHelper.getColorMapping(channel.id, lorvedorTofApi_.deviceType, null, null));
            }

            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (pixels != null)
                {
                    WriteableBitmap bitmap = img0.Source as WriteableBitmap;
                    if (bitmap == null || bitmap.PixelWidth != channel.xRes || bitmap.PixelHeight != channel.yRes)
                    {
                        bitmap = new WriteableBitmap(channel.xRes, channel.yRes, 96, 96, PixelFormats.Bgr32, null);
                        img0.Source = bitmap;
                    }
                    bitmap.WritePixels(new Int32Rect(0, 0, channel.xRes, channel.yRes), pixels, 4 * channel.xRes, 0);
                    lbChannel.Content = channel.id;
                }
                else
                {
                    lbChannel.Content = "No channel " + channelId_;
                }
                drawing_ = 0;
            }));
        }
    }
}
