/*
 * Arranges the setting elements into a tree of named sections whose NameID values are localization
 * keys. GameSection groups accessibility, audio and graphics options. KeyboardControlSection
 * groups automatic behaviors and key bindings, with the bindings split into combat, interaction,
 * UI and misc. Every element is created by a property initializer, so building a top-level section
 * builds its whole subtree and runs each element's constructor then, such as FloatSettingElement
 * loading from PlayerPrefs. The binding sections read Controls.Instance while they are
 * constructed, so it must be usable before KeyboardControlSection is built.
 */
using UnityEngine;

namespace Setting
{
    /// <summary>
    /// Base for every section; it holds only the key passed in by the subclass constructor.
    /// </summary>
    public abstract class Section
    {
        public string NameID { get; }

        protected Section(string nameID)
        {
            NameID = nameID;
        }
    }
    
    /// <summary>
    /// Top-level section whose three subsections are created along with it.
    /// </summary>
    public class GameSection : Section
    {
        /// <summary>
        /// Property initializers run in declaration order, so Accessibility is built first, then
        /// Audio, then Graphic, each loading its own elements.
        /// </summary>
        public AccessibilitySection Accessibility { get; } = new();
        public AudioSection Audio { get; } = new();
        public GraphicSection Graphic { get; } = new();
        
        public GameSection() : base("Setting_Game")
        {
        }

        public class AccessibilitySection : Section
        {
            /// <summary>
            /// Both accessibility toggles default to on.
            /// </summary>
            public BoolSettingElement ControlGuide { get; } = new("Settings_ShowKey", "Settings_ShowKeyDesc", true);
            public BoolSettingElement ScreenShake { get; } = new("Settings_ScreenShake", "Settings_ScreenShakeDesc", true);

            public AccessibilitySection() : base("Settings_Accessibility")
            {
            } 
        }

        public class AudioSection : Section
        {
            /// <summary>
            /// Volumes use a 0 to 100 range, so the slider UI shows them as whole numbers such as
            /// 80. Each volume is clamped and loaded from PlayerPrefs under its name key when this
            /// section is built.
            /// </summary>
            public FloatSettingElement Master { get; } = new("Settings_MainVolume", "Settings_MainVolumeDesc", 80f, minValue: 0, maxValue:100);
            public FloatSettingElement Music { get; } = new("Settings_MusicVolume", "Settings_MusicVolumeDesc", 100f, minValue: 0, maxValue:100);
            public FloatSettingElement Effects { get; } = new("Settings_AmbienceVolume", "Settings_AmbienceVolumeDesc", 100f, minValue: 0, maxValue:100);

            public AudioSection() : base("Setting_Audio")
            {
            }
        }

        public class GraphicSection : Section
        {
            /// <summary>
            /// This element reads the current screen mode instead of PlayerPrefs, so its default
            /// follows the window mode at construction.
            /// </summary>
            public FullScreenBoolSettingElement Fullscreen { get; }
                = new("Settings_FullScreen", "Settings_FullScreenDesc");

            /// <summary>
            /// Brightness starts at 50, the middle of its 0 to 100 range, unless PlayerPrefs
            /// already holds a value under its key.
            /// </summary>
            public FloatSettingElement Brightness { get; } = new("Settings_Brightness", "Settings_BrightnessDesc", 50f, minValue: 0, maxValue:100);
            public BoolSettingElement VSync { get; } = new("Settings_Vsync", "Settings_VsyncDesc", true);
            /// <summary>
            /// Unlike VSync, flash brightness defaults to off.
            /// </summary>
            public BoolSettingElement FlashBrightness { get; } = new("Settings_FlashBrightness", "Settings_FlashBrightnessDesc", false);

            public GraphicSection() : base("Setting_Graphics")
            {
            }
        }
    }
    
    /// <summary>
    /// Top-level section for keyboard options; its auto toggles and binding subsections are built
    /// along with it.
    /// </summary>
    public class KeyboardControlSection : Section
    {
        public AutoSection Auto { get; } = new();
        public KeyBindingSection KeyBinding { get; } = new();
        
        public KeyboardControlSection() : base("Settings_Keyboard")
        {
        }

        public class AutoSection : Section
        {
            /// <summary>
            /// No default is passed here, so AutoAiming takes the default declared by
            /// BoolSettingElement's constructor, while AutoAttack starts on.
            /// </summary>
            public BoolSettingElement AutoAiming { get; } = new ("Settings_AutoAim", "Settings_AutoAimDesc");
            public BoolSettingElement AutoAttack { get; } = new ("Settings_HoldAttack", "Settings_HoldAttackDesc", true);
            public AutoSection() : base("Settings_Autos")
            {
            }
        }

        /// <summary>
        /// Groups the keyboard bindings; every binding below shares the Settings_CustomDesc
        /// description key.
        /// </summary>
        public class KeyBindingSection : Section
        {
            public CombatSection Combat { get; } = new();
            public InteractionSection Interaction { get; } = new();
            public UISection UI { get; } = new();
            public MiscSection Misc { get; } = new();
            public KeyBindingSection() : base("Settings_Keybindings")
            {
            }

            /// <summary>
            /// All combat bindings come from the Player action map.
            /// </summary>
            public class CombatSection : Section
            {
                /// <summary>
                /// Move uses the read-only element kind while the other combat actions use
                /// KeyboardControlSettingElement; each element receives the InputAction it shows.
                /// </summary>
                public KeyboardReadOnlyControlSettingElement Move { get; } =
                    new("Settings_ControlMove_Keyboard", "Settings_CustomDesc", Controls.Instance.Player.Move);

                public KeyboardControlSettingElement Attack { get; } =
                    new("Settings_ControlAttack_Keyboard", "Settings_CustomDesc", Controls.Instance.Player.Attack);

                public KeyboardControlSettingElement Kick { get; } =
                    new("Settings_ControlKick_Keyboard", "Settings_CustomDesc", Controls.Instance.Player.Kick);

                public KeyboardControlSettingElement Reload { get; } = new("Settings_ControlReload_Keyboard",
                    "Settings_CustomDesc", Controls.Instance.Player.Reload);

                public KeyboardControlSettingElement Roll { get; } = new("Settings_ControlRoll_Keyboard",
                    "Settings_CustomDesc", Controls.Instance.Player.Roll);

                public CombatSection() : base("Settings_Combat")
                {
                }
            }

            /// <summary>
            /// Every interaction binding comes from the Player action map and uses
            /// KeyboardControlSettingElement.
            /// </summary>
            public class InteractionSection : Section
            {
                public KeyboardControlSettingElement Pickup { get; } = new("Settings_ControlPick_Keyboard",
                    "Settings_CustomDesc", Controls.Instance.Player.Pickup);

                public KeyboardControlSettingElement Drop { get; } =
                    new("Settings_ControlDrop_Keyboard", "Settings_CustomDesc", Controls.Instance.Player.Drop);

                public KeyboardControlSettingElement ThrowCharge { get; } = new("Settings_ControlThrowCharge_Keyboard",
                    "Settings_CustomDesc", Controls.Instance.Player.ThrowCharge);

                public KeyboardControlSettingElement Throw { get; } =
                    new("Settings_ControlThrow_Keyboard", "Settings_CustomDesc", Controls.Instance.Player.Throw);

                public KeyboardControlSettingElement ThrowCancel { get; } = new("Settings_ControlThrowCancel_Keyboard",
                    "Settings_CustomDesc", Controls.Instance.Player.ThrowCancel);

                public KeyboardControlSettingElement Eat { get; } =
                    new("Settings_ControlEat_Keyboard", "Settings_CustomDesc", Controls.Instance.Player.Eat);

                public InteractionSection() : base("Settings_Interaction")
                {
                }
            }

            public class UISection : Section
            {
                /// <summary>
                /// TeamInfo and MyInfo are bound to Etc.Inventory and Etc.LocalTraitCheck, and Ping
                /// to Etc.Ping; the rest of this group uses the UI map.
                /// </summary>
                public KeyboardControlSettingElement TeamInfo { get; } = new("Settings_ControlTeamInfo_Keyboard",
                    "Settings_CustomDesc", Controls.Instance.Etc.Inventory);

                public KeyboardControlSettingElement MyInfo { get; } = new("Settings_ControlMyInfo_Keyboard",
                    "Settings_CustomDesc", Controls.Instance.Etc.LocalTraitCheck);

                public KeyboardControlSettingElement Ping { get; } =
                    new("Settings_ControlPing_Keyboard", "Settings_CustomDesc", Controls.Instance.Etc.Ping);

                public KeyboardControlSettingElement Vote { get; } =
                    new("Settings_ControlVote_Keyboard", "Settings_CustomDesc", Controls.Instance.UI.Vote);

                /// <summary>
                /// The tab, cancel, back and settings actions are shown with the read-only element
                /// kind.
                /// </summary>
                public KeyboardReadOnlyControlSettingElement ChangeLeftTab { get; } = new(
                    "Settings_ControlChangeLeftTab_Keyboard", "Settings_CustomDesc", Controls.Instance.UI.MoveLeft);

                public KeyboardReadOnlyControlSettingElement ChangeRightTab { get; } = new(
                    "Settings_ControlChangeRightTab_Keyboard", "Settings_CustomDesc", Controls.Instance.UI.MoveRight);

                public KeyboardReadOnlyControlSettingElement Cancel { get; } = new("Settings_ControlCancel_Keyboard",
                    "Settings_CustomDesc", Controls.Instance.UI.Cancel);

                public KeyboardReadOnlyControlSettingElement Back { get; } = new("Settings_ControlBack_Keyboard",
                    "Settings_CustomDesc", Controls.Instance.UI.Back);

                public KeyboardReadOnlyControlSettingElement Settings { get; } = new("Settings_ControlSettings_Keyboard",
                    "Settings_CustomDesc", Controls.Instance.UI.Menu);

                public UISection() : base("Settings_UserInterface")
                {
                }
            }

            /// <summary>
            /// The three dance actions use KeyboardControlSettingElement.
            /// </summary>
            public class MiscSection : Section
            {
                public KeyboardControlSettingElement Dance1 { get; } = new("Settings_ControlDance1_Keyboard",
                    "Settings_CustomDesc", Controls.Instance.Player.Dance1);
                public KeyboardControlSettingElement Dance2 { get; } = new("Settings_ControlDance2_Keyboard",
                    "Settings_CustomDesc", Controls.Instance.Player.Dance2);
                public KeyboardControlSettingElement Dance3 { get; } = new("Settings_ControlDance3_Keyboard",
                    "Settings_CustomDesc", Controls.Instance.Player.Dance3);
                
                /// <summary>
                /// Wriggle and TombFlinch use the read-only kind, and TombFlinch is bound to the
                /// Player map's Flinch action.
                /// </summary>
                public KeyboardReadOnlyControlSettingElement Wriggle { get; } = new("Settings_ControlWriggle_Keyboard",
                    "Settings_CustomDesc", Controls.Instance.Player.Wriggle);
                
                public KeyboardReadOnlyControlSettingElement TombFlinch { get; } = new("Settings_ControlTombFlinch_Keyboard",
                    "Settings_CustomDesc", Controls.Instance.Player.Flinch);

                public MiscSection() : base("Settings_Misc")
                {
                }
            }
        }
    }
}
