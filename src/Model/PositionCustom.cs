namespace MeltaNor.Model
{
    /// <summary>
    /// A GPS position as the location service hands it to the tracking page.
    /// </summary>
    public class PositionCustom
    {
        public double Latitude { get; set; }
        public double Longitude { get; set; }
    }
}
