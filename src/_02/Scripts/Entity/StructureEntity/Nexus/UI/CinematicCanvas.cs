/*
 * Scene-lifetime singleton that gathers every ICinematicUI under it on Awake and shows or hides
 * them as a group, switching the in-game UI, global player mask and vignette the opposite way.
 * Show chooses children by bitwise type mask. The two hide methods differ in which children they
 * hide and whether the in-game UI returns. Boss name and floor number calls go straight to their
 * assigned controllers.
 */
using System.Collections.Generic;
using Cysharp.Threading.Tasks;
using UnityEngine;

namespace _02.Scripts.Entity.StructureEntity.Nexus.UI
{
    /// <summary>
    /// CinematicCanvas에 시네마틱 UI를 관리하는 클래스
    /// </summary>
    [SingletonLifeTime(LifeTime.Scene)]

    public class CinematicCanvas : MonoSingleton<CinematicCanvas>
    {
        [SerializeField]
        private BossNameCinematicUI _bossNameCinematicUI;
        [SerializeField]
        private NumberTextController _numberTextController;

        public bool IsShowing = false;

        private List<ICinematicUI> _cinematicUIs = new();

        protected override void Awake()
        {
            base.Awake();
            // The true argument includes inactive children, so panels disabled at load still
            // register.
            _cinematicUIs.AddRange(GetComponentsInChildren<ICinematicUI>(true));
        }

        /// <summary>
        /// 시네마틱 UI를 보여주는 메서드
        /// 타입에 따라 다른 UI를 보여줌 (CutScene, BossName, NumberText, All, None)
        /// </summary>
        public void ShowCinematicCanvas(
            ICinematicUI.CinematicUIType cinematicUIType = ICinematicUI.CinematicUIType.All
            )
        {
            IsShowing = true;

            foreach (var cinematicUI in _cinematicUIs)
            {
                // A child is shown when its type shares at least one flag with the requested mask.
                if ((cinematicUI.GetCinematicUIType() & cinematicUIType) != 0)
                    cinematicUI.ShowCinematicCanvas();
            }

            // A cut-scene clears all GroupFart and bans new ones until one of the hide methods
            // lifts the ban.
            if (cinematicUIType.HasFlagNonAlloc(ICinematicUI.CinematicUIType.CutScene))
            {
                GroupFart.ClearAll();
                GroupFart.IsBanned = true;
            }

            InGameUI.Instance.HideAsync().Forget();
            Environment.GlobalPlayerMask.TurnOffAsync().Forget();
            VignetteController.Instance.Hide();
        }

        /// <summary>
        /// 시네마틱 UI를 숨기는 메서드
        /// </summary>
        public void HideCinematicCanvas()
        {
            IsShowing = false;
            foreach (var cinematicUI in _cinematicUIs)
            {
                // Only CinematicUI instances that report they are showing get hidden; other
                // ICinematicUI implementations are skipped.
                if (cinematicUI is CinematicUI ui 
                    && ui.IsShowing)
                    ui.HideCinematicCanvas();
            }
            GroupFart.IsBanned = false;
            InGameUI.Instance.ShowAsync().Forget();
            Environment.GlobalPlayerMask.TurnOnAsync().Forget();
            VignetteController.Instance.Show();
        }
        
        /// <summary>
        /// CinematicUI와 InGameUI를 모두 숨기는 메서드
        /// </summary>
        public void HideCinematicAndOInGameUI()
        {
            IsShowing = false;
            // Every child is told to hide and the in-game UI stays hidden, while the mask and
            // vignette come back.
            foreach (var cinematicUI in _cinematicUIs) cinematicUI.HideCinematicCanvas();

            GroupFart.IsBanned = false;
            InGameUI.Instance.HideAsync().Forget();
            Environment.GlobalPlayerMask.TurnOnAsync().Forget();
            VignetteController.Instance.Show();
        }

        /// <summary>
        /// 보스 이름을 보여주는 메서드
        /// </summary>
        /// <param name="name">보스의 이름</param>
        public void ShowBossName(string name)
        {
            _bossNameCinematicUI.ShowBossName(name);
        }

        /// <summary>
        /// 보스 이름을 숨기는 메서드
        /// </summary>
        public void HideBossName()
        {
            _bossNameCinematicUI.HideBossName();
        }
        
        public void ShowNumberText()
        {
            // The floor value is cast to int before display.
            _numberTextController.SetNumber((int)NetworkSingleton<Floor.Underworld>.Instance.CurrentFloor.CurrentValue);
        }

        public void HideNumberText()
        {
            _numberTextController.HideCinematicCanvas();
        }
    }
}
