namespace Prototype.Boss.DiceBoss
{
    /// <summary>
    /// The card bullet's colour and effect; the value indexes the card's sprite, colour, sound and
    /// effect arrays.
    /// </summary>
    public enum CardType
    {
        Green,
        Red,
        Yellow,
        Magenta
    }
}
