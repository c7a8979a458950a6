using System;
using GarraNor.Data.Contracts;
using GarraNor.Service;
using Xunit;

namespace GarraNor.Tests
{
    public class CollectorFactoryTests
    {
        [Fact]
        public void UnixDeviceCollectorIsNotSupported()
        {
            Device device = new Device { IPAddress = new[] { "127.0.0.9" }, Method = Device.ConnectionMethod.UNIX };

            Exception ex = Assert.Throws<NotSupportedException>(() => CollectorFactory.GetCollector(new Collector(), device));
            Assert.Equal("UNIX collectors are not supported yet.", ex.Message);
        }
    }
}
