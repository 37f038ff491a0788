using SPARTA.Controllers;
using SPARTA.DataStructure;
using System;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

// The panel, the engine loop and the hooks are static state: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class MacroPanelTests : IDisposable {
    /// <summary>
    /// Each test gets its own folder, which Dispose deletes along with profile.json.
    /// </summary>
    readonly string _dir = Directory.CreateTempSubdirectory().FullName;
    Scene _scene;

    string ProfilePath => Path.Combine(_dir, "profile.json");

    /// <summary>
    /// The profile is written before the scene is built because the scene reads it when it starts.
    /// With no profile, the scene starts without a file.
    /// </summary>
    void func_start(ProfileData profile = null) {
        if (profile != null) {
            File.WriteAllText(ProfilePath, JsonUtility.ToJson(profile));
        }
        _scene = new Scene(_dir);
    }

    // A profile with macro 1 holding the steps, opened.
    void func_open(params ST_SINGLE_MACRO_DATA[] steps) {
        var profile = new ProfileData();
        profile._macro_data.Add(new ST_MACRO_DATA { macro_id = 1, macro_name = "M", data = steps.ToList() });
        func_start(profile);
        Run("view 1");
    }

    void Run(params string[] lines) {
        foreach (string line in lines) {
            _scene.Command(line);
        }
    }

    static ST_SINGLE_MACRO_DATA Key(int type, KeyCode key) {
        return new ST_SINGLE_MACRO_DATA { type = type, key_code = (int)key };
    }

    ProfileData func_saved() {
        return JsonUtility.FromJson<ProfileData>(File.ReadAllText(ProfilePath));
    }

    string[] func_macros() {
        var list = _scene._controller._macro_entry_list;
        return Enumerable.Range(0, list.childCount).Select(i => list.GetChild(i).GetComponent<MacroEntry>()._txt_macro_name.text).ToArray();
    }

    /// <summary>
    /// The open macro's step rows as shown, after checking that they are numbered in order and
    /// that profile.json holds the same steps.
    /// </summary>
    string[] func_steps(int macroId = 1, bool anyDelay = false) {
        var list = _scene._controller._macro_single_entry_list;
        var rows = Enumerable.Range(0, list.childCount).Select(i => list.GetChild(i).GetComponent<MacroSingleEntry>()).ToList();
        Assert.Equal(Enumerable.Range(1, rows.Count).Select(n => n.ToString()), rows.Select(r => r._txt_order.text));
        string[] shown = rows.Select(r => $"{r._txt_type.text} {r._input_value.text}").ToArray();
        // Every type above 2 is shown as a delay, so this check holds for any delay type the file
        // holds.
        Assert.Equal(shown, func_saved().GetMacroData(macroId).data.Select(d => d.type switch {
            0 => $"Key Down {(KeyCode)d.key_code}",
            1 => $"Key Up {(KeyCode)d.key_code}",
            2 => $"Wheel {d.scroll_angle}",
            _ => $"Delay {d.duration}"
        }));
        // Recorded delays are measured time, so anyDelay lets a test match them by kind alone.
        return shown.Select(s => anyDelay && s.StartsWith("Delay") ? "Delay" : s).ToArray();
    }

    public void Dispose() {
        _scene?.Dispose();
        Directory.Delete(_dir, true);
    }

    #region Macro list
    [Fact]
    public void CreateAddsNumberedMacros() {
        func_start();
        Run("new", "new");
        Assert.Equal(new[] { "Macro 1", "Macro 2" }, func_macros());
        // The new macros take the ids 1 and 2 in the order they are made.
        Assert.Equal(new[] { 1, 2 }, func_saved()._macro_data.Select(md => md.macro_id));
    }

    [Fact]
    public void RenameShowsAndSavesTheName() {
        func_start();
        Run("new", "rename 1 Jump high");
        Assert.Equal(new[] { "Jump high" }, func_macros());
        Assert.Equal("Jump high", func_saved().GetMacroData(1).macro_name);
    }

    [Fact]
    public void CopyTakesTheNextIdAndItsOwnSteps() {
        func_open(Key(0, KeyCode.A));
        Run("copy 1", "view 2", "set 1 B");
        Assert.Equal(new[] { "M", "M(Copy)" }, func_macros());
        Assert.Equal("Macro : M(Copy)", _scene._controller._txt_active_macro_id.text);
        Assert.Equal(new[] { "Key Down B" }, func_steps(2));
        // The copy's steps are its own: changing macro 2 leaves macro 1's A in the file.
        Assert.Equal(KeyCode.A, (KeyCode)func_saved().GetMacroData(1).data[0].key_code);
    }

    [Fact]
    public void DeleteRemovesTheRowAndTheMacro() {
        func_start();
        Run("new", "new", "delete 1");
        Assert.Equal(new[] { "Macro 2" }, func_macros());
        // Ids are not renumbered after a delete, so the macro that is left keeps id 2.
        Assert.Equal(new[] { 2 }, func_saved()._macro_data.Select(md => md.macro_id));
    }

    [Fact]
    public void ViewShowsTheMacroAndItsSteps() {
        func_open(Key(0, KeyCode.A), new ST_SINGLE_MACRO_DATA { type = 3, duration = 40 }, new ST_SINGLE_MACRO_DATA { type = 2, scroll_angle = -36 });
        Assert.Equal("Macro : M", _scene._controller._txt_active_macro_id.text);
        Assert.Equal(new[] { "Key Down A", "Delay 40", "Wheel -36" }, func_steps());
    }

    [Fact]
    public void TheSelectedKeysMacroOpensAtStart() {
        var profile = new ProfileData();
        profile._macro_data.Add(new ST_MACRO_DATA { macro_id = 1, macro_name = "One" });
        profile._macro_data.Add(new ST_MACRO_DATA { macro_id = 7, macro_name = "Seven", data = { Key(1, KeyCode.Z) } });
        // The macro named by the selected key's action opens at start, not the first macro in the
        // list.
        profile._key_data.Add(new ST_KEY_DATA { key = MouseFunctions._selectedKey, action_data = "{\"macro_id\":7}" });
        func_start(profile);
        Assert.Equal("Macro : Seven", _scene._controller._txt_active_macro_id.text);
        Assert.Equal(new[] { "Key Up Z" }, func_steps(7));
    }
    #endregion

    #region Recording
    [Fact]
    public void RecordingKeysGivesStepsWithRealDelays() {
        func_open();
        Run("record on", "down A", "down A", "up A", "down LeftShift", "down Alpha1", "up Alpha1", "up LeftShift");
        // The repeated press of A adds no step. Six key steps plus five delays between them give
        // 11.
        Assert.EndsWith("(11/500)", _scene._controller._txt_macro_recording.text);
        Run("record off");
        Assert.Equal(new[] { "Key Down A", "Delay", "Key Up A", "Delay", "Key Down LeftShift", "Delay", "Key Down Alpha1", "Delay", "Key Up Alpha1", "Delay", "Key Up LeftShift" }, func_steps(anyDelay: true));
        // Only a range is checked because the delays come from elapsed time.
        Assert.All(func_saved().GetMacroData(1).data.Where(d => d.type == 3), d => Assert.InRange(d.duration, 150, 5000));
    }

    [Fact]
    public void MouseButtonsAreRecordedOnlyWhenOnAndAfterTheStartWindow() {
        func_open();
        // Mouse buttons are off at this point, so this press and release give no steps.
        Run("record on", "down Mouse1", "up Mouse1");
        _scene.Command("mouse on", 0);
        Assert.True(GlobalInputHook.IsMouseHookActive());
        _scene.Command("down Mouse2", 0);
        _scene.Command("up Mouse2", 0.3);
        Run("down Mouse0", "up Mouse0", "down Mouse1", "up Mouse1", "down Mouse2", "up Mouse2", "down Mouse3", "up Mouse3", "down Mouse4", "up Mouse4", "record off");
        // Each of the five buttons gives a delay, a press, a delay and a release. Skip(1) drops
        // the delay before the first step, which leaves 19 entries.
        string[] expected = Enumerable.Range(0, 5).SelectMany(b => new[] { "Delay", $"Key Down Mouse{b}", "Delay", $"Key Up Mouse{b}" }).Skip(1).ToArray();
        Assert.Equal(expected, func_steps(anyDelay: true));
    }

    [Fact]
    public void WheelTurnsMergeWithinTheRecordingOnly() {
        func_open(new ST_SINGLE_MACRO_DATA { type = 2, scroll_angle = 120 });
        Run("record on", "wheel 1", "wheel 0.5", "down A", "up A", "wheel -0.5", "record off");
        // The 120 that was already in the macro stays on its own step. The 1 and 0.5 turns merge
        // into 54, which is 1.5 × 36, and the -0.5 turn after the keys gives -18.
        Assert.Equal(new[] { "Wheel 120", "Wheel 54", "Delay", "Key Down A", "Delay", "Key Up A", "Delay", "Wheel -18" }, func_steps(anyDelay: true));
    }

    [Fact]
    public void VirtualKeysMapToUnityKeys() {
        Assert.Equal(KeyCode.A, GlobalInputHook.VirtualKeyToKeyCode(0x41));
        Assert.Equal(KeyCode.Alpha1, GlobalInputHook.VirtualKeyToKeyCode(0x31));
        Assert.Equal(KeyCode.LeftShift, GlobalInputHook.VirtualKeyToKeyCode(0xA0));
        Assert.Equal(KeyCode.Backslash, GlobalInputHook.VirtualKeyToKeyCode(0xDC));
        Assert.Equal(KeyCode.BackQuote, GlobalInputHook.VirtualKeyToKeyCode(0xC0));
        // A virtual key with no mapping gives KeyCode.None.
        Assert.Equal(KeyCode.None, GlobalInputHook.VirtualKeyToKeyCode(0xFF));
    }

    [Fact]
    public void StopDropsOnlyATrailingStopClick() {
        func_open();
        _scene.Command("mouse on");
        void func_record(params string[] lines) {
            Run("clear");
            _scene.Command("record on", 0.3);
            Run(lines);
            Run("record off");
        }
        // A press and release of Mouse0 at the end, with the delays beside them.
        func_record("down A", "up A", "down Mouse0", "up Mouse0");
        Assert.Equal(new[] { "Key Down A", "Delay", "Key Up A" }, func_steps(anyDelay: true));
        // A lone Mouse0 press at the end.
        func_record("down A", "down Mouse0");
        Assert.Equal(new[] { "Key Down A" }, func_steps(anyDelay: true));
        // A Mouse0 release whose press is not right before it.
        func_record("down Mouse0", "down Mouse1", "up Mouse0");
        Assert.Equal(new[] { "Key Down Mouse0", "Delay", "Key Down Mouse1", "Delay", "Key Up Mouse0" }, func_steps(anyDelay: true));
        // Mouse buttons turned off before the stop.
        func_record("down Mouse0", "up Mouse0", "mouse off");
        Assert.Equal(new[] { "Key Down Mouse0", "Delay", "Key Up Mouse0" }, func_steps(anyDelay: true));
    }

    [Fact]
    public void WithTheHookOnUnitysKeysAreDroppedAndItsButtonsKeptWhileTheMouseHookIsOff() {
        func_open();
        Run("mouse on", "record on");
        // Unity's B is dropped while the keyboard hook runs, and Unity's Mouse1 is dropped while
        // the mouse hook runs.
        Input.QueueKey(KeyCode.B, true);
        Input.QueueKey(KeyCode.Mouse1, true);
        Run("");
        // 0x43 is the virtual key for C, which reaches the recording through the hook.
        User32.keybd_event(0x43, 0, 0, UIntPtr.Zero);
        Run("");
        GlobalInputHook.StopMouseHook();
        Input.QueueKey(KeyCode.Mouse2, true);
        Run("", "record off");
        Assert.Equal(new[] { "Key Down C", "Delay", "Key Down Mouse2" }, func_steps(anyDelay: true));
    }

    [Fact]
    public void NothingIsRecordedPastTheLimit() {
        // 497 steps plus Key Down A, a delay and Key Up A make 500. The delay and step for B would
        // pass the limit.
        func_open(Enumerable.Range(0, 497).Select(i => new ST_SINGLE_MACRO_DATA { type = 3, duration = 1 }).ToArray());
        Run("record on", "down A", "up A", "down B", "up B");
        Assert.Contains("Limit Reached", _scene._controller._txt_macro_recording.text);
        Run("record off");
        Assert.Equal(new[] { "Key Down A", "Delay", "Key Up A" }, func_steps(anyDelay: true).Skip(497));
    }

    [Fact]
    public void SwitchingOrClosingStopsTheRecording() {
        func_start();
        Run("new", "new", "view 1", "record on", "down A", "up A", "view 2");
        Assert.False(GlobalInputHook.IsHookActive());
        // Switching macros saves the recording: the press of A, a delay and the release of A.
        Assert.Equal(3, func_saved().GetMacroData(1).data.Count);
        Run("mouse on", "record on", "close");
        Assert.False(GlobalInputHook.IsHookActive());
        Assert.False(GlobalInputHook.IsMouseHookActive());
    }
    #endregion

    #region Steps by hand and editing
    [Fact]
    public void AddingByHandGivesTheModesSteps() {
        func_open();
        Run("mode 0", "keyfield Space", "add", "mode 1", "scrollfield 120", "add", "mode 2", "delayfield 250", "add");
        Run("mode 3", "keyfield A", "add", "mode 4", "keyfield A", "add");
        // Mode 0 adds a press, a 50 delay and a release. Modes 3 and 4 add only the press or only
        // the release.
        Assert.Equal(new[] { "Key Down Space", "Delay 50", "Key Up Space", "Wheel 120", "Delay 250", "Key Down A", "Key Up A" }, func_steps());
    }

    [Fact]
    public void AddingByHandFollowsItsRules() {
        func_open();
        var c = _scene._controller;
        Run("keyfield A", "mode 1");
        // Mode 1 shows only the scroll field, and changing mode empties the key field.
        Assert.Equal(new[] { false, true, false }, new[] { c._input_new_entry_key, c._input_new_entry_scroll, c._input_new_entry_delay }.Select(f => f.transform.parent.gameObject.activeSelf));
        Assert.Equal("", c._input_new_entry_key.text);
        // Neither None nor an unknown key name adds a step.
        Run("mode 0", "keyfield nOnE", "add", "keyfield Spce", "add");
        // A delay that is not a number is added as 0.
        Run("mode 2", "delayfield abc", "add");
        // The stop-click trim is for recordings only.
        Run("mouse on", "mode 3", "keyfield Mouse0", "add");
        Run("record on");
        Assert.False(c._button_new_single_entry.interactable);
        // A direct call while recording adds nothing, just as the disabled button would.
        c.func_newSingleEntryManual();
        Run("record off");
        Assert.Equal(new[] { "Delay 0", "Key Down Mouse0" }, func_steps());
    }

    [Fact]
    public void SetChangesTheStep() {
        func_open(Key(0, KeyCode.A), Key(1, KeyCode.A), new ST_SINGLE_MACRO_DATA { type = 2, scroll_angle = 10 }, new ST_SINGLE_MACRO_DATA { type = 3, duration = 5 });
        // 98 is KeyCode.B as a number, so a key step also takes the enum's numeric value.
        Run("set 1 B", "set 2 98", "set 3 -30", "set 4 7");
        Assert.Equal(new[] { "Key Down B", "Key Up B", "Wheel -30", "Delay 7" }, func_steps());
    }

    [Fact]
    public void StepCopyAppendsAnIndependentCopy() {
        func_open(Key(0, KeyCode.A), new ST_SINGLE_MACRO_DATA { type = 2, scroll_angle = 10 });
        Run("stepcopy 1", "set 3 B");
        Assert.Equal(new[] { "Key Down A", "Wheel 10", "Key Down B" }, func_steps());
    }

    [Fact]
    public void StepDeleteRemovesAndRenumbers() {
        func_open(Key(0, KeyCode.A), Key(0, KeyCode.B), Key(0, KeyCode.C));
        Run("stepdelete 2");
        Assert.Equal(new[] { "Key Down A", "Key Down C" }, func_steps());
    }

    [Fact]
    public void MoveGoesForwardAndBackward() {
        func_open(Key(0, KeyCode.A), Key(0, KeyCode.B), Key(0, KeyCode.C), Key(0, KeyCode.D));
        // Step 2 moves to position 3, and the steps between shift back by one.
        Run("move 2 3");
        Assert.Equal(new[] { "Key Down A", "Key Down C", "Key Down B", "Key Down D" }, func_steps());
        Run("move 4 1");
        Assert.Equal(new[] { "Key Down D", "Key Down A", "Key Down C", "Key Down B" }, func_steps());
    }

    [Fact]
    public void ClearRemovesEveryStep() {
        func_open(Key(0, KeyCode.A), Key(1, KeyCode.A));
        Run("clear");
        Assert.Empty(func_steps());
    }
    #endregion
}
