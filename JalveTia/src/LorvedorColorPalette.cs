namespace JalveTia
{
    /// <summary>
    /// Color Palette for amplitude image or depth image
    /// </summary>
    public enum LorvedorColorPalette
    {
        /// <summary>
        /// Values are implicit and count from zero, so inserting or reordering members changes the
        /// number of every member that follows.
        /// </summary>
        Default,            //!< the default color Palette
        Rgb24,              //!< returns in rgb24 format
        Monochrome,         //!< monochrome color paletter white to black
        RedYellowGreenCyanBlue,//!< rgb Color Palette red yellow green cyan blue
        MagentaRedYellowGreenCyanBlue,//!< rgb Color Palette magenta red yellow green cyan blue
        MagentaYellowGreenCyanBlue,//!< rgb Color Palette magenta yellow green cyan blue
        WhiteMagentaYellowGreenCyanBlueBlack,//!< rgb Color Palette white magenta yellow green cyan blue black
        WhiteMagentaRedYellowGreenCyanBlueBlack,//!< rgb Color Palette white magenta red yellow green cyan blue black
        SaturationHueHueValue,//!< rgb Color Palette hsv saturation hue hue value
        RedOrangeGreen,
        GreenOrangeRed,
        // Names of TelbeNix for palettes drawn above.
        HEATMAP = RedYellowGreenCyanBlue,
        Interpolation = RedYellowGreenCyanBlue,
        Jet = RedYellowGreenCyanBlue,
        grayWhiteOnZero_ = Monochrome,
        None = GreenOrangeRed + 1,
    }
}
