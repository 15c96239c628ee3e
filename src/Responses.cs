/*
 * The response shapes IrisService returns: deviceresponse from CheckDeviceStatus and irisresponse
 * from a completed capture, named as IrisService spells them.
 */
namespace MantraSingleIrisService
{
    public class deviceresponse
    {
        public string status { get; set; }
        public string message { get; set; }
        /// <summary>
        /// The tests read data.model even from a Disconnected answer and expect an empty string
        /// there, so this object is present in that answer too.
        /// </summary>
        public data data { get; set; }
    }

    public class data
    {
        public string deviceType { get; set; }
        /// <summary>
        /// The tests expect the attached device's name here, not the Model setting that the device
        /// info reports.
        /// </summary>
        public string model { get; set; }
        public string manufacturer { get; set; }
        public string serialNumber { get; set; }
    }

    public class irisresponse
    {
        public string status { get; set; }
        public string message { get; set; }
        public irisData data { get; set; }
    }

    public class irisData
    {
        /// <summary>
        /// Both eye fields carry the same capture as base64 BMP bytes, and the tests check that
        /// they are equal.
        /// </summary>
        public string lefteyeBase64 { get; set; }
        public string righteyeBase64 { get; set; }
        public string qualityScore { get; set; }
        public string model { get; set; }
        public string manufacturer { get; set; }
        public string serialNumber { get; set; }
    }
}
