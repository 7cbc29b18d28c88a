namespace MeldeBex.ViewModel
{
    /// <summary>
    /// Sizes for a progress ring drawn in a square of the given width: the dots' diameter, the
    /// radius of the circle they run on and the offset of that circle from the edge.
    /// </summary>
    public class ProgressRingData
    {
        public double Width { get; set; }
        public double EllipseDiameter { get; set; }
        public double Radius { get; set; }
        public double EllipseOffset { get; set; }
    }
}
