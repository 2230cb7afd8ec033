/*
 * Replaces another loaded plugin's camera zoom and offset input handling by finding that plugin's
 * type by name at startup, caching reflection handles to its fields and methods, and installing
 * Harmony prefixes that run instead of its HandleZoomInput, HandleOffsetInput and
 * GetEffectiveCameraOffsetX. Each prefix first resolves the target's singleton instance through
 * TryGetPluginInstance, which stores it in static state that every reflection helper reads. The
 * helpers fall back to fixed defaults when a member was not found or access throws, so the
 * prefixes keep running if only some members match. Zoom writes a clamped distance back into the
 * target, and offset input writes an X clamped to [-2, 2] and an unclamped Y.
 */
using System;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace RepoThirdPersonScrollFix
{
    [BepInPlugin("com.reponativemods.thirdperson.scrollfix", "REPO ThirdPerson Scroll Fix", "1.0.4")]
    [BepInDependency("com.reponativemods.thirdperson", BepInDependency.DependencyFlags.HardDependency)]
    public class ScrollFixPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Set in Awake so the static Harmony prefixes can reach this plugin's logger.
        /// </summary>
        private static ScrollFixPlugin _self;
        private static Type _pluginType;
        /// <summary>
        /// Target singleton, cached once found and never cleared; every field and method helper
        /// reads and writes through it.
        /// </summary>
        private static object _pluginInstance;
        /// <summary>
        /// Makes the missing-instance warning appear at most once, although the prefixes retry
        /// every frame.
        /// </summary>
        private static bool _loggedMissing;
        
        // Type caching
        private static PropertyInfo _instanceProp;
        /// <summary>
        /// Each handle stays null when the member is absent; the helpers below treat null as
        /// "return the fallback".
        /// </summary>
        private static FieldInfo _lockRuntimeField;
        private static FieldInfo _currentDistanceField;
        private static FieldInfo _defaultDistanceField;
        private static FieldInfo _scrollSensitivityField;
        private static FieldInfo _keyZoomSpeedField;
        private static FieldInfo _zoomInKeyField;
        private static FieldInfo _zoomOutKeyField;
        private static FieldInfo _minDistanceField;
        private static FieldInfo _maxDistanceField;
        private static FieldInfo _runtimeOffsetXField;
        private static FieldInfo _runtimeOffsetYField;
        private static FieldInfo _startingOffsetXField;
        private static FieldInfo _startingOffsetYField;
        private static FieldInfo _offsetAdjustSpeedField;
        private static FieldInfo _resetOffsetsKeyField;
        /// <summary>
        /// A null handle here makes CallBoolMethod report true, so a missing gate method allows
        /// input.
        /// </summary>
        private static MethodInfo _canAcceptZoomInputMethod;
        private static MethodInfo _canAcceptOffsetInputMethod;
        private static MethodInfo _logCameraSettingsMethod;
        private static MethodInfo _isKeyPressedThisFrameMethod;
        private static MethodInfo _isKeyHeldMethod;

        /// <summary>
        /// Runs once at plugin load; it caches reflection handles and patches the target, and it
        /// depends on the hard dependency being loaded first so the type lookup can succeed.
        /// </summary>
        private void Awake()
        {
            _self = this;
            
            try
            {
                _pluginType = AccessTools.TypeByName("RepoThirdPerson.Plugin");
                if (_pluginType == null)
                {
                    Logger.LogError("RepoThirdPerson.Plugin type not found");
                    // Returning here leaves every handle null and installs no patch, so the target
                    // runs its own input code unchanged.
                    return;
                }
                
                // Cache property/methods
                _instanceProp = AccessTools.Property(_pluginType, "Instance");
                _lockRuntimeField = AccessTools.Field(_pluginType, "_lockRuntimeCameraTuning");
                _currentDistanceField = AccessTools.Field(_pluginType, "_currentDistance");
                _defaultDistanceField = AccessTools.Field(_pluginType, "_defaultDistance");
                _scrollSensitivityField = AccessTools.Field(_pluginType, "_scrollSensitivity");
                _keyZoomSpeedField = AccessTools.Field(_pluginType, "_keyZoomSpeed");
                _zoomInKeyField = AccessTools.Field(_pluginType, "_zoomInKey");
                _zoomOutKeyField = AccessTools.Field(_pluginType, "_zoomOutKey");
                _minDistanceField = AccessTools.Field(_pluginType, "_minDistance");
                _maxDistanceField = AccessTools.Field(_pluginType, "_maxDistance");
                _runtimeOffsetXField = AccessTools.Field(_pluginType, "_runtimeOffsetX");
                _runtimeOffsetYField = AccessTools.Field(_pluginType, "_runtimeOffsetY");
                _startingOffsetXField = AccessTools.Field(_pluginType, "_startingOffsetX");
                _startingOffsetYField = AccessTools.Field(_pluginType, "_startingOffsetY");
                _offsetAdjustSpeedField = AccessTools.Field(_pluginType, "_offsetAdjustSpeed");
                _resetOffsetsKeyField = AccessTools.Field(_pluginType, "_resetOffsetsKey");
                _canAcceptZoomInputMethod = AccessTools.Method(_pluginType, "CanAcceptZoomInput");
                _canAcceptOffsetInputMethod = AccessTools.Method(_pluginType, "CanAcceptOffsetInput");
                // Parameter types are given so a lookup matches only the overload taking that
                // single argument type.
                _logCameraSettingsMethod = AccessTools.Method(_pluginType, "LogCameraSettings", new[] { typeof(string) });
                _isKeyPressedThisFrameMethod = AccessTools.Method(_pluginType, "IsKeyPressedThisFrame", new[] { typeof(KeyCode) });
                _isKeyHeldMethod = AccessTools.Method(_pluginType, "IsKeyHeld", new[] { typeof(KeyCode) });
                
                // Harmony patches
                var harmony = new Harmony("com.reponativemods.thirdperson.scrollfix");
                
                // Each patch is applied only if its target method exists; prefixes return false to
                // skip the original, so a patched method's own body no longer runs.
                var zoomMethod = AccessTools.Method(_pluginType, "HandleZoomInput");
                if (zoomMethod != null)
                    harmony.Patch(zoomMethod, prefix: new HarmonyMethod(typeof(ScrollFixPlugin), nameof(HandleZoomInputPrefix)));
                    
                var offsetMethod = AccessTools.Method(_pluginType, "HandleOffsetInput");
                if (offsetMethod != null)
                    harmony.Patch(offsetMethod, prefix: new HarmonyMethod(typeof(ScrollFixPlugin), nameof(HandleOffsetInputPrefix)));
                    
                var offsetXMethod = AccessTools.Method(_pluginType, "GetEffectiveCameraOffsetX");
                if (offsetXMethod != null)
                    harmony.Patch(offsetXMethod, prefix: new HarmonyMethod(typeof(ScrollFixPlugin), nameof(GetEffectiveCameraOffsetXPrefix)));
                
                Logger.LogInfo("Patched zoom + symmetric horizontal offset (v1.0.4)");
            }
            catch (Exception ex)
            {
                // A throw partway through leaves the handles and patches set so far in place.
                Logger.LogError("Scroll fix failed: " + ex);
            }
        }

        /// <summary>
        /// Resolves the instance lazily because the target's singleton may not exist yet when Awake
        /// runs; once a non-null instance is found, later calls return immediately.
        /// </summary>
        private static bool TryGetPluginInstance()
        {
            if (_pluginInstance != null) return true;
            if (_pluginType == null) return false;
            
            try
            {
                if (_instanceProp != null)
                    _pluginInstance = _instanceProp.GetValue(null, null);
                    
                // Fallback when the Instance property is missing or still null: scan static
                // properties of the target's own type and keep the first non-null value.
                if (_pluginInstance == null)
                {
                    foreach (var prop in _pluginType.GetProperties(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static))
                    {
                        if (prop.PropertyType == _pluginType)
                        {
                            _pluginInstance = prop.GetValue(null, null);
                            if (_pluginInstance != null) break;
                        }
                    }
                }
            }
            catch { }
            
            // Warned only when this plugin's logger is available, so a failure before Awake
            // assigns _self stays silent.
            if (_pluginInstance == null && !_loggedMissing && _self != null)
            {
                _loggedMissing = true;
                _self.Logger.LogWarning("Could not resolve RepoThirdPerson.Plugin.Instance yet");
            }
            return _pluginInstance != null;
        }

        /// <summary>
        /// Reads a field holding a config entry, then that entry's Value property by reflection; a
        /// null field, instance, entry or Value property, or a cast failure, all yield the
        /// fallback.
        /// </summary>
        private static T GetConfigValue<T>(FieldInfo field, T fallback)
        {
            try
            {
                if (field == null || _pluginInstance == null) return fallback;
                var config = field.GetValue(_pluginInstance);
                if (config == null) return fallback;
                var valueProp = config.GetType().GetProperty("Value");
                if (valueProp == null) return fallback;
                // The cast is an unboxing cast, so T must match the entry's value type exactly,
                // for example KeyCode for the key fields.
                return (T)valueProp.GetValue(config, null);
            }
            catch { return fallback; }
        }

        /// <summary>
        /// The field value must unbox to exactly float; any other stored type throws and returns
        /// the fallback.
        /// </summary>
        private static float GetFloatField(FieldInfo field, float fallback)
        {
            try
            {
                if (field == null || _pluginInstance == null) return fallback;
                return (float)field.GetValue(_pluginInstance);
            }
            catch { return fallback; }
        }

        /// <summary>
        /// Silently does nothing if the field or instance is missing or the write throws.
        /// </summary>
        private static void SetFloatField(FieldInfo field, float value)
        {
            try
            {
                if (field != null && _pluginInstance != null)
                    field.SetValue(_pluginInstance, value);
            }
            catch { }
        }

        /// <summary>
        /// Invokes a bool method on the target, reporting true when the method is missing or the
        /// call throws.
        /// </summary>
        private static bool CallBoolMethod(MethodInfo method, params object[] args)
        {
            try
            {
                if (method == null) return true;
                // Static methods are invoked with a null target, instance methods with the cached
                // instance.
                object target = method.IsStatic ? null : _pluginInstance;
                return (bool)method.Invoke(target, args);
            }
            catch { return true; }
        }

        /// <summary>
        /// Forwards a reason string to the target's own settings logger, if that method and the
        /// instance exist.
        /// </summary>
        private static void LogSettings(string reason)
        {
            try
            {
                if (_logCameraSettingsMethod != null && _pluginInstance != null)
                    _logCameraSettingsMethod.Invoke(_pluginInstance, new object[] { reason });
            }
            catch { }
        }

        /// <summary>
        /// Replaces the target's offset-X calculation: returning false skips the original and
        /// __result becomes its return value.
        /// </summary>
        public static bool GetEffectiveCameraOffsetXPrefix(ref float __result)
        {
            if (!TryGetPluginInstance()) return true;
            
            // Use the runtime X offset as-is
            __result = GetFloatField(_runtimeOffsetXField, 0.45f);
            // Before the instance resolves it returns true above so the original runs; afterwards
            // the runtime X is returned directly, or 0.45 if that field cannot be read.
            return false;
        }

        /// <summary>
        /// Always returns false, so the original zoom handler is skipped even when the instance is
        /// missing or an exception is caught.
        /// </summary>
        public static bool HandleZoomInputPrefix()
        {
            try
            {
                if (!TryGetPluginInstance()) return false;
                
                bool lockCameraValues = GetConfigValue(_lockRuntimeField, false);
                float currentDistance = GetFloatField(_currentDistanceField, 3f);
                
                // While locked, distance is forced to the clamped default every frame and no input
                // is read.
                if (lockCameraValues)
                {
                    float defaultDistance = GetConfigValue(_defaultDistanceField, 3f);
                    SetFloatField(_currentDistanceField, ClampDistance(defaultDistance));
                    return false;
                }
                
                // Honors the target's own gate, for example to ignore input while it reports that
                // zoom should not apply.
                if (!CallBoolMethod(_canAcceptZoomInputMethod))
                    return false;
                
                float previousDistance = currentDistance;
                // Only the sign of the wheel is used, so one tick moves the distance by exactly
                // the sensitivity regardless of the raw delta.
                float scrollDelta = ReadScrollSafe();
                
                if (Mathf.Abs(scrollDelta) > 0.001f)
                {
                    float sensitivity = GetConfigValue(_scrollSensitivityField, 1f);
                    // Scrolling up zooms in; for example distance 3, scroll +1, sensitivity 1
                    // gives 2.
                    currentDistance -= scrollDelta * sensitivity;
                }
                
                float zoomSpeed = GetConfigValue(_keyZoomSpeedField, 5f);
                KeyCode zoomInKey = GetConfigValue(_zoomInKeyField, KeyCode.KeypadPlus);
                KeyCode zoomOutKey = GetConfigValue(_zoomOutKeyField, KeyCode.KeypadMinus);
                
                // Held keys move at zoomSpeed per second: at 5 and 60 fps, about 0.083 per frame;
                // holding both keys cancels out.
                if (Input.GetKey(zoomInKey))
                    currentDistance -= zoomSpeed * Time.deltaTime;
                    
                if (Input.GetKey(zoomOutKey))
                    currentDistance += zoomSpeed * Time.deltaTime;
                
                // Clamping happens once after wheel and keys combine, for example 8.5 with limits
                // [0.8, 8] becomes 8.
                currentDistance = ClampDistance(currentDistance);
                SetFloatField(_currentDistanceField, currentDistance);
                
                // The 0.001 threshold keeps the settings log quiet on frames where nothing
                // changed.
                if (Mathf.Abs(currentDistance - previousDistance) > 0.001f)
                    LogSettings("Camera distance adjusted");
            }
            catch (Exception ex)
            {
                if (_self != null) _self.Logger.LogWarning("HandleZoomInputPrefix: " + ex.Message);
            }
            
            return false;
        }

        /// <summary>
        /// Like the zoom prefix, always returns false so the original offset handler never runs
        /// once patched.
        /// </summary>
        public static bool HandleOffsetInputPrefix()
        {
            try
            {
                if (!TryGetPluginInstance()) return false;
                
                bool lockCameraValues = GetConfigValue(_lockRuntimeField, false);
                float startX = GetFloatField(_startingOffsetXField, 0.45f);
                float startY = GetFloatField(_startingOffsetYField, 1.55f);
                
                // While locked, both runtime offsets are forced back to their starting values each
                // frame.
                if (lockCameraValues)
                {
                    SetFloatField(_runtimeOffsetXField, startX);
                    SetFloatField(_runtimeOffsetYField, startY);
                    return false;
                }
                
                if (!CallBoolMethod(_canAcceptOffsetInputMethod))
                    return false;
                
                KeyCode resetKey = GetConfigValue(_resetOffsetsKeyField, KeyCode.Home);
                bool resetWasPressed = false;
                
                // Prefers the target's own key-press helper and falls back to Unity's legacy Input
                // when that method was not found.
                if (_isKeyPressedThisFrameMethod != null)
                    resetWasPressed = CallBoolMethod(_isKeyPressedThisFrameMethod, resetKey);
                else
                    resetWasPressed = Input.GetKeyDown(resetKey);
                
                // Reset restores both offsets and the clamped default distance, then ends the
                // frame so held arrow keys are not applied on the same frame.
                if (resetWasPressed)
                {
                    SetFloatField(_runtimeOffsetXField, startX);
                    SetFloatField(_runtimeOffsetYField, startY);
                    float defaultDist = GetConfigValue(_defaultDistanceField, 3f);
                    SetFloatField(_currentDistanceField, ClampDistance(defaultDist));
                    LogSettings("Camera offset reset");
                    return false;
                }
                
                float offsetAdjustSpeed = GetConfigValue(_offsetAdjustSpeedField, 1f);
                // Frame-rate independent step: speed 1 at 0.016 s gives 0.016 units per frame.
                float offsetAdjustAmount = offsetAdjustSpeed * Time.deltaTime;
                
                // A zero or negative speed, or a zero deltaTime such as while time is stopped,
                // skips adjustment entirely.
                if (offsetAdjustAmount <= 0f) return false;
                
                float currentOffsetX = GetFloatField(_runtimeOffsetXField, startX);
                float currentOffsetY = GetFloatField(_runtimeOffsetYField, startY);
                float previousX = currentOffsetX;
                float previousY = currentOffsetY;
                
                // Each arrow key uses the target's held-key helper when available, otherwise
                // legacy Input.GetKey.
                bool leftHeld = _isKeyHeldMethod != null ? CallBoolMethod(_isKeyHeldMethod, KeyCode.LeftArrow) : Input.GetKey(KeyCode.LeftArrow);
                bool rightHeld = _isKeyHeldMethod != null ? CallBoolMethod(_isKeyHeldMethod, KeyCode.RightArrow) : Input.GetKey(KeyCode.RightArrow);
                bool upHeld = _isKeyHeldMethod != null ? CallBoolMethod(_isKeyHeldMethod, KeyCode.UpArrow) : Input.GetKey(KeyCode.UpArrow);
                bool downHeld = _isKeyHeldMethod != null ? CallBoolMethod(_isKeyHeldMethod, KeyCode.DownArrow) : Input.GetKey(KeyCode.DownArrow);
                
                if (leftHeld) currentOffsetX -= offsetAdjustAmount;
                if (rightHeld) currentOffsetX += offsetAdjustAmount;
                // Opposite keys held together cancel, leaving that axis unchanged.
                if (upHeld) currentOffsetY += offsetAdjustAmount;
                if (downHeld) currentOffsetY -= offsetAdjustAmount;
                
                // Clamp horizontal offset to a reasonable range
                if (currentOffsetX < -2f) currentOffsetX = -2f;
                // Only X is bounded: 1.99 plus a 0.016 step gives 2.006, stored as 2, while Y has
                // no limit here.
                if (currentOffsetX > 2f) currentOffsetX = 2f;
                
                SetFloatField(_runtimeOffsetXField, currentOffsetX);
                SetFloatField(_runtimeOffsetYField, currentOffsetY);
                
                // Logs only when either axis moved by more than 0.001, so a clamped or idle frame
                // writes nothing to the log.
                if (Mathf.Abs(currentOffsetX - previousX) > 0.001f || Mathf.Abs(currentOffsetY - previousY) > 0.001f)
                    LogSettings("Camera offset adjusted");
            }
            catch (Exception ex)
            {
                if (_self != null) _self.Logger.LogWarning("HandleOffsetInputPrefix: " + ex.Message);
            }
            
            return false;
        }

        /// <summary>
        /// Returns -1, 0 or +1, trying the Input System mouse first and Unity's legacy scroll delta
        /// second.
        /// </summary>
        private static float ReadScrollSafe()
        {
            try
            {
                if (UnityEngine.InputSystem.Mouse.current != null)
                {
                    // A failure here, such as the Input System being unavailable, falls through to
                    // the legacy path.
                    float scrollY = UnityEngine.InputSystem.Mouse.current.scroll.ReadValue().y;
                    if (Mathf.Abs(scrollY) > 0.001f)
                        return Mathf.Sign(scrollY);
                }
            }
            catch { }
            
            try
            {
                // Reached when the Input System read zero or threw, so a wheel seen by either path
                // still counts.
                float oldScroll = Input.mouseScrollDelta.y;
                if (Mathf.Abs(oldScroll) > 0.001f)
                    return Mathf.Sign(oldScroll);
            }
            catch { }
            
            // Deltas at or below 0.001 in both paths count as no scroll.
            return 0f;
        }

        /// <summary>
        /// Limits come from the target's config each call, defaulting to [0.8, 8] when the entries
        /// cannot be read.
        /// </summary>
        private static float ClampDistance(float value)
        {
            float minDist = GetConfigValue(_minDistanceField, 0.8f);
            float maxDist = GetConfigValue(_maxDistanceField, 8f);
            // Mathf.Clamp checks the minimum before the maximum, so if configured min exceeds max
            // the result is max.
            return Mathf.Clamp(value, minDist, maxDist);
        }
    }
}
