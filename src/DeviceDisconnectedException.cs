using System;

namespace QuestCastingTool
{
    /// <summary>
    /// Exception thrown when device is disconnected or unavailable
    /// </summary>
    public class DeviceDisconnectedException : Exception
    {
        /// <summary>
        /// Thrown by AdbHelper when adb's error output reports no device, a missing device or an
        /// offline device.
        /// </summary>
        public DeviceDisconnectedException(string message) : base(message) { }
    }
}
