// The start. No Unity scene can be shipped, so this does Unity's part: it builds the macro panel
// as the scene would, runs frames, and hands the user's clicks and keys to the controls.
using SPARTA.Controllers;
using SPARTA.Managers;
using System;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading;
using DuloGames.UI;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.UI.Extensions;

using var scene = new Scene(args.Length > 0 ? args[0] : Environment.CurrentDirectory);
Console.Write(scene.Show());
string line;
while ((line = Console.ReadLine()) != null && line.Trim() != "quit") {
    scene.Command(line);
    Console.Write(scene.Show());
}

public class Scene : IDisposable {
    public readonly MacroController _controller;
    readonly GameObject _panel;
    readonly GameObject[] _roots;

    public Scene(string folder) {
        Application.persistentDataPath = folder;
        var manager = new GameObject("Manager", typeof(Manager));
        var input = new GameObject("InputController", typeof(InputController));
        // Prefabs are not live: they wait under an inactive object, and their copies are.
        var prefabs = new GameObject("Prefabs");
        prefabs.SetActive(false);
        _panel = new GameObject("MacroPanel");
        _panel.SetActive(false);
        _roots = new[] { manager, input, prefabs, _panel };

        var macroEntry = func_make("MacroEntry", prefabs.transform);
        var entry = macroEntry.AddComponent<MacroEntry>();
        entry._txt_macro_name = func_add<TextMeshProUGUI>("Name", macroEntry.transform);

        var singleEntry = func_make("MacroSingleEntry", prefabs.transform);
        var step = singleEntry.AddComponent<MacroSingleEntry>();
        step._txt_order = func_add<TextMeshProUGUI>("Order", singleEntry.transform);
        step._txt_type = func_add<TextMeshProUGUI>("Type", singleEntry.transform);
        step._input_value = func_add<TMP_InputField>("Value", singleEntry.transform);

        var p = _panel.transform;
        var c = _controller = _panel.AddComponent<MacroController>();
        c._prefab_macro_entry = macroEntry;
        c._prefab_macro_single_entry = singleEntry;
        c._tab_general = func_add<UITab>("GeneralTab", p);
        c._macro_entry_list = func_make("MacroEntryList", p).transform;
        c._tab_record = func_add<UITab>("RecordTab", p);
        c._panel_recording = func_make("RecordingPanel", p);
        var r = c._panel_recording.transform;
        c._tab_record._target_content = c._panel_recording;
        c._scrollview_macro = func_add<ScrollRect>("ScrollView", r);
        c._macro_single_entry_list = func_make("Content", c._scrollview_macro.transform).transform;
        c._txt_active_macro_id = func_add<TextMeshProUGUI>("ActiveMacro", r);
        c._tog_record_macro = func_add<Toggle>("RecordToggle", r);
        c._tog_record_macro.onValueChanged.AddListener(c.func_record);
        c._txt_macro_recording = func_add<TextMeshProUGUI>("RecordingLabel", r);
        c._dropdown_new_entry_mode = func_add<TMP_Dropdown>("NewEntryMode", r);
        c._input_new_entry_key = func_add<TMP_InputField>("Input", func_make("NewEntryKey", r).transform);
        c._input_new_entry_scroll = func_add<TMP_InputField>("Input", func_make("NewEntryScroll", r).transform);
        c._input_new_entry_delay = func_add<TMP_InputField>("Input", func_make("NewEntryDelay", r).transform);
        c._button_new_single_entry = func_add<Button>("AddStep", r);
        _panel.SetActive(true);
    }

    static GameObject func_make(string name, Transform parent) {
        var go = new GameObject(name, typeof(RectTransform));
        go.transform.SetParent(parent, false);
        return go;
    }

    static T func_add<T>(string name, Transform parent) where T : Component, new() {
        return func_make(name, parent).AddComponent<T>();
    }

    /// <summary>
    /// One command, then frames for about the given seconds of real time. An exception is
    /// printed, as Unity's console would, and the panel goes on.
    /// </summary>
    public void Command(string line, double seconds = 0.2) {
        try {
            string[] words = line.Trim().Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length > 0) {
                func_command(words);
            }
        } catch (Exception e) {
            Console.Error.WriteLine(e);
        }
        var clock = System.Diagnostics.Stopwatch.StartNew();
        do {
            EngineLoop.Frame();
            Thread.Sleep(10);
        } while (clock.Elapsed.TotalSeconds < seconds);
    }

    void func_command(string[] w) {
        var c = _controller;
        string arg = w.Length > 1 ? w[1] : "";
        switch (w[0]) {
            case "new": c.func_createMacro(); break;
            case "view": func_macroRow(arg).func_view(); break;
            case "rename": func_macroRow(arg).event_onEndEditMacroName(w[2]); break;
            case "copy": func_macroRow(arg).func_duplicate(); break;
            case "delete": func_macroRow(arg).func_delete(); break;
            case "record": c._tog_record_macro.isOn = arg == "on"; break;
            case "mouse": c._tog_record_mouse_buttons.isOn = arg == "on"; break;
            case "down": func_key(Enum.Parse<KeyCode>(arg), true); break;
            case "up": func_key(Enum.Parse<KeyCode>(arg), false); break;
            case "wheel": Input.QueueScroll(float.Parse(arg, CultureInfo.InvariantCulture)); break;
            case "mode":
                c._dropdown_new_entry_mode.value = int.Parse(arg);
                c.func_changeNewSingleEntryMode(c._dropdown_new_entry_mode.value);
                break;
            case "keyfield": c._input_new_entry_key.text = arg; break;
            case "scrollfield": c._input_new_entry_scroll.text = arg; break;
            case "delayfield": c._input_new_entry_delay.text = arg; break;
            case "add":
                if (c._button_new_single_entry.interactable) {
                    c.func_newSingleEntryManual();
                }
                break;
            case "set":
                var row = func_stepRow(arg);
                row._input_value.text = w[2];
                row.event_onEndEditValue();
                break;
            case "stepcopy": func_stepRow(arg).func_duplicate(); break;
            case "stepdelete": func_stepRow(arg).func_delete(); break;
            case "move":
                var e = new ReorderableList.ReorderableListEventStruct { FromIndex = int.Parse(arg) - 1, ToIndex = int.Parse(w[2]) - 1 };
                c.event_onDragSingleEntry(e);
                c._macro_single_entry_list.GetChild(e.FromIndex).SetSiblingIndex(e.ToIndex);
                c.event_onDropSingleEntry(e);
                break;
            case "clear": c.func_deleteAllSingleEntries(); break;
            case "close": _panel.SetActive(false); break;
            case "open": _panel.SetActive(true); break;
            default: Console.Error.WriteLine($"unknown command: {w[0]}"); break;
        }
    }

    MacroEntry func_macroRow(string number) {
        return _controller._macro_entry_list.GetChild(int.Parse(number) - 1).GetComponent<MacroEntry>();
    }

    MacroSingleEntry func_stepRow(string number) {
        return _controller._macro_single_entry_list.GetChild(int.Parse(number) - 1).GetComponent<MacroSingleEntry>();
    }

    /// <summary>
    /// A real key or button reaches both the hooks and Unity's Input.
    /// </summary>
    static void func_key(KeyCode key, bool down) {
        Input.QueueKey(key, down);
        int button = key - KeyCode.Mouse0;
        if (button >= 0 && button < 5) {
            // MOUSEEVENTF_LEFTDOWN, RIGHTDOWN, MIDDLEDOWN, XDOWN twice; each UP flag is the DOWN flag doubled.
            uint flag = new uint[] { 0x02, 0x08, 0x20, 0x80, 0x80 }[button];
            User32.mouse_event(down ? flag : flag << 1, 0, 0, button >= 3 ? (uint)(button - 2) : 0, UIntPtr.Zero);
            return;
        }
        int vkCode = Enumerable.Range(1, 255).FirstOrDefault(vk => GlobalInputHook.VirtualKeyToKeyCode(vk) == key);
        if (vkCode != 0) {
            // KEYEVENTF_KEYUP on release
            User32.keybd_event((byte)vkCode, 0, down ? 0u : 2u, UIntPtr.Zero);
        }
    }

    public string Show() {
        var c = _controller;
        var s = new StringBuilder();
        if (!_panel.activeSelf) {
            return "(panel closed)\n";
        }
        foreach (Transform row in c._macro_entry_list) {
            s.AppendLine($"macro {row.GetSiblingIndex() + 1}: {row.GetComponent<MacroEntry>()._txt_macro_name.text}");
        }
        if (c._panel_recording.activeInHierarchy) {
            s.AppendLine($"open: {c._txt_active_macro_id.text}");
            s.AppendLine($"record: {(c._tog_record_macro.isOn ? "on" : "off")}, record mouse buttons: {(c._tog_record_mouse_buttons.isOn ? "on" : "off")}");
            // The recording label is shown while the record toggle is on.
            if (c._tog_record_macro.isOn) {
                s.AppendLine(c._txt_macro_recording.text.Replace("\n", " "));
            }
            foreach (Transform row in c._macro_single_entry_list) {
                var step = row.GetComponent<MacroSingleEntry>();
                s.AppendLine($"  step {step._txt_order.text}: {step._txt_type.text} {step._input_value.text}");
            }
        }
        return s.AppendLine("--").ToString();
    }

    public void Dispose() {
        foreach (var root in _roots) {
            UnityEngine.Object.DestroyImmediate(root);
        }
    }
}
