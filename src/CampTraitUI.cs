/*
 * Makes a camp trait card selectable. Hover and unhover event names are built from the trait Id
 * and the parent object's name, and the events are reset on every data change.
 */
using R3;
using UnityEngine;
using UnityEngine.Serialization;

[RequireComponent(typeof(CampTraitCardUI))]
public class CampTraitUI : UISelectable
{
    [FormerlySerializedAs("traitUI")]
    [SerializeField]
    public CampTraitCardUI campTraitCardUI;

    /// <summary>
    /// With no trait bound, the Id segment is empty, e.g. "Hover//Row".
    /// </summary>
    protected override string HoverEvent => "Hover/" + campTraitCardUI?.Data?.Value?.Id + "/" + transform.parent.name;
    protected override string UnHoverEvent => "UnHover/" + campTraitCardUI?.Data?.Value?.Id + "/" + transform.parent.name;

    protected override void Awake()
    {
        base.Awake();

        campTraitCardUI.Data.Subscribe(this, (_, state) =>
        {
            state.ResetEvents();
        }).RegisterTo(destroyCancellationToken);
    }
}
