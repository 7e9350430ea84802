// Stand-in for Xamarin.Forms.Maps: a map view that keeps its region and pins and raises
// MapClicked for a tap (SendMapClicked); nothing is drawn.
using System;
using System.Collections.ObjectModel;

namespace Xamarin.Forms.Maps
{
    public struct Position
    {
        public Position(double latitude, double longitude)
        {
            Latitude = Math.Min(Math.Max(latitude, -90.0), 90.0);
            Longitude = longitude;
        }

        public double Latitude { get; }
        public double Longitude { get; }
    }

    public struct Distance
    {
        const double MetersPerMile = 1609.344;
        Distance(double meters) { Meters = meters; }
        public double Meters { get; }
        public static Distance FromMeters(double meters) => new Distance(meters);
        public static Distance FromMiles(double miles) => new Distance(miles * MetersPerMile);
    }

    public class MapSpan
    {
        MapSpan(Position center, Distance radius) { Center = center; Radius = radius; }
        public Position Center { get; }
        public Distance Radius { get; }
        public static MapSpan FromCenterAndRadius(Position center, Distance radius) => new MapSpan(center, radius);
    }

    public class Pin
    {
        public Position Position { get; set; }
        public string Label { get; set; }
    }

    public class MapClickedEventArgs : EventArgs
    {
        public MapClickedEventArgs(Position position) { Position = position; }
        public Position Position { get; }
    }

    public class Map : View
    {
        public ObservableCollection<Pin> Pins { get; } = new ObservableCollection<Pin>();
        public bool IsShowingUser { get; set; }
        public MapSpan VisibleRegion { get; private set; }

        public event EventHandler<MapClickedEventArgs> MapClicked;

        /// <summary>
        /// This stub sets VisibleRegion at once; in Xamarin.Forms, MoveToRegion only asks the
        /// renderer to move, and VisibleRegion changes when the renderer reports the region it
        /// shows.
        /// </summary>
        public void MoveToRegion(MapSpan mapSpan) => VisibleRegion = mapSpan;

        /// <summary>A tap on the map at that position.</summary>
        public void SendMapClicked(Position position) => MapClicked?.Invoke(this, new MapClickedEventArgs(position));
    }
}
