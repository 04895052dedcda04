/*
 * Groups a channel id, an integer resolution and a fisheye flag as public, mutable fields.
 */
namespace TelbeNix
{
    class Lensconf
    {
        public JalveTia.ChannelId channelId;

        public int resolution;
        public bool useFisheye;

        /// <summary>
        /// Stores each argument unchanged, without validating the resolution's range.
        /// </summary>
        public Lensconf(JalveTia.ChannelId channelId,int resolution, bool useFisheye)
        {
            this.channelId = channelId;
            this.resolution = resolution;
            this.useFisheye = useFisheye;
        }

    }
}
