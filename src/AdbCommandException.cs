using System;

namespace QuestCastingTool
{
    /// <summary>
    /// Thrown by AdbHelper when adb reports an error other than a missing device.
    /// </summary>
    public class AdbCommandException : Exception
    {
        public AdbCommandException(string message) : base(message) { }

        public AdbCommandException(string message, Exception innerException) : base(message, innerException) { }
    }
}
