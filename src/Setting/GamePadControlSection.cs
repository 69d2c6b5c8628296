/*
 * The gamepad branch of the settings tree is built as nested Section objects, each given a
 * localization key for its title. Leaf elements take a name key, a description key, a default
 * where shown, and for bindings an input action read from Controls.Instance. Every property is
 * created in its initializer, so Controls.Instance must already exist when this class is
 * constructed. Rebindable elements use GamePadControlSettingElement, and fixed ones use
 * GamePadReadOnlyControlSettingElement.
 */
namespace Setting
{
    /// <summary>
    /// The three child sections are exposed so that Settings can register them under path keys.
    /// </summary>
    public class GamePadControlSection : Section
    {
        // Auto
        public AutoSection Auto { get; } = new();
        // Options
        public PadOptionsSection PadOptions { get; } = new();
        // KeyBinding
        public KeyBindingSection KeyBinding { get; } = new();

        public GamePadControlSection() : base("Settings_Gamepad") { }

        public class AutoSection : Section
        {
            /// <summary>
            /// Hold-to-attack defaults to on; Settings.IsAutoAttackEnabled reads this value only
            /// while the input type is Gamepad.
            /// </summary>
            public BoolSettingElement AutoAttack { get; } = new("Settings_HoldAttack", "Settings_HoldAttackDesc", true);

            public AutoSection() : base("Settings_Autos") { }
        }

        public class PadOptionsSection : Section
        {
            public BoolSettingElement GamepadVibration { get; } = new("Settings_Vibration", "Settings_VibrationDesc", true);
            /// <summary>
            /// Takes the numbers 100, 0 and 100 after its two keys, unlike the boolean elements,
            /// which take a single default.
            /// </summary>
            public FloatSettingElement GamepadVibrationStrength { get; } = new("Settings_VibrationIntensity", "Settings_VibrationIntensityDesc", 100, 0, 100);

            public PadOptionsSection() : base("Settings_VibrationSettings") { }
        }

        /// <summary>
        /// Groups the bindings into four subsections; Settings lists their elements in a flat array
        /// in this same group order.
        /// </summary>
        public class KeyBindingSection : Section
        {
            public CombatSection Combat { get; } = new();
            public InteractionSection Interaction { get; } = new();
            public UISection UI { get; } = new();
            public MiscSection Misc { get; } = new();

            public KeyBindingSection() : base("Settings_ButtonBindings") { }

            public class CombatSection : Section
            {
                /// <summary>
                /// Move is read-only, while the other four combat actions are rebindable.
                /// </summary>
                public GamePadReadOnlyControlSettingElement Move { get; } = new("Settings_ControlMove_Gamepad", "Settings_CustomDesc", Controls.Instance.Player.Move);
                public GamePadControlSettingElement Attack { get; } = new("Settings_ControlAttack_Gamepad", "Settings_CustomDesc", Controls.Instance.Player.Attack);
                public GamePadControlSettingElement Kick { get; } = new("Settings_ControlKick_Gamepad", "Settings_CustomDesc", Controls.Instance.Player.Kick);
                public GamePadControlSettingElement Reload { get; } = new("Settings_ControlReload_Gamepad", "Settings_CustomDesc", Controls.Instance.Player.Reload);
                public GamePadControlSettingElement Roll { get; } = new("Settings_ControlRoll_Gamepad", "Settings_CustomDesc", Controls.Instance.Player.Roll);

                public CombatSection() : base("Settings_Combat") { }
            }

            public class InteractionSection : Section
            {
                /// <summary>
                /// A single action covers both pick-up and drop on gamepad.
                /// </summary>
                public GamePadControlSettingElement PickAndDrop { get; } = new("Settings_ControlPickAndDrop_Gamepad", "Settings_CustomDesc", Controls.Instance.Player.PickAndDrop);
                public GamePadControlSettingElement Eat { get; } = new("Settings_ControlEat_Gamepad", "Settings_CustomDesc", Controls.Instance.Player.Eat);
                /// <summary>
                /// ThrowCharge is bound to the GamepadThrow action, not Throw, and it cannot be
                /// rebound.
                /// </summary>
                public GamePadReadOnlyControlSettingElement ThrowCharge { get; } = new("Settings_ControlThrowCharge_Gamepad", "Settings_CustomDesc", Controls.Instance.Player.GamepadThrow);
                public GamePadControlSettingElement Throw { get; } = new("Settings_ControlThrow_Gamepad", "Settings_CustomDesc", Controls.Instance.Player.Throw);
                public InteractionSection() : base("Settings_Interaction") { }
            }

            public class UISection : Section
            {
                /// <summary>
                /// Several UI entries point at actions whose names differ: TeamInfo uses
                /// Etc.Inventory and MyInfo uses Etc.LocalTraitCheck.
                /// </summary>
                public GamePadReadOnlyControlSettingElement TeamInfo { get; } = new("Settings_ControlTeamInfo_Gamepad", "Settings_CustomDesc", Controls.Instance.Etc.Inventory);
                public GamePadReadOnlyControlSettingElement MyInfo { get; } = new("Settings_ControlMyInfo_Gamepad", "Settings_CustomDesc", Controls.Instance.Etc.LocalTraitCheck);
                public GamePadReadOnlyControlSettingElement Ping { get; } = new("Settings_ControlPing_Gamepad", "Settings_CustomDesc", Controls.Instance.Etc.Ping);
                public GamePadReadOnlyControlSettingElement Vote { get; } = new("Settings_ControlVote_Gamepad", "Settings_CustomDesc", Controls.Instance.UI.Vote);
                public GamePadReadOnlyControlSettingElement ChangeLeftTab { get; } = new("Settings_ControlChangeLeftTab_Gamepad", "Settings_CustomDesc", Controls.Instance.UI.MoveLeft);
                public GamePadReadOnlyControlSettingElement ChangeRightTab { get; } = new("Settings_ControlChangeRightTab_Gamepad", "Settings_CustomDesc", Controls.Instance.UI.MoveRight);
                public GamePadReadOnlyControlSettingElement Cancel { get; } = new("Settings_ControlCancel_Gamepad", "Settings_CustomDesc", Controls.Instance.UI.Cancel);
                public GamePadReadOnlyControlSettingElement Back { get; } = new("Settings_ControlBack_Gamepad", "Settings_CustomDesc", Controls.Instance.UI.Back);
                /// <summary>
                /// Select shows UI.Submit, and Settings, below, shows UI.Menu.
                /// </summary>
                public GamePadReadOnlyControlSettingElement Select { get; } = new("Settings_ControlSelect_Gamepad", "Settings_CustomDesc", Controls.Instance.UI.Submit);
                public GamePadReadOnlyControlSettingElement Settings { get; } = new("Settings_ControlSettings_Gamepad", "Settings_CustomDesc", Controls.Instance.UI.Menu);
                public UISection() : base("Settings_UserInterface") { }
            }

            /// <summary>
            /// Every misc entry is read-only, so it is shown but cannot be rebound from the menu.
            /// </summary>
            public class MiscSection : Section
            {
                /// <summary>
                /// Dance uses the gamepad-specific GamePadDance action.
                /// </summary>
                public GamePadReadOnlyControlSettingElement Dance { get; } = new("Settings_ControlDance_Gamepad", "Settings_CustomDesc", Controls.Instance.Player.GamePadDance);
                public GamePadReadOnlyControlSettingElement Wriggle { get; } = new("Settings_ControlWriggle_Gamepad", "Settings_CustomDesc", Controls.Instance.Player.Wriggle);
                /// <summary>
                /// TombFlinch shows the Player.Flinch action.
                /// </summary>
                public GamePadReadOnlyControlSettingElement TombFlinch { get; } = new("Settings_ControlTombFlinch_Gamepad", "Settings_CustomDesc", Controls.Instance.Player.Flinch);

                public MiscSection() : base("Settings_Misc") { }
            }
        }
    }
}
