/*
 * Drives the target plugin through Program.Frame after both plugins have loaded, and checks the
 * camera fields against numbers that only the patched methods can produce. Each test starts from
 * the settings that Awake binds. Each expected value is traced from the defaults: distance 3,
 * offsets 0.45 and 1.55, sensitivity 1, key zoom 5, range 0.8 to 8, and offset speed 1. The
 * defaults hold only when the working directory has no
 * BepInEx/config/com.reponativemods.thirdperson.cfg.
 */
using System;
using System.IO;
using HarmonyLib;
using RepoThirdPerson;
using RepoThirdPersonScrollFix;
using Xunit;

// ScrollFixPlugin's static state and Harmony's patches last for the whole process: load once and
// run the tests one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class PluginTests
{
    private static readonly object Gate = new object();
    private readonly Plugin _target;

    /// <summary>
    /// Loads both plugins once, as the example does, then puts the target back to its defaults.
    /// </summary>
    public PluginTests()
    {
        // The lock makes Load run once per process, since xUnit builds a new instance for every
        // test.
        lock (Gate)
            if (Program.Target == null) Program.Load();
        _target = Program.Target;
        // The target's Awake binds its default settings and resets the camera fields again.
        Program.SendMessage(_target, "Awake");
    }

    private void AssertCamera(float distance, float offsetX, float offsetY)
    {
        // The last argument compares to three decimal places.
        Assert.Equal(distance, _target._currentDistance, 3);
        Assert.Equal(offsetX, _target._runtimeOffsetX, 3);
        Assert.Equal(offsetY, _target._runtimeOffsetY, 3);
    }

    [Fact]
    public void LoadPatchesTheTargetsThreeMethods()
    {
        foreach (var name in new[] { "HandleZoomInput", "HandleOffsetInput", "GetEffectiveCameraOffsetX" })
        {
            var patches = Harmony.GetPatchInfo(AccessTools.Method(typeof(Plugin), name));
            Assert.Contains(patches.Prefixes, p => p.PatchMethod.DeclaringType == typeof(ScrollFixPlugin));
        }
        // The original never reads the Input System wheel.
        Program.Frame("scroll:120");
        // A delta of 120 counts as one notch: 3 - 1 = 2.
        AssertCamera(2f, 0.45f, 1.55f);
    }

    [Fact]
    public void WheelNotchZoomsInBySensitivity()
    {
        _target._scrollSensitivity.Value = 0.5f;
        Program.Frame("scroll:1");
        // 3 - 1 × 0.5 = 2.5.
        AssertCamera(2.5f, 0.45f, 1.55f);
    }

    [Fact]
    public void HeldArrowMovesOffsetBySpeedTimesFrameTime()
    {
        _target._offsetAdjustSpeed.Value = 2f;
        Program.Frame("hold:RightArrow hold:UpArrow dt:0.25");
        // The step is 2 × 0.25 = 0.5, so X becomes 0.95 and Y becomes 2.05.
        AssertCamera(3f, 0.95f, 2.05f);
    }

    [Fact]
    public void EffectiveOffsetXKeepsNegativeRuntimeX()
    {
        Program.Frame("hold:LeftArrow dt:1");
        // 0.45 - 1 × 1 = -0.55; the original's Abs would return 0.55.
        Assert.Equal(-0.55f, _target.GetEffectiveCameraOffsetX(), 3);
    }

    [Fact]
    public void WheelCountsBySignAndFallsBackToLegacyWheel()
    {
        Program.Frame("scroll:-120");
        // A notch moves the distance by sensitivity regardless of size: 3 + 1 = 4, then 5.
        AssertCamera(4f, 0.45f, 1.55f);
        Program.Frame("wheel:-50");
        AssertCamera(5f, 0.45f, 1.55f);
        // Both wheels in one frame count once.
        Program.Frame("scroll:1 wheel:1");
        AssertCamera(4f, 0.45f, 1.55f);
    }

    [Fact]
    public void HeldZoomKeysMoveBySpeedTimesFrameTimeAndCancel()
    {
        Program.Frame("hold:KeypadPlus dt:0.1");
        // 5 × 0.1 = 0.5 in, then 5 × 0.2 = 1 out.
        AssertCamera(2.5f, 0.45f, 1.55f);
        Program.Frame("hold:KeypadMinus dt:0.2");
        AssertCamera(3.5f, 0.45f, 1.55f);
        Program.Frame("hold:KeypadPlus hold:KeypadMinus dt:0.1");
        AssertCamera(3.5f, 0.45f, 1.55f);
    }

    [Fact]
    public void DistanceIsClampedAndMinAboveMaxGivesMax()
    {
        Program.Frame("hold:KeypadMinus dt:10");
        // 3 + 50 is capped at 8, then 8 - 50 is raised to 0.8.
        AssertCamera(8f, 0.45f, 1.55f);
        Program.Frame("hold:KeypadPlus dt:10");
        AssertCamera(0.8f, 0.45f, 1.55f);
        _target._minDistance.Value = 5f;
        _target._maxDistance.Value = 4f;
        Program.Frame("");
        // Mathf.Clamp applies the minimum first and the maximum last, giving 4.
        AssertCamera(4f, 0.45f, 1.55f);
    }

    [Fact]
    public void LockForcesClampedDefaultDistanceAndStartingOffsets()
    {
        _target._currentDistance = 1f;
        _target._runtimeOffsetX = -1f;
        _target._runtimeOffsetY = 0f;
        _target._defaultDistance.Value = 20f;
        _target._lockRuntimeCameraTuning.Value = true;
        Program.Frame("scroll:1 hold:KeypadMinus hold:LeftArrow hold:UpArrow");
        // Default 20 is clamped to the maximum of 8; input is ignored.
        AssertCamera(8f, 0.45f, 1.55f);
    }

    [Fact]
    public void ClosedGateLeavesCameraAlone()
    {
        _target._currentDistance = 20f;
        Program.Frame("menu scroll:1 hold:KeypadPlus hold:LeftArrow press:Home");
        // The distance stays at 20, so nothing clamps while the menu is open.
        AssertCamera(20f, 0.45f, 1.55f);
    }

    [Fact]
    public void ResetRestoresOffsetsAndClampedDefaultDistanceAndIgnoresArrows()
    {
        _target._runtimeOffsetX = -1f;
        _target._runtimeOffsetY = 0f;
        _target._defaultDistance.Value = 0.1f;
        Program.Frame("press:Home hold:LeftArrow hold:UpArrow dt:1");
        // Default 0.1 is raised to the minimum of 0.8.
        AssertCamera(0.8f, 0.45f, 1.55f);
    }

    [Fact]
    public void OffsetXIsClampedAndYIsNot()
    {
        Program.Frame("hold:LeftArrow hold:DownArrow dt:10");
        // X stops at -2; Y goes to 1.55 - 10 = -8.45 and comes back to 1.55.
        AssertCamera(3f, -2f, -8.45f);
        Program.Frame("hold:RightArrow hold:UpArrow dt:10");
        AssertCamera(3f, 2f, 1.55f);
    }

    [Fact]
    public void NoOffsetStepSkipsAdjustment()
    {
        Program.Frame("hold:LeftArrow dt:0");
        AssertCamera(3f, 0.45f, 1.55f);
        _target._offsetAdjustSpeed.Value = -1f;
        Program.Frame("hold:LeftArrow dt:1");
        // Both a zero step and a negative step leave the offsets unchanged.
        AssertCamera(3f, 0.45f, 1.55f);
    }

    [Fact]
    public void SettingsLogIsWrittenOnChangeOnly()
    {
        var original = Console.Out;
        var log = new StringWriter();
        Console.SetOut(log);
        try
        {
            // A frame that changes nothing writes no log line.
            Program.Frame("");
            Assert.Equal("", log.ToString());
            Program.Frame("scroll:1 hold:UpArrow");
            Assert.Contains("Camera distance adjusted", log.ToString());
            Assert.Contains("Camera offset adjusted", log.ToString());
        }
        finally
        {
            Console.SetOut(original);
        }
    }
}
