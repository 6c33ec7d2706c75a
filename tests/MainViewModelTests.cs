using System.Collections.Generic;
using System.Windows;
using Xunit;

namespace _7Downloader.Tests
{
    public class MainViewModelTests
    {
        [Fact]
        public void SpeedLimitIsShownOnlyWhilePositiveAndAnnouncedWhenCrossingZero()
        {
            MainViewModel model = new MainViewModel();
            List<string> changed = new List<string>();
            model.PropertyChanged += (s, e) => changed.Add(e.PropertyName);

            Assert.Equal(Visibility.Collapsed, model.speedLimitVisibility);
            model.speedLimit = 50;
            Assert.Equal(Visibility.Visible, model.speedLimitVisibility);
            model.speedLimit = 80;
            model.speedLimit = 0;
            Assert.Equal(Visibility.Collapsed, model.speedLimitVisibility);
            Assert.Equal(new[] { "speedLimit", "speedLimitVisibility", "speedLimit", "speedLimit", "speedLimitVisibility" }, changed);
            model.speedLimit = -1;
            Assert.Equal(Visibility.Collapsed, model.speedLimitVisibility);
        }
    }
}
