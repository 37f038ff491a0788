using DuloGames.UI;
using SPARTA.DataStructure;
using SPARTA.Managers;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace SPARTA.Controllers {
    public class MacroController : MonoBehaviour {
        [Header("General Panel")]
        public UITab _tab_general;
        public GameObject _prefab_macro_entry;
        public Transform _macro_entry_list;

        [Header("Recording Panel")]
        public UITab _tab_record;
        public GameObject _panel_recording;
        public GameObject _prefab_macro_single_entry;
        public Transform _macro_single_entry_list;
        public TextMeshProUGUI _txt_active_macro_id;
        public Toggle _tog_record_macro;
        public Toggle _tog_record_mouse_buttons;
        public ScrollRect _scrollview_macro;

        MacroEntry _activeMacro;

        bool _grabbedSingleEntry = false;
        bool _record = false;
        bool _recordMouseButtons = false;
        float _ignoreMouseButtonsUntilTime = 0f;
        public TextMeshProUGUI _txt_macro_recording;

        readonly HashSet<KeyCode> _pressedRecordingKeys = new HashSet<KeyCode>();
        Stopwatch stopwatch;
        MacroDataHelper macroDataHelper;

        #region Add single entry manually
        [Space(10)]
        public TMP_Dropdown _dropdown_new_entry_mode;
        public TMP_InputField _input_new_entry_key;
        public TMP_InputField _input_new_entry_scroll;
        public TMP_InputField _input_new_entry_delay;
        public Button _button_new_single_entry;
        #endregion

        public static Action<int> OnCreateMacro;
        #region Record Button Callback
        public void func_record(bool record) {
            // Held keys and the stopwatch are cleared on both start and stop, so no press or delay
            // carries over between recordings.
            func_resetRecordingInput();
            _record = record;
            _button_new_single_entry.interactable = !record;
            // At sensitivity 0 the wheel does not scroll the list while it is being recorded as
            // steps. 45 is the normal value.
            _scrollview_macro.scrollSensitivity = record ? 0 : 45;
            if (record) {
                // Each recording gets a fresh buffer. Steps stay in it until recording stops and
                // func_updateEntriesUIAfterRecordStop copies them into the profile.
                macroDataHelper = new MacroDataHelper();
                // The total counts rows already shown plus buffered steps. Recording still starts
                // at the limit, and the handlers then drop input.
                if (_macro_single_entry_list.childCount + macroDataHelper.GetCount() >= 500) {
                    _txt_macro_recording.text = "Macro Recording In Progress...\n Limit Reached - Macro Recording Stopped";
                } else {
                    _txt_macro_recording.text = "Macro Recording In Progress...";
                }
                GlobalInputHook.StartHook();
                if (func_shouldRecordMouseButtons()) {
                    GlobalInputHook.StartMouseHook();
                    // Mouse buttons are ignored for 0.25 s after the mouse hook starts, and
                    // func_canUseKey enforces this. For example, if the hook starts at t = 10.0,
                    // clicks before t = 10.25 are not recorded.
                    _ignoreMouseButtonsUntilTime = Time.unscaledTime + 0.25f;
                }
            } else {
                // _record is already false here, so the handlers ignore any later event while the
                // buffer is flushed.
                GlobalInputHook.StopMouseHook();
                GlobalInputHook.StopHook();
                // Update UI with recorded entries when recording stops
                func_updateEntriesUIAfterRecordStop();
            }
        }

        public void func_recordMouseButtons(bool recordMouseButtons) {
            _recordMouseButtons = recordMouseButtons;
            // Held mouse buttons are forgotten whenever the option changes. Otherwise a button
            // left in the set would make its next key-down be ignored.
            _pressedRecordingKeys.RemoveWhere(key => key >= KeyCode.Mouse0 && key <= KeyCode.Mouse6);
            if (!_record) {
                return;
            }
            if (recordMouseButtons) {
                GlobalInputHook.StartMouseHook();
                _ignoreMouseButtonsUntilTime = Time.unscaledTime + 0.25f;
            } else {
                GlobalInputHook.StopMouseHook();
            }
        }

        void func_ensureRecordMouseButtonsToggle() {
            if (_tog_record_mouse_buttons != null) {
                // Removing before adding keeps exactly one listener. This runs on every OnEnable,
                // and OnDisable never removes the listener.
                _tog_record_mouse_buttons.onValueChanged.RemoveListener(func_recordMouseButtons);
                _tog_record_mouse_buttons.onValueChanged.AddListener(func_recordMouseButtons);
                return;
            }

            // Without the panel no toggle is made, and func_shouldRecordMouseButtons falls back to
            // _recordMouseButtons.
            if (_panel_recording == null) {
                return;
            }

            // With no toggle assigned, one is built under the recording panel at runtime and
            // stored, so later OnEnable calls take the branch above.
            var toggleGO = new GameObject("tog_record_mouse_buttons", typeof(RectTransform), typeof(Toggle), typeof(Image));
            toggleGO.transform.SetParent(_panel_recording.transform, false);

            var toggleRT = toggleGO.GetComponent<RectTransform>();
            toggleRT.anchorMin = new Vector2(0f, 1f);
            toggleRT.anchorMax = new Vector2(0f, 1f);
            toggleRT.pivot = new Vector2(0f, 1f);
            toggleRT.anchoredPosition = new Vector2(25f, -95f);
            toggleRT.sizeDelta = new Vector2(260f, 30f);

            var toggleImg = toggleGO.GetComponent<Image>();
            toggleImg.sprite = Resources.GetBuiltinResource<Sprite>("UI/Skin/Background.psd");
            toggleImg.type = Image.Type.Sliced;
            toggleImg.color = new Color(0f, 0f, 0f, 0.35f);

            var toggle = toggleGO.GetComponent<Toggle>();
            toggle.targetGraphic = toggleImg;
            toggle.isOn = _recordMouseButtons;

            var checkmarkGO = new GameObject("Checkmark", typeof(RectTransform), typeof(Image));
            checkmarkGO.transform.SetParent(toggleGO.transform, false);
            var checkmarkRT = checkmarkGO.GetComponent<RectTransform>();
            checkmarkRT.anchorMin = new Vector2(0f, 0.5f);
            checkmarkRT.anchorMax = new Vector2(0f, 0.5f);
            checkmarkRT.pivot = new Vector2(0f, 0.5f);
            checkmarkRT.anchoredPosition = new Vector2(8f, 0f);
            checkmarkRT.sizeDelta = new Vector2(18f, 18f);
            var checkmarkImg = checkmarkGO.GetComponent<Image>();
            checkmarkImg.sprite = Resources.GetBuiltinResource<Sprite>("UI/Skin/Checkmark.psd");
            checkmarkImg.color = new Color(0.9254902f, 0.47058824f, 0.105882354f, 1f);
            checkmarkImg.raycastTarget = false;
            toggle.graphic = checkmarkImg;

            var labelGO = new GameObject("Label", typeof(RectTransform), typeof(TextMeshProUGUI));
            labelGO.transform.SetParent(toggleGO.transform, false);
            var labelRT = labelGO.GetComponent<RectTransform>();
            labelRT.anchorMin = new Vector2(0f, 0f);
            labelRT.anchorMax = new Vector2(1f, 1f);
            labelRT.offsetMin = new Vector2(34f, 0f);
            labelRT.offsetMax = new Vector2(0f, 0f);

            var labelText = labelGO.GetComponent<TextMeshProUGUI>();
            labelText.raycastTarget = false;
            labelText.text = "Record mouse buttons";
            labelText.fontSize = 18f;
            labelText.alignment = TextAlignmentOptions.MidlineLeft;
            labelText.color = Color.white;

            toggle.onValueChanged.AddListener(func_recordMouseButtons);
            _tog_record_mouse_buttons = toggle;
        }
        #endregion


        #region Macro Single Entry Callback
        public void event_onDragSingleEntry(UnityEngine.UI.Extensions.ReorderableList.ReorderableListEventStruct e) {
            _grabbedSingleEntry = true;
        }

        public void event_onDropSingleEntry(UnityEngine.UI.Extensions.ReorderableList.ReorderableListEventStruct e) {
            _grabbedSingleEntry = false;
            if (e.FromIndex == e.ToIndex)
                return;
            var activeProfile = ProfileManager._activeProfile;
            DataStructure.ST_MACRO_DATA macroData = activeProfile.GetMacroData(_activeMacro._macro_id);


            if (e.FromIndex < e.ToIndex) {
                // Moving forward, the copy goes in one slot past the target so that removing the
                // original pulls it back onto ToIndex. For example, [A,B,C,D] moved from 1 to 2
                // becomes [A,B,C,B,D], then [A,C,B,D].
                macroData.data.Insert(e.ToIndex + 1, macroData.data[e.FromIndex]);
                macroData.data.RemoveAt(e.FromIndex);
            } else {
                // Moving backward, the insert shifts the original one slot to the right, hence
                // RemoveAt(FromIndex + 1). For example, [A,B,C,D] moved from 2 to 0 becomes
                // [C,A,B,C,D], then [C,A,B,D].
                macroData.data.Insert(e.ToIndex, macroData.data[e.FromIndex]);
                macroData.data.RemoveAt(e.FromIndex + 1);
            }

            // Renumbering is deferred by 0.1 s, while the profile data above is reordered and
            // saved at once.
            Invoke("func_updateSingleEntryOrder", 0.1f);
            Manager.instance.func_saveProfileToJsonFile();
        }

        public void func_updateSingleEntryOrder() {
            for (int i = 0; i < _macro_single_entry_list.childCount; i++) {
                var entry = _macro_single_entry_list.GetChild(i).GetComponent<MacroSingleEntry>();
                if (entry != null) {
                    entry.event_onChangeMacroSingleEntryOrder();
                }
            }
        }

        /// <summary>
        /// The copy is appended at the end of both the list and the data, not next to the source,
        /// so UI index and data index stay equal.
        /// </summary>
        public void func_duplicateSingleEntry(int entryIndex) {
            // Instantiate in UI
            Instantiate(_macro_single_entry_list.GetChild(entryIndex).gameObject, _macro_single_entry_list);

            // Instantiate in JSON
            var activeProfile = ProfileManager._activeProfile;
            DataStructure.ST_MACRO_DATA md = activeProfile.GetMacroData(_activeMacro._macro_id);
            // The JSON round trip yields a separate object, so editing the copy leaves the source
            // step unchanged.
            DataStructure.ST_SINGLE_MACRO_DATA md_duplicated = JsonUtility.FromJson<DataStructure.ST_SINGLE_MACRO_DATA>(JsonUtility.ToJson(md.data[entryIndex]));
            md.data.Add(md_duplicated);

            Invoke("func_updateSingleEntryOrder", 0.1f);
            Manager.instance.func_saveProfileToJsonFile();
        }

        void func_deleteMacroSingleEntry(int idx) {
            var activeProfile = ProfileManager._activeProfile;

            // Modify JSON data
            DataStructure.ST_MACRO_DATA md = activeProfile.GetMacroData(_activeMacro._macro_id);
            // Later steps shift down by one index, which the deferred renumbering reflects.
            md.data.RemoveAt(idx);

            Invoke("func_updateSingleEntryOrder", 0.1f);
            Manager.instance.func_saveProfileToJsonFile();
        }

        /// <summary>
        /// idx is both the child index and the data index, so the two lists must stay in the same
        /// order.
        /// </summary>
        void func_onChangeSingleEntry(int idx, string value) {
            var single_macro_entry = _macro_single_entry_list.GetChild(idx).GetComponent<MacroSingleEntry>();
            var activeProfile = ProfileManager._activeProfile;
            var md = activeProfile.GetMacroData(_activeMacro._macro_id).data[idx];
            switch (md.type) {
                case 0:
                case 1: {
                        // If value is neither a KeyCode name nor a number, key is KeyCode.None,
                        // and that is what gets saved.
                        Enum.TryParse(value, out KeyCode key);
                        md.key_code = (int)key;
                        single_macro_entry.func_setKeyboardKey(key);
                        break;
                    }
                case 2: {
                        // int.Parse throws on non-numeric text, leaving the step and the file
                        // unchanged.
                        md.scroll_angle = int.Parse(value);
                        single_macro_entry.func_setMouseScroll(md.scroll_angle);
                        break;
                    }
                case 3: {
                        md.duration = int.Parse(value);
                        single_macro_entry.func_setDelay(md.duration);
                        break;
                    }
                // Unknown types change nothing but still trigger a save.
                default: break;
            }

            Manager.instance.func_saveProfileToJsonFile();
        }
        #endregion


        #region Event Handler
        /// <summary>
        /// Keyboard keys always pass. Mouse0 to Mouse6 pass only with mouse recording on and after
        /// the 0.25 s start window.
        /// </summary>
        bool func_canUseKey(KeyCode key) {
            if (key >= KeyCode.Mouse0 && key <= KeyCode.Mouse6) {
                if (!func_shouldRecordMouseButtons()) {
                    return false;
                }
                if (Time.unscaledTime < _ignoreMouseButtonsUntilTime) {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// An existing toggle's state takes precedence over the field.
        /// </summary>
        bool func_shouldRecordMouseButtons() {
            if (_tog_record_mouse_buttons != null) {
                return _tog_record_mouse_buttons.isOn;
            }
            return _recordMouseButtons;
        }

        void func_resetRecordingInput() {
            _pressedRecordingKeys.Clear();
            if (stopwatch != null) {
                stopwatch.Reset();
            }
        }

        void event_onKeyDown(KeyCode key) {
            UnityEngine.Debug.Log($"event_onKeyDown {key}");
            if (!_record || _activeMacro == null || _grabbedSingleEntry) {
                return;
            }
            // While the global hook is active, ignore events coming from InputController
            if (GlobalInputHook.IsHookActive()) {
                // InputController and GlobalInputHook both feed this handler (see OnEnable), so
                // with the hook active the same key would be recorded twice. The call stack tells
                // the two sources apart. InputController keyboard events are dropped, and its
                // mouse buttons are kept only while the mouse hook is off.
                var st = new StackTrace();
                bool fromInputController = false;
                for (int i = 0; i < st.FrameCount; i++) {
                    var method = st.GetFrame(i).GetMethod();
                    if (method?.DeclaringType?.Name == "InputController") {
                        fromInputController = true;
                        break;
                    }
                }
                if (fromInputController) {
                    if (!(key >= KeyCode.Mouse0 && key <= KeyCode.Mouse6) || GlobalInputHook.IsMouseHookActive()) {
                        return;
                    }
                }
            }
            if (!func_canUseKey(key)) {
                return;
            }
            if (_macro_single_entry_list.childCount + macroDataHelper.GetCount() >= 500) {
                return;
            }
            // A second key-down for a key already held is ignored, so one hold records one press
            // until its key-up clears it.
            if (!_pressedRecordingKeys.Add(key)) {
                return;
            }

            // The time since the previous recorded event becomes a delay step placed ahead of this
            // one. After func_resetRecordingInput the stopwatch is stopped, so the first event of
            // a recording gets no leading delay.
            if (stopwatch.IsRunning) {
                stopwatch.Stop();
                func_addDelay((int)stopwatch.ElapsedMilliseconds);
            }

            stopwatch.Restart();
            func_addKeyboard(key, true);

            Manager.instance.func_saveProfileToJsonFile();
        }

        void event_onKeyUp(KeyCode key) {
            UnityEngine.Debug.Log($"event_onKeyUp {key}");
            if (!_record || _activeMacro == null || _grabbedSingleEntry) {
                return;
            }
            // While the global hook is active, ignore events coming from InputController
            if (GlobalInputHook.IsHookActive()) {
                // Same source filter as in event_onKeyDown.
                var st = new StackTrace();
                bool fromInputController = false;
                for (int i = 0; i < st.FrameCount; i++) {
                    var method = st.GetFrame(i).GetMethod();
                    if (method?.DeclaringType?.Name == "InputController") {
                        fromInputController = true;
                        break;
                    }
                }
                if (fromInputController) {
                    if (!(key >= KeyCode.Mouse0 && key <= KeyCode.Mouse6) || GlobalInputHook.IsMouseHookActive()) {
                        return;
                    }
                }
            }
            if (!func_canUseKey(key)) {
                return;
            }
            if (!_pressedRecordingKeys.Remove(key)) {
                // Ignore key-up without matching key-down.
                return;
            }
            if (_macro_single_entry_list.childCount + macroDataHelper.GetCount() >= 500) {
                return;
            }
            if (stopwatch.IsRunning) {
                stopwatch.Stop();
                func_addDelay((int)stopwatch.ElapsedMilliseconds);
            }
            stopwatch.Restart();

            func_addKeyboard(key, false);

            Manager.instance.func_saveProfileToJsonFile();
        }

        void event_onMouseScroll(float scrollDelta)
        {
            UnityEngine.Debug.Log("event_onMouseScroll");
            if (_grabbedSingleEntry || _activeMacro == null || !_record)
                return;

            var activeProfile = ProfileManager._activeProfile;
            if (!activeProfile.ContainsMacro(_activeMacro._macro_id))
                return;

            // Consecutive scrolls merge. When the recording's last buffered step is a scroll, the
            // amount is added to it instead of adding a new step. The cast truncates toward zero,
            // so a delta of 0.1 gives 3 and -0.5 gives -18.
            MacroData last_data = macroDataHelper.GetDataElementByIndex(macroDataHelper.GetCount() - 1);
            if (last_data != null && last_data.Type == 2) {
                last_data.Scroll += (int)(scrollDelta * 36f);
            } else {
                if (stopwatch.IsRunning) {
                    stopwatch.Stop();
                    func_addDelay((int)stopwatch.ElapsedMilliseconds);
                }
                stopwatch.Restart();
                func_addScroll((int)(scrollDelta * 36f));
            }

            Manager.instance.func_saveProfileToJsonFile();
        }
        #endregion


        #region Add macro single entry from mouse/keyboard input
        /// <summary>
        /// The data is cleared before the rows. Destroy is deferred, so childCount still includes
        /// the rows until the frame ends.
        /// </summary>
        public void func_deleteAllSingleEntries() {
            if (_activeMacro == null) {
                return;
            }
            var activeProfile = ProfileManager._activeProfile;
            if (!activeProfile.ContainsMacro(_activeMacro._macro_id)) {
                return;
            }

            DataStructure.ST_MACRO_DATA macroData = activeProfile.GetMacroData(_activeMacro._macro_id);
            macroData.data.Clear();

            for (int i = _macro_single_entry_list.childCount - 1; i >= 0; i--) {
                Destroy(_macro_single_entry_list.GetChild(i).gameObject);
            }

            Manager.instance.func_saveProfileToJsonFile();
        }
        #endregion

        // New entry mode Callback
        public void func_changeNewSingleEntryMode(int value) {
            // Modes are 0 press and release, 1 scroll, 2 delay, 3 press only and 4 release only.
            // The key field serves modes 0, 3 and 4.
            _input_new_entry_key.transform.parent.gameObject.SetActive(value == 0 || value == 3 || value == 4);
            _input_new_entry_scroll.transform.parent.gameObject.SetActive(value == 1);
            _input_new_entry_delay.transform.parent.gameObject.SetActive(value == 2);
            _input_new_entry_key.text = "";
            _input_new_entry_scroll.text = "";
            _input_new_entry_delay.text = "";
        }
        public void func_newSingleEntryManual() {
            if (_grabbedSingleEntry || _activeMacro == null || _record) {
                return;
            }
            ProfileData activeProfile = ProfileManager._activeProfile;
            if (!activeProfile.ContainsMacro(_activeMacro._macro_id)) {
                return;
            }
            DataStructure.ST_MACRO_DATA macroData = activeProfile.GetMacroData(_activeMacro._macro_id);
            // Hand-made steps gather in a buffer of their own and are flushed below.
            macroDataHelper = new MacroDataHelper();
            int value;
            KeyCode key;
            if (_dropdown_new_entry_mode.value == 0) {
                // "none" in any letter case adds nothing. Enum.Parse below is case-sensitive and
                // throws on text that is not a KeyCode name.
                if (_input_new_entry_key.text.ToUpper() == "NONE") {
                    return;
                }
                key = (KeyCode)Enum.Parse(typeof(KeyCode), _input_new_entry_key.text);
                func_addKeyboard(key, true);
                // Mode 0 adds three steps: press, a 50 ms delay, then release.
                func_addDelay(50);
                func_addKeyboard(key, false);
            } else {
                // Dropdown values differ from stored types: dropdown 1 is type 2 (scroll) and
                // dropdown 2 is type 3 (delay).
                switch (_dropdown_new_entry_mode.value) {
                    case 3:
                    case 4:
                        key = (KeyCode)Enum.Parse(typeof(KeyCode), _input_new_entry_key.text);
                        func_addKeyboard(key, _dropdown_new_entry_mode.value == 3);
                        break;
                    case 1:
                        // Text that is not an integer gives 0, and a zero step is still added.
                        int.TryParse(_input_new_entry_scroll.text, out value);
                        func_addScroll(value);
                        break;
                    case 2:
                        int.TryParse(_input_new_entry_delay.text, out value);
                        func_addDelay(value);
                        break;
                }
            }

            func_updateEntriesUIAfterRecordStop(false);
        }

        void func_scrollToBottom() {
            _scrollview_macro.normalizedPosition = Vector2.zero;
        }
        /// <summary>
        /// Stored types are 0 key down, 1 key up, 2 scroll and 3 delay.
        /// </summary>
        void func_addKeyboard(KeyCode k, bool isPress) {
            int type = isPress ? 0 : 1;

            if (k == KeyCode.Backslash || k == KeyCode.BackQuote) {
                UnityEngine.Debug.Log($"MacroController: Recording key={(int)k} ({k}), isPress={isPress}");
            }

            macroDataHelper.AddToTail(type, k, 0, 0);

            int totalCount = _macro_single_entry_list.childCount + macroDataHelper.GetCount();
            if (totalCount >= 500) {
                _txt_macro_recording.text = "Macro Recording In Progress...\n Limit Reached - Macro Recording Stopped";
            } else {
                // For example, 12 rows and 3 buffered steps show "(15/500)".
                _txt_macro_recording.text = "Macro Recording In Progress...\n(" + totalCount + "/" + 500 + ")";
            }
        }

        void func_addDelay(int delay) {
            macroDataHelper.AddToTail(3, KeyCode.None, delay, 0);

            int totalCount = _macro_single_entry_list.childCount + macroDataHelper.GetCount();
            if (totalCount >= 500) {
                _txt_macro_recording.text = "Macro Recording In Progress...\n Limit Reached - Macro Recording Stopped";
            } else {
                _txt_macro_recording.text = "Macro Recording In Progress...\n(" + totalCount + "/" + 500 + ")";
            }
        }

        void func_addScroll(int amount) {
            macroDataHelper.AddToTail(2, KeyCode.None, 0, amount);

            int totalCount = _macro_single_entry_list.childCount + macroDataHelper.GetCount();
            if (totalCount >= 500) {
                _txt_macro_recording.text = "Macro Recording In Progress...\n Limit Reached - Macro Recording Stopped";
            } else {
                _txt_macro_recording.text = "Macro Recording In Progress...\n(" + totalCount + "/" + 500 + ")";
            }
        }

        // Called when recording stops, and after steps are added by hand (without the stop-click
        // trim): Update UI with buffered data
        void func_updateEntriesUIAfterRecordStop(bool trimStopClick = true) {
            if (macroDataHelper == null) {
                return;
            }

            int totalCount = macroDataHelper.GetCount();

            int trimCount = trimStopClick ? func_getStopRecordTrimCount(totalCount) : 0;
            // Buffered steps past entriesToUpdate are never added to the list or the profile.
            int entriesToUpdate = UnityEngine.Mathf.Max(0, totalCount - trimCount);
            var activeProfile = ProfileManager._activeProfile;

            // Add all entries to UI and save to JSON
            for (int i = 0; i < entriesToUpdate; i++) {
                MacroData data = macroDataHelper.GetDataElementByIndex(i);
                DataStructure.ST_MACRO_DATA md = activeProfile.GetMacroData(_activeMacro._macro_id);

                MacroSingleEntry entry = Instantiate(_prefab_macro_single_entry, _macro_single_entry_list).GetComponent<MacroSingleEntry>();
                entry.func_setType(data.Type);

                if (data.Type == 0 || data.Type == 1) {
                    entry.func_setKeyboardKey(data.Key);
                    md.data.Add(new DataStructure.ST_SINGLE_MACRO_DATA() {
                        type = data.Type,
                        key_code = (int)data.Key
                    });
                } else if (data.Type == 2) {
                    entry.func_setMouseScroll(data.Scroll);
                    md.data.Add(new DataStructure.ST_SINGLE_MACRO_DATA() {
                        type = data.Type,
                        scroll_angle = data.Scroll
                    });
                } else if (data.Type == 3) {
                    entry.func_setDelay(data.Delay);
                    md.data.Add(new DataStructure.ST_SINGLE_MACRO_DATA() {
                        type = data.Type,
                        duration = data.Delay
                    });
                }
            }

            Manager.instance.func_saveProfileToJsonFile();

            // Scroll to bottom
            Invoke("func_scrollToBottom", 0.02f);
        }

        /// <summary>
        /// When mouse buttons are recorded, this counts the trailing Mouse0 steps to drop at stop,
        /// together with the delays next to them. It returns 0 if mouse buttons are off, if the
        /// last step is not Mouse0, or if a Mouse0 up has no Mouse0 down before it with at most one
        /// delay between them.
        /// </summary>
        int func_getStopRecordTrimCount(int totalCount) {
            if (totalCount <= 0) {
                return 0;
            }
            if (!func_shouldRecordMouseButtons()) {
                return 0;
            }

            int lastIndex = totalCount - 1;
            var last = macroDataHelper.GetDataElementByIndex(lastIndex);
            if (last == null) {
                return 0;
            }

            if (last.Key != KeyCode.Mouse0) {
                return 0;
            }

            // For example, 10 buffered steps ending in [delay][Mouse0 down][delay][Mouse0 up] give
            // 4, so 6 are kept.
            if (last.Type == 1) {
                // [0 : Mouse0 down] [1 : Mouse0 up] optionally preceded by [3 : ms]
                int trimCount = 1;
                int prev1 = lastIndex - 1;
                if (prev1 >= 0) {
                    var p = macroDataHelper.GetDataElementByIndex(prev1);
                    if (p != null && p.Type == 3) {
                        trimCount += 1;
                        prev1 -= 1;
                    }
                }
                if (prev1 < 0) {
                    return 0;
                }
                var down = macroDataHelper.GetDataElementByIndex(prev1);
                if (down == null || down.Type != 0 || down.Key != KeyCode.Mouse0) {
                    return 0;
                }
                trimCount += 1;
                prev1 -= 1;

                if (prev1 >= 0) {
                    var p2 = macroDataHelper.GetDataElementByIndex(prev1);
                    if (p2 != null && p2.Type == 3) {
                        trimCount += 1;
                    }
                }
                return trimCount;
            }

            // A lone Mouse0 down at the tail is dropped together with the delay before it, if
            // there is one.
            if (last.Type == 0) {
                // [0 : Mouse0 down] optionally preceded by [3 : ms]
                int trimCount = 1;
                int prev = lastIndex - 1;
                if (prev >= 0) {
                    var p = macroDataHelper.GetDataElementByIndex(prev);
                    if (p != null && p.Type == 3) {
                        trimCount += 1;
                    }
                }
                return trimCount;
            }

            return 0;
        }

        void func_changeMacro(MacroEntry newMacro) {
            _tab_record.gameObject.SetActive(true);
            _tab_record.isOn = true;
            _txt_active_macro_id.text = "Macro : " + newMacro._txt_macro_name.text;
            _tog_record_macro.isOn = false;
            _record = false;
            func_resetRecordingInput();

            for (int i = _macro_single_entry_list.childCount - 1; i >= 0; i--) {
                // DestroyImmediate empties the list at once, so new rows start at child index 0
                // and line up with md.data indices.
                DestroyImmediate(_macro_single_entry_list.GetChild(i).gameObject);
            }

            var activeProfile = ProfileManager._activeProfile;
            foreach (DataStructure.ST_MACRO_DATA md in activeProfile._macro_data) {
                if (md.macro_id == newMacro._macro_id) {
                    foreach (DataStructure.ST_SINGLE_MACRO_DATA d in md.data) {
                        MacroSingleEntry entry = Instantiate(_prefab_macro_single_entry, _macro_single_entry_list).GetComponent<MacroSingleEntry>();
                        entry.func_setType(d.type);
                        switch (d.type) {
                            case 0:
                            case 1:
                                entry.func_setKeyboardKey((KeyCode)d.key_code);
                                break;
                            case 2:
                                entry.func_setMouseScroll(d.scroll_angle);
                                break;
                            case 3:
                                entry.func_setDelay(d.duration);
                                break;
                        }
                    }
                    break;
                }
            }
            // This is set last, after the rows match this macro's data.
            _activeMacro = newMacro;
        }

        #region Macro Controll Functions
        public void func_deleteMacro(int macro_id) {
            var activeProfile = ProfileManager._activeProfile;
            activeProfile.RemoveMacro(macro_id);

            func_updateEntryOrder();

            Manager.instance.func_saveProfileToJsonFile();
        }

        public void func_updateEntryOrder() {
            foreach (Transform it in _macro_entry_list) {
                var entry = it.GetComponent<MacroSingleEntry>();
                if (entry != null) {
                    entry.event_onChangeMacroSingleEntryOrder();
                }
            }
        }

        public void func_duplicateMacro(int macro_id) {
            var activeProfile = ProfileManager._activeProfile;
            MacroEntry entry = Instantiate(_prefab_macro_entry, _macro_entry_list).GetComponent<MacroEntry>();

            DataStructure.ST_MACRO_DATA md = activeProfile.GetMacroData(macro_id);
            // The JSON round trip makes the copy's step list independent of the source.
            DataStructure.ST_MACRO_DATA md_duplicated = JsonUtility.FromJson<DataStructure.ST_MACRO_DATA>(JsonUtility.ToJson(md));
            // The copy takes the id after maxMacroId and a "(Copy)" suffix. For example, max id 4
            // and "Macro 2" give 5 and "Macro 2(Copy)".
            md_duplicated.macro_id = activeProfile.maxMacroId + 1;
            md_duplicated.macro_name = md.macro_name + "(Copy)";

            entry.func_setMacroId(md_duplicated.macro_id, md_duplicated.macro_name);
            activeProfile._macro_data.Add(md_duplicated);

            Manager.instance.func_saveProfileToJsonFile();

            // Listeners are notified only after the data has been saved.
            OnCreateMacro?.Invoke(md_duplicated.macro_id);
        }

        public void func_createMacro() {
            var activeProfile = ProfileManager._activeProfile;

            DataStructure.ST_MACRO_DATA newMacro = new DataStructure.ST_MACRO_DATA();
            // For example, maxMacroId 4 gives id 5, named "Macro 5".
            int macroId = activeProfile.maxMacroId + 1;
            newMacro.macro_id = macroId;
            newMacro.macro_name = $"Macro {macroId}";

            activeProfile._macro_data.Add(newMacro);

            Instantiate(_prefab_macro_entry, _macro_entry_list).GetComponent<MacroEntry>().func_setMacroId(macroId, $"Macro {macroId}");

            Manager.instance.func_saveProfileToJsonFile();

            OnCreateMacro?.Invoke(macroId);
        }

        void func_changeMacroName(int macroId, string macroName) {
            var activeProfile = ProfileManager._activeProfile;

            DataStructure.ST_MACRO_DATA md = activeProfile.GetMacroData(macroId);
            md.macro_name = macroName;

            Manager.instance.func_saveProfileToJsonFile();
        }
        #endregion


        #region Callbacks
        private void OnEnable() {
            _tab_record.gameObject.SetActive(false);
            _panel_recording.SetActive(false);
            func_ensureRecordMouseButtonsToggle();

            stopwatch = new Stopwatch();

            var macroList = ProfileManager._activeProfile._macro_data;
            if (macroList.Count < _macro_entry_list.childCount) {
                // Rows are reused: surplus rows are removed from the end and missing ones are
                // added. For example, 5 rows and 3 macros removes rows 4 and 3. DestroyImmediate
                // is needed because the loop below indexes the children right away.
                for (int i = _macro_entry_list.childCount - 1; i >= macroList.Count; i--) {
                    DestroyImmediate(_macro_entry_list.GetChild(i).gameObject);
                }
            } else if (macroList.Count > _macro_entry_list.childCount) {
                for (int i = _macro_entry_list.childCount; i < macroList.Count; i++) {
                    Instantiate(_prefab_macro_entry, _macro_entry_list);
                }
            }

            for (int i = 0; i < macroList.Count; i++) {
                _macro_entry_list.GetChild(i).GetComponent<MacroEntry>().func_setMacroId(macroList[i].macro_id, macroList[i].macro_name);
            }


            var keyData = ProfileManager._activeProfile.GetKeyData(MouseFunctions._selectedKey);
            // "None" means the selected key has no macro. Otherwise action_data holds
            // ST_MACRO_OPTIONS JSON, and the macro with that macro_id is opened if it exists.
            if (keyData.action_data == "None") {
                for (int i = _macro_single_entry_list.childCount - 1; i >= 0; i--) {
                    DestroyImmediate(_macro_single_entry_list.GetChild(i).gameObject);
                }
            } else {
                var optionsMd = JsonUtility.FromJson<ST_MACRO_OPTIONS>(keyData.action_data);

                foreach (var entry in _macro_entry_list.GetComponentsInChildren<MacroEntry>()) {
                    if (entry._macro_id == optionsMd.macro_id) {
                        // select
                        func_changeMacro(entry);
                        break;
                    }
                }
            }

            // Static events keep their handlers after this object is disabled, so every += here
            // needs its -= in OnDisable.
            MacroSingleEntry.OnDelete += func_deleteMacroSingleEntry;
            MacroSingleEntry.OnDuplicate += func_duplicateSingleEntry;
            MacroSingleEntry.OnChanged += func_onChangeSingleEntry;
            MacroEntry.OnDelete += func_deleteMacro;
            MacroEntry.OnDuplicate += func_duplicateMacro;
            MacroEntry.OnView += func_changeMacro;
            MacroEntry.OnChangeMacroName += func_changeMacroName;
            InputController.OnKeyDown += event_onKeyDown;
            InputController.OnKeyUp += event_onKeyUp;
            InputController.OnMouseScroll += event_onMouseScroll;
            GlobalInputHook.OnGlobalKeyDown += event_onKeyDown;
            GlobalInputHook.OnGlobalKeyUp += event_onKeyUp;
        }
        private void OnDisable() {
            _record = false;
            func_resetRecordingInput();
            if (_tog_record_macro != null) {
                // Without notify, func_record does not run, so the buffer is not flushed here. The
                // hooks are stopped directly below.
                _tog_record_macro.SetIsOnWithoutNotify(false);
            }
            MacroSingleEntry.OnDelete -= func_deleteMacroSingleEntry;
            MacroSingleEntry.OnDuplicate -= func_duplicateSingleEntry;
            MacroSingleEntry.OnChanged -= func_onChangeSingleEntry;
            MacroEntry.OnDelete -= func_deleteMacro;
            MacroEntry.OnDuplicate -= func_duplicateMacro;
            MacroEntry.OnView -= func_changeMacro;
            MacroEntry.OnChangeMacroName -= func_changeMacroName;
            InputController.OnKeyDown -= event_onKeyDown;
            InputController.OnKeyUp -= event_onKeyUp;
            InputController.OnMouseScroll -= event_onMouseScroll;
            GlobalInputHook.OnGlobalKeyDown -= event_onKeyDown;
            GlobalInputHook.OnGlobalKeyUp -= event_onKeyUp;
            GlobalInputHook.StopMouseHook();
            GlobalInputHook.StopHook();
        }

        private void Update() {
            // Process global input events for recording
            if (_record && _activeMacro != null) {
                // Global hook events are processed only while recording with a macro open.
                GlobalInputHook.ProcessEvents();
            }
        }
        #endregion
    }
}
