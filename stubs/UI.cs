// Stand-ins for Unity's UI (UnityEngine.UI), TextMeshPro (TMPro), the UITab package
// (DuloGames.UI) and the ReorderableList package (UnityEngine.UI.Extensions): plain controls
// that hold their state, with only the members that the project calls. Nothing is drawn.
using UnityEngine;
using UnityEngine.Events;

namespace UnityEngine.UI {
    public class Graphic : MonoBehaviour {
        public Color color = Color.white;
        public bool raycastTarget = true;
    }

    public class Image : Graphic {
        public enum Type { Simple, Sliced }
        public Sprite sprite;
        public Type type;
    }

    public class Selectable : MonoBehaviour {
        public bool interactable = true;
        public Graphic targetGraphic;
    }

    public class Button : Selectable { }

    public class Toggle : Selectable {
        public Graphic graphic;
        public UnityEvent<bool> onValueChanged = new UnityEvent<bool>();
        bool _is_on;

        // As in Unity, listeners hear only a change.
        public bool isOn {
            get => _is_on;
            set {
                if (_is_on == value) {
                    return;
                }
                _is_on = value;
                onValueChanged.Invoke(value);
            }
        }

        public void SetIsOnWithoutNotify(bool value) {
            _is_on = value;
        }
    }

    public class ScrollRect : MonoBehaviour {
        public float scrollSensitivity = 1f;
        public Vector2 normalizedPosition;
    }
}

namespace UnityEngine.UI.Extensions {
    public class ReorderableList {
        public struct ReorderableListEventStruct {
            public int FromIndex;
            public int ToIndex;
        }
    }
}

namespace TMPro {
    public enum TextAlignmentOptions { MidlineLeft }

    public class TextMeshProUGUI : UnityEngine.UI.Graphic {
        public string text = "";
        public float fontSize;
        public TextAlignmentOptions alignment;
    }

    public class TMP_InputField : UnityEngine.UI.Selectable {
        public string text = "";
    }

    public class TMP_Dropdown : UnityEngine.UI.Selectable {
        public int value;
    }
}

namespace DuloGames.UI {
    /// <summary>
    /// A tab: its content is shown while the tab is on, also when the tab is shown again.
    /// </summary>
    public class UITab : UnityEngine.UI.Toggle {
        public GameObject _target_content;

        private void Awake() {
            onValueChanged.AddListener(func_showContent);
        }

        private void OnEnable() {
            func_showContent(isOn);
        }

        void func_showContent(bool on) {
            if (_target_content != null) {
                _target_content.SetActive(on);
            }
        }
    }
}
