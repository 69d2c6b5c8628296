/*
 * Lets the main menu buttons take input only while no managed UI is on top of the UI stack.
 */
using R3;
using UnityEngine;

namespace TitleMenu.MainMenu
{
    public class MainMenuButtons : MonoBehaviour
    {
        private SelectableGroup _selectableGroup;

        private void Awake()
        {
            _selectableGroup = GetComponent<SelectableGroup>();
        }

        private void Start()
        {
            UIStackManager.TopUI.Subscribe(OnTopUIChanged)
                .AddTo(this);
        }

        private void OnTopUIChanged(IManagedUI ui)
        {
            // A null top UI means nothing is covering the menu.
            _selectableGroup.IsEnabled.Value = ui == null;
        }
    }
}
