// Stand-in for Plugin.Geolocator: the device's position is ANDROID_GPS ("lat,lon"); unset, there
// is no fix. While listening, the position is reported at the interval asked for.
using System;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using Plugin.Geolocator.Abstractions;

namespace Plugin.Geolocator.Abstractions
{
    public class Position
    {
        public Position() { }
        public Position(double latitude, double longitude) { Latitude = latitude; Longitude = longitude; }
        public double Latitude { get; set; }
        public double Longitude { get; set; }
        public DateTimeOffset Timestamp { get; set; }
    }

    public class PositionEventArgs : EventArgs
    {
        public PositionEventArgs(Position position) { Position = position; }
        public Position Position { get; }
    }
}

namespace Plugin.Geolocator
{
    public class CrossGeolocator
    {
        public static CrossGeolocator Current { get; } = new CrossGeolocator();

        Timer listening;

        public event EventHandler<PositionEventArgs> PositionChanged;

        public bool IsListening => listening != null;

        static Position Fix()
        {
            var gps = Environment.GetEnvironmentVariable("ANDROID_GPS");
            if (string.IsNullOrWhiteSpace(gps)) return null;
            var parts = gps.Split(',');
            return new Position(double.Parse(parts[0], CultureInfo.InvariantCulture), double.Parse(parts[1], CultureInfo.InvariantCulture)) { Timestamp = DateTimeOffset.Now };
        }

        /// <summary>The position, or a TaskCanceledException once the timeout passes without a fix.</summary>
        public async Task<Position> GetPositionAsync(TimeSpan? timeout = null, CancellationToken? token = null, bool includeHeading = false)
        {
            // The token is ignored, so cancelling never ends the wait, unlike the plugin, which
            // cancels the request.
            var fix = Fix();
            if (fix != null) return fix;
            await Task.Delay(timeout ?? TimeSpan.FromSeconds(10));
            throw new TaskCanceledException("no position fix");
        }

        public Task<bool> StartListeningAsync(TimeSpan minimumTime, double minimumDistance, bool includeHeading = false, object listenerSettings = null)
        {
            listening?.Dispose();
            var every = minimumTime > TimeSpan.Zero ? minimumTime : TimeSpan.FromSeconds(1);
            // minimumDistance is ignored: the position is reported at every interval even when it
            // has not moved, where the plugin reports only after that distance.
            listening = new Timer(_ =>
            {
                var fix = Fix();
                if (fix != null) PositionChanged?.Invoke(this, new PositionEventArgs(fix));
            }, null, every, every);
            return Task.FromResult(true);
        }

        public Task<bool> StopListeningAsync()
        {
            listening?.Dispose();
            listening = null;
            return Task.FromResult(true);
        }
    }
}
