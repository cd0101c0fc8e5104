namespace AudioViewer
{
    /// <summary>
    /// Plain pair of doubles; nothing here keeps Min at or below Max.
    /// </summary>
    public class MinMxPoint
    {
        public double Min;
        public double Max;
    }
}
