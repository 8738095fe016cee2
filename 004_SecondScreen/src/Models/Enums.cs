/*
 * Enumerations for promotion message kinds and the screen area a view uses.
 */
namespace SecondScreen.Models
{
    public enum MessageType
    {
        GET_PROMOTIONS,
        END_OF_PROMOTIONS,
        END_OF_CURRENT_PROMOTION
    }

    public enum Sides
    {
        FULL,
        LEFT,
        RIGHT
    }
}
