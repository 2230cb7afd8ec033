/*
 * Stand-in for the third-person camera plugin that ScrollFixPlugin patches, written from the
 * members that ScrollFixPlugin looks up. Its own HandleZoomInput, HandleOffsetInput and
 * GetEffectiveCameraOffsetX are short and behave visibly unlike the patched ones (raw wheel delta,
 * no clamping of the distance, an X offset that is never negative), so a run shows which one ran.
 */
using System.Globalization;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;

namespace RepoThirdPerson
{
    [BepInPlugin("com.reponativemods.thirdperson", "REPO ThirdPerson", "1.0.0")]
    public class Plugin : BaseUnityPlugin
    {
        public static Plugin Instance { get; private set; }

        public ConfigEntry<bool> _lockRuntimeCameraTuning;
        public ConfigEntry<float> _defaultDistance;
        public ConfigEntry<float> _scrollSensitivity;
        public ConfigEntry<float> _keyZoomSpeed;
        public ConfigEntry<float> _minDistance;
        public ConfigEntry<float> _maxDistance;
        public ConfigEntry<float> _offsetAdjustSpeed;
        public ConfigEntry<KeyCode> _zoomInKey;
        public ConfigEntry<KeyCode> _zoomOutKey;
        public ConfigEntry<KeyCode> _resetOffsetsKey;

        public float _currentDistance;
        public float _startingOffsetX = 0.45f;
        public float _startingOffsetY = 1.55f;
        public float _runtimeOffsetX;
        public float _runtimeOffsetY;

        /// <summary>
        /// Set while the game's menu is open; both input gates then refuse.
        /// </summary>
        public bool MenuOpen;

        private void Awake()
        {
            Instance = this;
            _lockRuntimeCameraTuning = Config.Bind("Camera", "LockRuntimeCameraTuning", false, "Hold distance and offsets at their defaults");
            _defaultDistance = Config.Bind("Camera", "DefaultDistance", 3f, "Starting camera distance");
            _scrollSensitivity = Config.Bind("Camera", "ScrollSensitivity", 1f, "Distance per wheel notch");
            _keyZoomSpeed = Config.Bind("Camera", "KeyZoomSpeed", 5f, "Distance per second while a zoom key is held");
            _minDistance = Config.Bind("Camera", "MinDistance", 0.8f, "Nearest camera distance");
            _maxDistance = Config.Bind("Camera", "MaxDistance", 8f, "Farthest camera distance");
            _offsetAdjustSpeed = Config.Bind("Camera", "OffsetAdjustSpeed", 1f, "Offset per second while an arrow key is held");
            _zoomInKey = Config.Bind("Camera", "ZoomInKey", KeyCode.KeypadPlus, "Zoom in key");
            _zoomOutKey = Config.Bind("Camera", "ZoomOutKey", KeyCode.KeypadMinus, "Zoom out key");
            _resetOffsetsKey = Config.Bind("Camera", "ResetOffsetsKey", KeyCode.Home, "Reset offsets key");
            _currentDistance = _defaultDistance.Value;
            _runtimeOffsetX = _startingOffsetX;
            _runtimeOffsetY = _startingOffsetY;
        }

        private void Update()
        {
            HandleZoomInput();
            HandleOffsetInput();
        }

        private bool CanAcceptZoomInput()
        {
            return !MenuOpen;
        }

        private bool CanAcceptOffsetInput()
        {
            return !MenuOpen;
        }

        private bool IsKeyPressedThisFrame(KeyCode key)
        {
            return Input.GetKeyDown(key);
        }

        private bool IsKeyHeld(KeyCode key)
        {
            return Input.GetKey(key);
        }

        private void LogCameraSettings(string reason)
        {
            Logger.LogInfo(string.Format(CultureInfo.InvariantCulture, "{0}: distance={1:0.000} offsetX={2:0.000} offsetY={3:0.000}",
                reason, _currentDistance, _runtimeOffsetX, _runtimeOffsetY));
        }

        // The three originals below are kept out of their callers by NoInlining so that a Harmony
        // patch on them is always reached, as it is in the game.
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void HandleZoomInput()
        {
            if (!CanAcceptZoomInput()) return;
            _currentDistance -= Input.mouseScrollDelta.y * _scrollSensitivity.Value;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void HandleOffsetInput()
        {
            if (!CanAcceptOffsetInput()) return;
            if (IsKeyHeld(KeyCode.LeftArrow)) _runtimeOffsetX -= _offsetAdjustSpeed.Value * Time.deltaTime;
            if (IsKeyHeld(KeyCode.RightArrow)) _runtimeOffsetX += _offsetAdjustSpeed.Value * Time.deltaTime;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public float GetEffectiveCameraOffsetX()
        {
            return Mathf.Abs(_runtimeOffsetX);
        }
    }
}
