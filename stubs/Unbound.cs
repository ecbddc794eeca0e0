// Stand-in for UnboundLib, the modding library: game-mode hooks that the host triggers, network
// calls by method name, the mod menu and credits, and player skins.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Photon.Pun;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using UnboundLib.Utils.UI;

namespace UnboundLib
{
    public static class Unbound
    {
        static readonly Dictionary<string, (UnityAction open, Action<GameObject> build)> menus = new Dictionary<string, (UnityAction, Action<GameObject>)>();

        // Mod name: the names credited, the link texts and the links.
        public static readonly Dictionary<string, string[][]> Credits = new Dictionary<string, string[][]>();

        public static void RegisterCredits(string modName, string[] credits, string[] linkTexts, string[] linkURLs)
        {
            Credits[modName] = new[] { credits, linkTexts, linkURLs };
        }

        public static void RegisterMenu(string name, UnityAction buttonAction, Action<GameObject> guiAction,
            GameObject? parent = null, bool showInPauseMenu = false)
        {
            // parent and showInPauseMenu are ignored, and no button is added to any menu as
            // UnboundLib does; the two actions wait until OpenMenu runs them.
            menus[name] = (buttonAction, guiAction);
        }

        // What the mod options do when a player picks this mod: its controls land in MenuHandler.Controls.
        public static GameObject OpenMenu(string name)
        {
            var menu = new GameObject(name + " Menu");
            MenuHandler.Controls.Clear();
            menus[name].open();
            menus[name].build(menu);
            return menu;
        }
    }
}

namespace UnboundLib.Extensions
{
    public static class PlayerExtensions
    {
        // The skin a player wears: its team's, as no player here picks another.
        public static int colorID(this Player player) { return player.teamID; }
    }
}

namespace UnboundLib.Utils
{
    public static class ExtraPlayerSkins
    {
        static readonly (string name, Color color)[] skins =
        {
            ("Orange", new Color(1f, 0.55f, 0.1f)), ("Blue", new Color(0.2f, 0.5f, 1f)),
            ("Red", new Color(0.95f, 0.2f, 0.2f)), ("Green", new Color(0.3f, 0.85f, 0.3f)),
        };

        /// <summary>
        /// Only four skins exist here and colorID wraps round them by modulo, so 5 gives Blue; of
        /// the skin's colours only winText is filled in.
        /// </summary>
        public static PlayerSkin GetPlayerSkinColors(int colorID) { return new PlayerSkin { winText = skins[colorID % skins.Length].color }; }
        public static string GetTeamColorName(int colorID) { return skins[colorID % skins.Length].name; }
    }
}

namespace UnboundLib.Utils.UI
{
    public static class MenuHandler
    {
        // A control as the player sees it: its label, its value (a toggle's is 1 or 0) and what it does.
        public sealed class Control
        {
            public string Kind = "", Label = "";
            public float Value, Min, Max;
            internal Action<float>? changed;
            internal UnityAction? clicked;

            public void Set(float value)
            {
                Value = Mathf.Clamp(value, Min, Max);
                changed?.Invoke(Value);
            }

            public void Press() { clicked?.Invoke(); }
        }

        public static readonly List<Control> Controls = new List<Control>();

        static GameObject Add(GameObject parent, Control control, int fontSize, bool forceUpper, out TextMeshProUGUI visual)
        {
            var go = new GameObject(control.Label);
            go.transform.SetParent(parent.transform);
            visual = go.AddComponent<TextMeshProUGUI>();
            visual.text = forceUpper ? control.Label.ToUpperInvariant() : control.Label;
            visual.fontSize = fontSize;
            Controls.Add(control);
            return go;
        }

        public static GameObject CreateText(string text, GameObject parent, out TextMeshProUGUI visual, int fontSize = 60,
            bool forceUpper = true, Color? color = null)
        {
            GameObject go = Add(parent, new Control { Kind = "text", Label = text }, fontSize, forceUpper, out visual);
            if (color != null) visual.color = color.Value;
            return go;
        }

        public static GameObject CreateToggle(bool value, string text, GameObject parent, UnityAction<bool> onValueChangedAction,
            int fontSize = 60, bool forceUpper = true)
        {
            // No Toggle component is made, unlike UnboundLib; the toggle is only a Control, whose
            // Set calls the action with true for any value above 0.5.
            return Add(parent, new Control { Kind = "toggle", Label = text, Value = value ? 1f : 0f, Max = 1f,
                changed = v => onValueChangedAction(v > 0.5f) }, fontSize, forceUpper, out _);
        }

        public static GameObject CreateSlider(string text, GameObject parent, int fontSize, float minValue, float maxValue,
            float defaultValue, UnityAction<float> onValueChangedAction, out Slider slider, bool wholeNumbers = false,
            Color? sliderColor = null, Slider.Direction direction = Slider.Direction.LeftToRight, bool forceUpper = true)
        {
            var control = new Control { Kind = "slider", Label = text, Value = defaultValue, Min = minValue, Max = maxValue };
            GameObject go = Add(parent, control, fontSize, forceUpper, out _);
            Slider s = slider = go.AddComponent<Slider>();
            s.minValue = minValue; s.maxValue = maxValue; s.value = defaultValue;
            s.wholeNumbers = wholeNumbers; s.direction = direction;
            control.changed = v => { s.value = v; onValueChangedAction(v); };
            return go;
        }

        public static GameObject CreateButton(string text, GameObject parent, UnityAction onClickAction, int fontSize = 60,
            bool forceUpper = true)
        {
            return Add(parent, new Control { Kind = "button", Label = text, clicked = onClickAction }, fontSize, forceUpper, out _);
        }
    }
}

namespace UnboundLib.GameModes
{
    public interface IGameModeHandler { }

    public static class GameModeHooks
    {
        public const string HookGameStart = "GameStart", HookPointEnd = "PointEnd", HookRoundEnd = "RoundEnd",
            HookPickStart = "PickStart", HookGameEnd = "GameEnd";
    }

    public static class GameModeManager
    {
        sealed class Handler : IGameModeHandler { }

        static readonly List<(string key, Func<IGameModeHandler, IEnumerator> action, int priority)> hooks =
            new List<(string, Func<IGameModeHandler, IEnumerator>, int)>();
        /// <summary>
        /// Every hook is given this one empty handler, not the running game mode's handler as in
        /// UnboundLib.
        /// </summary>
        static readonly IGameModeHandler handler = new Handler();

        // The mode being played, set by the host.
        public static string? CurrentHandlerID { get; set; }

        public static void AddHook(string key, Func<IGameModeHandler, IEnumerator> action, int priority)
        {
            hooks.Add((key, action, priority));
        }

        // What the game mode runs at that point of the game: each hook to its end in turn, highest
        // priority first.
        public static IEnumerator TriggerHook(string key)
        {
            foreach (var hook in hooks.Where(h => h.key == key).OrderByDescending(h => h.priority).ToList())
                yield return hook.action(handler);
        }
    }
}

namespace UnboundLib.Networking
{
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class UnboundRPC : Attribute { }

    public static class NetworkingManager
    {
        // A call on its way to the other clients.
        public sealed class Message
        {
            public Type Type = null!;
            public string Method = "";
            public object[] Args = new object[0];
            public override string ToString() { return Method + "(" + string.Join(", ", Args.Select(Show)) + ")"; }
            static string Show(object a) { return a is Array arr ? "[" + string.Join(" ", arr.Cast<object>()) + "]" : a?.ToString() ?? "null"; }
        }

        // What was sent to the other clients, in order.
        public static readonly List<Message> Sent = new List<Message>();

        public static void RPC(Type targetType, string methodName, params object[] data)
        {
            // No network is used: the call is recorded in Sent, then runs on this client at once,
            // before RPC returns.
            RPC_Others(targetType, methodName, data);
            Receive(targetType, methodName, data);
        }

        public static void RPC_Others(Type targetType, string methodName, params object[] data)
        {
            if (PhotonNetwork.InRoom && !PhotonNetwork.OfflineMode) Sent.Add(new Message { Type = targetType, Method = methodName, Args = data });
        }

        // A call that reaches this client, from itself or from another one: runs the [UnboundRPC] method.
        public static void Receive(Type targetType, string methodName, params object[] data)
        {
            targetType.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)
                .Single(m => m.Name == methodName && m.IsDefined(typeof(UnboundRPC))).Invoke(null, data);
        }
    }
}
