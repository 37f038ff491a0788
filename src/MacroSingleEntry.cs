using System;
using TMPro;
using UnityEngine;

namespace SPARTA.Controllers {
    /// <summary>
    /// A step row: its position, its kind and its value. The row index is also the step's index
    /// in the macro data.
    /// </summary>
    public class MacroSingleEntry : MonoBehaviour {
        public TextMeshProUGUI _txt_order;
        public TextMeshProUGUI _txt_type;
        public TMP_InputField _input_value;

        public static Action<int> OnDuplicate;
        public static Action<int> OnDelete;
        public static Action<int, string> OnChanged;

        static readonly string[] TypeNames = { "Key Down", "Key Up", "Wheel", "Delay" };

        private void OnEnable() {
            event_onChangeMacroSingleEntryOrder();
        }

        public void event_onChangeMacroSingleEntryOrder() {
            _txt_order.text = (transform.GetSiblingIndex() + 1).ToString();
        }

        public void func_setType(int type) {
            _txt_type.text = TypeNames[type];
        }

        public void func_setKeyboardKey(KeyCode key) {
            _input_value.text = key.ToString();
        }

        public void func_setMouseScroll(int scroll) {
            _input_value.text = scroll.ToString();
        }

        public void func_setDelay(int delay) {
            _input_value.text = delay.ToString();
        }

        public void func_duplicate() {
            OnDuplicate?.Invoke(transform.GetSiblingIndex());
        }

        public void func_delete() {
            OnDelete?.Invoke(transform.GetSiblingIndex());
            Destroy(gameObject);
        }

        public void event_onEndEditValue() {
            OnChanged?.Invoke(transform.GetSiblingIndex(), _input_value.text);
        }
    }
}
