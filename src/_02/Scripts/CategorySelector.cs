/*
 * Switches between settings categories. Each category is a button plus the objects it shows,
 * chosen by click or by the UI MoveLeft and MoveRight actions with wrap-around. SetCategory hides
 * all categories, shows the chosen one and scrolls back to the top. categoryData must not be
 * empty, because Start indexes it directly.
 */
using System;
using Setting;
using DG.Tweening;
using UnityEngine;
using UnityEngine.UI.Extensions;
using ZLinq;
using ZLinq.Linq;

namespace _02.Scripts
{
    public class CategorySelector : MonoBehaviour
    {
        [Serializable]
        private struct CategoryData
        {
            public CategoryButton categoryButton;
            public GameObject[] categoryObjects;
        }

        [SerializeField] private CategoryData[] categoryData;
        [SerializeField] private UIScrollToSelection scroll;

        private uint _currentCategoryIndex;

        private void Start()
        {
            var index = 0u;
            foreach (var data in categoryData)
            {
                // Copied into a separate variable for each iteration, so each click handler keeps
                // its own index.
                var dataIndex = index++;
                data.categoryButton.OnClick += () =>
                {
                    _currentCategoryIndex = dataIndex;
                    SetCategory(data);
                };
            }

            // Index starts at 0, so the first category is shown on start.
            SetCategory(categoryData[_currentCategoryIndex]);
        }

        private void Update()
        {
            if (ControlSettingElement.IsRebinding)
            {
                return;
            }

            if (Controls.Instance.UI.MoveLeft.WasPressedThisFrame())
            {
                // Wraps left: with 3 categories, pressing left at index 0 goes to 2.
                _currentCategoryIndex = _currentCategoryIndex == 0
                    ? (uint)(categoryData.Length - 1)
                    : _currentCategoryIndex - 1;
                SetCategory(categoryData[_currentCategoryIndex]);
            }
            else if (Controls.Instance.UI.MoveRight.WasPressedThisFrame())
            {
                // Wraps right: with 3 categories, pressing right at index 2 goes to 0.
                _currentCategoryIndex = _currentCategoryIndex == categoryData.Length - 1
                    ? 0
                    : _currentCategoryIndex + 1;
                SetCategory(categoryData[_currentCategoryIndex]);
            }
        }

        private void SetCategory(CategoryData data)
        {
            // Every category is cleared first, so only one set of objects stays active.
            foreach (var d in categoryData)
            {
                d.categoryButton.SetSelected(false);

                foreach (var obj in d.categoryObjects)
                {
                    obj.SetActive(false);
                }
            }

            data.categoryButton.SetSelected(true);

            foreach (var obj in data.categoryObjects)
            {
                obj.SetActive(true);
            }

            scroll.ScrollToTop();
        }
    }
}
