/*
 * Defines the exceptions DeviceFactory raises at each stage of probing an address; RunScanForRange
 * catches each type on its own to decide whether to log the failure or skip quietly.
 */
using System;

namespace GarraNor.Service
{
    /// <summary>
    /// Thrown by GetDevice when both ping attempts fail; the scan loop skips such addresses without
    /// logging.
    /// </summary>
    public class DevicePingTimeoutException : Exception
    {
        public DevicePingTimeoutException() { }
        public DevicePingTimeoutException(string Message) : base(Message) { }
        public DevicePingTimeoutException(string Message, Exception Inner) : base(Message, Inner) { }
    }

    /// <summary>
    /// Thrown by WindowsScan when the WMI connection fails with anything other than an access or
    /// COM error.
    /// </summary>
    public class DeviceConnectFailedException : Exception
    {
        public DeviceConnectFailedException() { }
        public DeviceConnectFailedException(string Message) : base(Message) { }
        public DeviceConnectFailedException(string Message, Exception Inner): base(Message, Inner) { }
    }

    /// <summary>
    /// Thrown after every credential is rejected, including when the credential list is empty.
    /// </summary>
    public class DeviceCredentialsFailedException : Exception
    {
        public DeviceCredentialsFailedException() { }
        public DeviceCredentialsFailedException(string Message) : base(Message) { }
        public DeviceCredentialsFailedException(string Message, Exception Inner) : base(Message, Inner) { }
    }

    /// <summary>
    /// UNIXScan always throws this, so any host with port 22 open ends here.
    /// </summary>
    public class ScanTypeNotSupportedException : Exception
    {
        public ScanTypeNotSupportedException() { }
        public ScanTypeNotSupportedException(string Message) : base(Message) { }
        public ScanTypeNotSupportedException(string Message, Exception Inner) : base(Message, Inner) { }
    }
}
