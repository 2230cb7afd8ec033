/*
 * The start: does the loader's and the engine's part. It creates the target plugin, then
 * ScrollFixPlugin (the dependency order), calls each one's Awake as the engine does, then reads
 * standard input one line a frame. Tokens: hold:<KeyCode>, press:<KeyCode>, scroll:<y> (Input
 * System wheel), wheel:<y> (legacy wheel), dt:<seconds>, menu (the game's menu is open).
 */
using System;
using System.Globalization;
using System.Reflection;
using RepoThirdPerson;
using RepoThirdPersonScrollFix;
using UnityEngine;

public static class Program
{
    public static Plugin Target;

    public static void Load()
    {
        Target = new Plugin();
        SendMessage(Target, "Awake");
        SendMessage(new ScrollFixPlugin(), "Awake");
    }

    /// <summary>
    /// Sets the device state from one input line, runs the target's Update and returns the
    /// camera state after it.
    /// </summary>
    public static string Frame(string line)
    {
        Input.HeldKeys.Clear();
        Input.KeysDown.Clear();
        Input.mouseScrollDelta = new Vector2(0f, 0f);
        UnityEngine.InputSystem.Mouse.current.scroll.Value = new Vector2(0f, 0f);
        Time.deltaTime = 0.016f;
        Target.MenuOpen = false;
        foreach (var token in line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
        {
            int colon = token.IndexOf(':');
            string name = colon < 0 ? token : token.Substring(0, colon);
            string value = colon < 0 ? "" : token.Substring(colon + 1);
            switch (name)
            {
                case "press":
                    Input.KeysDown.Add(Key(value));
                    goto case "hold";
                case "hold": Input.HeldKeys.Add(Key(value)); break;
                case "scroll": UnityEngine.InputSystem.Mouse.current.scroll.Value = new Vector2(0f, Number(value)); break;
                case "wheel": Input.mouseScrollDelta = new Vector2(0f, Number(value)); break;
                case "dt": Time.deltaTime = Number(value); break;
                case "menu": Target.MenuOpen = true; break;
                default: throw new ArgumentException("Unknown token: " + token);
            }
        }
        SendMessage(Target, "Update");
        return string.Format(CultureInfo.InvariantCulture, "distance={0:0.000} offsetX={1:0.000} offsetY={2:0.000} effectiveX={3:0.000}",
            Target._currentDistance, Target._runtimeOffsetX, Target._runtimeOffsetY, Target.GetEffectiveCameraOffsetX());
    }

    public static void Main()
    {
        Load();
        string line;
        while ((line = Console.ReadLine()) != null)
            Console.WriteLine(Frame(line));
    }

    /// <summary>
    /// Calls a Unity message method such as Awake or Update, whatever its access, as the engine does.
    /// </summary>
    public static void SendMessage(object plugin, string method)
    {
        plugin.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).Invoke(plugin, null);
    }

    private static KeyCode Key(string name)
    {
        return (KeyCode)Enum.Parse(typeof(KeyCode), name);
    }

    private static float Number(string text)
    {
        return float.Parse(text, CultureInfo.InvariantCulture);
    }
}
