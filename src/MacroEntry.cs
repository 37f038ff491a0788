using System;
using TMPro;
using UnityEngine;

namespace SPARTA.Controllers {
    /// <summary>
    /// A row of the macro list. Its buttons and name field call the methods below.
    /// </summary>
    public class MacroEntry : MonoBehaviour {
        public TextMeshProUGUI _txt_macro_name;
        public int _macro_id;

        public static Action<MacroEntry> OnView;
        public static Action<int> OnDuplicate;
        public static Action<int> OnDelete;
        public static Action<int, string> OnChangeMacroName;

        public void func_setMacroId(int macroId, string macroName) {
            _macro_id = macroId;
            _txt_macro_name.text = macroName;
        }

        public void func_view() {
            OnView?.Invoke(this);
        }

        public void func_duplicate() {
            OnDuplicate?.Invoke(_macro_id);
        }

        public void func_delete() {
            OnDelete?.Invoke(_macro_id);
            Destroy(gameObject);
        }

        public void event_onEndEditMacroName(string macroName) {
            _txt_macro_name.text = macroName;
            OnChangeMacroName?.Invoke(_macro_id, macroName);
        }
    }
}
