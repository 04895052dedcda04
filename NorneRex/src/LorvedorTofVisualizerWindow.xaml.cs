using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using JalveTia;

namespace NorneRex
{
    /// <summary>
    /// Shows channels of the api's frames side by side, with their crosshair, chessboard corner and
    /// rectangle metadata, and hosts register rows below them. Extras: the channels, one view each
    /// (ChannelId, VisualizerViewSub, VisualizerChannelId, ChannelIdVideoStream,
    /// Visualizer_ChannelId or Visualizer_StreamName: ChannelId names or channel indexes; a channel
    /// not in the frame, or none given, shows the frame's first channel), their palettes in the
    /// same order (ColorMode, VisualizerColorPalette, VisualizerPalette, LorvedorColorPalette,
    /// Visualizer_Palette or Visualizer_ColorMap), RareCamCropLeft, RareCamCropTop,
    /// RareCamCropRight and RareCamCropBottom (crop as fractions of the resolution),
    /// ColorMapMin and ColorMapMax (colour range; without them each frame's own min and max),
    /// VisualizerPosX, VisualizerPosY, VisualizerWidth, VisualizerHeight. The same Extras give the
    /// first register row its RegisterName, RegisterAutoGetInterval and RegisterHex.
    /// </summary>
    public partial class LorvedorTofVisualizerWindow : Window, WindowInterface
    {
        ILorvedorTofApi lorvedorTofApi_;
        Extras extras_;
        ProgramMode programMode_;
        List<string> channelNames_;
        List<LorvedorColorPalette> colorPalettes_;
        int drawing_;

        public LorvedorTofVisualizerWindow(ILorvedorTofApi lorvedorTofApi, Extras extras)
        {
            InitializeComponent();

            lorvedorTofApi_ = lorvedorTofApi;
            extras_ = extras;
            channelNames_ = new[] { Extras.Key.ChannelId, Extras.Key.VisualizerViewSub, Extras.Key.VisualizerChannelId, Extras.Key.ChannelIdVideoStream, Extras.Key.Visualizer_ChannelId, Extras.Key.Visualizer_StreamName }
                .SelectMany(key => extras.getList(key, new List<string>())).DefaultIfEmpty("").ToList();
            colorPalettes_ = new[] { Extras.Key.ColorMode, Extras.Key.VisualizerColorPalette, Extras.Key.VisualizerPalette, Extras.Key.LorvedorColorPalette, Extras.Key.Visualizer_Palette, Extras.Key.Visualizer_ColorMap }
                .SelectMany(key => extras.getList(key, new List<LorvedorColorPalette>())).ToList();
            foreach (string channelName in channelNames_)
            {
                gridViews.Children.Add(new Image());
            }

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

            try
            {
                var channels = new LorvedorChannel[channelNames_.Count];
                var pixels = new byte[channelNames_.Count][];
                for (int i = 0; i < channels.Length; i++)
                {
                    LorvedorChannel channel = null;
                    if (int.TryParse(channelNames_[i], out int index))
                    {
                        channel = frame.channels.ElementAtOrDefault(index);
                    }
                    else if (Enum.TryParse(channelNames_[i], out ChannelId channelId))
                    {
                        channel = frame.channels.FirstOrDefault(c => c.id == channelId);
                    }
                    channel = channel ?? frame.channels.FirstOrDefault();
                    if (channel != null && channel.xRes > 0 && channel.yRes > 0)
                    {
                        if (extras_.containsKey(Extras.Key.RareCamCropLeft))
                        {
                            channel = channel.cutToRoi(extras_.get(Extras.Key.RareCamCropLeft, 0.0), extras_.get(Extras.Key.RareCamCropTop, 0.0), extras_.get(Extras.Key.RareCamCropRight, 1.0), extras_.get(Extras.Key.RareCamCropBottom, 1.0));
                        }
                        double min = extras_.get(Extras.Key.ColorMapMin, channel.min);
                        double max = extras_.get(Extras.Key.ColorMapMax, channel.max);
                        byte[] pic = channel.calcColorData(colorPalettes_.ElementAtOrDefault(i), min, max, LorvedorTofApiHelper.getColorMapping(channel.id, lorvedorTofApi_.deviceType, null, null));
                        foreach (LorvedorMetadata metadata in channel.metadata)
                        {
                            if (metadata.id == MetadataId.CrossHair)
                            {
                                metadata.parseCrosshair(out var point, out var color);
                                LorvedorFrame.drawCrossHair(ref pic, channel.xRes, channel.yRes, (int)point.X, (int)point.Y, color.ToArgb());
                            }
                            else if (metadata.id == MetadataId.ChessboardCorners)
                            {
                                metadata.parseChessboardCorners(out var points, out var color);
                                foreach (var point in points)
                                {
                                    LorvedorFrame.drawPoint(ref pic, channel.xRes, channel.yRes, (int)point.X, (int)point.Y, color.ToArgb());
                                }
                            }
                            else if (metadata.id == MetadataId.Rectangle)
                            {
                                // The outline runs through the four corners in their order and closes back to the first.
                                metadata.parseRectangle(out var points, out var color);
                                for (int p = 0; p < points.Count; p++)
                                {
                                    var from = points[p];
                                    var to = points[(p + 1) % points.Count];
                                    LorvedorFrame.drawLine(ref pic, channel.xRes, channel.yRes, (int)from.X, (int)from.Y, (int)to.X, (int)to.Y, color.ToArgb());
                                }
                            }
                        }
                        pixels[i] = pic;
                    }
                    channels[i] = channel;
                }

                Dispatcher.BeginInvoke(new Action(() =>
                {
                    try
                    {
                        for (int i = 0; i < channels.Length; i++)
                        {
                            if (pixels[i] != null)
                            {
                                Image image = (Image)gridViews.Children[i];
                                WriteableBitmap bitmap = image.Source as WriteableBitmap;
                                if (bitmap == null || bitmap.PixelWidth != channels[i].xRes || bitmap.PixelHeight != channels[i].yRes)
                                {
                                    bitmap = new WriteableBitmap(channels[i].xRes, channels[i].yRes, 96, 96, PixelFormats.Bgr32, null);
                                    image.Source = bitmap;
                                }
                                bitmap.WritePixels(new Int32Rect(0, 0, channels[i].xRes, channels[i].yRes), pixels[i], 4 * channels[i].xRes, 0);
                            }
                        }
                        lbChannel.Content = string.Join("  ", channels.Select((channel, i) => pixels[i] != null ? channel.id.ToString() : "No channel " + channelNames_[i]));
                    }
                    finally
                    {
                        drawing_ = 0;
                    }
                }));
            }
            catch
            {
                // However the drawing ends, the next frame is drawn again.
                drawing_ = 0;
                throw;
            }
        }
    }
}
