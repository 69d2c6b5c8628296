/*
 * One row of the tutorial list, which shows or hides its check mark for the TutorialAction set in
 * the inspector.
 */
using UnityEngine;

public class TutorialActionElementUI : MonoBehaviour
{
    [SerializeField] private TutorialAction action;
    [SerializeField] private GameObject checkMark;

    public TutorialAction Action => action;

    public void SetCompleted(bool completed)
    {
        checkMark.SetActive(completed);
    }
}
