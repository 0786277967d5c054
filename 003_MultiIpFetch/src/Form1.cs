using System.Collections.Generic;
using System.Windows.Forms;

namespace MultiIpFetch
{
    public class Form1 : Form
    {
        /// <summary>
        /// Holds one device's poll outcome; Index ties it back to the device's position.
        /// </summary>
        private class FetchResult
        {
            public int Index;
            public string Url;
            public Dictionary<string, string> Variables;
            public string Error;
        }

        /// <summary>
        /// Indicator panels and status label for one device's display.
        /// </summary>
        private class DeviceUi
        {
            public Panel[] Leds;
            public Label StatusLabel;
        }
    }
}
