/*
 * A static hub owns the whole settings tree: game, keyboard and gamepad sections. It registers
 * each section and its element list under matching path keys, which the menu panels look up. Save,
 * Load and Reset each walk every element in SectionElements and then refresh InputManager's
 * control cache. Save also writes through GameSaveData. Load runs automatically through Unity's
 * RuntimeInitializeOnLoadMethod.
 */
using System;
using System.Collections.Generic;
using Cysharp.Threading.Tasks;
using UnityEngine;

namespace Setting
{
    public static class Settings
    {
        /// <summary>
        /// With a gamepad, auto-aim is always on; with another input type it follows the keyboard
        /// AutoAiming setting.
        /// </summary>
        public static bool IsAutoAimingEnabled => InputManager.InputType.Value == InputType.Gamepad || KeyboardControl.Auto.AutoAiming.Value.CurrentValue;
        /// <summary>
        /// Each input type reads its own AutoAttack setting, and the gamepad section has no
        /// AutoAiming element.
        /// </summary>
        public static bool IsAutoAttackEnabled => InputManager.InputType.Value == InputType.Gamepad ? GamePadControl.Auto.AutoAttack.Value.CurrentValue : KeyboardControl.Auto.AutoAttack.Value.CurrentValue;

        // Settings
        // Game
        public static GameSection Game { get; } = new();
        // Keyboard
        public static KeyboardControlSection KeyboardControl { get; } = new();
        // Gamepad
        public static GamePadControlSection GamePadControl { get; } = new();

        /// <summary>
        /// Keys here must match SectionElements exactly, since GetSectionElement indexes both.
        /// </summary>
        public static Dictionary<string, Section> Sections { get; } = new()
        {
            // Game
            {"Game/Accessibility", Game.Accessibility},
            {"Game/Audio", Game.Audio},
            {"Game/Graphic", Game.Graphic},

            // Keyboard
            {"KeyboardControl/KeyboardAuto", KeyboardControl.Auto },
            {"KeyboardControl/KeyboardBinding", KeyboardControl.KeyBinding },

            // GamePad
            {"GamePadControl/GamePadAuto", GamePadControl.Auto },
            {"GamePadControl/PadOptionsSection", GamePadControl.PadOptions },
            {"GamePadControl/GamePadBinding", GamePadControl.KeyBinding }
        };

        /// <summary>
        /// Only elements listed here are saved, loaded and reset, so a new setting must be added
        /// both to its section class and to this array.
        /// </summary>
        public static Dictionary<string, ISettingElement[]> SectionElements { get; } = new()
        {
            //設定項目パス, 設定
            // Game
            {"Game/Accessibility", new ISettingElement[]
                {
                    Game.Accessibility.ControlGuide, Game.Accessibility.ScreenShake
                }
            },
            {"Game/Audio", new ISettingElement[]
                {
                    Game.Audio.Master, Game.Audio.Music, Game.Audio.Effects
                }
            },
            {"Game/Graphic", new ISettingElement[]
                {
                    Game.Graphic.Fullscreen, Game.Graphic.Brightness, Game.Graphic.VSync, Game.Graphic.FlashBrightness
                }
            },

            //Keyboard
            {"KeyboardControl/KeyboardAuto", new ISettingElement[]
                {
                    KeyboardControl.Auto.AutoAiming, KeyboardControl.Auto.AutoAttack
                }
            },
            {"KeyboardControl/KeyboardBinding", new ISettingElement[]
                {
                    // Combat
                    KeyboardControl.KeyBinding.Combat.Move, KeyboardControl.KeyBinding.Combat.Attack, KeyboardControl.KeyBinding.Combat.Kick, KeyboardControl.KeyBinding.Combat.Reload, KeyboardControl.KeyBinding.Combat.Roll, 
                    // Interaction
                    KeyboardControl.KeyBinding.Interaction.Pickup, KeyboardControl.KeyBinding.Interaction.Drop, KeyboardControl.KeyBinding.Interaction.ThrowCharge, KeyboardControl.KeyBinding.Interaction.Throw, KeyboardControl.KeyBinding.Interaction.ThrowCancel, KeyboardControl.KeyBinding.Interaction.Eat,
                    // UI
                    KeyboardControl.KeyBinding.UI.TeamInfo, KeyboardControl.KeyBinding.UI.MyInfo, KeyboardControl.KeyBinding.UI.Ping, KeyboardControl.KeyBinding.UI.Vote, KeyboardControl.KeyBinding.UI.ChangeLeftTab, KeyboardControl.KeyBinding.UI.ChangeRightTab, KeyboardControl.KeyBinding.UI.Cancel, KeyboardControl.KeyBinding.UI.Back, KeyboardControl.KeyBinding.UI.Settings,
                    // Misc
                    KeyboardControl.KeyBinding.Misc.Dance1, KeyboardControl.KeyBinding.Misc.Dance2, KeyboardControl.KeyBinding.Misc.Dance3, KeyboardControl.KeyBinding.Misc.Wriggle, KeyboardControl.KeyBinding.Misc.TombFlinch
                }
            },

            //GamePad
            {"GamePadControl/GamePadAuto", new ISettingElement[]
                {
                    GamePadControl.Auto.AutoAttack,
                }
            },
            {"GamePadControl/PadOptionsSection", new ISettingElement[]
                {
                    GamePadControl.PadOptions.GamepadVibration, GamePadControl.PadOptions.GamepadVibrationStrength
                }
            },
            {"GamePadControl/GamePadBinding", new ISettingElement[]
                {
                    // Combat
                    GamePadControl.KeyBinding.Combat.Move, GamePadControl.KeyBinding.Combat.Attack, GamePadControl.KeyBinding.Combat.Kick, GamePadControl.KeyBinding.Combat.Reload, GamePadControl.KeyBinding.Combat.Roll, 
                    // Interaction
                    GamePadControl.KeyBinding.Interaction.PickAndDrop, GamePadControl.KeyBinding.Interaction.Eat, GamePadControl.KeyBinding.Interaction.Throw, GamePadControl.KeyBinding.Interaction.ThrowCharge, 
                    // UI
                    GamePadControl.KeyBinding.UI.TeamInfo, GamePadControl.KeyBinding.UI.MyInfo, GamePadControl.KeyBinding.UI.Ping, GamePadControl.KeyBinding.UI.Vote, GamePadControl.KeyBinding.UI.ChangeLeftTab, GamePadControl.KeyBinding.UI.ChangeRightTab, GamePadControl.KeyBinding.UI.Select, GamePadControl.KeyBinding.UI.Cancel, GamePadControl.KeyBinding.UI.Back, GamePadControl.KeyBinding.UI.Settings,
                    // Misc
                    GamePadControl.KeyBinding.Misc.Dance, GamePadControl.KeyBinding.Misc.Wriggle, GamePadControl.KeyBinding.Misc.TombFlinch
                }
            }
        };

        [RuntimeInitializeOnLoadMethod]
        static void Initialize()
        {
            // Reaching this static class first runs the initializers that build the tree, so every
            // element exists before Load touches it.
            Load();
        }

        public static (Section, ISettingElement[]) GetSectionElement(string path)
        {
            // A path missing from either dictionary makes the indexer throw KeyNotFoundException.
            return (Sections[path], SectionElements[path]);
        }

        public static void Save()
        {
            foreach (var sectionElements in SectionElements.Values)
            {
                foreach (var element in sectionElements)
                {
                    element.Save();
                }
            }

            // The cache is refreshed after every element has applied its value and before the data
            // is written.
            InputManager.CacheControls();

            GameSaveData.SaveSettings();
        }

        /// <summary>
        /// Unlike Save, this pass does not call GameSaveData.SaveSettings.
        /// </summary>
        static void Load()
        {
            foreach (var sectionElements in SectionElements.Values)
            {
                foreach (var element in sectionElements)
                {
                    element.Load();
                }
            }

            InputManager.CacheControls();
        }

        /// <summary>
        /// Runs the same pass as startup.
        /// </summary>
        public static void Reload()
        {
            Load();
        }

        public static void Reset()
        {
            foreach (var sectionElements in SectionElements.Values)
            {
                foreach (var element in sectionElements)
                {
                    element.Reset();
                }
            }

            // UniTask.Create runs the delegate until its first await and then returns. The Save
            // call below therefore runs first, its own CacheControls included, and this
            // CacheControls runs again on the next frame.
            UniTask.Create(async () =>
            {
                // すべてのrebindOperationを待機するためにワンフレーム待つ
                await UniTask.Yield();
                InputManager.CacheControls();
            }).Forget();

            // Resetting also persists the defaults at once; there is no separate confirm step in
            // this method.
            Save();
        }
    }
}
