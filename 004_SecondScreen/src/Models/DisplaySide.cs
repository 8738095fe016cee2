/*
 * Holds which screen side a display uses, as a Sides value.
 */
namespace SecondScreen.Models
{
    public class DisplaySide
    {
        public Sides Side { get; set; }
    }
}
