using System;
using Platform.Extensions;
using Xunit;

namespace Platform.Tests
{
    public partial class Part001PlatformTests
    {
        [Fact]
        public void ToTimeSpan_ReadsUnitsAndClockText()
        {
            Assert.Equal(TimeSpan.FromMilliseconds(500), "500ms".ToTimeSpan(null));
            Assert.Equal(TimeSpan.FromMinutes(2), "2m".ToTimeSpan(null));
            Assert.Equal(new TimeSpan(1, 2, 3), "01:02:03".ToTimeSpan(null));
            Assert.Equal(TimeSpan.FromSeconds(5), "bad".ToTimeSpan(TimeSpan.FromSeconds(5)));
        }
    }
}
