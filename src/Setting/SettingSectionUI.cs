/*
 * A menu panel builds its rows at Start. It looks up a section and its element list from Settings
 * by the serialized path. It then clones one template per element, picking the template by the
 * element's runtime type. After one frame it asks the enclosing SelectableGroup to rebuild
 * navigation so the new rows can be reached.
 */
using Cysharp.Threading.Tasks;
using UnityEngine;

namespace Setting
{
    public class SettingSectionUI : MonoBehaviour
    {
        /// <summary>
        /// Must equal one of the keys registered in both Settings.Sections and
        /// Settings.SectionElements, such as "Game/Audio".
        /// </summary>
        [SerializeField] private string path;

        [SerializeField] private LanguageText sectionName;
        [SerializeField] private BoolSettingElementUI boolSettingElementUI;
        [SerializeField] private FloatSettingElementUI floatSettingElementUI;
        [SerializeField] private DropdownSettingElementUI dropdownSettingElementUI;
        /// <summary>
        /// Keyboard and gamepad bindings share the ControlSettingElementUI type but use separate
        /// templates.
        /// </summary>
        [SerializeField] private ControlSettingElementUI keyboardControlSettingElementUI;
        [SerializeField] private ControlSettingElementUI gamePadControlSettingElementUI;
        [SerializeField] private ReadOnlyControlSettingElementUI keyboardReadOnlyControlSettingElementUI;
        [SerializeField] private ReadOnlyControlSettingElementUI gamePadReadOnlyControlSettingElementUI;

        private void Start()
        {
            (Section section, ISettingElement[] settingElements) = Settings.GetSectionElement(path);

            // The title is set through a localization key rather than literal text.
            sectionName.SetKey(section.NameID);

            foreach (var element in settingElements)
            {
                // An element whose type matches no case gets no row and is skipped silently.
                switch (element)
                {
                    case BoolSettingElement boolSetting:
                        // Each clone is parented under this transform, so rows appear in the order
                        // of the SectionElements array.
                        var uiElementBool = Instantiate(boolSettingElementUI, transform);
                        uiElementBool.Initialize(boolSetting);
                        // The clone is activated explicitly, so it shows even if its template
                        // object is inactive.
                        uiElementBool.gameObject.SetActive(true);
                        break;
                    case FloatSettingElement floatSetting:
                        var uiElementFloat = Instantiate(floatSettingElementUI, transform);
                        uiElementFloat.Initialize(floatSetting);
                        uiElementFloat.gameObject.SetActive(true);
                        break;
                    case DropdownSettingElement dropdownSetting:
                        var uiElementDropdown = Instantiate(dropdownSettingElementUI, transform);
                        uiElementDropdown.Initialize(dropdownSetting);
                        uiElementDropdown.gameObject.SetActive(true);
                        break;
                    case KeyboardControlSettingElement keyboardControlSetting:
                        var uiElementControlKey = Instantiate(keyboardControlSettingElementUI, transform);
                        uiElementControlKey.Initialize(keyboardControlSetting);
                        uiElementControlKey.gameObject.SetActive(true);
                        break;
                    case GamePadControlSettingElement gamePadControlSetting:
                        var uiElementControlGamePad = Instantiate(gamePadControlSettingElementUI, transform);
                        uiElementControlGamePad.Initialize(gamePadControlSetting);
                        uiElementControlGamePad.gameObject.SetActive(true);
                        break;
                    case KeyboardReadOnlyControlSettingElement keyboardReadOnlyControlSetting:
                        var uiElementControlReadOnlyKeyboard = Instantiate(keyboardReadOnlyControlSettingElementUI, transform);
                        uiElementControlReadOnlyKeyboard.Initialize(keyboardReadOnlyControlSetting);
                        uiElementControlReadOnlyKeyboard.gameObject.SetActive(true);
                        break;
                    case GamePadReadOnlyControlSettingElement gamePadReadOnlyControlSetting:
                        var uiElementControlReadOnlyGamePad = Instantiate(gamePadReadOnlyControlSettingElementUI, transform);
                        uiElementControlReadOnlyGamePad.Initialize(gamePadReadOnlyControlSetting);
                        uiElementControlReadOnlyGamePad.gameObject.SetActive(true);
                        break;
                }
            }

            // Forget runs the task without awaiting it, so Start returns before navigation is
            // rebuilt.
            UpdateAsync().Forget();

            async UniTaskVoid UpdateAsync()
            {
                //生成してからしばらく時間を置いてから
                await UniTask.Yield();

                //selectable groupを更新
                gameObject.GetComponentInParent<SelectableGroup>().ConnectSelectableNavigation();
            };
        }
    }
}
