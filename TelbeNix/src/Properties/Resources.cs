namespace TelbeNix.Properties {
    /// <summary>
    /// The sounds of the batch worker. The WAV files beside this file are embedded in the
    /// assembly as TelbeNix.Properties.&lt;name&gt;.wav; each getter returns a new stream.
    /// </summary>
    internal static class Resources {
        internal static System.IO.Stream click => get("click");
        internal static System.IO.Stream ding => get("ding");
        internal static System.IO.Stream flootsh => get("flootsh");

        private static System.IO.Stream get(string name) {
            return typeof(Resources).Assembly.GetManifestResourceStream("TelbeNix.Properties." + name + ".wav");
        }
    }
}
