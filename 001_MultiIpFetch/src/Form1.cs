namespace MultiIpFetch;

using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Windows.Forms;

public class Form1 : Form
{
    private class DeviceUi
    {
        public Panel[] Leds = new Panel[0];
        public Label StatusLabel = new Label();
    }

    private class FetchResult
    {
        public int Index;
        public string Url = "";
        /// <summary>
        /// Starts empty so a result can be read without a null check even when the fetch failed.
        /// </summary>
        public Dictionary<string, string> Variables = new();
        /// <summary>
        /// An empty string means no error was recorded for this device.
        /// </summary>
        public string Error = "";
    }
}
