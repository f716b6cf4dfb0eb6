using System.Collections.Generic;
using System.Xml.Serialization;

namespace SLPatcher
{
    /// <summary>
    /// The server's /audio_devices reply, read by an XmlSerializer: one element per device.
    /// </summary>
    [XmlRoot("AudioDevices")]
    public class AudioDevices : List<AudioDeviceInfo> { }

    public class AudioDeviceInfo
    {
        [XmlAttribute]
        public string Name { get; set; }

        /// <summary>
        /// Channel counts; a device with none of a kind is left out of that kind's list.
        /// </summary>
        [XmlAttribute]
        public int Inputs { get; set; }

        [XmlAttribute]
        public int Outputs { get; set; }

        /// <summary>
        /// True for the devices the server uses now; the dialog selects them.
        /// </summary>
        [XmlAttribute]
        public bool CurrentInput { get; set; }

        [XmlAttribute]
        public bool CurrentOutput { get; set; }
    }
}
