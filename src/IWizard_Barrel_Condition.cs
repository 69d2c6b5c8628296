/// <summary>
/// Minimum and maximum counts, both settable, under the names MinBallelCount and MaxBallelCount.
/// </summary>
public interface IWizard_Barrel_Condition
{
    int MinBallelCount {  get; set; }
    int MaxBallelCount { get; set; }
}
