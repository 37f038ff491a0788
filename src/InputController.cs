using System;
using UnityEngine;

namespace SPARTA.Controllers {
    /// <summary>
    /// Unity's own input, raised while the window has focus. The events are raised from Update
    /// itself: MacroController tells this source from GlobalInputHook by the call stack.
    /// </summary>
    public class InputController : MonoBehaviour {
        public static Action<KeyCode> OnKeyDown;
        public static Action<KeyCode> OnKeyUp;
        public static Action<float> OnMouseScroll;

        static readonly KeyCode[] Keys = (KeyCode[])Enum.GetValues(typeof(KeyCode));

        private void Update() {
            foreach (KeyCode key in Keys) {
                if (Input.GetKeyDown(key)) {
                    OnKeyDown?.Invoke(key);
                }
                if (Input.GetKeyUp(key)) {
                    OnKeyUp?.Invoke(key);
                }
            }
            if (Input.mouseScrollDelta.y != 0f) {
                OnMouseScroll?.Invoke(Input.mouseScrollDelta.y);
            }
        }
    }
}
