/*
 * Builds one language button per LanguageCode value under this transform and then asks the parent
 * SelectableGroup to link navigation between them.
 */
using UnityEngine;
using UnityEngine.UI;
using System;
using Cysharp.Threading.Tasks;

namespace _02.Scripts
{
    public class SettingLanguageSectionUI : MonoBehaviour
    {
        [SerializeField] private ButtonSettingElementUI buttonSettingElementUIPrefab;
        
        private void Start()
        {
            foreach (var value in Enum.GetValues(typeof(LanguageCode)))
            {
                var instance = Instantiate(buttonSettingElementUIPrefab, transform);

                instance.Initialize((LanguageCode)value);

                instance.gameObject.SetActive(true);
            }
            
            // Navigation is connected only after a one-frame yield, so it runs after this Start
            // has returned and all the new buttons are active.
            UniTask.Void(async () =>
            {
                await UniTask.Yield();
                gameObject.GetComponentInParent<SelectableGroup>().ConnectSelectableNavigation();
            });
        }
    }
}
