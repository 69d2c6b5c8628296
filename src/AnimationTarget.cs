/// <summary>
/// Picks one of two animated sliders. An unset field defaults to Slider, ordinal zero.
/// </summary>
public enum AnimationTarget
{
    Slider,
    BackgroundSlider
}
