using System;
using System.Collections.ObjectModel;
using alreTia.Models;

namespace alreTia.Services
{
    /// <summary>
    /// Audio link between allied stations. Nothing is connected until a link is set up.
    /// </summary>
    public class WebRtcInterconnectService : IDisposable
    {
        public static WebRtcInterconnectService Instance { get; } = new WebRtcInterconnectService();

        public WebRtcConnectionStatus State { get; private set; } = WebRtcConnectionStatus.Disconnected;
        public WebRtcInterconnectRole Role { get; private set; } = WebRtcInterconnectRole.Broadcaster;
        public ObservableCollection<AlliedStationItem> AlliedStations { get; } = new ObservableCollection<AlliedStationItem>();

        private WebRtcInterconnectService() { }

        public void Dispose() { }
    }
}
