/*
 * Shows an image whose opacity follows a dimming level held between 5 and 95, with a progress bar
 * mirroring that level. dimmBrighter and dimmDarker step the level by 2 through the clamping
 * property, and a double click closes the window.
 */
using System;
using System.Windows;

using JalveTia;
using NorneRex;

namespace VelviDor
{
    public partial class LightWindow : Window
    {
        private int dimmValue_;
        /// <summary>
        /// Values above 95 are stored as 95 and values below 5 as 5. Only an in-range value also
        /// updates the image and the progress bar. For example, 50 gives opacity 0.5 and a progress
        /// value of 50.
        /// </summary>
        public int dimmValue 
        { 
            get { return dimmValue_; }
            set { 
                if( value > 95)
                {
                    dimmValue_ = 95;
                }
                else
                {
                    if (value < 5)
                    {
                        dimmValue_ = 5;
                    }
                    else
                    {
                        dimmValue_ = value;
                        image0.Opacity = dimmValue_ / 100.0;
                        progressDimmValue.Value = dimmValue_;
                    }
                }
            }
        }

        public LightWindow()
        {
            InitializeComponent();            
            // Assigns through the property, so the image and the progress bar start at the
            // midpoint.
            dimmValue = 50;

            string s = "";
            s += "Lightning can be changed by approaching the sensor from left or right" + Environment.NewLine;
            s += "Cover the left side of the sensor to make lightning brighter" + Environment.NewLine;
            s += "Or cover the right side of the sensor to make lightning darker" + Environment.NewLine;            
            lbDescription.Text = s;
        }

        private void Grid_SizeChanged(object sender, SizeChangedEventArgs e)
        {            
            // Subtracts the image's left margin so that the image plus its margin fit the window
            // width.
            image0.Width = ActualWidth - image0.Margin.Left;
            image0.Height = ActualHeight;
        }


        public void dimmBrighter()
        {
            // Reads the field and writes through the property, so every step is clamped.
            dimmValue = dimmValue_ + 2;            
        }

        public void dimmDarker()
        {
            dimmValue = dimmValue_ - 2;
        }

        private void exitFullscreen_Clicked(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (e.ClickCount == 2)
            {
                Close();
            }
        }
    }
}
