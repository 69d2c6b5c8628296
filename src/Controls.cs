/*
 * Builds the game's input action asset at run time from the text table Layout: the constructor
 * turns each row into the Input System's JSON form and loads it with InputActionAsset.FromJson.
 * The Player, UI and Etc properties wrap the asset's maps in small structs that look each action
 * up by name on every read, so the names in those structs, in SetCallbacks and in Layout must
 * agree. SetCallbacks wires one Player map receiver and keeps each action's current delegate in
 * the shared Callbacks dictionary, because the structs are rebuilt on every read and cannot hold
 * it.
 */
using System;
using System.Linq;
using UnityEngine.InputSystem;

/// <summary>
/// The game's input actions, in the shape of an Input System generated class: one asset with the
/// Player, UI and Etc maps, each action reachable by name, and the Player map's callbacks routed to
/// an IPlayerActions receiver. Instance is the one set the whole game reads and rebinds.
/// </summary>
public class Controls : IDisposable
{
    // Map name, then each action as name:type:default bindings (keyboard/mouse in the "PC" group,
    // gamepad in "Gamepad"; a trailing * adds "Rebindable", the ones the settings let the player
    // rebind; a "2DVector" binding is the WASD composite).
    private static readonly string[][] Layout =
    {
        new[]
        {
            "Player", "Move:Value:2DVector|<Gamepad>/leftStick", "Attack:Button:<Mouse>/leftButton*|<Gamepad>/rightTrigger*",
            "Pickup:Button:<Keyboard>/e*", "Drop:Button:<Keyboard>/q*", "ThrowCharge:Button:<Mouse>/rightButton*",
            "Kick:Button:<Keyboard>/f*|<Gamepad>/buttonWest*", "Reload:Button:<Keyboard>/r*|<Gamepad>/buttonNorth*",
            "Roll:Button:<Keyboard>/space*|<Gamepad>/buttonEast*", "Eat:Button:<Keyboard>/c*|<Gamepad>/leftShoulder*",
            "GamepadThrow:Value:<Gamepad>/rightStick", "ThrowCancel:Button:<Keyboard>/escape*|<Gamepad>/buttonEast",
            "Throw:Button:<Gamepad>/leftTrigger*", "Look:Value:<Gamepad>/rightStick", "LookRight:Value:<Gamepad>/rightStick",
            "Dance1:Button:<Keyboard>/1*", "Dance2:Button:<Keyboard>/2*", "Dance3:Button:<Keyboard>/3*",
            "GamePadDance:Button:<Gamepad>/dpad/down", "Flinch:Button:<Keyboard>/space|<Gamepad>/buttonSouth",
            "Wriggle:Button:<Keyboard>/space|<Gamepad>/buttonSouth", "PickAndDrop:Button:<Gamepad>/buttonSouth*",
        },
        new[]
        {
            "UI", "Navigate:Value:2DVector|<Gamepad>/leftStick", "Point:Value:<Mouse>/position",
            "Click:Button:<Mouse>/leftButton", "Submit:Button:<Keyboard>/enter|<Gamepad>/buttonSouth",
            "Cancel:Button:<Keyboard>/escape|<Gamepad>/buttonEast", "Back:Button:<Keyboard>/escape|<Gamepad>/buttonEast",
            "Menu:Button:<Keyboard>/escape|<Gamepad>/start", "MoveLeft:Button:<Keyboard>/q|<Gamepad>/leftShoulder",
            "MoveRight:Button:<Keyboard>/e|<Gamepad>/rightShoulder", "Refresh:Button:<Keyboard>/f5|<Gamepad>/buttonNorth",
            "Reset:Button:<Keyboard>/backspace|<Gamepad>/buttonWest", "Vote:Button:<Keyboard>/v*|<Gamepad>/select",
            "CopyLobbyCode:Button:<Keyboard>/c",
        },
        new[]
        {
            "Etc", "Inventory:Button:<Keyboard>/tab*|<Gamepad>/select", "LocalTraitCheck:Button:<Keyboard>/leftAlt*",
            "Ping:Button:<Mouse>/middleButton*|<Gamepad>/rightStickPress",
        },
    };

    // After Layout: static fields start in order, and the constructor reads Layout.
    public static Controls Instance { get; } = new();

    /// <summary>
    /// Built once by the constructor; Enable, Disable and Dispose act on this whole asset, all
    /// three maps at once.
    /// </summary>
    public InputActionAsset asset { get; }
    /// <summary>
    /// A fresh wrapper on each read; FindActionMap with true throws when no map of that name
    /// exists, so a map renamed in Layout fails here instead of yielding null.
    /// </summary>
    public PlayerActions Player => new(asset.FindActionMap("Player", true));
    public UIActions UI => new(asset.FindActionMap("UI", true));
    public EtcActions Etc => new(asset.FindActionMap("Etc", true));

    public Controls()
    {
        // Deferred LINQ: nothing is split until the serializer enumerates it. Each entry splits as
        // name:type:paths, and the limit of 3 keeps everything after the second colon as one
        // string, e.g. "Kick:Button:<Keyboard>/f*|<Gamepad>/buttonWest*" gives name Kick, type
        // Button and paths "<Keyboard>/f*|<Gamepad>/buttonWest*".
        var maps = Layout.Select(map => new
        {
            name = map[0],
            actions = map.Skip(1).Select(a => new { name = a.Split(':')[0], type = a.Split(':')[1] }),
            bindings = map.Skip(1).SelectMany(a => Bindings(a.Split(':')[0], a.Split(':', 3)[2])),
        });
        // The anonymous objects serialize under their property names, giving { name, maps: [ {
        // name, actions: [ { name, type } ], bindings: [...] } ] }, the shape FromJson reads.
        asset = InputActionAsset.FromJson(System.Text.Json.JsonSerializer.Serialize(new { name = "Controls", maps }));
    }

    /// <summary>
    /// Each '|' part becomes one binding, or five for the 2DVector marker (the composite and its W,
    /// S, A, D parts, all in PC). For "&lt;Gamepad&gt;/buttonWest*" on Kick: path
    /// "&lt;Gamepad&gt;/buttonWest", id "Kick:&lt;Gamepad&gt;/buttonWest", groups
    /// "Gamepad;Rebindable"; the same path without * gets only "Gamepad". Any path not starting
    /// with &lt;Gamepad&gt;, mouse ones included, goes to PC.
    /// </summary>
    private static object[] Bindings(string action, string paths) =>
        paths.Split('|').SelectMany(path => path != "2DVector"
            ? new object[] { new { action, id = $"{action}:{path.TrimEnd('*')}", path = path.TrimEnd('*'),
                groups = (path.StartsWith("<Gamepad>") ? "Gamepad" : "PC") + (path.EndsWith('*') ? ";Rebindable" : "") } }
            : new object[]
            {
                new { action, path = "2DVector", name = "WASD", isComposite = true },
                new { action, path = "<Keyboard>/w", name = "up", isPartOfComposite = true, groups = "PC" },
                new { action, path = "<Keyboard>/s", name = "down", isPartOfComposite = true, groups = "PC" },
                new { action, path = "<Keyboard>/a", name = "left", isPartOfComposite = true, groups = "PC" },
                new { action, path = "<Keyboard>/d", name = "right", isPartOfComposite = true, groups = "PC" },
            }).ToArray();

    public void Enable() => asset.Enable();
    public void Disable() => asset.Disable();
    /// <summary>
    /// Unity's Object.Destroy removes the asset at the end of the current frame, not at once.
    /// </summary>
    public void Dispose() => UnityEngine.Object.Destroy(asset);

    /// <summary>
    /// Holds only the map, so Controls.Player can cheaply build a new one per read; per-action
    /// state lives in the static Callbacks instead.
    /// </summary>
    public readonly struct PlayerActions
    {
        private readonly InputActionMap _map;
        public PlayerActions(InputActionMap map) => _map = map;

        /// <summary>
        /// Each property indexes the map by name on every read; the string must match the action's
        /// name in Layout.
        /// </summary>
        public InputAction Move => _map["Move"];
        public InputAction Attack => _map["Attack"];
        public InputAction Pickup => _map["Pickup"];
        public InputAction Drop => _map["Drop"];
        public InputAction ThrowCharge => _map["ThrowCharge"];
        public InputAction Kick => _map["Kick"];
        public InputAction Reload => _map["Reload"];
        public InputAction Roll => _map["Roll"];
        public InputAction Eat => _map["Eat"];
        public InputAction GamepadThrow => _map["GamepadThrow"];
        public InputAction ThrowCancel => _map["ThrowCancel"];
        public InputAction Throw => _map["Throw"];
        public InputAction Look => _map["Look"];
        public InputAction LookRight => _map["LookRight"];
        public InputAction Dance1 => _map["Dance1"];
        public InputAction Dance2 => _map["Dance2"];
        public InputAction Dance3 => _map["Dance3"];
        public InputAction GamePadDance => _map["GamePadDance"];
        public InputAction Flinch => _map["Flinch"];
        public InputAction Wriggle => _map["Wriggle"];
        public InputAction PickAndDrop => _map["PickAndDrop"];

        public void Enable() => _map.Enable();
        public void Disable() => _map.Disable();
        public bool enabled => _map.enabled;

        /// <summary>
        /// Routes every action's started, performed and canceled to the receiver's On&lt;Action&gt;;
        /// the previous receiver is dropped, and null leaves none.
        /// </summary>
        public void SetCallbacks(IPlayerActions instance)
        {
            // Walks the map's own actions, so each action in Layout's Player row gets a handler.
            foreach (var action in _map.actions)
            {
                // Remove both fetches and clears the earlier delegate, so calling SetCallbacks
                // again never leaves the old receiver subscribed.
                if (Callbacks.Remove(action, out var previous))
                {
                    action.started -= previous;
                    action.performed -= previous;
                    action.canceled -= previous;
                }

                // With null the old handlers are already gone and nothing is added, leaving the
                // action without a receiver.
                if (instance == null) continue;
                // PickAndDrop is the default arm, so an action whose name is not listed also goes
                // to OnPickAndDrop.
                Action<InputAction.CallbackContext> callback = action.name switch
                {
                    "Move" => instance.OnMove, "Attack" => instance.OnAttack, "Pickup" => instance.OnPickup,
                    "Drop" => instance.OnDrop, "ThrowCharge" => instance.OnThrowCharge, "Kick" => instance.OnKick,
                    "Reload" => instance.OnReload, "Roll" => instance.OnRoll, "Eat" => instance.OnEat,
                    "GamepadThrow" => instance.OnGamepadThrow, "ThrowCancel" => instance.OnThrowCancel,
                    "Throw" => instance.OnThrow, "Look" => instance.OnLook, "LookRight" => instance.OnLookRight,
                    "Dance1" => instance.OnDance1, "Dance2" => instance.OnDance2, "Dance3" => instance.OnDance3,
                    "GamePadDance" => instance.OnGamePadDance, "Flinch" => instance.OnFlinch,
                    "Wriggle" => instance.OnWriggle, _ => instance.OnPickAndDrop,
                };
                // One delegate for all three phases; a receiver can tell them apart by
                // context.phase.
                action.started += callback;
                action.performed += callback;
                action.canceled += callback;
                // Stored after subscribing so the next call can unsubscribe exactly this delegate.
                Callbacks[action] = callback;
            }
        }
    }

    /// <summary>
    /// Static fields start in textual order, so this is set only after Instance has been built; the
    /// constructor must not touch it.
    /// </summary>
    private static readonly System.Collections.Generic.Dictionary<InputAction, Action<InputAction.CallbackContext>>
        Callbacks = new();

    /// <summary>
    /// Same pattern as PlayerActions without SetCallbacks, so its actions' events are wired
    /// directly on each InputAction.
    /// </summary>
    public readonly struct UIActions
    {
        private readonly InputActionMap _map;
        public UIActions(InputActionMap map) => _map = map;

        public InputAction Navigate => _map["Navigate"];
        public InputAction Point => _map["Point"];
        public InputAction Click => _map["Click"];
        public InputAction Submit => _map["Submit"];
        public InputAction Cancel => _map["Cancel"];
        public InputAction Back => _map["Back"];
        public InputAction Menu => _map["Menu"];
        public InputAction MoveLeft => _map["MoveLeft"];
        public InputAction MoveRight => _map["MoveRight"];
        public InputAction Refresh => _map["Refresh"];
        public InputAction Reset => _map["Reset"];
        public InputAction Vote => _map["Vote"];
        public InputAction CopyLobbyCode => _map["CopyLobbyCode"];

        public void Enable() => _map.Enable();
        public void Disable() => _map.Disable();
    }

    public readonly struct EtcActions
    {
        private readonly InputActionMap _map;
        public EtcActions(InputActionMap map) => _map = map;

        public InputAction Inventory => _map["Inventory"];
        public InputAction LocalTraitCheck => _map["LocalTraitCheck"];
        public InputAction Ping => _map["Ping"];

        public void Enable() => _map.Enable();
        public void Disable() => _map.Disable();
    }

    public interface IPlayerActions
    {
        void OnMove(InputAction.CallbackContext context);
        void OnAttack(InputAction.CallbackContext context);
        void OnPickup(InputAction.CallbackContext context);
        void OnDrop(InputAction.CallbackContext context);
        void OnThrowCharge(InputAction.CallbackContext context);
        void OnKick(InputAction.CallbackContext context);
        void OnReload(InputAction.CallbackContext context);
        void OnRoll(InputAction.CallbackContext context);
        void OnEat(InputAction.CallbackContext context);
        void OnGamepadThrow(InputAction.CallbackContext context);
        void OnThrowCancel(InputAction.CallbackContext context);
        void OnThrow(InputAction.CallbackContext context);
        void OnLook(InputAction.CallbackContext context);
        void OnLookRight(InputAction.CallbackContext context);
        void OnDance1(InputAction.CallbackContext context);
        void OnDance2(InputAction.CallbackContext context);
        void OnDance3(InputAction.CallbackContext context);
        void OnGamePadDance(InputAction.CallbackContext context);
        void OnFlinch(InputAction.CallbackContext context);
        void OnWriggle(InputAction.CallbackContext context);
        void OnPickAndDrop(InputAction.CallbackContext context);
    }
}
